/*
 * Registers an NLog "asynctaskid" layout value that tags each log line with the current Task id,
 * or with a thread marker outside tasks. SetTaskName scopes a "[name]" value under "MainScope"
 * until it is disposed.
 */
using NLog;
using NLog.Config;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DorlaTor.Core.Misc
{
    public static class LoggingExtensions
    {
        static AsyncLocal<String> _currentTaskId;

        public static ISetupBuilder AddTaskId(this ISetupBuilder builder)
        {
            // Reinitialized on every setup so each configuration gets a fresh AsyncLocal.
            _currentTaskId = new();

            builder.SetupExtensions(ext => ext.RegisterLayoutRenderer("asynctaskid", (evt) =>
            {
                if (Task.CurrentId.HasValue)
                {
                    // The id is stored so that later logs from the same flow that run outside any
                    // task reuse it.
                    _currentTaskId.Value = Task.CurrentId.ToString();
                }
                else if (_currentTaskId.Value == null)
                {
                    // For example, managed thread 7 gives "tr7".
                    _currentTaskId.Value = $"tr{Thread.CurrentThread.ManagedThreadId}";
                }

                return _currentTaskId.Value;
            }));

            return builder;            
        }

        public static IDisposable SetTaskName(string taskName)
        {
            return MappedDiagnosticsLogicalContext.SetScoped("MainScope", $"[{taskName}]");
        }
    }
}
