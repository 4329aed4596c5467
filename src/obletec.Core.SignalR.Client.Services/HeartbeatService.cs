using Microsoft.Extensions.Logging;

namespace obletec.Core.SignalR.Client.Services;

/// <summary>
/// Beats on a timer once started: every beat awaits each registered observer's
/// <see cref="IHeartbeatObserver.OnHeartbeatAsync"/>, and when no acknowledgement came within the
/// receive timeout, each observer's <see cref="IHeartbeatObserver.OnHeartbeatReceiveTimeoutAsync"/>.
/// </summary>
public class HeartbeatService : IHeartbeatService
{
    /// <summary>
    /// Time between two beats when the container builds the service.
    /// </summary>
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Time without an acknowledgement after which the observers are told of a timeout.
    /// </summary>
    public static readonly TimeSpan DefaultReceiveTimeout = TimeSpan.FromSeconds(30);

    private readonly ILogger<HeartbeatService> _logger;
    private readonly TimeSpan _interval;
    private readonly TimeSpan _receiveTimeout;
    private readonly List<IHeartbeatObserver> _observers = [];
    private readonly object _gate = new();
    private CancellationTokenSource _beating;
    private long _lastAcknowledgedAt;

    public HeartbeatService(ILogger<HeartbeatService> logger)
        : this(logger, DefaultInterval, DefaultReceiveTimeout)
    {
    }

    public HeartbeatService(ILogger<HeartbeatService> logger, TimeSpan interval, TimeSpan receiveTimeout)
    {
        _logger = logger;
        _interval = interval;
        _receiveTimeout = receiveTimeout;
    }

    public void RegisterObserver(IHeartbeatObserver observer)
    {
        lock (_observers)
        {
            if (!_observers.Contains(observer))
                _observers.Add(observer);
        }
    }

    public void UnregisterObserver(IHeartbeatObserver observer)
    {
        lock (_observers)
        {
            _observers.Remove(observer);
        }
    }

    /// <summary>
    /// Starts beating; the receive timeout counts from now. A second call while beating does nothing.
    /// </summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_beating != null)
                return;
            _beating = new CancellationTokenSource();
            Interlocked.Exchange(ref _lastAcknowledgedAt, Environment.TickCount64);
            _ = BeatAsync(_beating.Token);
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _beating?.Cancel();
            _beating?.Dispose();
            _beating = null;
        }
    }

    /// <summary>
    /// Records that the other end answered, so the receive timeout counts again from now.
    /// </summary>
    public Task AcknowledgeHeartbeatAsync()
    {
        Interlocked.Exchange(ref _lastAcknowledgedAt, Environment.TickCount64);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        Stop();
        GC.SuppressFinalize(this);
    }

    private async Task BeatAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(_interval);
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                await NotifyAsync(o => o.OnHeartbeatAsync(), stoppingToken);

                var silentFor = Environment.TickCount64 - Interlocked.Read(ref _lastAcknowledgedAt);
                if (silentFor > _receiveTimeout.TotalMilliseconds)
                {
                    // The timeout is reported once for each receive timeout without an answer.
                    Interlocked.Exchange(ref _lastAcknowledgedAt, Environment.TickCount64);
                    _logger.LogWarning("No heartbeat acknowledgement for {SilentFor} ms.", silentFor);
                    await NotifyAsync(o => o.OnHeartbeatReceiveTimeoutAsync(), stoppingToken);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Stopped.
        }
    }

    private async Task NotifyAsync(Func<IHeartbeatObserver, Task> call, CancellationToken stoppingToken)
    {
        IHeartbeatObserver[] observers;
        lock (_observers)
        {
            observers = [.. _observers];
        }

        foreach (var observer in observers)
        {
            stoppingToken.ThrowIfCancellationRequested();
            // One failing observer must not end the beats for the others.
            try
            {
                await call(observer);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Heartbeat observer {Observer} failed.", observer.GetType().Name);
            }
        }
    }
}
