/*
 * Asks a gRPC domains service for a domain's categories in the background and reports the result
 * through a COM callback. RequestCategories wraps the caller's callback in a PendingRequest,
 * stores it in a concurrent map under a fresh id, and starts the call on the thread pool.
 * OnRequestCompleted then turns the task outcome into a category list and a status. CancelRequest
 * finds the id in the same map and cancels it. Each PendingRequest delivers its callback at most
 * once, whichever comes first: completion, cancellation or its 2000 ms timeout.
 */
using NLog;
using SwgCloudUnit;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using static SwgCloudUnit.DomainsService;
using SwgStatus = sdpv2.api.model.SwgStatus;

namespace CategoryService
{
    public class CategoryRequestHandler : ComObjects.ComObjectBase, ParentalControl.IParentalControl, DomainCategorization.IDomainCategorizer
    {
        private static readonly Logger Log = LogManager.GetLogger("service.swg");

        private readonly DomainsServiceClient _domainsClient;
        /// <summary>
        /// Keyed by the id handed back through RequestCategories' ref parameter, which is the id
        /// CancelRequest must be given.
        /// </summary>
        private readonly ConcurrentDictionary<nint, PendingRequest> _pendingRequests;

        public CategoryRequestHandler(ComHosting.ComObjectContext context, DomainsServiceClient domainsClient)
            : base(context)
        {
            _domainsClient = domainsClient;
            _pendingRequests = new ConcurrentDictionary<nint, PendingRequest>();
        }

        /// <summary>
        /// Never returns normally: after scheduling the work it always throws an exception built
        /// from SWG_S_PENDING. The outer catch only logs that exception and rethrows it, and
        /// requestId is already assigned by then.
        /// </summary>
        public void RequestCategories(string domainName, nint callbackPtr, ref nint requestId)
        {

            try
            {
                var callback = new CategoryCallbacks.CategoriesCallback((ComCallbacks.ICategoriesCallback)Marshal.GetTypedObjectForIUnknown(callbackPtr, typeof(ComCallbacks.ICategoriesCallback)));
                var context = new PendingRequest(domainName, callback);
                // Ids come from one shared counter, so the first request gets 1, the next 2, and
                // so on.
                requestId = new IntPtr(context.RequestId());

                if (!_pendingRequests.TryAdd(requestId, context))
                {
                    throw SwgErrors.SwgExceptionFactory.Create(SwgStatus.SwgResult.SWG_S_PENDING);
                }

                var domains = new Domains();
                domains.Domains_.Add(context.DomainName());

                try
                {
                    // The continuation runs whether the request finishes, fails, is cancelled or
                    // hits the 2000 ms timeout. On cancellation, PendingRequest.Cancel may deliver
                    // the callback first; it is delivered at most once.
                    _ = Task.Run(() =>
                    {
                        // Task.Run with an async delegate returns a proxy for the inner gRPC task,
                        // so the continuation receives a Task<DomainsCategories>. The token keeps
                        // the delegate from starting if it is already cancelled and is also passed
                        // to the gRPC call.
                        return _domainsClient.GetCategoriesForDomainAsync(domains, cancellationToken: context.CancellationToken()).ResponseAsync;
                    }, context.CancellationToken())
                    .ContinueWith(OnRequestCompleted, context, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);

                    Log.Trace($"requestCategories({domainName}, {requestId}) -> OK");
                }
                catch (Exception e)
                {
                    Log.Error(e, "exception in grpc-related code");
                }

                throw SwgErrors.SwgExceptionFactory.Create(SwgStatus.SwgResult.SWG_S_PENDING);
            }
            catch (Exception e)
            {
                Log.Trace(e, $"requestCategories({domainName}, {requestId}) -> ");
                throw;
            }
        }

        /// <summary>
        /// Success gives the formatted list with SWG_S_OK. A cancelled task gives an empty list
        /// with SWG_S_CANCELLED, and any other failure gives an empty list with SWG_E_UNEXPECTED.
        /// If Cancel has already delivered the callback, Complete does nothing here.
        /// </summary>
        private void OnRequestCompleted(Task<DomainsCategories> task, object state)
        {
            PendingRequest context = (PendingRequest)state;

            DomainCategories.CategoryList categories;
            SwgStatus.SwgResult status;

            if (task.IsCompletedSuccessfully)
            {
                categories = ToCategoryList(task.Result);
                status = SwgStatus.SwgResult.SWG_S_OK;
            }
            else
            {
                categories = DomainCategories.CategoryList.Empty;
                status = task.IsCanceled ? SwgStatus.SwgResult.SWG_S_CANCELLED : SwgStatus.SwgResult.SWG_E_UNEXPECTED;
            }

            try
            {
                context.Complete(categories, status);
            }
            catch (Exception e)
            {
                Log.Trace(e, $"requestCategories({context.DomainName()}, {context.RequestId()}) -> onRequestCompleted callback failed unexpectedly.");
            }

            Log.Trace($"requestCategories({context.DomainName()}, {context.RequestId()}) -> onRequestCompleted callback succeeded");
        }




        public void CancelRequest(nint requestId)
        {
            // An unknown id reaches the add factory, which throws SWG_E_NOT_FOUND, so nothing is
            // inserted. A known id is cancelled and stored back unchanged. Under contention the
            // update factory may run more than once, but the callback is still delivered only
            // once.
            _pendingRequests.AddOrUpdate(requestId, ThrowRequestNotFound, CancelExisting);
        }

        private static PendingRequest ThrowRequestNotFound(nint a)
        {
            Log.Warn($"Failed to cancel request {a}");
            throw SwgErrors.SwgExceptionFactory.Create(SwgStatus.SwgResult.SWG_E_NOT_FOUND);
        }

        private static PendingRequest CancelExisting(nint a, PendingRequest b)
        {
            b.Cancel();
            return b;
        }

        private static DomainCategories.CategoryList ToCategoryList(DomainsCategories response)
        {
            return new DomainCategories.CategoryList(response.DomainCategories.Select(FormatCategoryEntry));
        }

        /// <summary>
        /// Example: key k with status S and categories a and b gives "k status S categories: a,b".
        /// </summary>
        internal static string FormatCategoryEntry(KeyValuePair<string, Categories> entry)
        {
            return $"{entry.Key} status {entry.Value.Status} categories: {string.Join(',', entry.Value.Categories_)}";
        }

        class PendingRequest
        {
            /// <summary>
            /// Shared by all instances and advanced with Interlocked.Increment, so ids stay unique
            /// across threads.
            /// </summary>
            private static long _lastRequestId = 0;

            private readonly CancellationTokenSource _cancellationSource;
            private CategoryCallbacks.CategoriesCallback _callback;

            private readonly long _requestId;
            private readonly string _domainName;

            public long RequestId()
            {
                return _requestId;
            }

            public string DomainName()
            {
                return _domainName;
            }

            public CancellationToken CancellationToken()
            {
                return _cancellationSource.Token;
            }

            public PendingRequest(string domainName, CategoryCallbacks.CategoriesCallback callback)
            {
                // The token cancels itself after 2000 ms, which acts as the request timeout.
                _cancellationSource = new CancellationTokenSource(2000);

                _requestId = Interlocked.Increment(ref _lastRequestId);
                _domainName = domainName;
                _callback = callback;
            }

            /// <summary>
            /// Swaps the callback to null atomically, so only the first caller invokes it: either
            /// the continuation or Cancel. Every later call finds null and does nothing.
            /// </summary>
            public void Complete(DomainCategories.CategoryList categories, SwgStatus.SwgResult status)
            {
                Interlocked.Exchange(ref _callback, null)?.OnRequestCompleted(DomainName(), categories, status);
            }

            /// <summary>
            /// Cancels the token before delivering SWG_S_CANCELLED, so the continuation that
            /// follows finds the callback already taken.
            /// </summary>
            public void Cancel()
            {
                _cancellationSource.Cancel();
                Complete(DomainCategories.CategoryList.Empty, SwgStatus.SwgResult.SWG_S_CANCELLED);
            }
        }
    }
}
