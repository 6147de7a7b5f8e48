/*
 * Declares six contracts, each in its own namespace: batch probing of an endpoint list that yields
 * a firewall state, process control driven by JSON parameter strings and completion callbacks, a
 * disposable service runner, an event handler, a disposable channel manager and a file store. None
 * of them refers to another, so the interfaces impose no shared state or call order.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using sdpv2.api.constants;
using Callbacks;
using ChannelInfo;
using ProbeEndpoints;

namespace BatchProcessing
{
    public interface IBatchProcessor
    {
        /// <summary>
        /// Takes the endpoints as a read-only list with a cancellation token, and returns
        /// ChinaProbe.Results.ProbeFirewallState, written with its full namespace.
        /// </summary>
        Task<ChinaProbe.Results.ProbeFirewallState> ProcessBatchAsync(IReadOnlyList<ProbeEndpoint> uris, CancellationToken ct);
    }
}

namespace ProcessControl
{
    /// <summary>
    /// Every method except CancelProcess takes the same pair, a JSON parameter string and an
    /// ICompletionCallback; CancelProcess takes only the string.
    /// </summary>
    internal interface IProcessControl
    {
        void LaunchProcess(string paramsJson, ICompletionCallback statusCallback);
        void TerminateProcess(string paramsJson, ICompletionCallback statusCallback);
        void start(string paramsJson, ICompletionCallback statusCallback);
        void stop(string paramsJson, ICompletionCallback statusCallback);
        void QueryProcess(string paramsJson, ICompletionCallback statusCallback);
        void CancelProcess(string paramsJson);
    }
}

namespace ServiceRunner
{
    public interface IServiceRunner : IDisposable
    {
        void AddStateListener(EventHandler handler);
        void RemoveStateListener(EventHandler handler);
        void Start(bool init);
        /// <summary>
        /// wait defaults to true, so calling StopService() with no argument passes true.
        /// </summary>
        void StopService(bool wait = true);
        bool IsRunning();
        bool IsHealthy();
        string GetServiceName();
        void SetServiceName(string serviceName);
    }
}

namespace EventHandling
{
    public interface INotificationHandler
    {
        void HandleEvent(object sender, EventArgs e);
    }
}

namespace ChannelManagement
{
    public interface IChannelManager : IDisposable
    {
        void AddChannelStateListener(EventHandler<ChannelState> handler);
        void RemoveChannelStateListener(EventHandler<ChannelState> handler);
        void AddChannelEventListener(EventHandler<ChannelInfoEventArgs> handler);
        void RemoveChannelEventListener(EventHandler<ChannelInfoEventArgs> handler);
        List<Guid> ListChannelIds();
        bool IsChannelActive();
        void SetChannelActive(bool active);
        /// <summary>
        /// Configure takes the broker AMQP URI as a string; start, reconnect, stop, pause and
        /// resume return Task&lt;bool&gt;, while ResetChannel and OpenChannel are synchronous.
        /// </summary>
        Task Configure(string brokerAmqpUri);
        Task<bool> StartChannelAsync();
        Task<bool> Reconnect();
        void ResetChannel();
        void OpenChannel();
        Task<bool> StopChannelAsync();
        Task<bool> PauseChannelAsync();
        Task<bool> ResumeChannelAsync();
        void HandleStateChange(sdpv2.api.model.events.StateChangedEvent vpnStateChangeEvent);
        ChannelState GetChannelState();
    }
}

namespace FileStore
{
    public interface IFileStore
    {
        bool FileExists(string path);
        void DeleteFile(string path);
        bool IsFileLocked(string path);
        void TouchFile(string path);
        string ReadFileText(string path);
        void CopyFile(string sourcePath, string destinationPath);
        /// <summary>
        /// MoveFile takes an explicit overwrite flag, while CopyFile has none.
        /// </summary>
        void MoveFile(string sourcePath, string destinationPath, bool overwrite);
        void SetReadOnlyFlag(string path, bool readOnly);
        void EnsureFolder(string path);
    }
}
