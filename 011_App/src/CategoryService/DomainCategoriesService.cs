/*
 * Fetches web categories for one domain over a gRPC call and reports the result asynchronously
 * through a COM callback. RequestCategories registers a PendingRequest in the shared
 * pendingRequests dictionary under an id that it hands back as the cancellation token. It then
 * starts the call and ends by throwing the SWG_S_PENDING exception, and the outcome arrives later
 * through OnCategoriesReceived. CancelRequest finds the request by that token and cancels it.
 * Whichever of success, failure, timeout or cancellation reaches PendingRequest.Complete first is
 * the only outcome the caller sees.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using StatusCode = StatusCodes.StatusCode;

namespace CategoryService
{
    public class DomainCategoriesService : CloudServiceBase, IRequestHandler, IGrpcHandler
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetLogger("service.swg");
        private readonly SwgCloudUnit.DomainsService.DomainsServiceClient domainsClient;
        /// <summary>
        /// Entries are added in RequestCategories and looked up by the token in CancelRequest.
        /// </summary>
        private readonly ConcurrentDictionary<nint, PendingRequest> pendingRequests;

        public DomainCategoriesService(ReportingBackend backend, SwgCloudUnit.DomainsService.DomainsServiceClient domainsClient) : base(backend)
        {
            this.domainsClient = domainsClient;
            pendingRequests = new ConcurrentDictionary<nint, PendingRequest>();
        }

        public void RequestCategories(string domain, nint callback, ref nint cancelationToken)
        {
            try
            {
                var callbackObj = new ISwgCallback((ISwgNative)System.Runtime.InteropServices.Marshal.GetTypedObjectForIUnknown(callback, typeof(ISwgNative)));
                var context = new PendingRequest(domain, callbackObj);
                // The caller's token is the request id from the shared counter (1 for the first
                // request, then 2, and so on), and CancelRequest needs exactly this value.
                cancelationToken = new IntPtr(context.GetId());
                // A duplicate key ends the call with the same SWG_S_PENDING exception as a normal
                // start, before any gRPC call is made.
                if (!pendingRequests.TryAdd(cancelationToken, context))
                {
                    throw ComExceptionFactory.aTT34c4Tagy(StatusCode.SWG_S_PENDING);
                }

                var domains = new SwgCloudUnit.Domains();
                domains.Domains_.Add(context.GetName());
                try
                {
                    // The call and the Task.Run use the request's token, which also fires on the
                    // two-second timeout. The continuation is not tied to that token, so it always
                    // runs and reports the outcome through the callback.
                    Task.Run(() => domainsClient.GetCategoriesForDomainAsync(domains, deadline: null, cancellationToken: context.GetToken())
                                .ResponseAsync, context.GetToken())
                        .ContinueWith(OnCategoriesReceived, context, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "exception in grpc-related code");
                }

                // The method never returns normally: this exception is how the caller learns that
                // the result will come through the callback.
                throw ComExceptionFactory.aTT34c4Tagy(StatusCode.SWG_S_PENDING);
            }
            catch (Exception ex)
            {
                // Every exit passes through here, including the expected pending exception, so
                // each request leaves a trace entry before the exception is rethrown unchanged.
                Logger.Trace(ex, $"requestCategories({domain}, {cancelationToken}) -> ");
                throw;
            }
        }

        private void OnRequestAborted(Task<string> task, object arg)
        {
            var context = (PendingRequest)arg;
            var result = CategoryResult.zuo3gyt7Syj;
            try
            {
                context.Complete(result, StatusCode.SWG_S_CANCELLED);
            }
            catch (Exception ex)
            {
                Logger.Trace(ex, $"requestCategories({context.GetName()}, {context.GetId()}) -> onRequestCompleted callback failed unexpectedly.");
            }

            Logger.Trace($"requestCategories({context.GetName()}, {context.GetId()}) -> onRequestCompleted callback succeeded");
        }

        private void OnCategoriesReceived(Task<SwgCloudUnit.DomainsCategories> task, object arg)
        {
            var context = (PendingRequest)arg;
            CategoryResult result;
            StatusCode status;

            // Only a call that ran to completion yields categories; a faulted or cancelled call,
            // including the timeout, takes the else branch.
            if (task.IsCompletedSuccessfully)
            {
                result = ToCategoryResult(task.Result);
                status = StatusCode.SWG_S_OK;
            }
            else
            {
                result = CategoryResult.zuo3gyt7Syj;
                status = task.IsCanceled ? StatusCode.SWG_S_CANCELLED : StatusCode.SWG_S_CANCELLED;
            }

            // Callback failures are caught so that the continuation task does not fault; if Cancel
            // already took the callback, Complete does nothing here.
            try
            {
                context.Complete(result, status);
            }
            catch (Exception ex)
            {
                Logger.Trace(ex, $"requestCategories({context.GetName()}, {context.GetId()}) -> onRequestCompleted callback failed unexpectedly.");
            }

            Logger.Trace($"requestCategories({context.GetName()}, {context.GetId()}) -> onRequestCompleted callback succeeded");
        }

        /// <summary>
        /// AddOrUpdate works as a lookup here: an unknown token reaches ThrowRequestNotFound, whose
        /// exception stops the add so nothing is stored, while a known token is cancelled and
        /// stored back unchanged.
        /// </summary>
        public void CancelRequest(nint cancellationToken) =>
            pendingRequests.AddOrUpdate(cancellationToken, ThrowRequestNotFound, CancelPendingRequest);

        private static CategoryResult ToCategoryResult(SwgCloudUnit.DomainsCategories categories) =>
            new CategoryResult(categories.DomainCategories.Select(FormatCategoryEntry));

        private static PendingRequest ThrowRequestNotFound(nint token)
        {
            Logger.Warn($"Failed to cancel request {token}");
            throw ComExceptionFactory.aTT34c4Tagy(StatusCode.SWG_E_NOT_FOUND);
        }

        private static PendingRequest CancelPendingRequest(nint token, PendingRequest context)
        {
            context.Cancel();
            return context;
        }

        /// <summary>
        /// Example: key "d", a Status that prints as 3, and categories x and y give "d status 3
        /// categories: x,y".
        /// </summary>
        internal static string FormatCategoryEntry(KeyValuePair<string, SwgCloudUnit.Categories> entry) =>
            $"{entry.Key} status {entry.Value.Status} categories: {string.Join(',', entry.Value.Categories_)}";

        private class PendingRequest
        {
            private static long lastId;
            private readonly CancellationTokenSource timeoutSource;
            private ISwgCallback callback;
            private readonly long id;
            private readonly string domain;

            public long GetId() => id;

            public string GetName() => domain;

            public CancellationToken GetToken() => timeoutSource.Token;

            public PendingRequest(string domain, ISwgCallback callback)
            {
                // The 2000 ms countdown starts when the request object is built, before the gRPC
                // call is scheduled.
                timeoutSource = new CancellationTokenSource(2000);
                id = Interlocked.Increment(ref lastId);
                this.domain = domain;
                this.callback = callback;
            }

            public void Complete(CategoryResult result, StatusCode status)
            {
                // Interlocked.Exchange takes the callback and leaves null in one atomic step, so
                // only the first caller invokes Mks3gSHmm9b and later calls skip it.
                Interlocked.Exchange(ref callback, null)?.Mks3gSHmm9b(GetName(), result, status);
            }

            public void Cancel()
            {
                // Cancelling the token first makes the in-flight call end cancelled; the caller is
                // told once, by whichever of this Complete and the continuation gets there first.
                timeoutSource.Cancel();
                Complete(CategoryResult.zuo3gyt7Syj, StatusCode.SWG_S_CANCELLED);
            }
        }
    }
}
