using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Misc;

namespace SecurityQuery
{
    //sending the query to the OSQuery console tool (osqueryi.exe) and retriving the result in a JSON format;
    //process as user to support HKCU access
    //the returned result is in JSON format.
    public class OsqueryClient
    {
        private readonly QueryService client;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        
        public OsqueryClient(QueryService queryService)
        {
            client = queryService;
        }

        protected string RunOsquery(string query, bool shouldImpersonate = false)
        {
            // The impersonation rewrite strips every ';' and then wraps the query, so a terminator
            // is forced here first to keep both paths ending the same way.
            if (!query.EndsWith(";")){query += ";";}

            // if required to impersonate, add this to the osqueryi command line and remove the ';' at the end of the query
            if (shouldImpersonate)
            {
                var sid = UserPrincipal.Current.Sid.ToString();
                // Rewrites a HKCU registry query to search all HKEY_USERS hives, adding path so
                // the owning SID can be read back out of each row.
                query =
                    query.Replace("data", "data,path")
                    .Replace("key=", "key LIKE ")
                    .Replace("HKEY_CURRENT_USER", "HKEY_USERS\\%")
                    .Replace(";", "");

                // Keeps only rows whose hive SID, the second backslash-separated part of path,
                // matches the current user's SID and has a logon session; only data and sid are
                // returned.
                query = @"SELECT data, split(path, '\', 1) AS sid FROM (" + query + @") JOIN logon_sessions ON logon_sessions.logon_sid = sid WHERE sid='" + sid + @"';";
            }

            var p = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = DorlaTorProcess.GetAbsolutePath(@"bin\osqueryi.exe"),
                    Arguments = "--json",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    RedirectStandardInput = true,
                    StandardErrorEncoding = Encoding.UTF8,
                    WindowStyle = ProcessWindowStyle.Hidden
                }
            };

            using (p)
            {
                logger.Debug("Running OSQuery command: " + query);

                // The query goes in on stdin and osqueryi exits when stdin closes, so ReadToEnd
                // returns the whole JSON output.
                p.Start();

                p.StandardInput.WriteLine(query);
                // Stderr is read asynchronously so a full error pipe cannot block the process
                // while stdout is read.
                p.BeginErrorReadLine();

                p.StandardInput.Close();

                return p.StandardOutput.ReadToEnd();
            }
        }

        public List<string> ExecuteQuery(string query)
        {
            string result = null;

            //check for HKEY_CURRENT_USER, so we can impersonate the user inside the osqueryi command.
            if (query.ToUpper().Contains("HKEY_CURRENT_USER"))
            {
                logger.Debug("Impersonating user to execute Osquery command");
                try
                {
                    // Only InvalidOperationException falls back to a run as the service account;
                    // any other exception propagates.
                    DorlaTor.Core.Extensions.ProcessExtensions.RunAsCurrentUser(
                        () => { result = RunOsquery(query, true); });
                }
                catch (InvalidOperationException e)
                {
                    logger.Error(e.Message);
                    //fall back to non-impersonate
                    result = RunOsquery(query);
                }
            }
            else
            {
                logger.Debug("Execute (not impersonating) Osquery command : " + query);
                result = RunOsquery(query);
            }

            //log the failing component if one
            if (query.Contains("windows_security_center") && !result.Contains("Good") && query.Contains("WHERE"))
            {
                logger.Info("WSC qurty failed, searching debug information for failing component");
                
                // Reruns the same query without its WHERE clause so the unfiltered rows can be
                // inspected; its output is discarded.
                var getWscQuery = query.Substring(0, query.IndexOf("WHERE")) + ";";
                RunOsquery(getWscQuery);
            }
            
            // Returns null for empty or whitespace output.
            return ToList(result );
        }

        /// <summary>
        /// SDK Specific
        /// </summary>
        /// <param name="stmt"></param>
        /// <returns></returns>
        public List<string> GetSecurityCenter(SecurityCenterRequest stmt)
        {
            //fallback to the command prompt version in case of windows secucirty center query
            var result = ExecuteQuery("select * from windows_security_center;");
            return result;
        }

        /// <summary>
        /// Check if the query is a windows_security_center query
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public bool IsSecurityCenterQuery(string query)
        {
            if (string.IsNullOrEmpty(query))
            {
                logger.Warn("IsWSCQuery: query is null or empty");
                return false;
            }

            return query.Contains("windows_security_center", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parse the command prompt JSON result into a list
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        private List<string> ToList(string result)
        {
            if (string.IsNullOrWhiteSpace(result))
            {
                return null;
            }

            var resultList = JsonHelper.DeserializeAndVerify<IList<IDictionary<object, object>>>(result);
            // Flattens every column value of every row into one list, so row boundaries and column
            // names are lost; two rows of three columns give six strings.
            var listResult = resultList.SelectMany(x => x.Values).Select(x => x.ToString()).ToList();

            return listResult;
        }
    }
}
