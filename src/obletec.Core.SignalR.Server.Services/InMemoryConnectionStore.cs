/*
 * Keeps client connection records in a process-local concurrent dictionary keyed by client GUID,
 * with a second dictionary holding a lock object per client. Adds, single removals and bulk
 * removals by server take that client's lock, so their check-then-write steps on one client do not
 * interleave. Reads (get, contains, count) use the dictionary directly without locking. Every
 * ownership test is an ordinal comparison of ServerInstanceId. Records are stored by reference, so
 * the caller's object is the one kept.
 */
using Microsoft.Extensions.Logging;

using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;

namespace obletec.Core.SignalR.Server.Services;

public class InMemoryConnectionStore<T>(ILogger<InMemoryConnectionStore<T>> logger) : IConnectionStore<T> where T : class, IConnectionData, new()
{
    private readonly ILogger<InMemoryConnectionStore<T>> _logger = logger;
    private readonly ConcurrentDictionary<Guid, T> _connections = [];
    /// <summary>
    /// Lock objects are created on demand by GetOrAdd and dropped when the client's record is
    /// removed.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, object> _locks = [];

    /// <summary>
    /// An in-memory store has nothing to prepare, so this completes at once.
    /// </summary>
    public async Task InitializeAsync()
    {
        await Task.CompletedTask;
    }

    /// <summary>
    /// Works as an upsert: the new record always replaces any existing one for the client. An
    /// existing record only changes which warning is logged.
    /// </summary>
    public Task AddConnectionAsync(System.Guid clientId, T data)
    {
        lock (_locks.GetOrAdd(clientId, _ => new object()))
        {
            if (_connections.TryGetValue(clientId, out var current))
            {
                // Example: the stored record is owned by "A" and the new data comes from "B", so a
                // takeover warning is logged and B's record then overwrites it.
                if (!string.Equals(current.ServerInstanceId, data.ServerInstanceId, StringComparison.Ordinal))
                {
                    _logger.LogWarning(
                        "Ownership takeover (in-memory) for ClientId={ClientId}. {Old} -> {New}",
                        clientId, current.ServerInstanceId, data.ServerInstanceId);
                }
                else if (!string.Equals(current.ConnectionId, data.ConnectionId, StringComparison.Ordinal))
                {
                    // Same server but a different connection id, as after a reconnect.
                    _logger.LogWarning(
                        "Client {ClientId} reconnected on Server {Server}. OldConn={Old}, NewConn={New}",
                        clientId, data.ServerInstanceId, current.ConnectionId, data.ConnectionId);
                }
            }

            // A caller-supplied timestamp is kept. Only an unset (default) value is stamped with
            // the current UTC time, which mutates the passed object.
            if (data.ConnectedAtUtc == default)
            {
                data.ConnectedAtUtc = DateTime.UtcNow;
            }

            _connections[clientId] = data;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// An unknown client gives null. When onlyIfOwnedByThisServer is false, the record is returned
    /// whichever instance owns it.
    /// </summary>
    public Task<T> GetConnectionAsync(System.Guid clientId, string serverInstanceId, bool onlyIfOwnedByThisServer = true)
    {
        if (_connections.TryGetValue(clientId, out var value))
        {
            if (onlyIfOwnedByThisServer && !string.Equals(value.ServerInstanceId, serverInstanceId, StringComparison.Ordinal))
            {
                return Task.FromResult<T>(null);
            }
            return Task.FromResult(value);
        }
        return Task.FromResult<T>(null);
    }

    /// <summary>
    /// A non-forced removal needs both owner and connection id to match, so a late disconnect from
    /// an older connection cannot delete a newer record. Force skips both checks.
    /// </summary>
    public Task<bool> RemoveConnectionAsync(System.Guid clientId, string connectionId, string serverInstanceId, bool force = false)
    {
        lock (_locks.GetOrAdd(clientId, _ => new object()))
        {
            if (_connections.TryGetValue(clientId, out var current))
            {
                if (!force)
                {
                    if (!string.Equals(current.ServerInstanceId, serverInstanceId, StringComparison.Ordinal))
                    {
                        _logger.LogWarning(
                            "Remove denied (not owner). ClientId={ClientId}, Owner={Owner}, This={This}",
                            clientId, current.ServerInstanceId, serverInstanceId);
                        return Task.FromResult(false);
                    }

                    if (!string.Equals(current.ConnectionId, connectionId, StringComparison.Ordinal))
                    {
                        _logger.LogWarning(
                            "Remove denied (Conn mismatch). ClientId={ClientId}, StoreConn={StoreConn}, ReqConn={ReqConn}",
                            clientId, current.ConnectionId, connectionId);
                        return Task.FromResult(false);
                    }
                }

                var ok = _connections.TryRemove(clientId, out _);
                // The lock entry is discarded with the record, and a later call for this client
                // creates a fresh one.
                _ = _locks.TryRemove(clientId, out _);

                if (ok)
                {
                    // This logs the requested connectionId, which under force may differ from the
                    // stored one.
                    _logger.LogInformation("Removed connection: ClientId={ClientId}, Conn={Conn}, Forced={Forced}",
                        clientId, connectionId, force);
                }
                else
                {
                    _logger.LogWarning("Failed to remove connection for ClientId={ClientId} (TryRemove failed).", clientId);
                }

                return Task.FromResult(ok);
            }

            // An unknown client returns false without logging.
            return Task.FromResult(false);
        }
    }

    public Task<bool> ContainsClientAsync(System.Guid clientId, string serverInstanceId)
    {
        return Task.FromResult(
            _connections.TryGetValue(clientId, out var value) &&
            string.Equals(value.ServerInstanceId, serverInstanceId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Scans every stored value, so the cost grows with the clients of all servers.
    /// </summary>
    public Task<int> CountAsync(string serverInstanceId)
    {
        return Task.FromResult(_connections.Values.Count(v =>
            string.Equals(v.ServerInstanceId, serverInstanceId, StringComparison.Ordinal)));
    }

    public Task<int> RemoveConnectionsByServerAsync(string serverInstanceId)
    {
        // Matching ids are snapshotted without locks. Each one is rechecked under its lock because
        // another server may have taken it over before removal.
        var clientsToRemove = _connections
            .Where(kvp => string.Equals(kvp.Value.ServerInstanceId, serverInstanceId, StringComparison.Ordinal))
            .Select(kvp => kvp.Key)
            .ToList();

        int count = 0;
        foreach (var clientId in clientsToRemove)
        {
            lock (_locks.GetOrAdd(clientId, _ => new object()))
            {
                if (_connections.TryGetValue(clientId, out var current) &&
                    string.Equals(current.ServerInstanceId, serverInstanceId, StringComparison.Ordinal) &&
                    _connections.TryRemove(clientId, out _))
                {
                    count++;
                    _ = _locks.TryRemove(clientId, out _);
                }
            }
        }

        if (count > 0)
        {
            _logger.LogInformation("Removed {Count} in-memory connections for ServerInstanceId={Server}", count, serverInstanceId);
        }

        // Counts only the records actually removed, which can be fewer than the snapshot.
        return Task.FromResult(count);
    }
}
