/*
 * Builds runtime implementations of an interface whose every call is broadcast through a server
 * call invoker instead of running locally. CreateProxy makes a DispatchProxy and initializes it
 * before returning, since the proxy has no invoker or interface type until then. Calls carry at
 * most one argument, and their return values are placeholders.
 */
using System;
using System.Reflection;
using DorlaTor.Core.NamedPipesIpc;

namespace App.PipeProxies
{
    class ProxyFactory
    {
        private readonly IServerCallInvoker _callInvoker;

        public ProxyFactory(IServerCallInvoker callInvoker)
        {
            _callInvoker = callInvoker;
        }

        public object CreateProxy(Type interfaceType)
        {
            var proxy = DispatchProxy.Create(interfaceType, typeof(CallForwardingProxy));
            ((CallForwardingProxy)proxy).Initialize(_callInvoker, interfaceType);
            return proxy;
        }

        public T GetProxy<T>()
        {
            return (T)CreateProxy(typeof(T));
        }

        class CallForwardingProxy : DispatchProxy
        {
            private IServerCallInvoker _callInvoker;
            private Type _interfaceType;

            public void Initialize(IServerCallInvoker callInvoker, Type interfaceType)
            {
                _callInvoker = callInvoker;
                _interfaceType = interfaceType;
            }

            /// <summary>
            /// No arguments broadcasts the method name alone; one argument is sent with it; more
            /// throws NotSupportedException before anything is broadcast.
            /// </summary>
            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                if (args.Length > 1)
                {
                    throw new NotSupportedException("Only up to 1 arg supported (ServerCallInvoker limitation). " + targetMethod.Name);
                }

                if (args.Length == 0)
                {
                    _callInvoker.BroadcastCallback(_interfaceType, targetMethod.Name);
                }
                else
                {
                    _callInvoker.BroadcastCallback(_interfaceType, targetMethod.Name, args[0]);
                }

                // No answer comes back, so value-returning methods get a default: an int method
                // returns 0, a bool method false, a reference-typed one null.
                if (targetMethod.ReturnType == typeof(void))
                {
                    return null;
                }
                if (targetMethod.ReturnType.IsValueType)
                {
                    return Activator.CreateInstance(targetMethod.ReturnType);
                }
                return null;
            }
        }
    }
}
