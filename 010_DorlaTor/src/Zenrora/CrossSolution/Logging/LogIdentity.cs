using System.Text;
using NLog;

namespace Zenrora.CrossSolution.Logging
{
    // Compact connection-context prefix for the LOGIN/LOGOUT/VPN CONNECT/VPN DISCONNECT/UPDATE flows.
    // Reads connection metadata from NLog Global Diagnostics Context,
    // renders a fixed-order, well-named tag inside the call-site message body when present:
    //   LOGIN:: UserId: ... :: DeviceId: ... :: ServiceId: ... :: NetworkId: ... :: Protocol: ... :: Private IP: ... :: <body>
    // Components opt in by prepending Login()/Logout()/Connect()/Disconnect() to the message body at
    // discrete flow start/end points.
    public static class LogIdentity
    {
        public static string Login(int step = 0) => Build("LOGIN", step);
        public static string Logout(int step = 0) => Build("LOGOUT", step);
        public static string Connect(int step = 0) => Build("VPN CONNECT", step);
        public static string Disconnect(int step = 0) => Build("VPN DISCONNECT", step);
        public static string Update(int step = 0) => Build("UPDATE", step);

        // Snapshot of the current connection context (no flow / step prefix), so a single log line
        // is self-contained for offline triage.
        public static string Snapshot() => Build(null, 0);

        private static string Build(string flow, int step)
        {
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(flow))
            {
                // Flow and step only appear when a flow name is given, so Snapshot starts directly
                // with the fields.
                sb.Append(flow).Append(":: ");
                // Step 0 or negative means no step tag, e.g. Login(2) gives "LOGIN:: Step #2::
                // ...".
                if (step > 0)
                    sb.Append("Step #").Append(step).Append(":: ");
            }

            // Fixed canonical order. Empty values are skipped (no label).
            AppendField(sb, "UserId", "UserId");
            AppendField(sb, "DeviceId", "DeviceId");
            AppendField(sb, "ServiceId", "ServiceId");
            AppendField(sb, "NetworkId", "NetworkId");
            // The label differs from the diagnostics key here and for Private IP; the key must
            // match what the context stores.
            AppendField(sb, "Protocol", "ServiceType");
            AppendField(sb, "Private IP", "ClientAddress");

            return sb.ToString();
        }

        private static void AppendField(StringBuilder sb, string label, string key)
        {
            string value = GlobalDiagnosticsContext.Get(key);
            if (string.IsNullOrEmpty(value))
                return;
            // Every field ends with " :: ", so the call site's message body follows directly after
            // the last field.
            sb.Append(label).Append(": ").Append(value).Append(" :: ");
        }
    }
}
