/*
 * Shows custom balloons from a tray TaskbarIcon while tracking at most one "current" popup, namely
 * the last balloon shown whose DataContext is a PopupContext. Every method locks on one shared
 * object. A tracked popup blocks CloseBalloonSafely, and lower-priority balloons cannot replace
 * it. It stops being current when ClosePopupOfType closes it or when its element unloads.
 */
using Hardcodet.Wpf.TaskbarNotification;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace DorlaTor.TaskbarIconExtensions
{
    public static class TaskbarIconPopupExtensions
    {
        #region Constants and Fields

        private static readonly object syncRoot = new object();

        /// <summary>
        /// The FrameworkElement of the tracked balloon, or null when none is tracked.
        /// </summary>
        private static FrameworkElement currentPopupElement;

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Leaves the balloon open while a PopupContext balloon is current, so only untracked
        /// balloons are closed through here.
        /// </summary>
        public static void CloseBalloonSafely(this TaskbarIcon icon)
        {
            lock (syncRoot)
            {
                if (GetCurrentPopupContext() != null)
                {
                    return;
                }

                icon.CloseBalloon();
            }
        }

        /// <summary>
        /// Closes the current popup only if its context is a TContext. It expects the tracked
        /// element's parent to be the Popup hosting it.
        /// </summary>
        internal static void ClosePopupOfType<TContext>(this TaskbarIcon icon)
            where TContext : PopupContext
        {
            lock (syncRoot)
            {
                if (GetCurrentPopupContext() is TContext)
                {
                    ((Popup)currentPopupElement.Parent).IsOpen = false;
                    currentPopupElement = null;
                }
            }
        }

        /// <summary>
        /// A new balloon is dropped when a tracked one is showing and the new one either has no
        /// PopupContext or has a lower BaloonPriority. Equal or higher priority replaces it. The
        /// balloon is placed relative to the top-right corner of the work area, by default 20
        /// pixels down and 20 pixels left.
        /// </summary>
        public static void ShowPopupBalloon(this TaskbarIcon icon, UIElement balloon, PopupAnimation animation, int? timeout = null, int topOffset = 20, int rightOffset = 20)
        {
            lock (syncRoot)
            {
                PopupContext newContext = null;
                if (balloon is FrameworkElement c)
                {
                    newContext = c.DataContext as PopupContext;
                }

                PopupContext currentContext = GetCurrentPopupContext();
                if (currentContext != null && (newContext == null || newContext.BaloonPriority < currentContext.BaloonPriority))
                {
                    return;
                }

                TaskbarIcon.GetCustomPopupPosition getPos = null;
                // One-shot position callback: on its first use it removes itself from the icon, if
                // it is still installed, so later balloons go back to default placement.
                getPos = () =>
                  {
                      if (icon.CustomPopupPosition == getPos)
                      {
                          icon.CustomPopupPosition = null;
                      }

                      return new Hardcodet.Wpf.TaskbarNotification.Interop.Point {
                                     Y = (int)(SystemParameters.WorkArea.Top + topOffset),
                                     X = (int)(SystemParameters.WorkArea.Right - rightOffset),
                                 };
                  };

                icon.CustomPopupPosition = getPos;
                icon.ShowCustomBalloon(balloon, animation, timeout);

                // Only balloons with a PopupContext become current. The Unloaded handler later
                // clears the field when the element goes away.
                if (newContext != null && balloon is FrameworkElement frameworkElement)
                {
                    frameworkElement.Unloaded += OnPopupElementUnloaded;
                    currentPopupElement = frameworkElement;
                }
            }
        }
        #endregion

        #region Methods

        private static PopupContext GetCurrentPopupContext()
        {
            return currentPopupElement?.DataContext as PopupContext;
        }

        /// <summary>
        /// Unsubscribes first, so each element is handled once. The field is cleared only if this
        /// element is still the current one, which keeps a newer balloon from being lost.
        /// </summary>
        private static void OnPopupElementUnloaded(object sender, RoutedEventArgs e)
        {
            ((FrameworkElement)sender).Unloaded -= OnPopupElementUnloaded;
            lock (syncRoot)
            {
                if (sender == currentPopupElement)
                {
                    currentPopupElement = null;
                }
            }
        }
        #endregion
    }
}
