/*
 * A hosted service that prepares the connection store when the host starts. It logs before and
 * after, so a hang or a failure in InitializeAsync can be placed.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace obletec.Core.SignalR.Server.Services
{
    internal sealed class ConnectionStoreInitializer<T> : IHostedService where T : class, IConnectionData
    {
        private readonly IConnectionStore<T> _connectionStore;
        private readonly ILogger<ConnectionStoreInitializer<T>> _logger;

        public ConnectionStoreInitializer(
            IConnectionStore<T> connectionStore,
            ILogger<ConnectionStoreInitializer<T>> logger)
        {
            _connectionStore = connectionStore;
            _logger = logger;
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Initializing SignalR connection store {StoreType}.", _connectionStore.GetType().Name);

            // Awaiting here makes host startup wait until the store is ready, and an exception
            // thrown here stops the host from starting.
            await _connectionStore.InitializeAsync().ConfigureAwait(false);

            _logger.LogInformation("SignalR connection store {StoreType} initialized.", _connectionStore.GetType().Name);
        }

        /// <summary>
        /// Nothing is done on shutdown.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
