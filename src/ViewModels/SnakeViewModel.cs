/*
 * Lets the user confirm four corner points on an image and hands them to another thread.
 * SnakeImagePath picks an image file; SnakeImageSource loads it, or the bundled start-up image
 * when no file is found. The SnakePoints getter seeds the four pixel corners of the loaded image
 * and enables the OK button. Clicking OK copies the points as integers into NewSnake and, when
 * SnakeBarrier has more than one participant, signals it and waits so a thread blocked on the same
 * barrier can read NewSnake.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using mibelia.Properties;
using Snakes.ImageHandling;

namespace mibelia.ViewModels
{
    public class SnakeViewModel : MIBELIAViewModelBase
    {
        private readonly DelegateCommand<string> _clickOnButtonCommand;
        
        public Contour _newSnake = new Contour();
        /// <summary>
        /// Starts with zero participants; other code has to add participants before OK will wait on
        /// it.
        /// </summary>
        public Barrier _snakeBarrier = new Barrier(0);
        private string _snakeImagePath = String.Empty;
        private bool _buttonEnabled = false;
        private string _sButtonOK = "OK";
       
        /// <summary>
        /// Static, so every SnakeViewModel instance shares and overwrites the same point
        /// collection.
        /// </summary>
        private static PointCollection _snakePoints = new PointCollection();

        public SnakeViewModel()
        {
            LabelText = "MIBELIA Snake Log";
            logger.Info("belteTro VR-Wall management utility\n\nWelcome.\n\n");
            _clickOnButtonCommand = new DelegateCommand<string>(s => 
            {
                ProcessButtonClick(s);
            }, s =>
                {
                    return ButtonEnabled;
                }
                );

        }

        #region properties
        public PointCollection SnakePoints
        {
            get
            {

                // Seeds corners only while fewer than four points exist, a path is set and the
                // path does not contain "VRWall"; once four points are in place, later reads
                // return them unchanged.
                if (_snakePoints?.Count < 4 && !String.IsNullOrEmpty(SnakeImagePath) && !SnakeImagePath.Contains("VRWall"))
                {
                    lock (_locker)
                    {
                        if (_snakePoints == null)
                            _snakePoints = new PointCollection();
                        else
                            _snakePoints.Clear();
                        BitmapImage bitmap = SnakeImageSource as BitmapImage;
                        // An image that does not load gives no corners, and OK stays disabled.
                        if (bitmap == null)
                            return _snakePoints;
                        // Pixel indices are zero-based, so a 1920 by 1080 image gives corners
                        // (0,0), (1919,0), (1919,1079) and (0,1079), clockwise from top-left.
                        int width = bitmap.PixelWidth - 1;
                        int height = bitmap.PixelHeight - 1;
                        _snakePoints.Add(new System.Windows.Point(0, 0));
                        _snakePoints.Add(new System.Windows.Point(width, 0));
                        _snakePoints.Add(new System.Windows.Point(width, height));
                        _snakePoints.Add(new System.Windows.Point(0, height));
                        ButtonEnabled = true;
                    }
                }
                return _snakePoints; 
            }
            set
            {
                lock (_locker)
                {
                    // Notification is raised after the lock is released, so handlers reading
                    // SnakePoints do not run while the lock is held.
                    _snakePoints = value;
                }
                OnPropertyChanged(new PropertyChangedEventArgs("SnakePoints"));
            }
        }
        public Contour NewSnake
        {
            get => _newSnake;
            set
            {
                lock (_locker)
                {
                    _newSnake = value;
                }
            }
        }
        public Barrier SnakeBarrier
        {
            get => _snakeBarrier;
            set
            {
                lock (_locker)
                {
                    _snakeBarrier = value;
                }
            }
        }

        /// <summary>
        /// Notifies SnakeImageSource too, so the bound image reloads; the points are reseeded only
        /// if fewer than four remain.
        /// </summary>
        public string SnakeImagePath
        {
            get => _snakeImagePath;
            set
            {
                lock (_locker)
                {
                    _snakeImagePath = value;
                }
                OnPropertyChanged(new PropertyChangedEventArgs("SnakeImagePath"));
                OnPropertyChanged(new PropertyChangedEventArgs("SnakeImageSource"));
            }
        }

        /// <summary>
        /// A new BitmapImage is created on each read; if the pack resource cannot be loaded an
        /// empty BitmapImage is returned.
        /// </summary>
        public ImageSource StartUpImage
        {
            get
            {
                BitmapImage _image = new BitmapImage();
                try
                {
                    Uri uriSource = new Uri("pack://application:,,,/Resources/miniVRWall.jpg", UriKind.RelativeOrAbsolute);
                    _image = new BitmapImage(uriSource);
                }
                catch
                {
                    // ignored
                }

                return _image;
            }
        }
        /// <summary>
        /// Returns the start-up image when the path is empty or no file exists there, and
        /// DependencyProperty.UnsetValue when the file fails to decode.
        /// </summary>
        public object SnakeImageSource
        {
            get
            {
                if (SnakeImagePath?.Length > 0)
                    if (File.Exists(SnakeImagePath))
                    {
                        BitmapImage _image = new BitmapImage();
                        
                        try
                        {
                            _image.BeginInit();
                            // OnLoad reads the whole file at EndInit so it is not left open, and
                            // IgnoreImageCache makes a changed file at the same path load fresh.
                            _image.CacheOption = BitmapCacheOption.OnLoad;
                            _image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                            // The full path of the file that File.Exists found, relative to the
                            // working folder or rooted.
                            _image.UriSource = new Uri(Path.GetFullPath(_snakeImagePath), UriKind.Absolute);
                            _image.EndInit();
                        }
                        catch
                        {
                            return DependencyProperty.UnsetValue;
                        }

                        return _image;
                    }
                return StartUpImage;
            }
        }

        public DelegateCommand<string> ClickOnButtonCommand => _clickOnButtonCommand;

        public bool ButtonEnabled
        {
            get => _buttonEnabled; 
            set
            { 
                lock (_locker)
                {
                    _buttonEnabled = value;
                    if (_clickOnButtonCommand != null)
                        _clickOnButtonCommand.RaiseCanExecuteChanged();
                    OnPropertyChanged(new PropertyChangedEventArgs("ButtonEnabled"));
                }
            }
        }

        #endregion properties

        #region methods

        /// <summary>
        /// Buttons are disabled before anything else; a caption other than SButtonOK leaves them
        /// disabled. Points are truncated to int, so (12.7, 3.2) becomes (12, 3), and SignalAndWait
        /// blocks this caller until every barrier participant has signalled.
        /// </summary>
        private void ProcessButtonClick(string buttonContent)
        {
            ButtonEnabled = false;
            
            if (buttonContent == SButtonOK)
            {
                NewSnake.Clear();
                for (int i = 0; i < SnakePoints.Count; ++i)
                {
                    NewSnake.AddPoint((int)SnakePoints[i].X, (int)SnakePoints[i].Y);
                }
                if (SnakeBarrier.ParticipantCount > 1)
                    SnakeBarrier.SignalAndWait();

            }

        }

        /// <summary>
        /// Repeats the OK steps: rebuild NewSnake from SnakePoints, then release the waiting thread
        /// through the barrier.
        /// </summary>
        private void processOK(PointCollection _newSnake)
        {
            ButtonEnabled = false;
            NewSnake.Clear();
            for (int i = 0; i < SnakePoints.Count; ++i)
            {
                NewSnake.AddPoint((int)SnakePoints[i].X, (int)SnakePoints[i].Y);
            }

            if (SnakeBarrier.ParticipantCount > 1)
                SnakeBarrier.SignalAndWait();

        }

        /// <summary>
        /// Caption and lookup key together: ProcessButtonClick acts only when the clicked button
        /// passes this exact text.
        /// </summary>
        public string SButtonOK
        {
            get => _sButtonOK;
            set
            {
                lock (_locker)
                {
                    _sButtonOK = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SButtonOK"));
                }
            }
        }

        #endregion methods
    }
}
