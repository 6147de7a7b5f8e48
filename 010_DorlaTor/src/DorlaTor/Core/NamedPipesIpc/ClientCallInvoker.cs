using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NLog;

namespace DorlaTor.Core.NamedPipesIpc
{
    /// <summary>
    /// Makes service calls over an IpcClient and delivers the server's callbacks to the objects
    /// subscribed for their interface. Callbacks run one at a time, in the order they came, off
    /// the pipe's read loop, so a callback may itself call the server.
    /// </summary>
    public class ClientCallInvoker : IClientCallInvoker, IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly IpcClient client;

        private readonly Dictionary<Type, List<object>> subscribers = new Dictionary<Type, List<object>>();

        private Task callbackQueue = Task.CompletedTask;

        public ClientCallInvoker(IpcClient client)
        {
            this.client = client;
            client.CallbackReceived += OnCallbackReceived;
        }

        public async Task ExecuteCallAsync(Type interfaceType, string methodName, params object[] args)
        {
            await CallAsync(interfaceType, methodName, args).ConfigureAwait(false);
        }

        public async Task<T> ExecuteCallAsync<T>(Type interfaceType, string methodName, params object[] args)
        {
            string content = await CallAsync(interfaceType, methodName, args).ConfigureAwait(false);
            return (T)IpcSerializer.DeserializeValue(content, typeof(T));
        }

        public void Subscribe(Type callbackType, object subscriber)
        {
            lock (subscribers)
            {
                if (!subscribers.TryGetValue(callbackType, out var callbackSubscribers))
                {
                    subscribers[callbackType] = callbackSubscribers = new List<object>();
                }
                if (!callbackSubscribers.Contains(subscriber))
                {
                    callbackSubscribers.Add(subscriber);
                }
            }
        }

        public void Unsubscribe(Type callbackType, object subscriber)
        {
            lock (subscribers)
            {
                if (subscribers.TryGetValue(callbackType, out var callbackSubscribers))
                {
                    callbackSubscribers.Remove(subscriber);
                }
            }
        }

        public void Dispose()
        {
            client.CallbackReceived -= OnCallbackReceived;
            lock (subscribers)
            {
                subscribers.Clear();
            }
        }

        private async Task<string> CallAsync(Type interfaceType, string methodName, object[] args)
        {
            args ??= Array.Empty<object>();
            var method = IpcSerializer.FindMethod(interfaceType, methodName, args.Length);
            var request = new IpcMessage
            {
                Type = IpcMessageType.MethodCall,
                SubType = IpcSerializer.GetSubType(interfaceType, methodName),
                Content = IpcSerializer.SerializeArguments(method, args)
            };
            IpcMessage response = await client.CallAsync(request).ConfigureAwait(false);
            if (response.SubType != null)
            {
                throw new IpcMethodThrownException(response.SubType, response.Content);
            }
            return response.Content;
        }

        private void OnCallbackReceived(object sender, IpcMessage message)
        {
            lock (subscribers)
            {
                callbackQueue = callbackQueue.ContinueWith(_ => Dispatch(message), TaskScheduler.Default);
            }
        }

        private void Dispatch(IpcMessage message)
        {
            IpcSerializer.SplitSubType(message.SubType, out string interfaceName, out string methodName);
            List<(Type CallbackType, object Subscriber)> targets;
            lock (subscribers)
            {
                targets = subscribers.Where(pair => pair.Key.FullName == interfaceName)
                    .SelectMany(pair => pair.Value.Select(subscriber => (pair.Key, subscriber)))
                    .ToList();
            }
            foreach (var (callbackType, subscriber) in targets)
            {
                try
                {
                    var arguments = IpcSerializer.ParseArguments(message.Content);
                    var method = IpcSerializer.FindMethod(callbackType, methodName, arguments.Count)
                                 ?? throw new MissingMethodException(interfaceName, methodName);
                    method.Invoke(subscriber, IpcSerializer.DeserializeArguments(method, arguments));
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"IPC callback {message.SubType} failed");
                }
            }
        }
    }
}
