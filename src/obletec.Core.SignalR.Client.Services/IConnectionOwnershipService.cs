/*
 * Checks whether a client id owns its connection; registered with a typed HttpClient.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace obletec.Core.SignalR.Client.Services;

public interface IConnectionOwnershipService
{
    Task<bool> CheckOwnershipAsync(Guid clientId, CancellationToken cancellationToken = default);
}
