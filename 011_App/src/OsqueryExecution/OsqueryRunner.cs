/*
 * Runs osquery queries by starting bin\osqueryi.exe with --json, writing the query to its standard
 * input and flattening the JSON rows it returns into a list of column values. When a query names
 * HKEY_CURRENT_USER, ExecuteQuery runs it as the current user, and RunOsquery rewrites it to read
 * that user's hive under HKEY_USERS.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Text;
using DorlaTor.Core;
using OBtMCeBlAbGXMBZNGUL;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Extensions;
// The reporter QueryWscStatus names is the agent's event reporter (EventReporting/EventReporter.cs is its older copy).
using EventReporter = EventReporting.EventReporterBase;

namespace OsqueryExecution
{
    public class OsqueryRunner
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly DorlaTor.Core.EventReporter.IEventReporter eventReporter;

        public OsqueryRunner(DorlaTor.Core.EventReporter.IEventReporter eventReporter)
        {
            this.eventReporter = eventReporter;
        }

        protected string RunOsquery(string query, bool impersonate = false)
        {
            if (!query.EndsWith(";"))
            {
                query += ";";
            }
            if (impersonate)
            {
                // As an example of the rewrite, key='HKEY_CURRENT_USER\X' becomes key LIKE
                // 'HKEY_USERS\%\X' and path is returned as well. The outer SELECT takes the SID as
                // the second backslash-separated part of path and keeps only the current user's
                // rows that have a logon session.
                string sid = UserPrincipal.Current.Sid.ToString();
                query = query.Replace("data", "data,path")
                    .Replace("key=", "key LIKE ")
                    .Replace("HKEY_CURRENT_USER", "HKEY_USERS\\%")
                    .Replace(";", "");
                query = $"SELECT data, split(path, '\\', 1) AS sid FROM ({query}) JOIN logon_sessions ON logon_sessions.logon_sid = sid WHERE sid='{sid}';";
            }
            using (Process process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = DorlaTorProcess.GetAbsolutePath("bin\\osqueryi.exe"),
                    Arguments = "--json",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    RedirectStandardInput = true,
                    StandardErrorEncoding = Encoding.UTF8,
                    WindowStyle = ProcessWindowStyle.Hidden
                }
            })
            {
                logger.Debug("Running OSQuery command: " + query);
                process.Start();

                process.StandardInput.WriteLine(query);
                process.BeginErrorReadLine();
                // Closing stdin lets osqueryi reach end of input, so that ReadToEnd on stdout can
                // finish.
                process.StandardInput.Close();

                return process.StandardOutput.ReadToEnd();
            }
        }

        /// <summary>
        /// If RunAsCurrentUser throws InvalidOperationException, the query runs unchanged without
        /// impersonation.
        /// </summary>
        public List<string> ExecuteQuery(string query)
        {
            string result = null;
            if (query.ToUpper().Contains("HKEY_CURRENT_USER"))
            {
                logger.Debug("Impersonating user to execute Osquery command");
                try
                {
                    ProcessExtensions.RunAsCurrentUser(delegate
                    {
                        result = RunOsquery(query, impersonate: true);
                    });
                }
                catch (InvalidOperationException ex)
                {
                    logger.Error(ex.Message);
                    result = RunOsquery(query);
                }
            }
            else
            {
                logger.Debug("Execute (not impersonating) Osquery command : " + query);
                result = RunOsquery(query);
            }
            // When the output lacks "Good", the query is rerun without its WHERE clause. For
            // example, "select * from windows_security_center WHERE x" becomes "select * from
            // windows_security_center ;".
            if (query.Contains("windows_security_center") && !result.Contains("Good") && query.Contains("WHERE"))
            {
                logger.Info("WSC qurty failed, searching debug information for failing component");
                string queryToRun = query.Substring(0, query.IndexOf("WHERE")) + ";";
                RunOsquery(queryToRun);
            }
            return ParseResults(result);
        }

        public List<string> QueryWscStatus(EventReporter broker)
        {
            return ExecuteQuery("select * from windows_security_center;");
        }

        public bool IsWscQuery(string query)
        {
            if (string.IsNullOrEmpty(query))
            {
                logger.Warn("IsWSCQuery: query is null or empty");
                return false;
            }
            return query.Contains("windows_security_center", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns every column value of every row as a string, so [{"name":"a","state":"on"}]
        /// gives "a" and "on". Empty or whitespace input gives null.
        /// </summary>
        private List<string> ParseResults(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return null;
            }
            return (from value in from row in JsonHelper.DeserializeAndVerify<IList<IDictionary<object, object>>>(input)
                                  from columnValue in row.Values
                                  select columnValue
                    select value.ToString()).ToList();
        }
    }
}
