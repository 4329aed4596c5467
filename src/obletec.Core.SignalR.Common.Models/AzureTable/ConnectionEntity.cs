/*
 * Stores one connection id and its UTC connect time as an Azure Table row.
 */
using Azure;
using Azure.Data.Tables;
using System;

namespace obletec.Core.SignalR.Common.Models.AzureTable;

public class ConnectionEntity : ITableEntity
{
    public string PartitionKey { get; set; }

    public string RowKey { get; set; }

    /// <summary>
    /// Set by the table service on reads.
    /// </summary>
    public ETag ETag { get; set; }
    public DateTimeOffset? Timestamp { get; set; }
    public string ConnectionId { get; set; }
    public DateTime ConnectedAtUtc { get; set; }
}
