/*
 * Keeps the Windows taskbar jump list in step with the current page. Once initialised, a fixed
 * table maps page types to the user tasks they offer; only MainPage appears in it, offering a Sign
 * Out link that relaunches the executable with a sign-out argument. On platforms without taskbar
 * support, both methods return at once, and failures are logged as warnings instead of being
 * thrown.
 */
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.WindowsAPICodePack.Taskbar;
using NLog;
using DorlaTor.Core;
using DorlaTor.Views;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DorlaTor.Taskbar
{
    public static class JumpListManager
    {
        #region Constants and Fields

        private static NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Filled only by InitializeJumpLists. Until then it is null, and a refresh fails inside
        /// its try block, which logs a warning.
        /// </summary>
        private static Dictionary<Type, JumpListTask[]> pageJumpListTasks;

        private static JumpListLink signOutLink;

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Must run before any RefreshJumpListForPage call, so that the application id and the task
        /// table exist.
        /// </summary>
        public static void InitializeJumpLists(string applicationId)
        {
            if (!TaskbarManager.IsPlatformSupported)
            {
                return;
            }

            try
            {
                TaskbarManager.Instance.ApplicationId = applicationId;
                signOutLink = new JumpListLink(DorlaTorProcess.ExePath, "Sign Out")
                                 {
                                     Arguments = JumpListArguments.SignOut, 
                                     WorkingDirectory = DorlaTorProcess.ExeDir, 
                                     IconReference = new IconReference(DorlaTorProcess.ExePath, 0)
                                 };
                pageJumpListTasks = new Dictionary<Type, JumpListTask[]> { { typeof(MainPage), new JumpListTask[] { signOutLink } } };
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Unexpected exception while initiating jumplists.");
            }
        }

        /// <summary>
        /// Queued on the UI dispatcher, so the jump list is rebuilt asynchronously. User tasks are
        /// always cleared first, so a page without an entry in the table leaves an empty task list
        /// instead of the previous page's tasks.
        /// </summary>
        public static void RefreshJumpListForPage(Page page)
        {
            if (page == null || !TaskbarManager.IsPlatformSupported)
            {
                return;
            }

            Application.Current.Dispatcher.BeginInvoke(
                (Action)(() =>
                    {
                        try
                        {
                            JumpList jumpList = JumpList.CreateJumpList();
                            jumpList.ClearAllUserTasks();
                            if (!pageJumpListTasks.TryGetValue(page.GetType(), out var jumpListTasks))
                            {
                                jumpList.Refresh();
                                return;
                            }

                            jumpList.AddUserTasks(jumpListTasks);
                            jumpList.Refresh();
                        }
                        catch (Exception e)
                        {
                            Logger.Warn(e, "Unexpected exception while trying to recreate jumplist for the page " + page.GetType().Name);
                        }
                    }));
        }

        #endregion
    }
}
