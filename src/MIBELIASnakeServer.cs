/*
 * Runs a SnakeServer loop on its own thread and feeds the server's events into a SnakeViewModel.
 * snakeViewModel must be assigned before CreateServer, which reads the barrier and the new-snake
 * values from it and builds the loop thread. Start then launches that thread. Log messages go to
 * the view model's logger and image paths go to SnakeImagePath. Each changed contour is reduced to
 * four corner points, which are applied on the WPF dispatcher thread together with the button
 * state. Stop aborts and joins the loop, and the finalizer calls Stop.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using mibelia.LogBase;
using mibelia.ViewModels;
using Snake;

namespace mibelia
{
    /// <summary>
    /// This class controls the Snake Server which is also available as a Stand-Alone-Application with GUI. 
    /// </summary>
    class MIBELIASnakeServer
    {
        private SnakeServer snakeServer;
        private Thread snakeServerMainLoop;

        /// <summary>
        /// Must be set before CreateServer. If it is null there, the resulting exception is caught
        /// and CreateServer returns false.
        /// </summary>
        public SnakeViewModel snakeViewModel;

        public MIBELIASnakeServer()
        {

        }

        /// <summary>
        /// Returns false for an empty IP, port 0, a failed InitServer or any exception. On success
        /// the loop thread exists but has not been started.
        /// </summary>
        public bool CreateServer(string localIP, int localPort)
        {
            if (string.IsNullOrEmpty(localIP))
                return false;

            if (localPort == 0)
                return false;

            try
            {
                snakeServer = new SnakeServer();

                snakeServer.snakeBarrier = snakeViewModel.SnakeBarrier;
                snakeServer.newSnake = snakeViewModel.NewSnake;
                // The log handler is attached before InitServer so that messages raised during
                // initialization reach the logger. The image and snake handlers are attached only
                // after initialization succeeds.
                snakeServer.logChanged += snakeServerLogMessageChanged;

                if (!snakeServer.InitServer(localIP, localPort))
                    return false;

                snakeServer.imagePathChanged += snakeServerImagePathChanged;
                snakeServer.snakeChanged += snakeServerSnakeChanged;

                snakeServerMainLoop = new Thread(() => snakeServer.MainLoop());
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        ~MIBELIASnakeServer()
        {
            Stop();
        }

        /// <summary>
        /// For each quadrant around the contour's midpoint, picks the point farthest from it. The
        /// order is: X and Y both below the midpoint, X above with Y below, X below with Y above,
        /// and both above. Points with X or Y exactly equal to the midpoint are ignored. A quadrant
        /// with no points keeps index 0, so that slot takes the first contour point. Contours with
        /// fewer than four points yield an empty list.
        /// </summary>
        private List<Point> findWallCornersInSnake(Snakes.ImageHandling.Contour snake)
        {
            List<Point> cornerpoints = new List<Point>();

            if ((snake.Count() != 0) && (snake.Count() > 3))
            {
                double max_left_top = 0;
                double max_right_top = 0;
                double max_left_bottom = 0;
                double max_right_bottom = 0;
                int[] maxIDX = new int[4];

                Snakes.ImageHandling.ContourPoint mid = snake.GetMidPoint();

                for (int i = 0; i < snake.Count(); i++)
                {
                    // Euclidean distance to the midpoint. For example, point (3,4) with midpoint
                    // (0,0) gives 5.
                    double distance = Math.Sqrt(Math.Pow(snake.points[i].X - mid.X, 2.0) + Math.Pow(snake.points[i].Y - mid.Y, 2.0));

                    if ((snake.points[i].X < mid.X) && (snake.points[i].Y < mid.Y))
                    {
                        if (distance > max_left_top)
                        {
                            maxIDX[0] = i;
                            max_left_top = distance;
                        }
                    }
                    else if ((snake.points[i].X > mid.X) && (snake.points[i].Y < mid.Y))
                    {
                        if (distance > max_right_top)
                        {
                            maxIDX[1] = i;
                            max_right_top = distance;
                        }
                    }
                    else if ((snake.points[i].X < mid.X) && (snake.points[i].Y > mid.Y))
                    {
                        if (distance > max_left_bottom)
                        {
                            maxIDX[2] = i;
                            max_left_bottom = distance;
                        }
                    }
                    else if ((snake.points[i].X > mid.X) && (snake.points[i].Y > mid.Y))
                    {
                        if (distance > max_right_bottom)
                        {
                            maxIDX[3] = i;
                            max_right_bottom = distance;
                        }
                    }
                }
                for (int i = 0; i < 4; i++)
                {
                    Point p = new Point(snake.points[maxIDX[i]].X, snake.points[maxIDX[i]].Y);
                    cornerpoints.Add(p);
                }
            }

            return cornerpoints;
        }
        
        public void snakeServerLogMessageChanged(object sender, LogEventArgs e)
        {
            snakeViewModel.logger.Info(e.message);
        }

        public void snakeServerImagePathChanged(object sender, ImagePathEventArgs e)
        {
            // Null and empty paths both become String.Empty, so the view model never receives
            // null.
            if (String.IsNullOrEmpty(e.imagePath))
                snakeViewModel.SnakeImagePath = String.Empty;
            else
                snakeViewModel.SnakeImagePath = e.imagePath;
        }

        public void snakeServerSnakeChanged(object sender, SnakeEventArgs e)
        {
            // The corner search runs on the server's thread. Only the view-model assignments in
            // this action run on the UI thread.
            Action<List<Point>, bool> action = (points, postControl) =>
            {
                // Binding the Snake to a Point Collection and pass through MainWindow View Model
                PointCollection snakepoints = new PointCollection(points);
                snakeViewModel.SnakePoints = snakepoints;

                snakeViewModel.ButtonEnabled = postControl;
            };

            // Invoke is synchronous, so the server's thread waits until the UI thread has applied
            // the points and the button state.
            Application.Current.Dispatcher.Invoke(action, findWallCornersInSnake(e.contour), e.postControl);
        }

        /// <summary>
        /// Returns false if the thread was never created or was already started, because
        /// Thread.Start throws in both cases.
        /// </summary>
        public bool Start()
        {
            try
            {
                snakeServerMainLoop.Start();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A thread that is no longer alive leaves nothing to do and gives true. A missing thread
        /// causes an exception, which gives false.
        /// </summary>
        public bool Stop()
        {
            try
            {
                if (snakeServerMainLoop.IsAlive)
                {
                    snakeServerMainLoop.Abort();
                    snakeServerMainLoop.Join();
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        public bool isRunning()
        {
            // Before CreateServer there is no thread, so this reports false.
            if (snakeServerMainLoop != null)
                return snakeServerMainLoop.IsAlive;

            return false;
        }
    }
}
