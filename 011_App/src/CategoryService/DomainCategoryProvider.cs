/*
 * Looks up domain categories over gRPC on behalf of a COM-style caller and reports the result
 * through a callback. RequestCategories wraps the caller's callback, registers a PendingRequest
 * under a new numeric ID and starts the gRPC call on the thread pool. It then throws the
 * SWG_S_PENDING code to the caller. When the call finishes, OnRequestCompleted turns the response
 * or failure into a StringLinesReader and a result code and hands both to the request's sink.
 * CancelRequest finds the same entry by ID and completes it early. Each request's sink is notified
 * at most once.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Grpc.Core;
using NLog;
using SwgCloudUnit;
using ResponseStreams;
using ResultCode = StatusCodes.ResultCode;

namespace CategoryService
{
    public class DomainCategoryProvider : ServiceBase, ICategoryProvider, IRequestHandler
    {
        private static readonly Logger Logger = LogManager.GetLogger("service.swg");

        private readonly DomainsService.DomainsServiceClient domainsClient;
        private readonly ConcurrentDictionary<nint, PendingRequest> pendingRequests;

        public DomainCategoryProvider(IEventReporter eventReporter, ServiceOptions options, DomainsService.DomainsServiceClient domainsClient) : base(eventReporter, options)
        {
            this.domainsClient = domainsClient;
            pendingRequests = new ConcurrentDictionary<nint, PendingRequest>();
        }

        public void RequestCategories(string domain, nint cookie, ref nint result)
        {
            try
            {
                // The cookie is an IUnknown pointer; it is turned into a ComCallbackHandle and
                // wrapped so the completion can be reported back later.
                var sink = new ResponseSink((ComCallbackHandle)System.Runtime.InteropServices.Marshal.GetTypedObjectForIUnknown(cookie, typeof(ComCallbackHandle)));
                var context = new PendingRequest(domain, sink);
                // The new request ID is also the handle returned to the caller, which must pass it
                // to CancelRequest.
                result = new System.IntPtr(context.GetRequestId());
                if (!pendingRequests.TryAdd(result, context))
                {
                    // A duplicate ID makes the method throw the pending code before any gRPC call
                    // starts.
                    throw ErrorFactory.xAYPRSUR05(ResultCode.SWG_S_PENDING);
                }

                var domains = new Domains();
                domains.Domains_.Add(context.GetDomain());

                try
                {
                    // Task.Run with an async lambda unwraps to Task<DomainsCategories>. The same
                    // token, which expires after two seconds, is passed to both Task.Run and the
                    // gRPC call.
                    System.Threading.Tasks.Task.Run(() =>
                        domainsClient.GetCategoriesForDomainAsync(domains,
                            null, null,
                            context.GetCancellationToken()).ResponseAsync, context.GetCancellationToken())
                        .ContinueWith(OnRequestCompleted, context, CancellationToken.None,
                            System.Threading.Tasks.TaskContinuationOptions.None,
                            System.Threading.Tasks.TaskScheduler.Default);

                    Logger.Trace($"requestCategories({domain}, {result}) -> OK");
                }
                catch (System.Exception exception2)
                {
                    Logger.Error(exception2, "exception in grpc-related code");
                }

                // The method reports its outcome by throwing SWG_S_PENDING. This happens even
                // after a successful start and after a logged start failure; the real result
                // arrives later through the sink.
                throw ErrorFactory.xAYPRSUR05(ResultCode.SWG_S_PENDING);
            }
            catch (System.Exception exception1)
            {
                Logger.Trace(exception1, $"requestCategories({domain}, {result}) -> ");
                throw;
            }
        }

        private static StringLinesReader CreateReader(DomainsCategories categories)
        {
            return new StringLinesReader(categories.DomainCategories.Select(FormatCategory));
        }

        internal static string FormatCategory(KeyValuePair<string, Categories> category)
        {
            // A key "example.com" with Status S and categories A and B gives "example.com status S
            // categories: A,B".
            return $"{category.Key} status {category.Value.Status} categories: {string.Join(',', category.Value.Categories_)}";
        }

        private void OnRequestCompleted(System.Threading.Tasks.Task<DomainsCategories> t, object state)
        {
            var context = (PendingRequest)state;
            var enumerator = t.IsCompletedSuccessfully ? CreateReader(t.Result) : StringLinesReader.Empty;
            // Success maps to SWG_S_OK. A task that ends canceled maps to SWG_S_CANCELLED, and any
            // other failure maps to SWG_E_REQUEST_FAILED with an empty reader.
            var hr = t.IsCompletedSuccessfully ? ResultCode.SWG_S_OK : (t.IsCanceled ? ResultCode.SWG_S_CANCELLED : ResultCode.SWG_E_REQUEST_FAILED);

            try
            {
                context.Complete(enumerator, hr);
            }
            catch (System.Exception exception)
            {
                Logger.Trace(exception, $"requestCategories({context.GetDomain()}, {context.GetRequestId()}) -> onRequestCompleted callback failed unexpectedly.");
            }

            Logger.Trace($"requestCategories({context.GetDomain()}, {context.GetRequestId()}) -> onRequestCompleted callback succeeded");
        }

        public void CancelRequest(nint cookie)
        {
            // If the ID is not present, the add factory throws SWG_E_NOT_FOUND, so nothing is
            // inserted. If it is present, the request is canceled and the same entry is kept.
            pendingRequests.AddOrUpdate(cookie, cookie2 =>
            {
                Logger.Warn($"Failed to cancel request {cookie2}");
                throw ErrorFactory.xAYPRSUR05(ResultCode.SWG_E_NOT_FOUND);
            }, (cookie1, value) =>
            {
                value.Cancel();
                return value;
            });
        }

        private class PendingRequest
        {
            /// <summary>
            /// The ID counter is shared by every request, and Interlocked.Increment makes it unique
            /// across threads; the first ID handed out is 1.
            /// </summary>
            private static long lastRequestId;

            private readonly CancellationTokenSource cancellationSource;
            private ResponseSink sink;
            private readonly long requestId;
            private readonly string domain;

            public long GetRequestId() { return requestId; }
            public string GetDomain() { return domain; }
            public CancellationToken GetCancellationToken() { return cancellationSource.Token; }

            public PendingRequest(string domain, ResponseSink sink)
            {
                // This timeout cancels the token automatically 2000 ms after the request is
                // created.
                cancellationSource = new CancellationTokenSource(2 * 1000);

                requestId = Interlocked.Increment(ref lastRequestId);
                this.domain = domain;
                this.sink = sink;
            }

            public void Complete(StringLinesReader reader, ResultCode code)
            {
                // Swapping the sink out for null lets only the first Complete call, from either
                // Cancel or OnRequestCompleted, reach fciFOw9yHy; later calls do nothing.
                Interlocked.Exchange(ref sink, null)?.fciFOw9yHy(GetDomain(), reader, code);
            }

            public void Cancel()
            {
                // The sink is completed with SWG_S_CANCELLED right away, so a result arriving
                // later from the gRPC task is dropped.
                cancellationSource.Cancel();
                Complete(StringLinesReader.Empty, ResultCode.SWG_S_CANCELLED);
            }
        }
    }
}
