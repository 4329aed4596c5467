/*
 * Keeps SignalR client connection records in an Azure table. Each row sits in the partition named
 * by the owning server instance's id, and its row key is taken from the client's Guid.
 * InitializeAsync must run before the other calls so that the table exists; the hosted initializer
 * below does this at startup. Adds upsert into the owner's partition, while lookups, removals and
 * counts read that partition or, for an unowned lookup, every partition. Removal compares the
 * stored connection id and passes the row's ETag, so only the version that was read gets deleted.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Azure;
using Azure.Data.Tables;
using obletec.Core.SignalR.Common.Models.AzureTable;
using Microsoft.Extensions.Logging;

namespace obletec.Core.SignalR.Server.Services
{
    /// <summary>
    /// T needs a parameterless constructor because GetConnectionAsync builds a new T from each row
    /// it returns.
    /// </summary>
    public class AzureTableConnectionStore<T> : IConnectionStore<T>
           where T : class, IConnectionData, new()
    {
        private readonly TableClient _table;
        private readonly ILogger<AzureTableConnectionStore<T>> _logger;

        public AzureTableConnectionStore(
            string connectionString,
            string tableName,
            ILogger<AzureTableConnectionStore<T>> logger)
        {
            // Creating the client sends no request, so a missing table only shows up on the first
            // call unless InitializeAsync has already run.
            _table = new TableClient(connectionString, tableName);
            _logger = logger;
        }

        public async Task InitializeAsync()
        {
            // Creates the table when it is absent and leaves an existing table and its rows
            // untouched.
            await _table.CreateIfNotExistsAsync();
        }

        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens or braces, so the same Guid always
        /// maps to the same row key.
        /// </summary>
        private static string RowKeyFor(Guid clientId) => clientId.ToString("N");

        public async Task AddConnectionAsync(Guid clientId, T data)
        {
            var rowKey = RowKeyFor(clientId);
            // The row goes into the partition named by data.ServerInstanceId, and a row for the
            // same client under another server's partition is not touched, so one client can have
            // rows in several partitions. A ConnectedAtUtc left at default(DateTime) is replaced
            // by the current UTC time.
            var entity = new ConnectionEntity
            {
                PartitionKey = data.ServerInstanceId,
                RowKey = rowKey,
                ConnectionId = data.ConnectionId,
                ConnectedAtUtc = data.ConnectedAtUtc == default ? DateTime.UtcNow : data.ConnectedAtUtc
            };
            // Replace mode overwrites every property of an existing row in this partition, so a
            // reconnect through the same server takes over the row and gives it a new ETag.
            await _table.UpsertEntityAsync(entity, TableUpdateMode.Replace);
            _logger.LogInformation(
                "Added/Updated connection: ClientId={ClientId}, Conn={Conn}, Owner={Owner}",
                clientId, data.ConnectionId, data.ServerInstanceId);
        }

        public async Task<T> GetConnectionAsync(Guid clientId, string serverInstanceId, bool onlyIfOwnedByThisServer = true)
        {
            var rowKey = RowKeyFor(clientId);
            try
            {
                // The owner's lookup reads serverInstanceId's partition; otherwise the client's
                // row is looked up in every partition, and the latest written one is taken.
                var entity = onlyIfOwnedByThisServer
                    ? (await _table.GetEntityAsync<ConnectionEntity>(serverInstanceId, rowKey)).Value
                    : await _table.QueryAsync<ConnectionEntity>(e => e.RowKey == rowKey)
                        .OrderByDescending(e => e.Timestamp).FirstOrDefaultAsync();
                // Only the cross-partition query gets here without a row; the owner's point read
                // reports a missing row as a 404 instead.
                if (entity == null)
                {
                    return null;
                }

                if (onlyIfOwnedByThisServer &&
                    !string.Equals(entity.PartitionKey, serverInstanceId, StringComparison.Ordinal))
                {
                    return null; // – Dictionary-Semantik
                }

                // Only the connection id, the owner and the connect time are copied back, so any
                // other members of T keep their new T() values.
                var obj = new T();
                obj.ConnectionId = entity.ConnectionId;
                obj.ServerInstanceId = entity.PartitionKey;
                obj.ConnectedAtUtc = entity.ConnectedAtUtc;

                return obj;
            }
            catch (RequestFailedException rfe) when (rfe.Status == 404)
            {
                // A 404 from the point read means the client has no row in this server's
                // partition.
                return null;
            }
        }

        /// <summary>
        /// HARTE REGELN:
        /// - Ohne force: nur entfernen, wenn Store.PartitionKey == serverInstanceId UND Store.ConnectionId == connectionId.
        /// - Mit force: Eintrag ohne diese Prüfungen entfernen.
        /// </summary>
        public async Task<bool> RemoveConnectionAsync(Guid clientId, string connectionId, string serverInstanceId, bool force = false)
        {
            // The read targets serverInstanceId's partition, so a row held under another server's
            // partition surfaces as the 404 below rather than reaching the owner check.
            var rowKey = RowKeyFor(clientId);
            try
            {
                var existing = await _table.GetEntityAsync<ConnectionEntity>(serverInstanceId, rowKey);
                var ent = existing.Value;

                // With force the stored connection id is not compared, so a row written by a newer
                // connection of the same client is removed too.
                if (!force)
                {
                    // Owner-Check
                    if (!string.Equals(ent.PartitionKey, serverInstanceId, StringComparison.Ordinal))
                    {
                        _logger.LogWarning(
                            "Remove denied (not owner). ClientId={ClientId}, Owner={Owner}, This={This}",
                            clientId, ent.PartitionKey, serverInstanceId);
                        return false;
                    }
                    // ConnectionId-Match
                    if (!string.Equals(ent.ConnectionId, connectionId, StringComparison.Ordinal))
                    {
                        _logger.LogWarning(
                            "Remove denied (Conn mismatch). ClientId={ClientId}, StoreConn={StoreConn}, ReqConn={ReqConn}",
                            clientId, ent.ConnectionId, connectionId);
                        return false;
                    }
                }

                // Without force, the delete only matches the row version read, so an upsert made
                // between the read and this call keeps its row; with force, ETag.All removes it too.
                await _table.DeleteEntityAsync(serverInstanceId, rowKey, force ? ETag.All : ent.ETag);

                _logger.LogInformation(
                    "Removed connection: ClientId={ClientId}, Conn={Conn}, Forced={Forced}",
                    clientId, connectionId, force);
                // Refusals, a changed row and a missing row all return false; any other request
                // failure propagates to the caller.
                return true;
            }
            catch (RequestFailedException rfe) when (rfe.Status == 412)
            {
                // The row changed since the read, so it belongs to a newer connection.
                return false;
            }
            catch (RequestFailedException rfe) when (rfe.Status == 404)
            {
                // nix zu tun → false
                _logger.LogWarning("Remove no-op: not found. ClientId={ClientId}", clientId);
                // Example: a client that reconnected through another server has no row in this
                // partition, so the read throws 404 and nothing is deleted.
                return false;
            }
        }

        /// <summary>
        /// Prüft, ob die Row existiert **und** diesem Server gehört (Semantik wie Dictionary.ContainsKey).
        /// </summary>
        public async Task<bool> ContainsClientAsync(Guid clientId, string serverInstanceId)
        {
            // Returns true only when the client's row is in serverInstanceId's partition; a row
            // held under another server's partition gives false.
            var rowKey = RowKeyFor(clientId);
            try
            {
                var existing = await _table.GetEntityAsync<ConnectionEntity>(serverInstanceId, rowKey);
                return string.Equals(existing.Value.PartitionKey, serverInstanceId, StringComparison.Ordinal);
            }
            catch (RequestFailedException rfe) when (rfe.Status == 404)
            {
                return false;
            }
        }

        public async Task<int> CountAsync(string serverInstanceId)
        {
            // Counting reads every row of the partition page by page, so the cost grows with the
            // number of clients this server holds.
            var pages = _table.QueryAsync<ConnectionEntity>(e => e.PartitionKey == serverInstanceId);
            int count = 0;
            await foreach (var _ in pages)
            {
                count++;
            }
            return count;
        }

        /// <summary>
        /// Entfernt alle Client-Einträge einer Serverinstanz.
        /// </summary>
        public async Task<int> RemoveConnectionsByServerAsync(string serverInstanceId)
        {
            var pages = _table.QueryAsync<ConnectionEntity>(e => e.PartitionKey == serverInstanceId);
            int removed = 0;
            await foreach (var entity in pages)
            {
                try
                {
                    // ETag.All deletes whatever version is stored. A row already deleted by a
                    // concurrent call raises a 404, which is ignored and not counted, so the
                    // result is the number of rows this call removed.
                    await _table.DeleteEntityAsync(entity.PartitionKey, entity.RowKey, ETag.All);
                    removed++;
                }
                catch (RequestFailedException rfe) when (rfe.Status == 404) { }
            }
            // Nothing is logged when the partition held no rows to remove.
            if (removed > 0)
                _logger.LogInformation(
                    "Removed {Count} connections for ServerInstanceId={Server}",
                    removed, serverInstanceId);
            return removed;
        }
    }
}
