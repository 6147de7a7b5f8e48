using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Tests.Agent.Subsystems
{
    /// <summary>
    /// Stands for an interface at the edge these tests can't reach here (the UI over the pipe, a
    /// native library, the service context): it records each call, answers from Answers by member
    /// name (property getters as "get_X") and otherwise gives the default (a completed task for a
    /// Task).
    /// </summary>
    public class Recorder<T> : DispatchProxy where T : class
    {
        public readonly ConcurrentQueue<(string Name, object[] Args)> Calls = new();
        public readonly Dictionary<string, Func<object[], object>> Answers = new();

        public static (T Proxy, Recorder<T> Recorder) Create()
        {
            T proxy = DispatchProxy.Create<T, Recorder<T>>();
            return (proxy, (Recorder<T>)(object)proxy);
        }

        public object[][] Of(string name) => Calls.Where(c => c.Name == name).Select(c => c.Args).ToArray();

        protected override object Invoke(MethodInfo method, object[] args)
        {
            Calls.Enqueue((method.Name, args));
            if (Answers.TryGetValue(method.Name, out var answer))
            {
                return answer(args);
            }

            Type type = method.ReturnType;
            if (type == typeof(Task))
            {
                return Task.CompletedTask;
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            {
                Type result = type.GetGenericArguments()[0];
                return typeof(Task).GetMethod(nameof(Task.FromResult)).MakeGenericMethod(result)
                    .Invoke(null, new[] { result.IsValueType ? Activator.CreateInstance(result) : null });
            }

            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }
}

namespace Tests.Agent.Subsystems
{
    /// <summary>
    /// Startup2.ConfigureServices stops here at its first Windows step (the DNS leak fix's STA
    /// thread in DnsPolicyManager), so these tests build each subsystem from the collaborators its
    /// registrations give it, with recorders only at the edges that can't run here.
    /// </summary>
    public static class Fakes
    {
        /// <summary>
        /// The agent's telemetry reporter over a recorder of the collector client (gRPC).
        /// </summary>
        public static DorlaTor.Agent.Analytics.YarkonEventReporter EventReporter() =>
            new(Recorder<AgentEvents.Publishing.IAgentEventPublisher>.Create().Proxy);
    }
}
