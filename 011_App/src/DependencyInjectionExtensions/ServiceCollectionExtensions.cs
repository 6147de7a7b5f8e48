/*
 * Registers one concrete singleton and also exposes that same object under one or two interface
 * types, so resolving any of these types from a provider returns one shared instance instead of a
 * separate instance for each type.
 */
using Microsoft.Extensions.DependencyInjection;

namespace DependencyInjectionExtensions
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// The interface registration is a factory that resolves TImplementation from the provider,
        /// so both service types share the single instance that the container creates and owns.
        /// </summary>
        public static IServiceCollection AddSingletonForwarded<TImplementation, TInterface>(this IServiceCollection services)
            where TImplementation : class, TInterface
            where TInterface : class
        {
            return services.AddSingleton<TImplementation>().AddSingleton<TInterface>(p => p.GetService<TImplementation>() as TInterface);
        }

        /// <summary>
        /// Uses the same forwarding pattern with two interfaces, so all three service types resolve
        /// to one object per provider.
        /// </summary>
        public static IServiceCollection AddSingletonForwardedToTwo<TImplementation, TInterface1, TInterface2>(this IServiceCollection services)
            where TImplementation : class, TInterface1, TInterface2
            where TInterface1 : class
            where TInterface2 : class
        {
            return services.AddSingleton<TImplementation>()
                .AddSingleton<TInterface1>(p => p.GetService<TImplementation>() as TInterface1)
                .AddSingleton<TInterface2>(p => (TInterface2)p.GetService<TImplementation>() as TInterface2);
        }
    }
}
