/*
 * Selects where connection records live: memory, Azure Table or SQL Server.
 */
namespace obletec.Core.SignalR.Common.Models.Enums.ConnectionStore;

public enum ConnectionStoreType
{
    InMemory,
    AzureTable,
    SqlServer
}
