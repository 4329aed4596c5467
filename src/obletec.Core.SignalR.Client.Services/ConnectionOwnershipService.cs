using System.Net.Http.Json;
using System.Text.Json.Serialization;
using obletec.Core.SignalR.Common.Models;

namespace obletec.Core.SignalR.Client.Services;

/// <summary>
/// Asks the back end whether a client id still owns its connection: GET {BaseUrl}/{clientId},
/// answered with the JSON <c>{"isOwner": true}</c> or <c>{"isOwner": false}</c>.
/// </summary>
public class ConnectionOwnershipService(HttpClient httpClient, OwnershipOptions ownershipOptions) : IConnectionOwnershipService
{
    private readonly HttpClient _httpClient = httpClient;
    private readonly OwnershipOptions _ownershipOptions = ownershipOptions;

    /// <inheritdoc />
    public async Task<bool> CheckOwnershipAsync(Guid clientId, CancellationToken cancellationToken = default)
    {
        var url = $"{_ownershipOptions.BaseUrl.TrimEnd('/')}/{clientId}";
        var answer = await _httpClient.GetFromJsonAsync<OwnershipAnswer>(url, cancellationToken);
        return answer?.IsOwner == true;
    }

    private sealed class OwnershipAnswer
    {
        [JsonPropertyName("isOwner")]
        public bool IsOwner { get; set; }
    }
}
