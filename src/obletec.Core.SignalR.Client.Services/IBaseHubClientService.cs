/*
 * Contract for a SignalR hub client that connects, disconnects, sends hub method calls with one
 * argument, and holds TObserver subscribers; AddBaseHubClientService registers one implementation
 * as a singleton.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;

namespace obletec.Core.SignalR.Client.Services;

public interface IBaseHubClientService<TObserver> where TObserver : IHubJobObserver
{
    Task DisconnectAndReleaseAsync(CancellationToken stoppingToken = default);
    Task ConnectAsync(CancellationToken stoppingToken = default);
    Task DisconnectAsync(CancellationToken stoppingToken = default);
    void Dispose();
    Task OnHeartbeatAsync();
    void RegisterObserver(TObserver observer);
    Task SendAsync(string methodName, object arg, CancellationToken stoppingToken = default);
    void UnregisterObserver(TObserver observer);
}
