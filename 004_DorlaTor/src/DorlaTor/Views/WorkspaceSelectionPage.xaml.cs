/*
 * Page that plays a looping loader animation from numbered pack images. The constructor loads all
 * frames up front. When the animated image's visibility changes, a 30 ms DispatcherTimer starts
 * swapping frames. Unloading stops the timer, detaches handlers and frees the frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DorlaTor.SkinManagement;
using ImageLoading;
using ImageLoader = ImageLoading.ImageLoader; // not the service hub's ImageLoading2.ImageLoader

namespace DorlaTor.Views {
    /// <summary>
    /// Interaction logic for WorkspaceSelectionPage.xaml
    /// </summary>
    public partial class WorkspaceSelectionPage : Page {
        private List<BitmapImage> _images;
        /// <summary>
        /// Index of the next frame to show, wrapped back to zero in Timer_Tick.
        /// </summary>
        private int imageCounter;
        private DispatcherTimer timer;

        public WorkspaceSelectionPage ()
        {
            _images = new List<BitmapImage> ();
            timer = new DispatcherTimer ();

            LoadImages ();

            Title = SkinManager.Default.AppDispNameShort;

            Application.Current.MainWindow.SizeToContent = SizeToContent.WidthAndHeight;

            InitializeComponent ();

            Unloaded += WorkspaceSelectionPage_Unloaded;
        }

        private void LoadImages ()
        {
            try {
                int counter = 0;
                while (true) {
                    // Frames are read in order from 0 until a load returns null.
                    BitmapImage bmp = ImageLoader.LoadPackImage (String.Format ("/Images/LoaderAnimation/Loader Torsadex FOR PNG_{0}.png", counter));

                    if (bmp == null) {
                        break;
                    }

                    _images.Add (bmp);
                    counter++;
                }
            } catch (IOException) {
                Console.WriteLine ("All files for the loader animation loaded");
            }
        }

        private void AnimatedImage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_images.Count == 0)
                return;

            // A 30 ms interval is roughly 33 frames per second.
            timer.Interval = TimeSpan.FromMilliseconds(30);
            // Removing before adding keeps Timer_Tick attached only once, however often visibility
            // changes.
            timer.Tick -= Timer_Tick;
            timer.Tick += Timer_Tick;
            timer.Start();
        }

        private void Timer_Tick (object sender, EventArgs e)
        {
            // With 3 frames, frames 0, 1 and 2 are shown, then the counter reaches 3 and wraps to
            // 0.
            if (imageCounter == _images.Count) {
                imageCounter = 0;
            }
            animatedImage.Source = _images [imageCounter];
            imageCounter++;
        }

        private void WorkspaceSelectionPage_Unloaded (object sender, RoutedEventArgs e)
        {
            timer.Stop ();
            timer.Tick -= Timer_Tick;
            this.animatedImage.IsVisibleChanged -= AnimatedImage_IsVisibleChanged;
            this.Unloaded -= this.WorkspaceSelectionPage_Unloaded;
            // The timer is already stopped above, so Timer_Tick cannot index the emptied list.
            _images.Clear();
        }
    }
}
