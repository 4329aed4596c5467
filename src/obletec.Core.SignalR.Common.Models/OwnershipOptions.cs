/*
 * Options holding a base URL, empty rather than null when unset.
 */
namespace obletec.Core.SignalR.Common.Models;

public class OwnershipOptions
{
    public string BaseUrl { get; set; } = string.Empty;
}
