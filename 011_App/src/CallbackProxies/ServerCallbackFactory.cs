/*
 * Builds runtime proxies for a callback interface so that calling any of its methods broadcasts
 * the call by name through a shared invoker instead of running local code. CreateProxy makes a
 * DispatchProxy of the private CallbackProxy type and hands it the invoker and the interface type,
 * and the generic overload only casts that result. Each proxied call forwards at most one argument
 * and returns a default value.
 */
using System;
using System.Reflection;
using DorlaTor.Core.NamedPipesIpc;

namespace CallbackProxies
{
    internal class ServerCallbackFactory
    {
        private readonly IServerCallInvoker callInvoker;

        public ServerCallbackFactory(IServerCallInvoker invoker)
        {
            callInvoker = invoker;
        }

        public object CreateProxy(Type callbackType)
        {
            // DispatchProxy.Create needs callbackType to be an interface, and the object it
            // returns derives from CallbackProxy, so the cast works; Initialize has to run before
            // any call or invoker is null.
            object proxy = DispatchProxy.Create(callbackType, typeof(CallbackProxy));
            ((CallbackProxy)proxy).Initialize(callInvoker, callbackType);
            return proxy;
        }

        public TCallback CreateTypedProxy<TCallback>()
        {
            return (TCallback)CreateProxy(typeof(TCallback));
        }

        private class CallbackProxy : DispatchProxy
        {
            private IServerCallInvoker invoker;

            private Type callbackType;

            public void Initialize(IServerCallInvoker serverCallInvoker, Type type)
            {
                invoker = serverCallInvoker;
                callbackType = type;
            }

            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                // Methods with two or more parameters fail only when called, not when the proxy is
                // created.
                if (args.Length > 1)
                {
                    throw new NotSupportedException("Only up to 1 arg supported (ServerCallInvoker limitation). " + targetMethod.Name);
                }
                if (args.Length != 0)
                {
                    invoker.BroadcastCallback(callbackType, targetMethod.Name, args[0]);
                }
                else
                {
                    invoker.BroadcastCallback(callbackType, targetMethod.Name);
                }
                // The broadcast returns nothing, so callers get null for void and reference
                // returns and a zeroed value for value types, e.g. 0 for int or false for bool.
                if (targetMethod.ReturnType == typeof(void))
                {
                    return null;
                }
                if (!targetMethod.ReturnType.IsValueType)
                {
                    return null;
                }
                return Activator.CreateInstance(targetMethod.ReturnType);
            }
        }
    }
}
