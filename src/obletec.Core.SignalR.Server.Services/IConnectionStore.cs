/*
 * Defines a per-client connection registry contract. Each client GUID maps to one record that
 * names its owning server instance and connection, and most lookups, removals and counts are
 * scoped to a server instance id.
 */
using System;
using System.Threading.Tasks;

namespace obletec.Core.SignalR.Server.Services;

public interface IConnectionData
{
    string ConnectionId { get; set; }
    string ServerInstanceId { get; set; }
    DateTime ConnectedAtUtc { get; set; }
}

/// <summary>
/// T must be a reference type, so implementations can return null for a missing record or one owned
/// by another instance.
/// </summary>
public interface IConnectionStore<T> where T : class, IConnectionData
{
    Task InitializeAsync();
    Task AddConnectionAsync(System.Guid clientId, T data);
    Task<T> GetConnectionAsync(System.Guid clientId, string serverInstanceId, bool onlyIfOwnedByThisServer = true);
    Task<bool> RemoveConnectionAsync(System.Guid clientId, string connectionId, string serverInstanceId, bool force = false);
    Task<bool> ContainsClientAsync(System.Guid clientId, string serverInstanceId);
    Task<int> CountAsync(string serverInstanceId);
    Task<int> RemoveConnectionsByServerAsync(string serverInstanceId);
}
