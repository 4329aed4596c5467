/*
 * Heartbeat notifications, with a separate callback for heartbeat receive timeouts.
 */
namespace obletec.Core.SignalR.Client.Services;

public interface IHeartbeatObserver
{
    Task OnHeartbeatAsync();
    Task OnHeartbeatReceiveTimeoutAsync();
}
