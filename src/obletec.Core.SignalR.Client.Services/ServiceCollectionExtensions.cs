using obletec.Core.SignalR.Common.Models;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;

namespace obletec.Core.SignalR.Client.Services;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers shared hub client services. The caller injects
    /// <see cref="IBaseHubClientService{TIJobObserver}"/> into their own services.
    /// Ownership tracking is always active via <paramref name="ownershipOptions"/>.
    /// </summary>
    /// <typeparam name="TIJobObserver">Your service's observer interface, extending <see cref="IHubJobObserver"/>.</typeparam>
    /// <typeparam name="THubClientService">Your service's concrete implementation of <see cref="IBaseHubClientService{TIJobObserver}"/>.</typeparam>
    /// <param name="services">The service collection.</param>
    /// <param name="ownershipOptions">Ownership tracking configuration. Use this to override <c>ListenForOwnershipLossMethod</c> or <c>OwnershipLostMethod</c> when your server uses non-default names.</param>
    public static IServiceCollection AddBaseHubClientService<TIJobObserver, THubClientService>(this IServiceCollection services, OwnershipOptions ownershipOptions)
        where TIJobObserver : class, IHubJobObserver
        where THubClientService : class, IBaseHubClientService<TIJobObserver>
    {
        // Each registration here is a singleton, so one retry policy and one heartbeat service are
        // shared by every consumer in the container, and calling this method twice adds duplicate
        // registrations.
        services.AddSingleton<IRetryPolicy, RetryPolicyLoop>();
        services.AddSingleton<IHeartbeatService, HeartbeatService>();

        services.AddSingleton(ownershipOptions);
        // Registered as a typed client, so the ownership service gets its HttpClient from the
        // factory and is transient; it is not a singleton like the rest.
        services.AddHttpClient<IConnectionOwnershipService, ConnectionOwnershipService>();

        // Only the interface is registered, so consumers must resolve IBaseHubClientService rather
        // than the concrete type.
        services.AddSingleton<IBaseHubClientService<TIJobObserver>, THubClientService>();

        return services;
    }
}
