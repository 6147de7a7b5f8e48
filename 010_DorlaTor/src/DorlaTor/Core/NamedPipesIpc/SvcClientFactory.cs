using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace DorlaTor.Core.NamedPipesIpc
{
    /// <summary>
    /// Builds client proxies of service interfaces: each method call goes over the pipe through
    /// the call invoker. Task and Task&lt;T&gt; methods return the call's task; other methods
    /// wait for the call and return its result.
    /// </summary>
    public class SvcClientFactory
    {
        private static readonly MethodInfo ExecuteCallOfT = typeof(IClientCallInvoker).GetMethods()
            .Single(method => method.Name == nameof(IClientCallInvoker.ExecuteCallAsync) && method.IsGenericMethodDefinition);

        private readonly IClientCallInvoker callInvoker;

        public SvcClientFactory(IClientCallInvoker callInvoker)
        {
            this.callInvoker = callInvoker;
        }

        public T Create<T>()
        {
            T proxy = DispatchProxy.Create<T, ServiceCallProxy>();
            ((ServiceCallProxy)(object)proxy).Initialize(callInvoker, typeof(T));
            return proxy;
        }

        private class ServiceCallProxy : DispatchProxy
        {
            private IClientCallInvoker invoker;

            private Type interfaceType;

            public void Initialize(IClientCallInvoker callInvoker, Type type)
            {
                invoker = callInvoker;
                interfaceType = type;
            }

            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                Type returnType = targetMethod.ReturnType;
                if (returnType == typeof(Task))
                {
                    return invoker.ExecuteCallAsync(interfaceType, targetMethod.Name, args);
                }
                if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>))
                {
                    return ExecuteCall(returnType.GetGenericArguments()[0], targetMethod.Name, args);
                }
                if (returnType == typeof(void))
                {
                    invoker.ExecuteCallAsync(interfaceType, targetMethod.Name, args).GetAwaiter().GetResult();
                    return null;
                }
                Task call = ExecuteCall(returnType, targetMethod.Name, args);
                call.GetAwaiter().GetResult();
                return call.GetType().GetProperty(nameof(Task<object>.Result)).GetValue(call);
            }

            private Task ExecuteCall(Type resultType, string methodName, object[] args)
            {
                return (Task)ExecuteCallOfT.MakeGenericMethod(resultType).Invoke(invoker, new object[] { interfaceType, methodName, args });
            }
        }
    }
}
