// Stands in for Hardcodet.Wpf.TaskbarNotification.TaskbarIcon (Hardcodet NotifyIcon for WPF, not served).
// A tray icon that shows WPF content in a balloon popup; here the popup opens at the position the
// CustomPopupPosition callback gives, or at the mouse.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : FrameworkElement
    {
        public delegate Interop.Point GetCustomPopupPosition();

        private Popup balloon;

        /// <summary>Where the next balloon opens, in screen pixels; null opens it at the mouse.</summary>
        public GetCustomPopupPosition CustomPopupPosition { get; set; }

        public void ShowCustomBalloon(UIElement balloonContent, PopupAnimation animation, int? timeout)
        {
            CloseBalloon();
            var popup = new Popup { AllowsTransparency = true, PopupAnimation = animation, StaysOpen = true };
            GetCustomPopupPosition position = CustomPopupPosition;
            if (position != null)
            {
                Interop.Point p = position();
                popup.Placement = PlacementMode.AbsolutePoint;
                popup.HorizontalOffset = p.X;
                popup.VerticalOffset = p.Y;
            }
            else
            {
                popup.Placement = PlacementMode.Mouse;
            }
            // The content's Parent is the Popup, as callers expect when they close it.
            popup.Child = balloonContent;
            balloon = popup;
            popup.IsOpen = true;
            if (timeout.HasValue)
            {
                var timer = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(timeout.Value) };
                timer.Tick += (s, e) =>
                {
                    timer.Stop();
                    if (balloon == popup)
                    {
                        CloseBalloon();
                    }
                };
                timer.Start();
            }
        }

        public void CloseBalloon()
        {
            if (balloon == null)
            {
                return;
            }
            balloon.IsOpen = false;
            balloon.Child = null;
            balloon = null;
        }
    }
}

namespace Hardcodet.Wpf.TaskbarNotification.Interop
{
    /// <summary>A screen position in pixels.</summary>
    public struct Point
    {
        public int X;
        public int Y;
    }
}
