/*
 * Maintains the Windows taskbar jump list, giving each page type its own set of user tasks.
 * Initialize sets the taskbar application id and builds the page-type map, which holds one entry:
 * a sign-out link for MainPage. RefreshJumpList later rebuilds the list for the page being shown.
 * Initialize has to run first, because the refresh reads the map it fills.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.WindowsAPICodePack.Taskbar;
using NLog;
using DorlaTor.Core;
using DorlaTor.Views;

namespace JumpLists
{
    public static class JumpListManager
    {
        private static Logger Logger = LogManager.GetCurrentClassLogger();
        private static Dictionary<Type, JumpListTask[]> tasksByPageType;
        private static JumpListLink signOutLink;

        public static void Initialize(string applicationId)
        {
            if (!TaskbarManager.IsPlatformSupported)
                return;
            try
            {
                TaskbarManager.Instance.ApplicationId = applicationId;
                // The link relaunches the application's own executable with the sign-out argument.
                // It uses the executable's folder as working directory and its first icon.
                signOutLink = new JumpListLink(DorlaTorProcess.ExePath, "Sign Out")
                {
                    Arguments = JumpListArguments.SignOut,
                    WorkingDirectory = DorlaTorProcess.ExeDir,
                    IconReference = new IconReference(DorlaTorProcess.ExePath,0)
                };
                tasksByPageType = new Dictionary<Type, JumpListTask[]>
                {
                    {
                        typeof(MainPage),
                        new JumpListTask[]
                        {
                            signOutLink
                        }
                    }
                };
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Unexpected exception while initiating jumplists.");
            }
        }

        public static void RefreshJumpList(Page page)
        {
            if (page == null || !TaskbarManager.IsPlatformSupported)
                return;
            // The rebuild is queued on the WPF dispatcher and runs later on the UI thread. The
            // caller does not wait for it.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    var jumpList = JumpList.CreateJumpList();
                    // Tasks are cleared first, so a page with no entry ends up with an empty task
                    // list after Refresh instead of keeping the previous page's tasks.
                    jumpList.ClearAllUserTasks();
                    JumpListTask[] value;
                    // The lookup uses the exact runtime type, so a subclass of a mapped page gets
                    // no tasks. If Initialize never built the map, this throws and the catch below
                    // logs it.
                    if (!tasksByPageType.TryGetValue(page.GetType(), out value))
                    {
                        jumpList.Refresh();
                    }
                    else
                    {
                        jumpList.AddUserTasks(value);
                        jumpList.Refresh();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex,
                        "Unexpected exception while trying to recreate jumplist for the page " +
                        page.GetType().Name);
                }
            }));
        }
    }
}
