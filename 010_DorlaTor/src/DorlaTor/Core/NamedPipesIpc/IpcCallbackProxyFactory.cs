/*
 * Creates interface proxies that have no target object. Every call made on such a proxy is sent
 * through an IServerCallInvoker as a broadcast, tagged with the proxied type and the method name.
 * One static ProxyGenerator is shared by all factory instances. Each CreateProxy call gets its own
 * interceptor, bound to the requested type.
 */
using System;
using Castle.DynamicProxy;

namespace DorlaTor.Core.NamedPipesIpc
{
	public class IpcCallbackProxyFactory
	{
		/// <summary>
		/// One generator is shared by every factory instance; it is created once in the static
		/// constructor.
		/// </summary>
		private static readonly ProxyGenerator Generator;

		private readonly IServerCallInvoker _invoker;

		public IpcCallbackProxyFactory(IServerCallInvoker proxyInvoker)
		{
			_invoker = proxyInvoker;
		}

		public object CreateProxy(Type proxyType)
		{
			CallbackInterceptor interceptor = new CallbackInterceptor(_invoker, proxyType);
			// Castle's CreateInterfaceProxyWithoutTarget needs an interface type, so proxyType
			// must be an interface.
			return Generator.CreateInterfaceProxyWithoutTarget(proxyType, interceptor);
		}

		public TProxy Create<TProxy>()
		{
			// Casts the object returned by CreateProxy to TProxy.
			return (TProxy)CreateProxy(typeof(TProxy));
		}

		static IpcCallbackProxyFactory()
		{
			Generator = new ProxyGenerator();
		}

		private class CallbackInterceptor : IInterceptor
		{
			private readonly IServerCallInvoker _invoker;

			private readonly Type _proxyType;

			public CallbackInterceptor(IServerCallInvoker invoker, Type proxyType)
			{
				_invoker = invoker;
				_proxyType = proxyType;
			}

			public void Intercept(IInvocation invocation)
			{
				// The argument count is checked when each call is made, not when the proxy is
				// created. A proxy with a two-argument method can be built, but calling that
				// method throws.
				if (invocation.Arguments.Length > 1)
				{
					throw new NotSupportedException("Only up to 1 arg supported (ServerCallInvoker limitation). " + 
						invocation.Method.Name);
				}

				// A single argument goes to the three-parameter BroadcastCallback overload; a call
				// with no arguments uses the two-parameter one.
				if (invocation.Arguments.Length != 0)
				{
					_invoker.BroadcastCallback(_proxyType, invocation.Method.Name, invocation.Arguments[0]);
				}
				else
				{
					_invoker.BroadcastCallback(_proxyType, invocation.Method.Name);
				}
			}
		}
	}
}
