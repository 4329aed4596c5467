// Example back end, as a caller joins the three parts: a hub whose connections go to the store,
// the ownership route, and its own hub client connecting to itself.
// Usage: dotnet run --project example -- [InMemory|AzureTable|SqlServer] [connection string] [table name]
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using obletec.Core.SignalR.Client.Services;
using obletec.Core.SignalR.Common.Models;
using obletec.Core.SignalR.Common.Models.Consts;
using obletec.Core.SignalR.Common.Models.Enums.BaseResponse;
using obletec.Core.SignalR.Common.Models.Enums.ConnectionStore;
using obletec.Core.SignalR.Server.Services;

// Without arguments the example uses the in-memory store. A first argument that is not a name of
// ConnectionStoreType makes Enum.Parse throw before anything starts, and the match is
// case-sensitive.
var storeType = args.Length > 0 ? Enum.Parse<ConnectionStoreType>(args[0]) : ConnectionStoreType.InMemory;
var builder = WebApplication.CreateBuilder();
// Port 0 lets the operating system choose a free port, so the real address is known only after
// StartAsync, which is why the ownership URL is set later.
builder.WebHost.UseUrls("http://127.0.0.1:0");
builder.Logging.AddFilter("Microsoft", LogLevel.Warning).AddFilter("System", LogLevel.Warning);
builder.Services.AddSignalR();
// The connection string and table name are the second and third arguments; ElementAtOrDefault
// gives null for each one that is missing.
builder.Services.AddSignalRConnectionStore<ExampleConnection>(storeType, args.ElementAtOrDefault(1), args.ElementAtOrDefault(2));
// This one options object is shared with the client services, and its BaseUrl is filled in after
// the server starts; it has to be set before the first CheckOwnershipAsync in PrintAsync.
var ownershipOptions = new OwnershipOptions();
builder.Services.AddBaseHubClientService<IExampleObserver, ExampleHubClient>(ownershipOptions);
// A beat every second instead of the default, so that the example need not wait long.
builder.Services.AddSingleton<IHeartbeatService>(provider => new HeartbeatService(
    provider.GetRequiredService<ILogger<HeartbeatService>>(), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5)));

var app = builder.Build();
app.MapHub<ConnectionHub>("/hub");
// Answers whether the store holds the client's connection as owned by this process's hub instance;
// the anonymous property is named isOwner, the key that ConnectionOwnershipService reads.
app.MapGet("/ownership/{clientId:guid}", async (Guid clientId, IConnectionStore<ExampleConnection> store) =>
    new { isOwner = await store.ContainsClientAsync(clientId, ConnectionHub.InstanceId) });
await app.StartAsync();
// The port is known once the server has started.
ownershipOptions.BaseUrl = $"{app.Urls.First()}/ownership";

var store = app.Services.GetRequiredService<IConnectionStore<ExampleConnection>>();
var ownership = app.Services.GetRequiredService<IConnectionOwnershipService>();
var client = app.Services.GetRequiredService<IBaseHubClientService<IExampleObserver>>();
// The observer is registered before ConnectAsync so the first acknowledgement cannot arrive
// unobserved; with one beat per second it normally comes after about a second.
var firstHeartbeat = new FirstHeartbeat();
client.RegisterObserver(firstHeartbeat);
await client.ConnectAsync();
// If no acknowledgement arrives within 30 seconds, WaitAsync throws a TimeoutException and the
// example ends there.
await firstHeartbeat.Acknowledged.Task.WaitAsync(TimeSpan.FromSeconds(30));
await PrintAsync("while connected");
await client.DisconnectAndReleaseAsync();
// The hub removes the connection when it sees the disconnect, which may be just after StopAsync.
for (var i = 0; i < 50 && await store.CountAsync(ConnectionHub.InstanceId) > 0; i++)
    await Task.Delay(100);
await PrintAsync("after disconnect");
await app.StopAsync();
return 0;

// The count comes straight from the store, but ownership goes through the HTTP route, so each line
// exercises both paths.
async Task PrintAsync(string state) => Console.WriteLine(
    $"{state}: count={await store.CountAsync(ConnectionHub.InstanceId)}, " +
    $"owner={await ownership.CheckOwnershipAsync(ExampleHubClient.ClientId)}");

public sealed class ExampleConnection : IConnectionData
{
    public string ConnectionId { get; set; }
    public string ServerInstanceId { get; set; }
    public DateTime ConnectedAtUtc { get; set; }
}

public sealed class ConnectionHub(IConnectionStore<ExampleConnection> store) : Hub
{
    /// <summary>
    /// Static, so every hub object, created anew for each call, tags rows with the same per-process
    /// instance id.
    /// </summary>
    public static readonly string InstanceId = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Read from the clientId query parameter that ExampleHubClient appends to the URL; a missing
    /// or malformed value makes Guid.Parse throw.
    /// </summary>
    private Guid ClientId => Guid.Parse(Context.GetHttpContext()!.Request.Query["clientId"]!);

    /// <summary>
    /// ConnectedAtUtc is left at its default so the store stamps the time itself.
    /// </summary>
    public override Task OnConnectedAsync() => store.AddConnectionAsync(ClientId,
        new ExampleConnection { ConnectionId = Context.ConnectionId, ServerInstanceId = InstanceId });

    /// <summary>
    /// Passing this connection's id and instance lets the store refuse to delete a newer connection
    /// of the same client.
    /// </summary>
    public override Task OnDisconnectedAsync(Exception exception) =>
        store.RemoveConnectionAsync(ClientId, Context.ConnectionId, InstanceId);

    // WebSocketMethods.HeartbeatRequest; a hub method's name cannot come from a property.
    public Task KeepAlivePing(Heartbeat heartbeat) => Clients.Caller.SendAsync(WebSocketMethods.HeartbeatResponse,
        new HeartbeatResponse { Status = Result.Ok, Message = $"Heartbeat of {heartbeat.DateTime:O} received." });
}

public interface IExampleObserver : IHubJobObserver
{
    Task OnHeartbeatAcknowledgedAsync();
}

public sealed class FirstHeartbeat : IExampleObserver
{
    /// <summary>
    /// Asynchronous continuations keep the code awaiting on this task from running inline inside
    /// the client's message handler.
    /// </summary>
    public TaskCompletionSource Acknowledged { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Task OnHeartbeatAcknowledgedAsync()
    {
        // TrySetResult makes every acknowledgement after the first a no-op.
        Acknowledged.TrySetResult();
        return Task.CompletedTask;
    }
}

public sealed class ExampleHubClient(IRetryPolicy retryPolicy, IHeartbeatService heartbeatService, IServer server)
    : IBaseHubClientService<IExampleObserver>, IHeartbeatObserver
{
    /// <summary>
    /// Static, so the hub query string and the ownership check in PrintAsync use the same id for
    /// the process's lifetime.
    /// </summary>
    public static readonly Guid ClientId = Guid.NewGuid();
    private readonly List<IExampleObserver> _observers = [];
    private HubConnection _connection;

    public async Task ConnectAsync(CancellationToken stoppingToken = default)
    {
        // Reads the server's own bound address, so ConnectAsync only works once the server has
        // started.
        var address = server.Features.Get<IServerAddressesFeature>()!.Addresses.First();
        _connection = new HubConnectionBuilder()
            .WithUrl($"{address}/hub?clientId={ClientId}")
            .WithAutomaticReconnect(retryPolicy)
            .Build();
        // Acknowledging first restarts the receive timeout; observers are then called over a copy
        // of the list.
        _connection.On<HeartbeatResponse>(WebSocketMethods.HeartbeatResponse, async _ =>
        {
            await heartbeatService.AcknowledgeHeartbeatAsync();
            foreach (var observer in _observers.ToArray())
                await observer.OnHeartbeatAcknowledgedAsync();
        });
        // Lets the server order this client to disconnect, which also stops the heartbeat.
        _connection.On(WebSocketMethods.OrderedDisconnect, () => DisconnectAsync());
        await _connection.StartAsync(stoppingToken);
        // The heartbeat starts only after the connection is up, so the first beat is sent on a
        // started connection.
        heartbeatService.RegisterObserver(this);
        heartbeatService.Start();
    }

    public async Task DisconnectAsync(CancellationToken stoppingToken = default)
    {
        heartbeatService.UnregisterObserver(this);
        heartbeatService.Stop();
        // Before ConnectAsync or after release, _connection is null and only the heartbeat is
        // stopped.
        if (_connection != null)
            await _connection.StopAsync(stoppingToken);
    }

    public async Task DisconnectAndReleaseAsync(CancellationToken stoppingToken = default)
    {
        await DisconnectAsync(stoppingToken);
        if (_connection != null)
            await _connection.DisposeAsync();
        // Cleared so that later calls skip the disposed connection.
        _connection = null;
    }

    public void Dispose() => DisconnectAndReleaseAsync().GetAwaiter().GetResult();

    /// <summary>
    /// Called by the heartbeat service on each beat; the hub's KeepAlivePing answers with
    /// HeartbeatResponse.
    /// </summary>
    public Task OnHeartbeatAsync() => SendAsync(WebSocketMethods.HeartbeatRequest, new Heartbeat());

    public Task OnHeartbeatReceiveTimeoutAsync()
    {
        Console.WriteLine("No heartbeat answer within the receive timeout.");
        return Task.CompletedTask;
    }

    public void RegisterObserver(IExampleObserver observer) => _observers.Add(observer);

    /// <summary>
    /// HubConnection.SendAsync completes once the message is sent, without waiting for the hub
    /// method to finish.
    /// </summary>
    public Task SendAsync(string methodName, object arg, CancellationToken stoppingToken = default) =>
        _connection.SendAsync(methodName, arg, stoppingToken);

    public void UnregisterObserver(IExampleObserver observer) => _observers.Remove(observer);
}
