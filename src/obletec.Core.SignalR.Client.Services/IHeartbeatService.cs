/*
 * Starts and stops heartbeating, holds IHeartbeatObserver subscribers, and is registered as a
 * disposable singleton.
 */
namespace obletec.Core.SignalR.Client.Services;

public interface IHeartbeatService : IDisposable
{
    void RegisterObserver(IHeartbeatObserver observer);
    void UnregisterObserver(IHeartbeatObserver observer);
    void Start();
    void Stop();
    Task AcknowledgeHeartbeatAsync();
}
