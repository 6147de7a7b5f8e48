/*
 * Shows custom balloons on a TaskbarIcon near the top right of the work area. It tracks at most
 * one balloon, and only one whose data context implements ITrayBalloonSettings. The tracked
 * element lives in a static field guarded by syncRoot, which the priority check, hiding by type
 * and closing all read. The field is cleared when that element unloads or is hidden by type.
 * Balloons without such a data context are shown but never tracked.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using Hardcodet.Wpf.TaskbarNotification;
using Notifications;
using System.Runtime.CompilerServices;
using Point = Hardcodet.Wpf.TaskbarNotification.Interop.Point;

namespace Taskbar
{
    public static class TaskbarBalloonExtensions
    {
        private static readonly object syncRoot = new object();
        /// <summary>
        /// Holds the most recently shown tracked balloon element, or null when none is tracked.
        /// </summary>
        private static FrameworkElement currentBalloon;

        #region Public methods
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CloseBalloonSafely(this TaskbarIcon tbi)
        {
            lock (syncRoot)
            {
                // The balloon is closed only when no tracked item is showing, so a tracked balloon
                // is not removed by this call.
                if (GetCurrentItem() != null)
                {
                    return;
                }
                tbi.CloseBalloon();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void HidePopupIfOfType<TItem>(this TaskbarIcon tbi) where TItem : ITrayBalloonSettings
        {
            lock (syncRoot)
            {
                if (GetCurrentItem() is TItem)
                {
                    ((Popup)currentBalloon.Parent).IsOpen = false;
                    currentBalloon = null;
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ShowBalloonAt(this TaskbarIcon tbi, UIElement content, PopupAnimation animation, int? timeout = null, int topOffset = 20, int rightOffset = 20)
        {
            lock (syncRoot)
            {
                ITrayBalloonSettings newItem = null;
                FrameworkElement frameworkElement = content as FrameworkElement;
                if (frameworkElement != null)
                {
                    newItem = (frameworkElement.DataContext as ITrayBalloonSettings);
                }

                ITrayBalloonSettings currentItem = GetCurrentItem();
                if (currentItem != null)
                {
                    // Content without an ITrayBalloonSettings never displaces a tracked balloon; a
                    // lower-priority item is dropped, and equal priority replaces.
                    if (newItem == null || newItem.BaloonPriority < currentItem.BaloonPriority)
                    {
                        return;
                    }
                }

                TaskbarIcon.GetCustomPopupPosition getPos = null;
                // The position callback removes itself on first use, so only this balloon gets the
                // custom position. For example, a work area whose right edge is 1920, with default
                // offsets, gives X 1900 and Y equal to the work-area top plus 20.
                getPos = (() =>
                {
                    if (tbi.CustomPopupPosition == getPos)
                    {
                        tbi.CustomPopupPosition = null;
                    }
                    return new Point
                    {
                        Y = (int)(SystemParameters.WorkArea.Top + topOffset),
                        X = (int)(SystemParameters.WorkArea.Right - rightOffset)
                    };
                });
                tbi.CustomPopupPosition = getPos;
                tbi.ShowCustomBalloon(content, animation, timeout);
                if (newItem != null)
                {
                    // Only balloons with settings are tracked. The Unloaded handler clears the
                    // field once the element leaves the visual tree.
                    frameworkElement.Unloaded += OnBalloonUnloaded;
                    currentBalloon = frameworkElement;
                }
            }
        }
        #endregion


        #region Private Methods
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static ITrayBalloonSettings GetCurrentItem()
        {
            if (currentBalloon == null)
            {
                return null;
            }
            return currentBalloon.DataContext as ITrayBalloonSettings;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OnBalloonUnloaded(object sender, RoutedEventArgs e)
        {
            FrameworkElement frameworkElement = (FrameworkElement)sender;
            frameworkElement.Unloaded -= OnBalloonUnloaded;
            lock (syncRoot)
            {
                // A newer balloon may already have replaced this one, so the field is cleared only
                // if it still points to the sender.
                if (sender == currentBalloon)
                {
                    currentBalloon = null;
                }
            }
        }
        #endregion
    }
}
