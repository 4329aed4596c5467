using Microsoft.AspNetCore.SignalR.Client;

namespace obletec.Core.SignalR.Client.Services;

/// <summary>
/// Automatic reconnect that never gives up: the delay doubles with each retry up to
/// <see cref="MaxDelay"/>, and a delay is always returned, so reconnecting goes on.
/// </summary>
public class RetryPolicyLoop : IRetryPolicy
{
    /// <summary>
    /// The longest wait between two reconnect attempts.
    /// </summary>
    public static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Returns 1, 2, 4, ... seconds for the retries in turn, capped at <see cref="MaxDelay"/>.
    /// </summary>
    public TimeSpan? NextRetryDelay(RetryContext retryContext)
    {
        return TimeSpan.FromSeconds(Math.Min(Math.Pow(2, retryContext.PreviousRetryCount), MaxDelay.TotalSeconds));
    }
}
