using System;
using obletec.Core.SignalR.Common.Models.Enums.ConnectionStore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace obletec.Core.SignalR.Server.Services;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers a connection store for the SignalR server based on the specified store type.
    /// </summary>
    /// <remarks>
    /// This method allows you to configure the connection store used by the server. Depending on the <paramref
    /// name="storeType"/>, the corresponding connection store implementation will be registered in the service
    /// collection. Ensure that all required connection strings are provided for the selected store type.
    /// </remarks>
    /// <param name="services">The <see cref="IServiceCollection"/> instance to which the connection store will be added.</param>
    /// <param name="storeType">The type of connection store to use, such as in-memory, Azure Table, or SQL Server. Must be a valid <see
    /// cref="ConnectionStoreType"/>.</param>
    /// <param name="connectionStoreConnectionString">The connection string for the connection store. Required for Azure Table and SQL Server store types. Can be
    /// <see langword="null"/> for in-memory stores.</param>
    /// <param name="azureTableName">The name of the Azure Table to use for storing connections. Required only if <paramref
    /// name="storeType"/> is <see cref="ConnectionStoreType.AzureTable"/>.</param>
    /// <returns>The <see cref="IServiceCollection"/> instance, allowing for method chaining.</returns>
    /// <exception cref="ArgumentNullException">Thrown if <paramref name="storeType"/> is <see cref="ConnectionStoreType.AzureTable"/> or <see
    /// cref="ConnectionStoreType.SqlServer"/> and <paramref name="connectionStoreConnectionString"/> is <see
    /// langword="null"/> or empty, or if <paramref name="storeType"/> is <see cref="ConnectionStoreType.AzureTable"/>
    /// and <paramref name="azureTableName"/> is <see langword="null"/> or empty.</exception>
    /// <exception cref="ArgumentException">Thrown if <paramref name="storeType"/> is not a supported <see cref="ConnectionStoreType"/> value.</exception>
    public static IServiceCollection AddSignalRConnectionStore<T>(
        this IServiceCollection services,
        ConnectionStoreType storeType,
        string? connectionStoreConnectionString = null,
        string? azureTableName = null) where T : class, IConnectionData, new()
    {
        switch (storeType)
        {
            case ConnectionStoreType.InMemory:
                // The in-memory store is a singleton so every hub call shares one set of
                // connections; it is held per process, so multiple server instances do not see
                // each other's entries.
                services.AddSingleton<IConnectionStore<T>, InMemoryConnectionStore<T>>();
                break;
            case ConnectionStoreType.AzureTable:
                // The check uses IsNullOrWhiteSpace, so a connection string of only spaces is
                // rejected here too, although the docs only mention null or empty.
                if (string.IsNullOrWhiteSpace(connectionStoreConnectionString))
                    throw new ArgumentNullException(nameof(connectionStoreConnectionString),
                        "Azure Table connection string must be provided.");
                if (string.IsNullOrWhiteSpace(azureTableName))
                    throw new ArgumentNullException(nameof(azureTableName), "Azure Table name must be provided.");
                
                // Validation runs at registration time, so bad settings fail on startup; the
                // factory itself runs only when the store is first resolved, and as a singleton
                // that happens once.
                services.AddSingleton<IConnectionStore<T>>(provider =>
                {
                    // The logger comes from the container at resolve time, which is why a factory
                    // is used instead of a type mapping like the in-memory case.
                    var logger = provider.GetRequiredService<ILogger<AzureTableConnectionStore<T>>>();
                    return new AzureTableConnectionStore<T>(connectionStoreConnectionString, azureTableName, logger);
                });
                break;
            case ConnectionStoreType.SqlServer:
                // No table name is checked for SQL Server, and azureTableName is ignored in this
                // branch.
                if (string.IsNullOrWhiteSpace(connectionStoreConnectionString))
                    throw new ArgumentNullException(nameof(connectionStoreConnectionString),
                        "SQL Server connection string must be provided.");
                services.AddSingleton<IConnectionStore<T>>(provider =>
                {
                    var logger = provider.GetRequiredService<ILogger<SqlServerConnectionStore<T>>>();
                    return new SqlServerConnectionStore<T>(connectionStoreConnectionString, logger);
                });
                break;
            // Reached for any enum value without a case, including integers cast to
            // ConnectionStoreType; nothing is registered before the throw.
            default:
                throw new ArgumentException($"Unsupported ConnectionStoreType: {storeType}", nameof(storeType));
        }

        // The store is initialized once at host start, whatever its type.
        services.AddHostedService<ConnectionStoreInitializer<T>>();

        return services;
    }
}
