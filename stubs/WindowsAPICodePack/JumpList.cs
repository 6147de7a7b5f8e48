// Stands in for the Windows API Code Pack's taskbar jump list (Microsoft.WindowsAPICodePack.Taskbar),
// which is not served. The taskbar's jump list is a Windows shell feature that the stand-in does not
// reach: IsPlatformSupported is false off Windows, and callers check it first; on Windows, setting the
// application id and handing the list to the shell report "not supported".
using System;
using System.Collections.Generic;
using Microsoft.WindowsAPICodePack.Shell;

namespace Microsoft.WindowsAPICodePack.Taskbar
{
    public class TaskbarManager
    {
        private static readonly TaskbarManager instance = new TaskbarManager();

        public static bool IsPlatformSupported => OperatingSystem.IsWindowsVersionAtLeast(6, 1);

        public static TaskbarManager Instance => instance;

        /// <summary>The AppUserModelID the process's taskbar buttons and jump list are grouped under.</summary>
        public string ApplicationId
        {
            set => throw new PlatformNotSupportedException("The stand-in cannot set the taskbar's application id.");
        }
    }

    public abstract class JumpListTask
    {
    }

    public class JumpListLink : JumpListTask
    {
        public JumpListLink(string pathValue, string titleValue)
        {
            Path = pathValue;
            Title = titleValue;
        }

        public string Path { get; set; }

        public string Title { get; set; }

        public string Arguments { get; set; }

        public string WorkingDirectory { get; set; }

        public IconReference IconReference { get; set; }
    }

    public class JumpList
    {
        private readonly List<JumpListTask> userTasks = new List<JumpListTask>();

        private JumpList()
        {
        }

        public static JumpList CreateJumpList()
        {
            return new JumpList();
        }

        public void ClearAllUserTasks()
        {
            userTasks.Clear();
        }

        public void AddUserTasks(params JumpListTask[] tasks)
        {
            userTasks.AddRange(tasks);
        }

        /// <summary>Hands the tasks to the shell, which the stand-in does not reach.</summary>
        public void Refresh()
        {
            throw new PlatformNotSupportedException("The stand-in cannot hand the jump list to the Windows shell.");
        }
    }
}

namespace Microsoft.WindowsAPICodePack.Shell
{
    /// <summary>An icon inside a file: its path and resource index.</summary>
    public struct IconReference
    {
        public IconReference(string moduleName, int resourceId)
        {
            ModuleName = moduleName;
            ResourceId = resourceId;
        }

        public string ModuleName { get; set; }

        public int ResourceId { get; set; }
    }
}
