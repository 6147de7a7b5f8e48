using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;

namespace DorlaTor.Core.Extensions
{
    /// <summary>A running process as the agent's session handling sees it.</summary>
    public interface IProcess : IDisposable
    {
        int Id { get; }

        SecurityIdentifier OwnerSid();

        void Kill();

        bool WaitForExit(int milliseconds);
    }

    /// <summary>ProcessExtensions as a service, so the agent's classes can be given another one.</summary>
    public interface IProcessExtensions
    {
        bool StartProcessAsCurrentUser(string appPath, string cmdLine = null, string workDir = null, bool interactive = true);

        IEnumerable<IProcess> GetProcessesByName(string name);
    }

    /// <summary>IProcessExtensions over ProcessExtensions and System.Diagnostics.Process.</summary>
    public class ProcessExtensionsInstance : IProcessExtensions
    {
        public bool StartProcessAsCurrentUser(string appPath, string cmdLine = null, string workDir = null, bool interactive = true)
        {
            return appPath.StartProcessAsCurrentUser(cmdLine, workDir, interactive);
        }

        public IEnumerable<IProcess> GetProcessesByName(string name)
        {
            return Process.GetProcessesByName(name).Select(p => (IProcess)new ProcessHandle(p));
        }

        private sealed class ProcessHandle : IProcess
        {
            private readonly Process process;

            public ProcessHandle(Process process)
            {
                this.process = process;
            }

            public int Id => process.Id;

            public SecurityIdentifier OwnerSid() => process.OwnerSid();

            public void Kill() => process.Kill();

            public bool WaitForExit(int milliseconds) => process.WaitForExit(milliseconds);

            public void Dispose() => process.Dispose();
        }
    }
}
