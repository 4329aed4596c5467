/*
 * Keeps one row per client id in a SQL Server table, recording which connection and server
 * instance own it. Every operation opens its own connection through ExecuteAsync. Most first read
 * the current row with ReadConnectionAsync, decide in C# whether the call is allowed, and then
 * write. InitializeAsync creates the table, which all other methods need. DELETE statements repeat
 * the values just read in their WHERE clause, so a row replaced between the read and the delete is
 * left in place.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace obletec.Core.SignalR.Server.Services;

/// <summary>
/// Stores one row per client id in the table SignalRConnections on SQL Server, tagged with the
/// owning server instance; the rules are those of <see cref="InMemoryConnectionStore{T}"/>.
/// </summary>
public class SqlServerConnectionStore<T>(string connectionString, ILogger<SqlServerConnectionStore<T>> logger) : IConnectionStore<T>
    where T : class, IConnectionData, new()
{
    private readonly string _connectionString = connectionString;
    private readonly ILogger<SqlServerConnectionStore<T>> _logger = logger;

    public async Task InitializeAsync()
    {
        // The OBJECT_ID test makes repeated calls harmless, and the primary key on ClientId keeps
        // one row per client.
        await ExecuteAsync(
            "IF OBJECT_ID('SignalRConnections', 'U') IS NULL CREATE TABLE SignalRConnections (" +
            "ClientId UNIQUEIDENTIFIER NOT NULL PRIMARY KEY, ConnectionId NVARCHAR(128) NOT NULL, " +
            "ServerInstanceId NVARCHAR(128) NOT NULL, ConnectedAtUtc DATETIME2 NOT NULL)",
            command => command.ExecuteNonQueryAsync());
    }

    public async Task AddConnectionAsync(Guid clientId, T data)
    {
        var current = await ReadConnectionAsync(clientId);
        if (current != null)
        {
            // For example, a row owned by server A receiving data from B is logged as a takeover;
            // the same server with a new connection id is logged as a reconnect; identical values
            // are not logged, but the row is still rewritten.
            if (!string.Equals(current.ServerInstanceId, data.ServerInstanceId, StringComparison.Ordinal))
            {
                _logger.LogWarning(
                    "Ownership takeover (SQL) for ClientId={ClientId}. {Old} -> {New}",
                    clientId, current.ServerInstanceId, data.ServerInstanceId);
            }
            else if (!string.Equals(current.ConnectionId, data.ConnectionId, StringComparison.Ordinal))
            {
                _logger.LogWarning(
                    "Client {ClientId} reconnected on Server {Server}. OldConn={Old}, NewConn={New}",
                    clientId, data.ServerInstanceId, current.ConnectionId, data.ConnectionId);
            }
        }

        // A default ConnectedAtUtc means the caller did not set one, as the example hub does not.
        if (data.ConnectedAtUtc == default)
        {
            data.ConnectedAtUtc = DateTime.UtcNow;
        }

        // Last writer wins: an existing row is overwritten with the new owner and connection.
        await ExecuteAsync(current == null
                ? "INSERT INTO SignalRConnections (ClientId, ConnectionId, ServerInstanceId, ConnectedAtUtc) " +
                  "VALUES (@ClientId, @ConnectionId, @ServerInstanceId, @ConnectedAtUtc)"
                : "UPDATE SignalRConnections SET ConnectionId = @ConnectionId, ServerInstanceId = @ServerInstanceId, " +
                  "ConnectedAtUtc = @ConnectedAtUtc WHERE ClientId = @ClientId",
            command => command.ExecuteNonQueryAsync(),
            new SqlParameter("@ClientId", clientId),
            new SqlParameter("@ConnectionId", data.ConnectionId),
            new SqlParameter("@ServerInstanceId", data.ServerInstanceId),
            new SqlParameter("@ConnectedAtUtc", SqlDbType.DateTime2) { Value = data.ConnectedAtUtc });
        _logger.LogInformation(
            "Added/Updated connection: ClientId={ClientId}, Conn={Conn}, Owner={Owner}",
            clientId, data.ConnectionId, data.ServerInstanceId);
    }

    public async Task<T> GetConnectionAsync(Guid clientId, string serverInstanceId, bool onlyIfOwnedByThisServer = true)
    {
        // Ownership is compared ordinally; with onlyIfOwnedByThisServer false, a row owned by any
        // instance is returned.
        var current = await ReadConnectionAsync(clientId);
        if (current != null && onlyIfOwnedByThisServer &&
            !string.Equals(current.ServerInstanceId, serverInstanceId, StringComparison.Ordinal))
        {
            return null;
        }
        return current;
    }

    public async Task<bool> RemoveConnectionAsync(Guid clientId, string connectionId, string serverInstanceId, bool force = false)
    {
        // Returns false if there is no row; without force it also refuses when the owner or the
        // connection id differs from the caller's.
        var current = await ReadConnectionAsync(clientId);
        if (current == null)
        {
            return false;
        }

        // Force skips both checks, but the DELETE still matches the values read, not the caller's.
        if (!force)
        {
            if (!string.Equals(current.ServerInstanceId, serverInstanceId, StringComparison.Ordinal))
            {
                _logger.LogWarning(
                    "Remove denied (not owner). ClientId={ClientId}, Owner={Owner}, This={This}",
                    clientId, current.ServerInstanceId, serverInstanceId);
                return false;
            }

            if (!string.Equals(current.ConnectionId, connectionId, StringComparison.Ordinal))
            {
                _logger.LogWarning(
                    "Remove denied (Conn mismatch). ClientId={ClientId}, StoreConn={StoreConn}, ReqConn={ReqConn}",
                    clientId, current.ConnectionId, connectionId);
                return false;
            }
        }

        // The row is deleted only if it was not replaced since it was read.
        var removed = await ExecuteAsync(
            "DELETE FROM SignalRConnections WHERE ClientId = @ClientId AND ConnectionId = @ConnectionId " +
            "AND ServerInstanceId = @ServerInstanceId",
            command => command.ExecuteNonQueryAsync(),
            new SqlParameter("@ClientId", clientId),
            new SqlParameter("@ConnectionId", current.ConnectionId),
            new SqlParameter("@ServerInstanceId", current.ServerInstanceId)) > 0;

        // False here means the row changed after it was read, for example when the client
        // reconnected elsewhere in between.
        if (removed)
        {
            _logger.LogInformation("Removed connection: ClientId={ClientId}, Conn={Conn}, Forced={Forced}",
                clientId, connectionId, force);
        }
        else
        {
            _logger.LogWarning("Failed to remove connection for ClientId={ClientId} (row changed meanwhile).", clientId);
        }
        return removed;
    }

    public async Task<bool> ContainsClientAsync(Guid clientId, string serverInstanceId)
    {
        // Uses the default owned-only lookup, so this is true only when a row exists and belongs
        // to serverInstanceId.
        return await GetConnectionAsync(clientId, serverInstanceId) != null;
    }

    public async Task<int> CountAsync(string serverInstanceId)
    {
        // SQL Server's COUNT(*) returns int, which the cast relies on.
        return (int)await ExecuteAsync(
            "SELECT COUNT(*) FROM SignalRConnections WHERE ServerInstanceId = @ServerInstanceId",
            command => command.ExecuteScalarAsync(),
            new SqlParameter("@ServerInstanceId", serverInstanceId));
    }

    public async Task<int> RemoveConnectionsByServerAsync(string serverInstanceId)
    {
        // Deletes every row of the instance with no connection check, for example to clear what a
        // departed server left behind.
        var count = await ExecuteAsync(
            "DELETE FROM SignalRConnections WHERE ServerInstanceId = @ServerInstanceId",
            command => command.ExecuteNonQueryAsync(),
            new SqlParameter("@ServerInstanceId", serverInstanceId));

        if (count > 0)
        {
            _logger.LogInformation("Removed {Count} SQL connections for ServerInstanceId={Server}", count, serverInstanceId);
        }
        return count;
    }

    private async Task<TResult> ExecuteAsync<TResult>(string sql, Func<SqlCommand, Task<TResult>> run, params SqlParameter[] parameters)
    {
        // The connection is disposed when run completes, so run must finish reading before it
        // returns, as ReadConnectionAsync does.
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync();
        await using var command = new SqlCommand(sql, connection);
        command.Parameters.AddRange(parameters);
        return await run(command);
    }

    private Task<T> ReadConnectionAsync(Guid clientId) => ExecuteAsync(
        "SELECT ConnectionId, ServerInstanceId, ConnectedAtUtc FROM SignalRConnections WHERE ClientId = @ClientId",
        async command =>
        {
            await using var reader = await command.ExecuteReaderAsync();
            if (!await reader.ReadAsync())
            {
                return null;
            }

            // T is built through new() because only the three columns are stored.
            var obj = new T();
            obj.ConnectionId = reader.GetString(0);
            obj.ServerInstanceId = reader.GetString(1);
            // DATETIME2 carries no kind; SpecifyKind only labels the value as UTC and does not
            // shift it.
            obj.ConnectedAtUtc = DateTime.SpecifyKind(reader.GetDateTime(2), DateTimeKind.Utc);
            return obj;
        },
        new SqlParameter("@ClientId", clientId));
}
