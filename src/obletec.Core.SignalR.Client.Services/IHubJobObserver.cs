namespace obletec.Core.SignalR.Client.Services;

/// <summary>
/// Base of each hub client's own observer interface; the observer members belong to the
/// interface that extends it.
/// </summary>
public interface IHubJobObserver
{
}
