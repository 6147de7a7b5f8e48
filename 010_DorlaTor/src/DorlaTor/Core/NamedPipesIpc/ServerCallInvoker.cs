using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace DorlaTor.Core.NamedPipesIpc
{
    /// <summary>
    /// Serves the method calls that arrive on an IpcServer: one handler object per service
    /// interface, each call dispatched by interface and method name and answered to the calling
    /// client with the result or the exception thrown. Also sends callbacks to the clients.
    /// </summary>
    public class ServerCallInvoker : IServerCallInvoker, IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly IpcServer server;

        private readonly bool ownsServer;

        private readonly ConcurrentDictionary<string, (Type InterfaceType, object Handler)> handlers =
            new ConcurrentDictionary<string, (Type InterfaceType, object Handler)>();

        private int lastMessageId;

        /// <param name="server">The server whose calls this invoker serves.</param>
        /// <param name="ownsServer">Whether disposing the invoker also disposes the server.</param>
        public ServerCallInvoker(IpcServer server, bool ownsServer = false)
        {
            this.server = server;
            this.ownsServer = ownsServer;
            server.OnMessage += OnServerMessage;
        }

        public void RegisterCallHandler(Type interfaceType, object handler)
        {
            handlers[interfaceType.FullName] = (interfaceType, handler);
        }

        public void BroadcastCallback(Type callbackType, string methodName, params object[] args)
        {
            args ??= Array.Empty<object>();
            var method = IpcSerializer.FindMethod(callbackType, methodName, args.Length);
            server.BroadcastCallback(NewMessage(IpcMessageType.Notification, 0,
                IpcSerializer.GetSubType(callbackType, methodName), IpcSerializer.SerializeArguments(method, args)));
        }

        public void Dispose()
        {
            server.OnMessage -= OnServerMessage;
            handlers.Clear();
            if (ownsServer)
            {
                server.Dispose();
            }
        }

        private void OnServerMessage(object sender, MessageEventArgs e)
        {
            if (e.Message?.Type != IpcMessageType.MethodCall)
            {
                return;
            }
            // Calls run on the thread pool, so a slow handler does not hold up the client's
            // other calls.
            Task.Run(() => InvokeAsync(e.Message, e.Connection));
        }

        private async Task InvokeAsync(IpcMessage call, IpcConnection connection)
        {
            string content = null;
            string thrownTypeName = null;
            try
            {
                IpcSerializer.SplitSubType(call.SubType, out string interfaceName, out string methodName);
                if (!handlers.TryGetValue(interfaceName, out var entry))
                {
                    throw new MissingMethodException(interfaceName, methodName);
                }
                var arguments = IpcSerializer.ParseArguments(call.Content);
                MethodInfo method = IpcSerializer.FindMethod(entry.InterfaceType, methodName, arguments.Count)
                                    ?? throw new MissingMethodException(interfaceName, methodName);

                object result = method.Invoke(entry.Handler, IpcSerializer.DeserializeArguments(method, arguments));
                Type resultType = method.ReturnType;
                if (result is Task task)
                {
                    await task.ConfigureAwait(false);
                    resultType = resultType.IsGenericType ? resultType.GetGenericArguments()[0] : typeof(void);
                    result = resultType == typeof(void) ? null : task.GetType().GetProperty(nameof(Task<object>.Result)).GetValue(task);
                }
                if (resultType != typeof(void))
                {
                    content = IpcSerializer.SerializeValue(result, resultType);
                }
            }
            catch (Exception ex)
            {
                if (ex is TargetInvocationException && ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }
                Logger.Warn(ex, $"IPC call {call.SubType} failed");
                thrownTypeName = ex.GetType().Name;
                content = ex.Message;
            }
            server.Send(connection, NewMessage(IpcMessageType.Response, call.Id, thrownTypeName, content));
        }

        private IpcMessage NewMessage(IpcMessageType type, int originalId, string subType, string content)
        {
            return new IpcMessage
            {
                Id = Interlocked.Increment(ref lastMessageId),
                OriginalId = originalId,
                ClientPid = Environment.ProcessId,
                UtcTimeStamp = DateTime.UtcNow,
                Type = type,
                SubType = subType,
                Content = content
            };
        }
    }
}
