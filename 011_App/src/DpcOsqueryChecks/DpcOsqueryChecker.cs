/*
 * Runs a device posture check from a JSON document. The document's bundles hold queries, and only
 * those whose execution environment is osquery are run. Each query's output lines are matched
 * against its expected values, and the results decide whether each bundle passes and whether the
 * device is compliant overall. RunPostureCheck drives the whole flow. It stores the parsed
 * document in the static dpcData field, which BuildResult later reads and updates, so BuildResult
 * works only after RunPostureCheck has set that field. An event is reported for each query run,
 * and a final metric event carries the total duration and the compliance status.
 */
using OsqueryExecution;
using Newtonsoft.Json.Linq;
using NLog;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Osquery;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace DpcOsqueryChecks
{
    public class DpcOsqueryChecker
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Being static, this is shared by every instance and replaced on each RunPostureCheck
        /// call. BuildResult also writes Succeed and BundleIndex back into its bundles.
        /// </summary>
        private static DpcData dpcData;
        private readonly DorlaTor.Core.EventReporter.IEventReporter eventReporter;

        public DpcOsqueryChecker(DorlaTor.Core.EventReporter.IEventReporter eventReporter)
        {
            this.eventReporter = eventReporter;
        }

        public DpcResult RunPostureCheck(string queryJson)
        {
            dpcData = JsonHelper.DeserializeAndVerify<DpcData>(queryJson);
            List<List<string>> queryOutputs = new List<List<string>>();
            // Tags each query with its bundle's index. After the queries are flattened below, this
            // lets each one be traced back to its bundle's Type and CompareMode.
            for (int i = 0; i < dpcData.Bundles.Length; i++)
            {
                DpcQuery[] queries = dpcData.Bundles[i].Queries;
                foreach (DpcQuery dpcQuery in queries)
                {
                    dpcQuery.BundleIndex = i;
                }
            }
            // Only queries whose ExecEnvironment equals "osquery", in any case, are run and
            // scored. A bundle with no such queries gets no Succeed value from BuildResult.
            List<DpcQuery> osqueryQueries = (from x in dpcData.Bundles.SelectMany((DpcBundle x) => x.Queries)
                                    where x.ExecEnvironment.Equals("osquery", StringComparison.InvariantCultureIgnoreCase)
                                    select x).ToList();

            List<string> postureCheckTypes = dpcData.Bundles.Select((DpcBundle bundle) => bundle.Type).Distinct().ToList();

            Stopwatch totalQueryStopwatch = Stopwatch.StartNew();
            for (int j = 0; j < osqueryQueries.Count; j++)
            {
                string query = osqueryQueries[j].Query;
                string postureCheckType = dpcData.Bundles[osqueryQueries[j].BundleIndex].Type;
                // If the embedded resource is missing, LoadDevicesJson throws, and the exception
                // propagates out of RunPostureCheck.
                string deviceJson = LoadDevicesJson();
                string postureCheckLabel = GetPostureLabel(deviceJson, postureCheckType);

                logger.Debug("Calling RunCustomQuery : " + query + ", posture check type: " + postureCheckType);
                Stopwatch osQueryStopwatch = Stopwatch.StartNew();
                // The measured duration includes any wait that RunCustomQuery does for the WSC
                // service.
                List<string> queryOutput = RunCustomQuery(query);
                osQueryStopwatch.Stop();
                double executionDuration = osQueryStopwatch.Elapsed.TotalMilliseconds;
                queryOutputs.Add(queryOutput);

                // This flag only says whether there was any output; matching against expected
                // values happens later. For example, output ["1","0"] is reported as succeeded
                // with resultJson "1, 0", while null or empty output is reported as failed.
                bool succeeded = queryOutput?.Any() ?? false;
                string resultJson = string.Join(", ", queryOutput ?? new List<string>());
                eventReporter.ReportEvent(ReportingEvent.BuildDpcOsquery(postureCheckLabel, query, succeeded, resultJson, executionDuration));
            }
            // queryOutputs and osqueryQueries are filled in the same order, so index k pairs each query with its
            // own output.
            for (int k = 0; k < osqueryQueries.Count; k++)
            {
                osqueryQueries[k] = ProcessQueryResult(osqueryQueries[k], queryOutputs[k]);
            }
            totalQueryStopwatch.Stop();

            double totalExecutionDuration = totalQueryStopwatch.Elapsed.TotalMilliseconds;

            DpcResult dpcResult = BuildResult(osqueryQueries);
            if (dpcResult == null)
            {
                eventReporter.ReportEvent(ReportingEvent.BuildMetricDcpOsquery(totalExecutionDuration, compliant: false, "Could not be executed"));
            }
            else
            {
                bool totalResult = dpcResult.TotalResult;
                string hostStatus = (totalResult ? "Compliant" : "Not Compliant");
                eventReporter.ReportEvent(ReportingEvent.BuildMetricDcpOsquery(totalExecutionDuration, totalResult, hostStatus));
            }
            return dpcResult;
        }

        /// <summary>
        /// Reads dpc.form.ruleTypes.&lt;filterKey&gt;.label from the device JSON. It returns
        /// filterKey itself when the entry or label is absent, or when parsing or navigating the
        /// path throws. For example, filterKey "firewall" with no matching entry returns
        /// "firewall".
        /// </summary>
        public string GetPostureLabel(string deviceJson, string filterKey)
        {
            try
            {
                JObject jObject = JObject.Parse(deviceJson);
                return jObject["dpc"]["form"]["ruleTypes"][filterKey]?["label"]?.ToString() ?? filterKey;
            }
            catch (Exception e)
            {
                logger.Error(e, "An unexpected error occurred while processing type '" + filterKey + "'.");
                return filterKey;
            }
        }

        /// <summary>
        /// Returns the text of the devices.json manifest resource of the executing assembly. A
        /// missing resource becomes a FileNotFoundException, and every error is logged and
        /// rethrown, so callers get no fallback value.
        /// </summary>
        private string LoadDevicesJson()
        {
            string resourceName = "DorlaTor.Service.devices.json";
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        logger.Error("Resource not found: " + resourceName);
                        throw new FileNotFoundException("Resource not found: " + resourceName);
                    }

                    using (StreamReader streamReader = new StreamReader(stream))
                    {
                        return streamReader.ReadToEnd();
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Error decoding resource at " + resourceName);
                throw;
            }
        }

        /// <summary>
        /// Fills Query.Failed with each expected value that no output line satisfies, then returns
        /// the same object. Equals needs an exact line and Contains needs a substring of any line.
        /// For example, expectations [Equals "1", Contains "ok"] against output ["1"] give Failed =
        /// ["ok"].
        /// </summary>
        private DpcQuery ProcessQueryResult(DpcQuery Query, List<string> results)
        {
            logger.Debug("Running ProcessQueryResult: " + Query.Query);
            if (results != null)
            {
                foreach (string result in results)
                {
                    logger.Debug("Results : " + result);
                }
            }
            Query.Failed = new List<string>();
            // When nothing is expected, a null or empty output is recorded as a single failure
            // with an empty string, while any output leaves Failed empty.
            if (Query.Expected.Results.Length == 0 && (results == null || !results.Any()))
            {
                Query.Failed.Add("");
            }
            for (int j = 0; j < Query.Expected.Results.Length; j++)
            {
                DpcExpectedResult expectedResult = Query.Expected.Results[j];
                bool isMatched = false;
                // A null output fails every expectation. In SameResByIndex mode, expectation j
                // fails when there are j or fewer lines, but otherwise the match is still searched
                // across all lines.
                if (results == null || (Query.CompareMode == CompareMode.SameResByIndex && results?.Count <= j))
                {
                    isMatched = false;
                }
                else if (expectedResult.Operator == DpcOperator.Equals && results.Any((string x) => x == expectedResult.Value))
                {
                    isMatched = true;
                }
                else if (expectedResult.Operator == DpcOperator.Contains && results.Any((string x) => x.Contains(expectedResult.Value)))
                {
                    isMatched = true;
                }
                if (!isMatched)
                {
                    Query.Failed.Add(expectedResult.Value);
                }
            }
            return Query;
        }

        /// <summary>
        /// Sets each bundle's Succeed from its scored queries. A bundle whose CompareMode is
        /// "any_or" needs one passing query, and any other bundle needs all of its queries to pass.
        /// TotalResult requires every bundle in dpcData to have Succeed set, including bundles with
        /// no osquery queries. Data is filled only when TotalResult is false.
        /// </summary>
        private DpcResult BuildResult(List<DpcQuery> queries)
        {
            DpcResult dpcResult = new DpcResult();
            dpcResult.ProfileId = dpcData.ProfileId;
            List<IGrouping<int, DpcQuery>> queriesByBundle = queries.GroupBy((DpcQuery x) => x.BundleIndex).ToList();
            for (int i = 0; i < queriesByBundle.Count; i++)
            {
                // For example, an "any_or" bundle with query results [false, true] passes, while
                // the same results under any other mode fail.
                if (dpcData.Bundles[queriesByBundle[i].Key].CompareMode == "any_or" && (from query in queriesByBundle[i].ToList()
                                                                            where query.Succeed == true
                                                                            select query).Any())
                {
                    dpcData.Bundles[queriesByBundle[i].Key].Succeed = true;
                }
                else
                {
                    dpcData.Bundles[queriesByBundle[i].Key].Succeed = queriesByBundle[i].ToList().TrueForAll((DpcQuery x) => x.Succeed);
                }
            }
            dpcResult.TotalResult = dpcData.Bundles.ToList().TrueForAll((DpcBundle x) => x.Succeed);
            if (!dpcResult.TotalResult)
            {
                // Numbering the bundles here lets each failed bundle be matched to its queries by
                // BundleIndex after the filter below.
                for (int j = 0; j < dpcData.Bundles.Length; j++)
                {
                    dpcData.Bundles[j].BundleIndex = j;
                }
                List<DpcBundle> failedBundles = dpcData.Bundles.Where((DpcBundle x) => !x.Succeed).ToList();
                dpcResult.Data = new DpcResultDataBundles();
                dpcResult.Data.Bundles = new DpcResultBundle[failedBundles.Count];
                for (int i = 0; i < failedBundles.Count; i++)
                {
                    DpcResultBundle dpcResultBundle = new DpcResultBundle();
                    dpcResultBundle.Type = failedBundles[i].Type;
                    List<DpcQuery> failedQueries = queries.Where((DpcQuery x) => x.BundleIndex == failedBundles[i].BundleIndex && !x.Succeed).ToList();
                    dpcResultBundle.Queries = new DpcResultQuery[failedQueries.Count];
                    for (int j = 0; j < failedQueries.Count; j++)
                    {
                        dpcResultBundle.Queries[j] = new DpcResultQuery
                        {
                            Id = failedQueries[j].Id,
                            Result = failedQueries[j].Succeed
                        };
                        if (!dpcResultBundle.Queries[j].Result)
                        {
                            dpcResultBundle.Queries[j].Payload = new DpcResultQueryPayload
                            {
                                Failed = failedQueries[j].Failed.ToArray()
                            };
                            dpcResultBundle.Queries[j].ErrorDescription = failedQueries[j].Description;
                        }
                    }
                    dpcResult.Data.Bundles[i] = dpcResultBundle;
                }
            }
            return dpcResult;
        }

        /// <summary>
        /// Waits in two phases, each limited by timeout counted as 1000 per attempt rather than
        /// measured time. First it polls wscsvc until the service runs, and only then reruns the
        /// query until it returns output. Nothing is returned, so the caller runs the query whether
        /// or not the wait succeeded. With a timeout of 240000, each phase allows at most 240
        /// attempts.
        /// </summary>
        private void WaitForWscAvailability(int timeout, string query)
        {
            bool isWscRunning = false;
            int serviceWaitTime = 0;
            for (int i = 0; serviceWaitTime < timeout && !isWscRunning; i++)
            {
                isWscRunning = ServiceHelper.WaitServiceRunning("wscsvc", 1000);
                logger.Info($"DPC: Waiting for WSC service to start, attempt = {i}, result = {isWscRunning}");
                serviceWaitTime += 1000;
            }
            if (isWscRunning)
            {
                logger.Info("DPC: WSC service runs, waiting performing custom test query");
                bool hasTestQueryOutput = false;
                OsqueryRunner osqueryRunner = new OsqueryRunner(eventReporter);
                int queryWaitTime = 0;
                for (int k = 0; queryWaitTime < timeout && !hasTestQueryOutput; k++)
                {
                    List<string> testQueryOutput = osqueryRunner.ExecuteQuery(query);
                    // Output counts only if it has at least one line that is not null, empty or
                    // whitespace.
                    hasTestQueryOutput = testQueryOutput?.Count > 0 && testQueryOutput.Any((string s) => !string.IsNullOrEmpty(s) && !string.IsNullOrWhiteSpace(s));
                    logger.Info($"DPC: WSC Test query succeeded = {hasTestQueryOutput}, attempt = {k}");
                    logger.Info("DPC: test query output: " + string.Join(",", testQueryOutput ?? new List<string>()));
                    queryWaitTime += 1000;
                }
            }
            else
            {
                logger.Warn("DPC: Failed waiting for WSC service to start");
            }
        }

        /// <summary>
        /// Blocks on WaitForWscAvailability when the query mentions windows_security_center in any
        /// case. The returned list is null when osquery printed nothing.
        /// </summary>
        public List<string> RunCustomQuery(string query)
        {
            OsqueryRunner osqueryRunner = new OsqueryRunner(eventReporter);
            if (osqueryRunner.IsWscQuery(query))
            {
                logger.Info("DPC: detected WSC query, checking availability of WSC data provider. Query: " + query);
                WaitForWscAvailability(240000, query);
            }
            else
            {
                logger.Info("DPC: non-wsc query: " + query);
            }
            return osqueryRunner.ExecuteQuery(query);
        }
    }
}
