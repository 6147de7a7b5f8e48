using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Languages;
using DorlaTor.ViewModel.ExternalModulesWrappers;
using AppHostContracts;
using DorlaTor.Contracts;
using Reporting;
using DorlaTor.Messages;

namespace DorlaTor.ViewModel;
using ProtocolType = global::DorlaTor.Core.Ipc.Model.ProtocolType; // DorlaTor.ProtocolType (the older settings window's) would hide it here
using EventReporting = global::Reporting.EventReporting; // the service's EventReporting namespace would hide the class here

/// <summary>
/// Backs the Statistics page: a fixed set of connection-detail rows, the public IP, and live
/// CPU, memory, packet and latency figures that are polled only while the page is selected and
/// the window is visible.
/// </summary>
public class StatisticsPageVm : ViewModelBase
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    //  ----------------------------------------------- public IP retry

    /// <summary>
    /// Pause between public IP lookups that return no address.
    /// </summary>
    private static readonly TimeSpan PUBLIC_IP_RETRY_DELAY = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Number of public IP lookups before the row is left unresolved.
    /// </summary>
    private const int PUBLIC_IP_MAX_ATTEMPTS = 6;

    //  ----------------------------------------------- live measurement

    /// <summary>
    /// Cadence of the live-measurement poll.
    /// </summary>
    private static readonly TimeSpan LIVE_POLL_INTERVAL = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Ceiling on one pull. Past it the poll loop moves on and the abandoned call drains.
    /// </summary>
    private static readonly TimeSpan LIVE_PULL_BUDGET = TimeSpan.FromSeconds(35);

    /// <summary>
    /// Number of pulls that ask for latency before the loop stops asking.
    /// </summary>
    private const int MAX_LATENCY_ATTEMPTS = 3;

    private readonly IVpnService _appContext;

    private readonly IApplicationDispatcherWrapper _applicationDispatcher;

    private readonly IStatisticsSvc _statisticsSvc;

    private readonly IAppServices _applicationServices;

    private readonly TimeProvider _timeProvider;

    private readonly StatisticsRowVm _userNameRow;

    private readonly StatisticsRowVm _workspaceIdRow;

    private readonly StatisticsRowVm _sessionExpiryRow;

    private readonly StatisticsRowVm _softwareVersionRow;

    private readonly StatisticsRowVm _dataResidencyRow;

    private readonly StatisticsRowVm _connectedGatewayRow;

    private readonly StatisticsRowVm _privateNetworkRow;

    private readonly StatisticsRowVm _trustedNetworkRow;

    private readonly StatisticsRowVm _publicNetworkRow;

    private readonly StatisticsRowVm _tunnelIpRow;

    private readonly StatisticsRowVm _publicIpRow;

    private readonly StatisticsRowVm _tunnelProtocolRow;

    private readonly StatisticsRowVm _tunnelModeRow;

    private readonly StatisticsRowVm _connectionMtuRow;

    private readonly StatisticsRowVm _connectionLatencyRow;

    private readonly StatisticsRowVm _publicLatencyRow;

    private readonly StatisticsRowVm _postureStatusRow;

    private readonly StatisticsRowVm _swgCertificateRow;

    private readonly StatisticsRowVm _internetAccessRow;

    private CancellationTokenSource _refreshCts;

    private CancellationTokenSource _liveCts;

    private bool _liveUnsupported;

    private bool _needsLatency;

    private int _latencyAttempts;

    private int _tunnelEpoch;

    private double? _appCpuPercent;

    private long? _appMemoryBytes;

    private long? _saseSentPackets;

    private long? _saseReceivedPackets;

    private long? _saseSentBaseline;

    private long? _saseReceivedBaseline;

    private double? _baseAvgMs;

    private DateTime? _baseSampledAtUtc;

    private double? _tunnelAvgMs;

    private DateTime? _tunnelSampledAtUtc;

    private StatisticsContext? _context;

    private StatisticsContext? _lastRefreshContext;

    private bool _isActive;

    private bool _isPageSelected;

    private bool _isWindowVisible = true;

    private bool _areTransferCardsVisible;

    private string _cpuValue = "—";

    private string _memoryValue = "—";

    private string _sentValue = "—";

    private string _receivedValue = "—";

    public string MainWindow_Statistics => Resources.MainWindow_Statistics;

    public string StatisticsScreen_ConnectionDetails => Resources.StatisticsScreen_ConnectionDetails;

    public string StatisticsScreen_Cpu => Resources.StatisticsScreen_Cpu;

    public string StatisticsScreen_Memory => Resources.StatisticsScreen_Memory;

    public string StatisticsScreen_Sent => Resources.StatisticsScreen_Sent;

    public string StatisticsScreen_Received => Resources.StatisticsScreen_Received;

    /// <summary>
    /// Whether the four transfer metrics are shown; true only while the VPN is connected.
    /// </summary>
    public bool AreTransferCardsVisible
    {
        get => _areTransferCardsVisible;
        private set
        {
            if (_areTransferCardsVisible == value)
            {
                return;
            }

            _areTransferCardsVisible = value;
            RaisePropertyChanged(nameof(AreTransferCardsVisible));
        }
    }

    /// <summary>
    /// Application CPU, formatted by <see cref="StatisticsFormatting.Percent" />.
    /// </summary>
    public string CpuValue
    {
        get => _cpuValue;
        private set
        {
            if (string.Equals(_cpuValue, value, StringComparison.Ordinal))
            {
                return;
            }

            _cpuValue = value;
            RaisePropertyChanged(nameof(CpuValue));
        }
    }

    /// <summary>
    /// Application memory, formatted by <see cref="StatisticsFormatting.Megabytes" />.
    /// </summary>
    public string MemoryValue
    {
        get => _memoryValue;
        private set
        {
            if (string.Equals(_memoryValue, value, StringComparison.Ordinal))
            {
                return;
            }

            _memoryValue = value;
            RaisePropertyChanged(nameof(MemoryValue));
        }
    }

    /// <summary>
    /// SASE packets sent, formatted by <see cref="StatisticsFormatting.Packets" />.
    /// </summary>
    public string SentValue
    {
        get => _sentValue;
        private set
        {
            if (string.Equals(_sentValue, value, StringComparison.Ordinal))
            {
                return;
            }

            _sentValue = value;
            RaisePropertyChanged(nameof(SentValue));
        }
    }

    /// <summary>
    /// SASE packets received, formatted by <see cref="StatisticsFormatting.Packets" />.
    /// </summary>
    public string ReceivedValue
    {
        get => _receivedValue;
        private set
        {
            if (string.Equals(_receivedValue, value, StringComparison.Ordinal))
            {
                return;
            }

            _receivedValue = value;
            RaisePropertyChanged(nameof(ReceivedValue));
        }
    }

    /// <summary>
    /// The fixed 19-row projection the page binds to. The rows themselves never change; their
    /// visibility follows the current context.
    /// </summary>
    public IReadOnlyList<StatisticsRowVm> Rows { get; }

    public StatisticsPageVm(
        IVpnService appContext,
        IApplicationDispatcherWrapper applicationDispatcher,
        IStatisticsSvc statisticsSvc,
        IAppServices applicationServices,
        IMessenger messenger = null,
        TimeProvider timeProvider = null) : base(messenger)
    {
        _userNameRow = new(
            "StatisticsRowUserName",
            nameof(Resources.StatisticsScreen_UserName),
            RowVisibility.Always);
        _workspaceIdRow = new(
            "StatisticsRowWorkspaceId",
            nameof(Resources.StatisticsScreen_WorkspaceId),
            RowVisibility.Always);
        _sessionExpiryRow = new(
            "StatisticsRowUserSessionExpiry",
            nameof(Resources.StatisticsScreen_UserSessionExpiry),
            RowVisibility.SignedIn);
        _softwareVersionRow = new(
            "StatisticsRowSoftwareVersion",
            nameof(Resources.StatisticsScreen_SoftwareVersion),
            RowVisibility.Always);
        _dataResidencyRow = new(
            "StatisticsRowDataResidency",
            nameof(Resources.StatisticsScreen_DataResidency),
            RowVisibility.Always);
        _connectedGatewayRow = new(
            "StatisticsRowConnectedGateway",
            nameof(Resources.StatisticsScreen_ConnectedGateway),
            RowVisibility.VpnConnected);
        _privateNetworkRow = new(
            "StatisticsRowPrivateNetwork",
            nameof(Resources.StatisticsScreen_PrivateNetwork),
            RowVisibility.VpnConnected);
        _trustedNetworkRow = new(
            "StatisticsRowTrustedNetwork",
            nameof(Resources.StatisticsScreen_TrustedNetwork),
            RowVisibility.TrustedNetwork);
        _publicNetworkRow = new(
            "StatisticsRowPublicNetwork",
            nameof(Resources.StatisticsScreen_PublicNetwork),
            RowVisibility.Always);
        _tunnelIpRow = new(
            "StatisticsRowTunnelIp",
            nameof(Resources.StatisticsScreen_TunnelIp),
            RowVisibility.VpnConnected);
        _publicIpRow = new(
            "StatisticsRowPublicIp",
            nameof(Resources.StatisticsScreen_PublicIp),
            RowVisibility.Always);
        _tunnelProtocolRow = new(
            "StatisticsRowTunnelProtocol",
            nameof(Resources.StatisticsScreen_TunnelProtocol),
            RowVisibility.VpnConnected);
        _tunnelModeRow = new(
            "StatisticsRowTunnelMode",
            nameof(Resources.StatisticsScreen_TunnelMode),
            RowVisibility.VpnConnected);
        _connectionMtuRow = new(
            "StatisticsRowConnectionMtu",
            nameof(Resources.StatisticsScreen_ConnectionMtu),
            RowVisibility.VpnConnected);
        _connectionLatencyRow = new(
            "StatisticsRowConnectionLatency",
            nameof(Resources.StatisticsScreen_ConnectionLatency),
            RowVisibility.VpnConnected);
        _publicLatencyRow = new(
            "StatisticsRowPublicLatency",
            nameof(Resources.StatisticsScreen_PublicLatency),
            RowVisibility.Always);
        _postureStatusRow = new(
            "StatisticsRowPostureStatus",
            nameof(Resources.StatisticsScreen_PostureStatus),
            RowVisibility.Always);
        _swgCertificateRow = new(
            "StatisticsRowSwgCertificate",
            nameof(Resources.StatisticsScreen_SwgCertificate),
            RowVisibility.InternetAccess);
        _internetAccessRow = new(
            "StatisticsRowInternetAccessStatus",
            nameof(Resources.StatisticsScreen_InternetAccessStatus),
            RowVisibility.Always);

        _appContext = appContext;
        _applicationDispatcher = applicationDispatcher;
        _statisticsSvc = statisticsSvc;
        _applicationServices = applicationServices;
        // TimeProvider drives only the live poll delay; the retry and budget delays use the system
        // clock.
        _timeProvider = timeProvider ?? TimeProvider.System;

        Rows = new[]
        {
            _userNameRow,
            _workspaceIdRow,
            _sessionExpiryRow,
            _softwareVersionRow,
            _dataResidencyRow,
            _connectedGatewayRow,
            _privateNetworkRow,
            _trustedNetworkRow,
            _publicNetworkRow,
            _tunnelIpRow,
            _publicIpRow,
            _tunnelProtocolRow,
            _tunnelModeRow,
            _connectionMtuRow,
            _connectionLatencyRow,
            _publicLatencyRow,
            _postureStatusRow,
            _swgCertificateRow,
            _internetAccessRow
        };

        ApplyRowLabels();
        // The default context starts the rows in the visibility of a state that is not connected
        // and not signed in, until RecomputeContext resolves the real one.
        ApplyRowVisibility(default(StatisticsContext));

        MessengerInstance.Register<ConnectionStateMessage>(
            this,
            OnVpnConnectionMessage,
            false);

        LanguageManager.LanguageChanged += ChangeLanguage;

        // Runs only after the rows, labels and registrations exist, because applying a context
        // repaints rows and live values.
        RecomputeContext();
    }

    /// <summary>
    /// Applies a language change to the page's labels and live values.
    /// </summary>
    public void ChangeLanguage(string cultureCode)
    {
        LanguageManager.SetThreadCulture(cultureCode);
        // An empty property name tells bindings that every property changed, so all the localized
        // label properties are read again.
        RaisePropertyChanged(string.Empty);

        //  Rewrite labels and live values inline rather than waiting for the next pull.
        ApplyRowLabels();
        RefreshLiveDisplay();
    }

    /// <summary>
    /// Called by the page when its tab is selected or deselected. Entering the page reports a
    /// page-entry event.
    /// </summary>
    public void SetPageSelected(bool isSelected)
    {
        RequireUiThread(nameof(SetPageSelected));

        // Only a false-to-true transition reports an entry; reselecting while already selected
        // does not report again.
        var selectionChanged = isSelected && !_isPageSelected;

        _isPageSelected = isSelected;
        UpdateActiveState();

        if (selectionChanged)
        {
            // Fire-and-forget; ReportPageEntered logs its own failures so none goes unobserved.
            _ = ReportPageEntered();
        }
    }

    private async Task ReportPageEntered()
    {
        try
        {
            await EventReporting.ReportEventAsync(ReportingEvent.BuildStatisticsEnterEvent(), false);
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to report the statistics page-entry event");
        }
    }

    /// <summary>
    /// Called by the page when the main window is shown or hidden.
    /// </summary>
    public void SetWindowVisible(bool isVisible)
    {
        RequireUiThread(nameof(SetWindowVisible));

        _isWindowVisible = isVisible;
        UpdateActiveState();
    }

    /// <summary>
    /// Fails fast when a page-state flag is written off the UI thread, where both
    /// <see cref="_isPageSelected" /> and <see cref="_isWindowVisible" /> are owned.
    /// </summary>
    private void RequireUiThread(string caller)
    {
        if (!_applicationDispatcher.CheckAccess())
        {
            throw new InvalidOperationException(
                $"{caller} should only be called from the main thread.");
        }
    }

    /// <summary>
    /// Re-reads the connection state and refreshes the page if the context changed.
    /// </summary>
    public void NotifyStateChanged()
    {
        TriggerRecompute();
    }

    /// <summary>
    /// Reconciles polling with the page's observable state on the main thread. This is the single
    /// place the two flags are read, so an event arriving between two flag writes cannot act on a
    /// half-updated pair.
    /// </summary>
    private void UpdateActiveState()
    {
        // Polling runs only while both the tab is selected and the window is visible.
        if (_isPageSelected && _isWindowVisible)
        {
            Activate();
        }
        else
        {
            Deactivate();
        }

        //  Neither flag gates the recompute.
        RecomputeAndRefresh();
    }

    private void Activate()
    {
        // Activation is idempotent, so repeated flag writes do not restart in-flight work.
        if (_isActive)
        {
            return;
        }

        _isActive = true;

        _logger.Trace("Statistics page activated");

        // StartRefresh here may be followed by a second one from RecomputeAndRefresh in
        // UpdateActiveState when the context also changed; the second retires the first token.
        StartRefresh(networkMoved: false);
        StartLiveMeasurement();
    }

    private void Deactivate()
    {
        if (!_isActive)
        {
            return;
        }

        _isActive = false;

        // Cancelling the tokens makes any pending Paint from the old work drop itself in Guarded.
        RetireRefreshCts();
        StopLiveMeasurement();

        _logger.Trace("Statistics page deactivated");
    }

    private void TriggerRecompute()
    {
        try
        {
            if (_applicationDispatcher.CheckAccess())
            {
                RecomputeAndRefresh();
            }
            else
            {
                // Posted rather than run inline because the messenger and state notifications can
                // arrive on other threads, while the context and rows are owned by the UI thread.
                _applicationDispatcher.BeginInvoke(new Action(RecomputeAndRefresh));
            }
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to schedule the statistics context recompute");
        }
    }

    private void OnVpnConnectionMessage(ConnectionStateMessage message)
    {
        TriggerRecompute();
    }

    /// <summary>
    /// Recomputes the context from the signed-in, SWG, split-tunnel and connection state.
    /// </summary>
    /// <returns>
    /// Whether a changed, known context was applied, which is what
    /// <see cref="RecomputeAndRefresh" /> refreshes on.
    /// </returns>
    private bool RecomputeContext()
    {
        try
        {
            return ApplyContext(StatisticsContext.From(
                _appContext.IsUserSignedIn && _appContext.IsConnected,
                _appContext.IsSwgEnabled,
                _appContext.IsSplitTunnelEnabled,
                _appContext.ConnectionState));
        }
        catch (Exception e)
        {
            //  Treat as unknown rather than leaving the previous value in place, so a failed read lowers
            //  the confidence of the displayed state instead of preserving it.
            _logger.Error(e, "Failed to compute the statistics context");
            // Applying null still goes through the change check, so repeated failures tear down
            // only once.
            return ApplyContext(null);
        }
    }

    /// <summary>
    /// Stores a new context and updates row visibility. An unknown context tears down the in-flight
    /// work and clears every value; a VPN-level change starts a new tunnel epoch.
    /// </summary>
    private bool ApplyContext(StatisticsContext? resolved)
    {
        // Comparing nullable contexts means going from known to unknown, or back, also counts as a
        // change.
        var changed = resolved != _context;
        if (!changed)
        {
            return false;
        }

        // An unknown context counts as not connected on either side of the comparison.
        var vpnLevelChanged = (_context?.IsVpnConnected ?? false) != (resolved?.IsVpnConnected ?? false);

        _context = resolved;

        _logger.Trace($"Statistics context {resolved?.ToString() ?? "unknown"}");

        // An unknown context shows only the rows that the default context allows.
        ApplyRowVisibility(resolved.GetValueOrDefault());

        if (!resolved.HasValue)
        {
            // Both token sources are retired first so in-flight paints are dropped before the rows
            // are cleared.
            RetireRefreshCts();
            RetireLiveCts();
            PaintRows(ConnectionDetailsSnapshot.Empty);
            _publicIpRow.Value = "—";
            ClearLiveValues();
            // Returns false so RecomputeAndRefresh does not start new work for an unknown context.
            return false;
        }

        if (vpnLevelChanged)
        {
            //  A measurement pulled before the transition must neither repaint nor shift the new
            //  tunnel's packet baseline.
            _tunnelEpoch++;
            if (!resolved.Value.IsVpnConnected)
            {
                //  Tunnel-scoped values must not survive a disconnect. Process CPU/memory remain.
                ClearTunnelScopedLiveValues();
            }

            RefreshLiveDisplay();

            //  The latency rows depend on the connection, so ask for latency again.
            _needsLatency = true;
            // Resetting the counter grants the new connection a fresh set of latency attempts.
            _latencyAttempts = 0;
        }

        return true;
    }

    private void ApplyRowLabels()
    {
        foreach (var row in Rows)
        {
            var label = Resources.ResourceManager.GetString(row.LabelKey);
            if (label == null)
            {
                //  A missing key renders a bare "—", indistinguishable from an unresolved value. Say so.
                _logger.Warn($"Missing resource string for statistics row {row.AutomationId}");
            }

            row.Label = label ?? "—";
        }
    }

    private void ApplyRowVisibility(StatisticsContext context)
    {
        AreTransferCardsVisible = context.IsVpnConnected;

        StatisticsRowVm last = null;
        foreach (var row in Rows)
        {
            var wasVisible = row.IsVisible;
            // A row's visibility is derived from the context alone, never from its value.
            row.IsVisible = context.IsVisible(row.Visibility);

            if (row.IsVisible)
            {
                last = row;
            }
            else if (wasVisible)
            {
                //  A hidden row must not carry its previous values back into view.
                row.Value = "—";
                row.Tooltip = null;
                row.IsError = false;
            }
        }

        //  Every visible row but the last one draws a divider.
        foreach (var row in Rows)
        {
            // Dividers are recomputed after all rows are resolved, because which row is last
            // depends on every row's visibility.
            row.ShowDivider = row.IsVisible && !ReferenceEquals(row, last);
        }
    }

    private void RefreshWhileActive()
    {
        if (_isActive)
        {
            StartRefresh();

            //  Restart the live loop only when it is not already running.
            if (_liveCts == null)
            {
                StartLiveMeasurement();
            }
        }
    }

    private void RecomputeAndRefresh()
    {
        if (RecomputeContext())
        {
            RefreshWhileActive();
        }
    }

    //  ----------------------------------------------- connection details (overview)

    private void RetireRefreshCts()
    {
        _refreshCts?.Cancel();
        _refreshCts?.Dispose();
        _refreshCts = null;
    }

    private void StartRefresh(bool networkMoved = false)
    {
        // Each refresh supersedes the previous one: its token is cancelled so its late results are
        // never painted.
        RetireRefreshCts();

        var cts = new CancellationTokenSource();
        _refreshCts = cts;
        var token = cts.Token;

        //  Repaint the public IP placeholder only when the network or the context moved.
        var repaintPublicIp = networkMoved
                              || _context != _lastRefreshContext;

        _lastRefreshContext = _context;

        string hostPublicIp = HostPublicIp();

        // A parseable host address always wins and is painted without a remote lookup.
        if (hostPublicIp != null)
        {
            Paint(token, () => _publicIpRow.Value = hostPublicIp);
        }
        else if (repaintPublicIp)
        {
            Paint(token, () => _publicIpRow.Value = "—");
        }

        _ = RefreshConnectionDetails(token);

        //  Look the public IP up remotely only while no tunnel is up, and only when the host has no
        //  address or the network or context moved.
        if (_context?.IsVpnConnected != true && (hostPublicIp == null || repaintPublicIp))
        {
            _ = RefreshPublicIp(token);
        }
    }

    /// <summary>
    /// Repaints the public IP row from the host's address once it has been resolved.
    /// </summary>
    public void NotifyPublicIpResolved()
    {
        // Not tied to any refresh token, so this paint is never dropped as superseded.
        Paint(CancellationToken.None, () =>
        {
            var value = HostPublicIp();
            if (value != null)
            {
                _publicIpRow.Value = value;
            }
        });
    }

    public void NotifyRefreshRequired()
    {
        TriggerForcedRefresh();
    }

    /// <summary>
    /// Forces a refresh after the network identity changed, repainting the public IP row even when
    /// the context did not change.
    /// </summary>
    public void NotifyNetworkIdentityChanged()
    {
        TriggerForcedRefresh(networkMoved: true);
    }

    private void TriggerForcedRefresh(bool networkMoved = false)
    {
        try
        {
            if (_applicationDispatcher.CheckAccess())
            {
                ForceRefresh(networkMoved);
            }
            else
            {
                _applicationDispatcher.BeginInvoke(() => ForceRefresh(networkMoved));
            }
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to schedule the statistics forced refresh");
        }
    }

    private void ForceRefresh(bool networkMoved = false)
    {
        // Ignored while inactive or with an unknown context; the next activation or known context
        // refreshes anyway.
        if (!_isActive || _context == null)
        {
            return;
        }

        _logger.Trace($"Statistics refreshing outside a context change (networkMoved={networkMoved})");
        StartRefresh(networkMoved);
    }

    /// <summary>
    /// Text, tooltip and error flag of the posture row, resolved together.
    /// </summary>
    private void PaintPosture(DpcStatusInfo posture)
    {
        // A null posture is not an error and gets no tooltip; posture is dereferenced only when
        // error is true.
        var error = posture?.State == SecurityCheckStatus.VerificationFailed;

        _postureStatusRow.Value = StatisticsFormatting.Posture(posture);
        _postureStatusRow.IsError = error;
        _postureStatusRow.Tooltip = error && !string.IsNullOrWhiteSpace(posture.PostureFailureReason)
                                   ? posture.PostureFailureReason
                                   : null;
    }

    /// <summary>
    /// The host's public address as the service reports it, or <c>null</c> when it is not a
    /// parseable address.
    /// </summary>
    private string HostPublicIp()
    {
        try
        {
            var address = _appContext.ServerCountry;

            //  Bind the row only on a parseable address. Any token that fails to parse (the
            //  "unknown" sentinel, empty) falls through to the placeholder in StartRefresh
            //  instead of painting a non-address into the row.
            return IPAddress.TryParse(address, out _) ? address : null;
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to read the host public IP");
            return null;
        }
    }

    //  ----------------------------------------------- connection details (bounded command)

    /// <summary>
    /// Reads the connection details from the service and paints the rows, unless the refresh was
    /// superseded in the meantime.
    /// </summary>
    private async Task RefreshConnectionDetails(CancellationToken token)
    {
        try
        {
            // ConfigureAwait(true) resumes on the captured context; Paint still marshals to the UI
            // thread if needed.
            var details = await _statisticsSvc.GetConnectionDetails().ConfigureAwait(true);
            Paint(token, () => PaintRows(BuildSnapshot(details)));
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to refresh statistics connection details");
            // On failure every detail row is repainted from a null-details snapshot rather than
            // keeping stale values.
            Paint(token, () => PaintRows(BuildSnapshot(null)));
        }
    }

    //  ----------------------------------------------- public IP retry

    /// <summary>
    /// Looks the public IP up, retrying while the service returns no address.
    /// </summary>
    private async Task RefreshPublicIp(CancellationToken token)
    {
        try
        {
            for (var attempt = 1; attempt <= PUBLIC_IP_MAX_ATTEMPTS; attempt++)
            {
                // Checked before each attempt so a superseded refresh stops between lookups.
                token.ThrowIfCancellationRequested();

                var result = await _applicationServices.GetAgentPublicIp();
                var value = StatisticsFormatting.PublicIp(result);
                // The formatter returns the placeholder for a missing address, so the placeholder
                // is what means retry.
                if (value != "—")
                {
                    Paint(token, () => _publicIpRow.Value = value);
                    return;
                }

                // There is no delay after the last attempt. With 6 attempts and a 2 s delay there
                // are at most 5 pauses, so about 10 s plus lookup time.
                if (attempt < PUBLIC_IP_MAX_ATTEMPTS)
                {
                    // The delay observes the token, so cancellation ends the retry at once through
                    // the cancellation handler.
                    await Task.Delay(PUBLIC_IP_RETRY_DELAY, token);
                }
            }

            _logger.Trace($"Public IP still unresolved after {PUBLIC_IP_MAX_ATTEMPTS} attempts");
            Paint(token, () => _publicIpRow.Value = "—");
        }
        catch (OperationCanceledException)
        {
            // A cancelled retry paints nothing; the refresh that superseded it owns the row.
            _logger.Trace("Cancelled the statistics public IP retry");
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to refresh the statistics public IP");
            Paint(token, () => _publicIpRow.Value = "—");
        }
    }

    private ConnectionDetailsSnapshot BuildSnapshot(ConnectionDetails details)
    {
        try
        {
            return NewSnapshot(details);
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to assemble the statistics connection-details snapshot");
            // An assembly failure blanks the rows instead of propagating out of the paint.
            return ConnectionDetailsSnapshot.Empty;
        }
    }

    private ConnectionDetailsSnapshot NewSnapshot(ConnectionDetails details)
    {
        // Service-side fields may be null when details is null; state read from the service
        // context is still filled in.
        var p = _appContext.UserProfile;

        return new()
        {
            UserFullName = StatisticsFormatting.FullName(p),
            WorkspaceId = p?.TenantId,
            SessionExpiryUtc = details?.SessionExpiryUtc,
            AgentVersion = _appContext.AgentVersion,
            VersionInstalledAt = details?.VersionInstalledAt,
            EnvironmentHost = ConfigurationManager.CurrentEnvironment,
            GatewayLocation = _appContext.GatewayLocation,
            GatewayCountryCode = _appContext.GatewayCountryCode,
            PrivateNetworkName = _appContext.ServerCity,
            TrustedNetworkName = details?.TrustedNetworkName,
            ConnectedSsid = details?.ConnectedSsid,
            TunnelIp = _appContext.ServerName,
            SelectedProtocol = p?.ProtocolType,
            ActiveProtocol = details?.ActiveProtocol,
            IsRestrictedNetwork = _appContext.IsTunnelActive,
            SplitMode = _appContext.TunnelSplitMode,
            TunnelMtu = details?.TunnelMtu,
            Posture = details?.Posture,

            SwgCertificateStatus = details?.SwgCertificateStatus,

            HasInternetAccess = _appContext.IsSwgEnabled,

            InternetAccessPolicyReceivedAtUtc = details?.InternetAccess?.PolicyReceivedAtUtc
        };
    }

    private void PaintRows(ConnectionDetailsSnapshot snapshot)
    {
        _userNameRow.Value = StatisticsFormatting.Text(snapshot.UserFullName);
        _workspaceIdRow.Value = StatisticsFormatting.Text(snapshot.WorkspaceId);
        _sessionExpiryRow.Value = StatisticsFormatting.DateAndTime(snapshot.SessionExpiryUtc);
        _softwareVersionRow.Value = StatisticsFormatting.SoftwareVersion(
            snapshot.AgentVersion, snapshot.VersionInstalledAt);
        _dataResidencyRow.Value = StatisticsFormatting.DataResidency(snapshot.EnvironmentHost);
        _connectedGatewayRow.Value = StatisticsFormatting.Join(
            snapshot.GatewayLocation, snapshot.GatewayCountryCode);
        _privateNetworkRow.Value = StatisticsFormatting.Text(snapshot.PrivateNetworkName);
        _trustedNetworkRow.Value = StatisticsFormatting.Text(snapshot.TrustedNetworkName);
        _publicNetworkRow.Value = StatisticsFormatting.Text(snapshot.ConnectedSsid);
        _tunnelIpRow.Value = StatisticsFormatting.Text(snapshot.TunnelIp);
        _tunnelProtocolRow.Value = StatisticsFormatting.TunnelProtocol(
            snapshot.SelectedProtocol, snapshot.ActiveProtocol, snapshot.IsRestrictedNetwork);
        _tunnelModeRow.Value = StatisticsFormatting.TunnelMode(snapshot.SplitMode);
        _connectionMtuRow.Value = snapshot.TunnelMtu?.ToString() ?? "—";
        _swgCertificateRow.Value = StatisticsFormatting.SwgCertificate(snapshot.SwgCertificateStatus);
        _internetAccessRow.Value = StatisticsFormatting.InternetAccess(
            snapshot.HasInternetAccess, snapshot.InternetAccessPolicyReceivedAtUtc);
        PaintPosture(snapshot.Posture);
    }

    //  ----------------------------------------------- live measurement

    private void RetireLiveCts()
    {
        _liveCts?.Cancel();
        _liveCts?.Dispose();
        _liveCts = null;
    }

    private void StartLiveMeasurement()
    {
        if (_liveUnsupported)
        {
            return;
        }

        RetireLiveCts();
        _liveCts = new CancellationTokenSource();
        // Each start asks for latency again with a fresh attempt count.
        _needsLatency = true;
        _latencyAttempts = 0;
        // Fire-and-forget; the loop logs and swallows its own failures.
        _ = RunLiveLoopAsync(_liveCts.Token);
    }

    private void StopLiveMeasurement()
    {
        RetireLiveCts();
    }

    /// <summary>
    /// Polls the live measurement until cancelled. Latency is asked for only until it lands or
    /// the attempts run out; a measurement that spans a tunnel transition is discarded.
    /// </summary>
    private async Task RunLiveLoopAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                var kinds = _needsLatency
                    ? LiveDataKinds.Latency | LiveDataKinds.Counters
                    : LiveDataKinds.Counters;
                // Captured before the pull so a context change that happens while the pull is
                // awaited is detected below.
                var epoch = _tunnelEpoch;

                var measurement = await PullLiveMeasurementAsync(kinds, token);
                // A cancelled loop must not apply or count a measurement that finished after
                // cancellation.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                if (measurement?.Status == LiveMeasurementStatus.Unsupported)
                {
                    MarkLiveUnsupported();
                    return;
                }

                // A VPN-level change during the pull bumped the epoch, so this measurement belongs
                // to the previous tunnel and must not repaint or seed the new baseline.
                if (_tunnelEpoch != epoch)
                {
                    _logger.Trace("Discarding a statistics measurement that spans a tunnel transition");
                }
                else
                {
                    if (measurement?.Status == LiveMeasurementStatus.Ok)
                    {
                        Paint(token, () => ApplyMeasurement(measurement));
                    }

                    // Only pulls that asked for latency count against the attempt budget;
                    // counter-only pulls leave it alone.
                    if (kinds.HasFlag(LiveDataKinds.Latency))
                    {
                        var landed = measurement?.Status == LiveMeasurementStatus.Ok
                                     && HasEveryExpectedLatency(measurement);
                        // Latency stops being requested once it lands or after
                        // MAX_LATENCY_ATTEMPTS pulls that asked for it. Example with 3: failures
                        // on attempts 1 and 2 keep asking, a failure on attempt 3 makes the
                        // increment reach 3 and stops.
                        _needsLatency = !landed && ++_latencyAttempts < MAX_LATENCY_ATTEMPTS;

                        if (!landed && !_needsLatency)
                        {
                            _logger.Warn(
                                $"Statistics latency did not land in {MAX_LATENCY_ATTEMPTS} attempts; not asking again until the next activation or context move");
                        }
                    }
                }

                // Cancellation here ends the loop through the OperationCanceledException handler.
                await Task.Delay(LIVE_POLL_INTERVAL, _timeProvider, token);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.Trace("Cancelled the statistics live measurement loop");
        }
        catch (Exception e)
        {
            _logger.Error(e, "The statistics live measurement loop stopped unexpectedly");
        }
    }

    private bool HasEveryExpectedLatency(LiveMeasurementDto measurement)
    {
        if (!measurement.BaseAvgMs.HasValue)
        {
            return false;
        }

        // While connected both the base and the tunnel latency are expected; otherwise the base
        // latency alone is enough.
        if (_context?.IsVpnConnected == true)
        {
            return measurement.TunnelAvgMs.HasValue;
        }

        return true;
    }

    /// <summary>
    /// One pull, bounded by <see cref="LIVE_PULL_BUDGET" />. Returns <c>null</c> when the pull
    /// fails or runs over budget, and an unsupported status when the service does not implement it.
    /// </summary>
    private async Task<LiveMeasurementDto> PullLiveMeasurementAsync(LiveDataKinds kinds, CancellationToken token)
    {
        try
        {
            // The call starts before the budget timer so the timer bounds the whole call.
            var pull = _statisticsSvc.GetLiveMeasurement(kinds);

            using (var budgetCts = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                var first = await Task.WhenAny(pull, Task.Delay(LIVE_PULL_BUDGET, budgetCts.Token));
                // The pull is not cancelled here; it keeps running and its result is dropped. A
                // timer that won only because the loop token fired surfaces as cancellation
                // instead of a budget overrun.
                if (first != pull)
                {
                    token.ThrowIfCancellationRequested();
                    _logger.Warn("Statistics live measurement pull exceeded its budget");
                    return null;
                }

                // Stops the pending budget timer once the pull finished first.
                budgetCts.Cancel();
            }

            // The pull has already completed here, so this only unwraps its result or rethrows its
            // exception.
            return await pull;
        }
        catch (OperationCanceledException)
        {
            // Cancellation goes to the loop, which treats it as a normal stop rather than a failed
            // pull.
            throw;
        }
        catch (IpcMethodThrownException e)
        {
            _logger.Info(e, "Statistics live measurement is not implemented by this service");
            // Turned into a status so the loop stops for good through MarkLiveUnsupported instead
            // of retrying every interval.
            return new LiveMeasurementDto { Status = LiveMeasurementStatus.Unsupported };
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to pull the statistics live measurement");
            return null;
        }
    }

    private void MarkLiveUnsupported()
    {
        // Sticky for the life of this instance: StartLiveMeasurement returns early from now on,
        // including after reactivation.
        _liveUnsupported = true;
        _logger.Info("Statistics live measurement is unavailable on the loaded library; stopped polling");
    }

    /// <summary>
    /// Merges a measurement into the live values. Packet counters are taken only while connected
    /// and are shown relative to a per-tunnel baseline.
    /// </summary>
    private void ApplyMeasurement(LiveMeasurementDto measurement)
    {
        // A field missing from this measurement keeps the last known value rather than blanking
        // the card.
        _appCpuPercent = measurement.AppCpuPercent ?? _appCpuPercent;
        _appMemoryBytes = measurement.AppMemoryBytes ?? _appMemoryBytes;

        // Packet counters are ignored while disconnected so the baselines are seeded only by a
        // live tunnel.
        if (_context?.IsVpnConnected == true)
        {
            long? sentBaselined = SincePacketBaseline(
                measurement.SaseSentPacketsSinceBoot, ref _saseSentBaseline);
            long? receivedBaselined = SincePacketBaseline(
                measurement.SaseReceivedPacketsSinceBoot, ref _saseReceivedBaseline);

            _saseSentPackets = sentBaselined ?? _saseSentPackets;
            _saseReceivedPackets = receivedBaselined ?? _saseReceivedPackets;
        }

        // The sample time is stored with the average so the row's "as of" time always matches the
        // value shown.
        if (measurement.BaseAvgMs.HasValue)
        {
            _baseAvgMs = measurement.BaseAvgMs;
            _baseSampledAtUtc = measurement.BaseSampledAtUtc;
        }

        if (measurement.TunnelAvgMs.HasValue)
        {
            _tunnelAvgMs = measurement.TunnelAvgMs;
            _tunnelSampledAtUtc = measurement.TunnelSampledAtUtc;
        }

        RefreshLiveDisplay();
    }

    private static long? SincePacketBaseline(long? sinceBoot, ref long? baseline)
    {
        if (!sinceBoot.HasValue)
        {
            return null;
        }

        // A reading below the baseline means the counter restarted, so it becomes the new baseline
        // and the delta restarts at zero. Example: baseline 1000, reading 1250 shows 250; a later
        // reading of 40 resets the baseline to 40 and shows 0.
        if (!baseline.HasValue || sinceBoot.Value < baseline.Value)
        {
            baseline = sinceBoot.Value;
        }

        // The result is never negative: the baseline is at most the current reading.
        return sinceBoot.Value - baseline.Value;
    }

    private void RefreshLiveDisplay()
    {
        CpuValue = StatisticsFormatting.Percent(_appCpuPercent);
        MemoryValue = StatisticsFormatting.Megabytes(_appMemoryBytes);
        SentValue = StatisticsFormatting.Packets(_saseSentPackets);
        ReceivedValue = StatisticsFormatting.Packets(_saseReceivedPackets);
        _connectionLatencyRow.Value = StatisticsFormatting.LatencyAsOf(_tunnelAvgMs, _tunnelSampledAtUtc);
        _publicLatencyRow.Value = StatisticsFormatting.LatencyAsOf(_baseAvgMs, _baseSampledAtUtc);
    }

    /// <summary>
    /// Clears every live value and repaints the live display. The packet baselines are kept.
    /// </summary>
    private void ClearLiveValues()
    {
        _appCpuPercent = null;
        _appMemoryBytes = null;
        _baseAvgMs = null;
        _baseSampledAtUtc = null;
        // Tunnel counters and latency are cleared, but the baselines stay, so a context that
        // returns without a VPN-level change continues from the same baseline.
        ClearTunnelScopedDisplay();

        RefreshLiveDisplay();
    }

    private void ClearTunnelScopedLiveValues()
    {
        ClearTunnelScopedDisplay();
        // The baselines are dropped so the next tunnel counts from its first reading instead of
        // from the old tunnel's.
        _saseSentBaseline = null;
        _saseReceivedBaseline = null;
    }

    private void ClearTunnelScopedDisplay()
    {
        _saseSentPackets = null;
        _saseReceivedPackets = null;
        _tunnelAvgMs = null;
        _tunnelSampledAtUtc = null;
    }

    /// <summary>
    /// Runs a mutation on the UI thread, inline when already there and posted otherwise, and drops
    /// it when the token of the work that produced it has been cancelled.
    /// </summary>
    private void Paint(CancellationToken token, Action mutate)
    {
        try
        {
            // Checked here so already-superseded work is not posted at all, and checked again in
            // Guarded because cancellation can happen while the paint is queued.
            if (token.IsCancellationRequested)
            {
                return;
            }

            if (_applicationDispatcher.CheckAccess())
            {
                Guarded(token, mutate);
            }
            else
            {
                // Posted work runs later; only the token, not the caller's state, decides whether
                // it still applies.
                _applicationDispatcher.BeginInvoke(() => Guarded(token, mutate));
            }
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to schedule a statistics paint on the UI thread");
        }
    }

    private void Guarded(CancellationToken token, Action mutate)
    {
        try
        {
            //  The late-result race between tab exit / window hide and its in-flight pull.
            if (token.IsCancellationRequested)
            {
                _logger.Trace("Discarding a superseded statistics paint");
                return;
            }

            // All mutations run on the UI thread, which owns the rows and live fields.
            mutate();
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to apply a statistics paint on the UI thread");
        }
    }
}
