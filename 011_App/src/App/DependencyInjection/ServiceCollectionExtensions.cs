/*
 * Registers one concrete singleton and forwards one or two interface registrations to it, so that
 * resolving the concrete type or an interface yields the same object.
 */
using Microsoft.Extensions.DependencyInjection;

namespace App.DependencyInjection
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddForwardedSingleton<TImplementation, TInterface> (
            this IServiceCollection services)
            where TImplementation : class, TInterface
            where TInterface : class
        {
            // The concrete type is registered first, and the interface factory resolves it from
            // the provider, so both share one instance per container rather than each creating its
            // own.
            return services
                .AddSingleton<TImplementation> ()
                .AddSingleton<TInterface> ((p) => p.GetService<TImplementation>());
        }

        public static IServiceCollection AddForwardedSingletonPair<TImplementation, TInterface1, TInterface2> (
            this IServiceCollection services)
            where TImplementation : class, TInterface1, TInterface2
            where TInterface1 : class
            where TInterface2 : class
        {
            // Both interface factories resolve the same concrete registration, so all three
            // service types map to one object.
            return services
                .AddSingleton<TImplementation> ()
                .AddSingleton<TInterface1> ((p) => p.GetService<TImplementation>())
                .AddSingleton<TInterface2> ((p) => p.GetService<TImplementation>());
        }
    }
}
