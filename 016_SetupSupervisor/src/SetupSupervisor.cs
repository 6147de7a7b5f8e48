/*
 * Acts as a setup action helper: Main reads /UILevel= and /Action=, exits with 0 at once for
 * commit and rollback, and otherwise passes both to Manage. Manage starts the executable chosen by
 * the action and waits for it. For uninstall, it then waits on a second process whose name starts
 * with "Un_" and returns that exit code. Any exception in Manage becomes -1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using System.Linq;

namespace SetupSupervisor
{
    public static class ProcessExtensions
    {
        /// <summary>
        /// The process is disposed after ExitCode is read, so it can't be used afterwards; a null
        /// process throws here, which Manage's uninstall branch catches.
        /// </summary>
        public static int WaitForExitCode(this Process process)
        {
            using (process)
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public static Process Find(string processName)
        {
            // Returns the first process whose name starts with the prefix, or null if none does.
            return Process.GetProcesses().FirstOrDefault(p => p.ProcessName.StartsWith(processName));
        }

    }

    internal class Program
    {
        private static void Main(string[] args)
        {
            Console.WriteLine(Environment.CommandLine);
            foreach (var arg in args)
            {
                Console.WriteLine(arg);
            }

            // Both arguments must be present and the UI level must be an integer, or Main throws.
            var uiLevel = int.Parse(args.First(a => a.StartsWith("/UILevel=")).Replace("/UILevel=", ""));

            var action = args.First(a => a.StartsWith("/Action=")).Replace("/Action=", "");
            switch (action){
                case "commit":
                case "rollback":
                    Environment.Exit(0);
                    break;
            }
            var result = Manage(action, uiLevel);
            Console.WriteLine(result);
            Environment.Exit(result);
        }

        private static string GetDirectoryPath(string action)
        {
            switch (action)
            {
                case "uninstall":
                    // Uninstall finds its directory in the registry; every other action uses this
                    // assembly's directory.
                    var reg = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Zenrora");
                    return reg.GetValue("inst_dir").ToString();
                default: 
                    return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    
            }
        }

        private static string GetExecutableName(string action)
        {
            switch (action)
            {
                case "uninstall":
                    return "Uninstall.exe";
                default: 
                    return "Zenrora.exe";
                    
            }
        }

        public static string GetExecutablePath(string action)
        {
            
            var exeDir = GetDirectoryPath(action);
            var exeName = GetExecutableName(action);
            return Path.Combine(exeDir, exeName);
        }



        private static int Manage(string action, int uiLevel)
        { 
            try
            {
                // A level below 3, such as 2, passes /S; a level of 3 or more passes no arguments.
                var flag = uiLevel < 3 ? "/S" : null;
                var exePath = GetExecutablePath(action);
                var uninstallResult = Process.Start(exePath, flag).WaitForExitCode();
                Console.WriteLine(action);
                switch (action) {
                    case "uninstall":
                        try
                        {
                            // The pause gives the uninstaller time to start the "Un_" process
                            // before the search.
                            Thread.Sleep(500);
                            uninstallResult = ProcessExtensions.Find("Un_").WaitForExitCode();
                        }
                        catch
                        {
                            // Seems like this sometimes fails in Windows XP, but the command has succeeded.
                            uninstallResult = File.Exists(exePath) ? 1 : 0;
                        }
                        break;
                 }
                return uninstallResult;
            }
            catch(Exception e)
            {
                Console.WriteLine(e.Message);
                return -1;
            }
        }
    }
}
