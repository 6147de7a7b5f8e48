/*
 * Loads a tenant workspace through WorkspaceApi in four steps: fetch the workspace, validate its
 * ID token, notify workspace-changed subscribers, then subscribe with the validated result.
 * Subscriptions to the API changed and loaded events pass straight to the inner API.
 * Workspace-changed subscribers are held here.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TenantWorkspace;

class WorkspaceClient : IWorkspaceClient
{
    private event EventHandler _workspaceChanged;
    private readonly WorkspaceApi _api;

    public void SubscribeApiChanged(EventHandler handler)
    {
        _api.SubscribeApiChanged(handler);
    }

    public void UnsubscribeApiChanged(EventHandler handler)
    {
        _api.UnsubscribeApiChanged(handler);
    }

    public void SubscribeApiLoaded(EventHandler handler)
    {
        _api.SubscribeApiLoaded(handler);
    }

    public void UnsubscribeApiLoaded(EventHandler handler)
    {
        _api.UnsubscribeApiLoaded(handler);
    }

    public void SubscribeWorkspaceChanged(EventHandler handler)
    {
        _workspaceChanged += handler;
    }

    public void UnsubscribeWorkspaceChanged(EventHandler handler)
    {
        _workspaceChanged -= handler;
    }

    public WorkspaceClient(ClientOptions clientOptions, string versionString, string workspaceUrl)
    {
        _api = new WorkspaceApiClient(clientOptions, versionString, workspaceUrl);
    }

    public async Task<WorkspaceInfo> FetchWorkspaceAsync(string tenantWorkspaceUrl, CancellationToken ct = default)
    {
        var discovery = await _api.GetWorkspace(tenantWorkspaceUrl, ct).ConfigureAwait(false);
        string idToken = discovery?.Workspace?.UserProfile?.IdToken;
        // A missing workspace or ID token ends the call with null, before any validation or event.
        if (discovery == null || idToken == null)
        {
            return null;
        }

        var result = await _api.ValidateToken(idToken, "openid", ct).ConfigureAwait(false);
        if (result == null)
        {
            return null;
        }

        // Copying the delegate first keeps a concurrent unsubscribe from clearing it between the
        // null check and the call.
        var handler = _workspaceChanged;
        if (handler != null)
        {
            var args = new WorkspaceEventArgs();
            args.SetRefreshRequired(result.RefreshRequired);
            // Subscribers are notified before Subscribe runs, so they see the event even if
            // Subscribe then fails or returns null. Because of ConfigureAwait(false), this may run
            // on a thread-pool thread.
            handler(this, args);
        }

        return await _api.Subscribe(idToken, result, ct).ConfigureAwait(false);
    }
}
