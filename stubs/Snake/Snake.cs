// Stand-in for the Snake server library, a separate product that this program drives through
// MIBELIASnakeServer. It does no image processing: a client sends the path of a camera image and
// the outline already found in it, the operator confirms the wall's corners in the Snake view, and
// the confirmed points go back to the client. The line protocol is described in the README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Snakes.ImageHandling;

namespace Snakes.ImageHandling
{
    public class ContourPoint
    {
        public int X;
        public int Y;

        public ContourPoint(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    public class Contour
    {
        public List<ContourPoint> points = new List<ContourPoint>();

        public int Count()
        {
            return points.Count;
        }

        public void Clear()
        {
            points.Clear();
        }

        public void AddPoint(int x, int y)
        {
            points.Add(new ContourPoint(x, y));
        }

        /// <summary>
        /// The mean of all points; (0, 0) for an empty contour.
        /// </summary>
        public ContourPoint GetMidPoint()
        {
            if (points.Count == 0)
                return new ContourPoint(0, 0);
            return new ContourPoint((int)points.Average(p => p.X), (int)points.Average(p => p.Y));
        }
    }
}

namespace Snake
{
    public class LogEventArgs : EventArgs
    {
        public string message;
    }

    public class ImagePathEventArgs : EventArgs
    {
        public string imagePath;
    }

    public class SnakeEventArgs : EventArgs
    {
        public Contour contour;
        public bool postControl;
    }

    public class SnakeServer
    {
        /// <summary>
        /// Shared with the Snake view, whose OK button signals it.
        /// </summary>
        public Barrier snakeBarrier;

        /// <summary>
        /// Filled by the Snake view with the confirmed points before it signals the barrier.
        /// </summary>
        public Contour newSnake;

        public event EventHandler<LogEventArgs> logChanged;
        public event EventHandler<ImagePathEventArgs> imagePathChanged;
        public event EventHandler<SnakeEventArgs> snakeChanged;

        private TcpListener _listener;

        public bool InitServer(string ip, int port)
        {
            try
            {
                _listener = new TcpListener(IPAddress.Parse(ip), port);
                _listener.Start();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Serves one request at a time until the thread is aborted. Waiting is done in short
        /// sleeps and bounded reads, so an abort is not held up by a blocking socket call.
        /// </summary>
        public void MainLoop()
        {
            try
            {
                while (true)
                {
                    if (!_listener.Pending())
                    {
                        Thread.Sleep(100);
                        continue;
                    }
                    using (TcpClient client = _listener.AcceptTcpClient())
                    {
                        client.ReceiveTimeout = 2000;
                        try
                        {
                            serve(client);
                        }
                        catch (IOException e)
                        {
                            log($"Snake client dropped: {e.Message}\n");
                        }
                        catch (FormatException e)
                        {
                            log($"Snake request not understood: {e.Message}\n");
                        }
                    }
                }
            }
            finally
            {
                _listener.Stop();
            }
        }

        /// <summary>
        /// A request is two lines: the image path, then the outline as "x,y" pairs separated by
        /// spaces. The answer is one line of the confirmed points in the same form.
        /// </summary>
        private void serve(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            StreamReader reader = new StreamReader(stream, Encoding.ASCII);
            string imagePath = reader.ReadLine();
            string outline = reader.ReadLine();
            if (outline == null)
                return;

            Contour contour = new Contour();
            foreach (string pair in outline.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] xy = pair.Split(',');
                contour.AddPoint(int.Parse(xy[0]), int.Parse(xy[1]));
            }

            log($"Snake of {contour.Count()} points received for {imagePath}\n");
            imagePathChanged?.Invoke(this, new ImagePathEventArgs { imagePath = imagePath });

            // The server's and the view's participants: the view's OK signals only while the
            // barrier has more than one.
            snakeBarrier.AddParticipants(2);
            snakeChanged?.Invoke(this, new SnakeEventArgs { contour = contour, postControl = true });
            snakeBarrier.SignalAndWait();
            snakeBarrier.RemoveParticipants(2);

            string answer = string.Join(" ", newSnake.points.Select(p => $"{p.X},{p.Y}"));
            log($"Confirmed snake: {answer}\n");
            byte[] bytes = Encoding.ASCII.GetBytes(answer + "\n");
            stream.Write(bytes, 0, bytes.Length);
        }

        private void log(string message)
        {
            logChanged?.Invoke(this, new LogEventArgs { message = message });
        }
    }
}
