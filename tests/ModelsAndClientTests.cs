/*
 * Tests the shared response and heartbeat models, the hub client registration, the heartbeat
 * timer, the retry delay policy and the ownership check, which asks a local HTTP listener. The
 * heartbeat test waits on real delays, and the example test in the store tests swaps the
 * process-wide Console.Out. For both reasons the assembly attribute below runs every test one
 * after another.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using obletec.Core.SignalR.Client.Services;
using obletec.Core.SignalR.Common.Models;
using obletec.Core.SignalR.Common.Models.Enums.BaseResponse;
using Xunit;

// The heartbeat test counts on time, and the example test reads the console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace obletec.Core.SignalR.Tests;

public class ModelsAndClientTests
{
    [Fact]
    public void ResponsesWriteStatusByNameAndHeartbeatsStampUtc()
    {
        // Status is written as the enum name, not its number, and reading the JSON back as the
        // base type BaseResponse still yields Error.
        var json = JsonConvert.SerializeObject(new HeartbeatResponse { Status = Result.Error, Message = "m" });
        Assert.Contains("\"Status\":\"Error\"", json);
        Assert.Equal(Result.Error, JsonConvert.DeserializeObject<BaseResponse>(json).Status);

        // The beat's time must fall between two UtcNow readings taken around its construction, so
        // it is stamped in UTC when it is created.
        var before = DateTime.UtcNow;
        var beat = new Heartbeat();
        Assert.Equal(DateTimeKind.Utc, beat.DateTime.Kind);
        Assert.InRange(beat.DateTime, before, DateTime.UtcNow);
    }

    [Fact]
    public void HubClientRegistrationResolvesTheCallersServiceAndItsParts()
    {
        var options = new OwnershipOptions();
        // The caller's own client type is registered together with the retry, heartbeat and
        // ownership services, and the given options object is resolved as that very instance.
        using var provider = new ServiceCollection()
            .AddBaseHubClientService<ITestObserver, TestHubClient>(options)
            .BuildServiceProvider();

        Assert.IsType<TestHubClient>(provider.GetRequiredService<IBaseHubClientService<ITestObserver>>());
        Assert.IsType<RetryPolicyLoop>(provider.GetRequiredService<IRetryPolicy>());
        Assert.IsType<HeartbeatService>(provider.GetRequiredService<IHeartbeatService>());
        Assert.IsType<ConnectionOwnershipService>(provider.GetRequiredService<IConnectionOwnershipService>());
        Assert.Same(options, provider.GetRequiredService<OwnershipOptions>());
    }

    [Fact]
    public async Task HeartbeatCallsObserversTimesOutUnlessAcknowledgedAndEndsOnStop()
    {
        var observer = new CountingObserver();
        // The test expects a beat about every 50 ms, and a timeout only after a silence longer
        // than 2000 ms.
        using var heartbeat = new HeartbeatService(
            NullLogger<HeartbeatService>.Instance, TimeSpan.FromMilliseconds(50), TimeSpan.FromMilliseconds(2000));
        heartbeat.RegisterObserver(observer);
        heartbeat.Start();

        // Twelve rounds of 50 ms, about 600 ms in all, each followed by an acknowledgement. The
        // test asks for only 3 beats because timer timing is loose, and no round may time out.
        for (var i = 0; i < 12; i++)
        {
            await Task.Delay(50);
            await heartbeat.AcknowledgeHeartbeatAsync();
        }
        Assert.True(observer.Beats >= 3, $"{observer.Beats} beats");
        Assert.Equal(0, observer.Timeouts);

        // 3000 ms with no acknowledgement is longer than the 2000 ms wait, so at least one timeout
        // must be reported.
        await Task.Delay(3000);
        Assert.True(observer.Timeouts >= 1);

        // The first 100 ms lets a call already under way finish. After that, the count must not
        // move for 200 ms.
        heartbeat.UnregisterObserver(observer);
        await Task.Delay(100);
        var beats = observer.Beats;
        await Task.Delay(200);
        Assert.Equal(beats, observer.Beats);

        // Once Stop is called, registering again brings no more beats.
        heartbeat.Stop();
        heartbeat.RegisterObserver(observer);
        await Task.Delay(200);
        Assert.Equal(beats, observer.Beats);
    }

    [Fact]
    public void RetryDelayGrowsUpToTheCapAndNeverGivesUp()
    {
        var policy = new RetryPolicyLoop();
        // Retry counts 0, 1 and 2 must give strictly growing delays. Count 100 and long.MaxValue
        // must both give exactly MaxDelay, so the cap holds even at the largest count.
        var delays = new long[] { 0, 1, 2, 100, long.MaxValue }
            .Select(count => policy.NextRetryDelay(new RetryContext { PreviousRetryCount = count }))
            .ToList();

        Assert.True(delays[0] < delays[1] && delays[1] < delays[2]);
        Assert.Equal(RetryPolicyLoop.MaxDelay, delays[3]);
        Assert.Equal(RetryPolicyLoop.MaxDelay, delays[4]);
    }

    [Fact]
    public async Task OwnershipIsAnsweredByTheBackEnd()
    {
        var owned = Guid.NewGuid();
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The background loop answers every request with {"isOwner": true} only when the path is
        // /ownership/ followed by the owned id; any other path gets false.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var isOwner = context.Request.Url!.AbsolutePath == $"/ownership/{owned}" ? "true" : "false";
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes($"{{\"isOwner\": {isOwner}}}"));
                context.Response.Close();
            }
        });
        // BaseUrl points at the listener's /ownership path. The test expects the service to add
        // the client id as the next path segment.
        using var provider = new ServiceCollection()
            .AddBaseHubClientService<ITestObserver, TestHubClient>(new OwnershipOptions { BaseUrl = $"http://127.0.0.1:{port}/ownership" })
            .BuildServiceProvider();
        var ownership = provider.GetRequiredService<IConnectionOwnershipService>();

        Assert.True(await ownership.CheckOwnershipAsync(owned));
        Assert.False(await ownership.CheckOwnershipAsync(Guid.NewGuid()));
    }

    /// <summary>
    /// Binding to port 0 makes the OS pick a free port. The port is released at once, so it is free
    /// only at the moment it is read.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// An empty observer type that exists only to fill in the generic parameter of the
    /// registration.
    /// </summary>
    public interface ITestObserver : IHubJobObserver
    {
    }

    /// <summary>
    /// The test's own hub client service, as a caller supplies one.
    /// </summary>
    public sealed class TestHubClient : IBaseHubClientService<ITestObserver>
    {
        /// <summary>
        /// Every member does nothing, so resolving and disposing this client needs nothing else.
        /// </summary>
        public Task DisconnectAndReleaseAsync(CancellationToken stoppingToken = default) => Task.CompletedTask;
        public Task ConnectAsync(CancellationToken stoppingToken = default) => Task.CompletedTask;
        public Task DisconnectAsync(CancellationToken stoppingToken = default) => Task.CompletedTask;
        public void Dispose() { }
        public Task OnHeartbeatAsync() => Task.CompletedTask;
        public void RegisterObserver(ITestObserver observer) { }
        public Task SendAsync(string methodName, object arg, CancellationToken stoppingToken = default) => Task.CompletedTask;
        public void UnregisterObserver(ITestObserver observer) { }
    }

    /// <summary>
    /// Counts calls from the heartbeat service, which runs on other threads; hence Interlocked. The
    /// fields are public so the test can read them directly.
    /// </summary>
    private sealed class CountingObserver : IHeartbeatObserver
    {
        public int Beats;
        public int Timeouts;

        public Task OnHeartbeatAsync() => Task.FromResult(Interlocked.Increment(ref Beats));
        public Task OnHeartbeatReceiveTimeoutAsync() => Task.FromResult(Interlocked.Increment(ref Timeouts));
    }
}
