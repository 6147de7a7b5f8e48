/*
 * Registers a class as a singleton, then maps one or two of its interfaces to that same
 * registration.
 */
using Microsoft.Extensions.DependencyInjection;


namespace SingletonRegistration
{
   
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddSingletonWithInterface<TImplementation, TInterface>(this IServiceCollection services) where TImplementation : class, TInterface
            where TInterface : class
            => services.AddSingleton<TImplementation>().AddSingleton(provider => provider.GetService<TImplementation>() as TInterface);

        public static IServiceCollection AddSingletonWithTwoInterfaces<TImplementation, TInterface1, TInterface2>(this IServiceCollection services) where TImplementation : class, TInterface1, TInterface2
            where TInterface1 : class
            where TInterface2 : class
            => services.AddSingleton<TImplementation>().AddSingleton(provider => provider.GetService<TImplementation>() as TInterface1).AddSingleton(provider => provider.GetService<TImplementation>() as TInterface2);
    }
}
