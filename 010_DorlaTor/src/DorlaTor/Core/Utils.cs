using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using DorlaTor.Core.Extensions;

namespace DorlaTor.Core
{
    /// <summary>
    /// Small facts about the running program that several parts ask for: its version, the name of
    /// the service it runs as, the UI executable, a free local port.
    /// </summary>
    public static class Utils
    {
        /// <summary>Platform tag sent with the version to the backend ("win_1.2.3.4").</summary>
        public static string OsPlatformPrefix => "win";

        /// <summary>The backend environment the agent talks to (ConfigurationManager's).</summary>
        public static string CurrentEnvironment => ConfigurationManager.CurrentEnvironment;

        public static Version GetCurrentAppVersion => (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;

        /// <summary>
        /// Each service program runs, installs and stops the service named after its own
        /// executable: "Zenrora.Service" for the agent, "Zenrora.HelperService" for the helper,
        /// "Zenrora.VpnHost" for the tunnel host, the same names DorlaTorProcess gives their
        /// installers (MainServiceName, HelperServiceName, VpnHostServiceName).
        /// </summary>
        public static string GetDefaultServiceName()
        {
            return DorlaTorProcess.ExeName;
        }

        public static string GetUiExePath()
        {
            return DorlaTorProcess.UiExePath;
        }

        /// <summary>
        /// Opens the page in the signed-in user's session (the service has no window of its own):
        /// the user's browser, through the shell. False when it could not be started.
        /// </summary>
        public static bool OpenEmbeddedBrowserForUrl(string url)
        {
            string explorer = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows), "explorer.exe");
            return explorer.StartProcessAsCurrentUser("\"" + url + "\"");
        }

        /// <summary>
        /// The first port in [from, to] that a listener on the loopback address can bind.
        /// </summary>
        public static int GetFreePort(int from, int to)
        {
            for (int port = from; port <= to; port++)
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                try
                {
                    listener.Start();
                    return port;
                }
                catch (SocketException)
                {
                }
                finally
                {
                    listener.Stop();
                }
            }

            throw new InvalidOperationException($"No free TCP port between {from} and {to}");
        }

        /// <summary>Splits a text into its lines, empty lines included.</summary>
        public static string[] TextToArray(string text)
        {
            return text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        }
    }
}
