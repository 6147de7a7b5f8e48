using System;
using NLog;
using Zenrora.CrossSolution.Logging;

namespace DorlaTor.Core.Misc
{
    /// <summary>
    /// Logs the steps of the LOGIN, LOGOUT, VPN CONNECT, VPN DISCONNECT and UPDATE flows with the
    /// connection context in front (LogIdentity: "LOGIN:: Step #7:: UserId: ... :: message").
    /// LoggerDetails sets that context, which LogIdentity reads from the NLog global diagnostics
    /// context.
    /// </summary>
    public static class BasicLogger
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static Details LoggerDetails { get; } = new Details();

        public static void StartFlow(string flow)
        {
            Logger.Info(Prefix(flow, 0) + "Start");
        }

        public static void FinishFlow(string flow)
        {
            Logger.Info(Prefix(flow, 0) + "Finish");
        }

        public static void Info(string flow, int step, string message)
        {
            Logger.Info(Prefix(flow, step) + message);
        }

        public static void Debug(string flow, string message)
        {
            Logger.Debug(Prefix(flow, 0) + message);
        }

        public static void Error(string flow, int step, string message, string stackTrace = null)
        {
            Logger.Error(Prefix(flow, step) + message + (stackTrace == null ? string.Empty : Environment.NewLine + stackTrace));
        }

        private static string Prefix(string flow, int step)
        {
            switch (flow)
            {
                case "LOGIN": return LogIdentity.Login(step);
                case "LOGOUT": return LogIdentity.Logout(step);
                case "VPN CONNECT": return LogIdentity.Connect(step);
                case "VPN DISCONNECT": return LogIdentity.Disconnect(step);
                case "UPDATE": return LogIdentity.Update(step);
                default: return flow + ":: " + (step > 0 ? $"Step #{step}:: " : string.Empty) + LogIdentity.Snapshot();
            }
        }

        /// <summary>The connection context, kept in the NLog global diagnostics context.</summary>
        public class Details
        {
            public string UserId
            {
                get => GlobalDiagnosticsContext.Get("UserId");
                set => GlobalDiagnosticsContext.Set("UserId", value);
            }

            public string DeviceId
            {
                get => GlobalDiagnosticsContext.Get("DeviceId");
                set => GlobalDiagnosticsContext.Set("DeviceId", value);
            }

            public string ServiceId
            {
                get => GlobalDiagnosticsContext.Get("ServiceId");
                set => GlobalDiagnosticsContext.Set("ServiceId", value);
            }

            public string ClientAddress
            {
                get => GlobalDiagnosticsContext.Get("ClientAddress");
                set => GlobalDiagnosticsContext.Set("ClientAddress", value);
            }
        }
    }
}
