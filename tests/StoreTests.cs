/*
 * Tests the SignalR connection stores. It checks how they are registered, the rules each store
 * keeps, and the example program run against each store type. StoreTests covers the in-memory
 * store and the argument checks. BackEndHosts starts an azurite-table process and a TdsStandIn
 * listener once, for HostedStoreTests. Those tests run the shared rule checks against SQL Server,
 * run the Azure Table store's own checks, and run the Example assembly's entry point.
 * ReconnectBeforeDelete hooks the Azure.Data.Tables diagnostic events so that a reconnect happens
 * in the middle of a remove.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using obletec.Core.SignalR.Common.Models.Enums.ConnectionStore;
using obletec.Core.SignalR.Server.Services;
using Xunit;

namespace obletec.Core.SignalR.Tests;

public class StoreTests
{
    [Fact]
    public async Task InMemoryRegistrationSharesOneStoreThatIsInitializedAtHostStart()
    {
        using var host = await StartHostAsync(ConnectionStoreType.InMemory);

        var store = host.Services.GetRequiredService<IConnectionStore<TestConnection>>();
        Assert.IsType<InMemoryConnectionStore<TestConnection>>(store);
        // Resolving twice gives the same instance, so the in-memory store is a singleton that
        // every consumer shares.
        Assert.Same(store, host.Services.GetRequiredService<IConnectionStore<TestConnection>>());
        // Exactly one hosted service whose type name starts with ConnectionStoreInitializer is
        // registered, and host start runs it.
        Assert.Single(host.Services.GetServices<IHostedService>(), s => s.GetType().Name.StartsWith("ConnectionStoreInitializer"));
    }

    [Fact]
    public Task InMemoryStoreKeepsTheRules() =>
        AssertKeepsTheRulesAsync(new InMemoryConnectionStore<TestConnection>(NullLogger<InMemoryConnectionStore<TestConnection>>.Instance));

    [Fact]
    public void RegistrationRefusesMissingSettingsAndUnknownStores()
    {
        var services = new ServiceCollection();
        // The Azure Table store needs a connection string and a table name that is not blank; a
        // table name of only whitespace also throws ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => services.AddSignalRConnectionStore<TestConnection>(ConnectionStoreType.AzureTable, null, "Table"));
        Assert.Throws<ArgumentNullException>(() => services.AddSignalRConnectionStore<TestConnection>(ConnectionStoreType.AzureTable, "UseDevelopmentStorage=true", " "));
        // An empty SQL Server connection string is refused. An enum value outside the defined
        // store types throws ArgumentException instead.
        Assert.Throws<ArgumentNullException>(() => services.AddSignalRConnectionStore<TestConnection>(ConnectionStoreType.SqlServer, ""));
        Assert.Throws<ArgumentException>(() => services.AddSignalRConnectionStore<TestConnection>((ConnectionStoreType)42));
    }

    internal static async Task<IHost> StartHostAsync(ConnectionStoreType storeType, string connectionString = null, string tableName = null)
    {
        // The empty builder adds no logging by default, so AddLogging is called so that the
        // stores' loggers can be resolved.
        var builder = Host.CreateEmptyApplicationBuilder(new HostApplicationBuilderSettings());
        builder.Services.AddLogging();
        builder.Services.AddSignalRConnectionStore<TestConnection>(storeType, connectionString, tableName);
        var host = builder.Build();
        // StartAsync runs the hosted services, which is where the initializer prepares the store
        // before any test uses it.
        await host.StartAsync();
        return host;
    }

    /// <summary>
    /// The rules of InMemoryConnectionStore, which the SQL Server store keeps too.
    /// </summary>
    internal static async Task AssertKeepsTheRulesAsync(IConnectionStore<TestConnection> store)
    {
        // Fresh client and server ids keep repeated runs from colliding in back ends that outlive
        // a single test.
        var (client, serverA, serverB) = (Guid.NewGuid(), Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"));
        var first = new TestConnection { ConnectionId = "c1", ServerInstanceId = serverA };
        await store.AddConnectionAsync(client, first);
        // A connection added with a default ConnectedAtUtc has it filled in on the object that was
        // passed.
        Assert.NotEqual(default, first.ConnectedAtUtc);

        // A reconnect replaces the connection id; a given connect time is kept.
        var given = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        // Same client and same server: the row is replaced with connection c2, and the given
        // connect time is stored as it is.
        await store.AddConnectionAsync(client, new TestConnection { ConnectionId = "c2", ServerInstanceId = serverA, ConnectedAtUtc = given });
        var current = await store.GetConnectionAsync(client, serverA);
        Assert.Equal(("c2", serverA, given), (current.ConnectionId, current.ServerInstanceId, current.ConnectedAtUtc));

        // A remove returns false for an unknown client, for the earlier id c1, and for a server
        // that does not own the row.
        Assert.False(await store.RemoveConnectionAsync(Guid.NewGuid(), "c2", serverA));
        Assert.False(await store.RemoveConnectionAsync(client, "c1", serverA));
        Assert.False(await store.RemoveConnectionAsync(client, "c2", serverB));

        // A takeover by another server: the last writer wins.
        await store.AddConnectionAsync(client, new TestConnection { ConnectionId = "c3", ServerInstanceId = serverB });
        // By default a read returns null unless the given server owns the row. With
        // onlyIfOwnedByThisServer false it returns the row anyway; here that row belongs to
        // serverB.
        Assert.Null(await store.GetConnectionAsync(client, serverA));
        Assert.Equal(serverB, (await store.GetConnectionAsync(client, serverA, onlyIfOwnedByThisServer: false)).ServerInstanceId);
        Assert.False(await store.ContainsClientAsync(client, serverA));
        Assert.True(await store.ContainsClientAsync(client, serverB));
        Assert.False(await store.RemoveConnectionAsync(client, "c3", serverA));
        // force removes the row even though the connection id does not match and serverA is not
        // the owner. After that, serverB no longer has the client either.
        Assert.True(await store.RemoveConnectionAsync(client, "stale", serverA, force: true));
        Assert.False(await store.ContainsClientAsync(client, serverB));

        await AssertCountsAndClearsPerServerAsync(store, serverA, serverB);
    }

    internal static async Task AssertCountsAndClearsPerServerAsync(IConnectionStore<TestConnection> store, string server, string otherServer)
    {
        // Three new clients are added: two on server and one on otherServer.
        foreach (var owner in new[] { server, server, otherServer })
            await store.AddConnectionAsync(Guid.NewGuid(), new TestConnection { ConnectionId = "c", ServerInstanceId = owner });

        Assert.Equal(2, await store.CountAsync(server));
        // Clearing a server returns the number of rows it removed and leaves the other server's
        // row in place.
        Assert.Equal(2, await store.RemoveConnectionsByServerAsync(server));
        Assert.Equal(0, await store.CountAsync(server));
        Assert.Equal(1, await store.CountAsync(otherServer));
    }
}

/// <summary>
/// Azurite and the SQL Server stand-in, started once for the tests that need them.
/// </summary>
public sealed class BackEndHosts : IDisposable
{
    /// <summary>
    /// The field initializer starts the TdsStandIn listener on port 0 before the constructor body
    /// runs, so its chosen port can go into SqlConnectionString.
    /// </summary>
    private readonly TcpListener _sqlServer = SqlServerStandIn.TdsStandIn.Start(0);
    private readonly Process _azurite;

    public BackEndHosts()
    {
        SqlConnectionString = $"Server=127.0.0.1,{((IPEndPoint)_sqlServer.LocalEndpoint).Port};User Id=sa;Password=stand-in;Encrypt=False";

        var root = AppContext.BaseDirectory;
        // Walks up from the test output folder until it finds a node_modules folder.
        // GetDirectoryName returns null at the file system root, which throws.
        while (!Directory.Exists(Path.Combine(root, "node_modules")))
            root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar)) ?? throw new InvalidOperationException("Run npm ci first.");
        var port = ModelsAndClientTests.FreePort();
        // azurite-table is run on a free port with in-memory persistence, so its tables are gone
        // once the process ends.
        _azurite = Process.Start(new ProcessStartInfo(Path.Combine(root, "node_modules", ".bin", "azurite-table"),
            $"--tableHost 127.0.0.1 --tablePort {port} --inMemoryPersistence --disableTelemetry --skipApiVersionCheck --silent"));
        // The connection string points the devstoreaccount1 account at the local table endpoint,
        // over plain http.
        AzureConnectionString = "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;" +
            "AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;" +
            $"TableEndpoint=http://127.0.0.1:{port}/devstoreaccount1;";
        // Tries a TCP connection every 200 ms until azurite accepts one. After 60 s the exception
        // filter turns false and the SocketException escapes, which fails the fixture.
        for (var waited = Stopwatch.StartNew(); ; Thread.Sleep(200))
        {
            try
            {
                using var probe = new TcpClient("127.0.0.1", port);
                break;
            }
            catch (SocketException) when (waited.Elapsed < TimeSpan.FromSeconds(60))
            {
            }
        }
    }

    public string SqlConnectionString { get; }
    public string AzureConnectionString { get; }

    public void Dispose()
    {
        // Killing the whole process tree also ends any processes the launcher started.
        _azurite.Kill(entireProcessTree: true);
        _sqlServer.Stop();
    }
}

/// <summary>
/// Every class in this collection shares one BackEndHosts, created before its first test and
/// disposed after its last.
/// </summary>
[CollectionDefinition(nameof(BackEndHosts))]
public class BackEndHostsCollection : ICollectionFixture<BackEndHosts>
{
}

/// <summary>
/// The fixture arrives through the primary constructor.
/// </summary>
[Collection(nameof(BackEndHosts))]
public class HostedStoreTests(BackEndHosts hosts)
{
    [Fact]
    public async Task SqlServerStoreCreatesItsTableAtHostStartAndKeepsTheRules()
    {
        using var host = await StoreTests.StartHostAsync(ConnectionStoreType.SqlServer, hosts.SqlConnectionString);
        var store = host.Services.GetRequiredService<IConnectionStore<TestConnection>>();

        Assert.IsType<SqlServerConnectionStore<TestConnection>>(store);
        await StoreTests.AssertKeepsTheRulesAsync(store);
    }

    [Fact]
    public async Task AzureTableStoreCreatesItsTableAtHostStartAndKeepsOneRowPerServerPartition()
    {
        using var host = await StoreTests.StartHostAsync(ConnectionStoreType.AzureTable, hosts.AzureConnectionString, "Connections");
        var store = host.Services.GetRequiredService<IConnectionStore<TestConnection>>();
        var (client, serverA, serverB) = (Guid.NewGuid(), Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"));

        await store.AddConnectionAsync(client, new TestConnection { ConnectionId = "c1", ServerInstanceId = serverA });
        // A second add for the same client and server replaces the first, so serverA still counts
        // only one connection, and it is c2.
        await store.AddConnectionAsync(client, new TestConnection { ConnectionId = "c2", ServerInstanceId = serverA });
        Assert.Equal(1, await store.CountAsync(serverA));
        Assert.Equal("c2", (await store.GetConnectionAsync(client, serverA)).ConnectionId);
        // Reading through serverB without the owner check finds serverA's row, but serverB does
        // not own the client.
        Assert.Equal(serverA, (await store.GetConnectionAsync(client, serverB, onlyIfOwnedByThisServer: false)).ServerInstanceId);
        Assert.False(await store.ContainsClientAsync(client, serverB));

        // Removing the earlier id c1 does not touch the current c2 row.
        Assert.False(await store.RemoveConnectionAsync(client, "c1", serverA));
        // A reconnect that lands between the remove's read and its delete keeps its row.
        using (new ReconnectBeforeDelete(store, client, serverA))
            Assert.False(await store.RemoveConnectionAsync(client, "c2", serverA));
        Assert.Equal("c3", (await store.GetConnectionAsync(client, serverA)).ConnectionId);
        Assert.True(await store.RemoveConnectionAsync(client, "stale", serverA, force: true));
        Assert.False(await store.ContainsClientAsync(client, serverA));
        // Once the row is gone, removing c2 again returns false.
        Assert.False(await store.RemoveConnectionAsync(client, "c2", serverA));

        await StoreTests.AssertCountsAndClearsPerServerAsync(store, serverA, serverB);
    }

    [Theory]
    [InlineData(ConnectionStoreType.InMemory)]
    [InlineData(ConnectionStoreType.AzureTable)]
    [InlineData(ConnectionStoreType.SqlServer)]
    public void ExampleConnectsAndDisconnectsWithEachStore(ConnectionStoreType storeType)
    {
        // Arguments passed to the example: the store type name, then the connection string, then,
        // for Azure only, a table name. InMemory gets no arguments.
        string[] args = storeType switch
        {
            ConnectionStoreType.AzureTable => [$"{storeType}", hosts.AzureConnectionString, "ExampleConnections"],
            ConnectionStoreType.SqlServer => [$"{storeType}", hosts.SqlConnectionString],
            _ => [],
        };
        // Console output is captured for the check below and restored in finally, even when the
        // example throws.
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            // args is wrapped as the single parameter of the entry point, and the returned 0 is
            // the exit code.
            Assert.Equal(0, Assembly.Load("Example").EntryPoint!.Invoke(null, [args]));
        }
        finally
        {
            Console.SetOut(console);
        }

        Assert.Contains("while connected: count=1, owner=True", $"{output}");
        Assert.Contains("after disconnect: count=0, owner=False", $"{output}");
    }
}

/// <summary>
/// Adds connection c3 for a client while the table client starts a delete, as a reconnect would.
/// </summary>
internal sealed class ReconnectBeforeDelete
    : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>, IDisposable
{
    /// <summary>
    /// Holds the subscription to all listeners plus one for each matching listener; Dispose ends
    /// them all.
    /// </summary>
    private readonly List<IDisposable> _subscriptions = [];
    private readonly IConnectionStore<TestConnection> _store;
    private readonly Guid _client;
    private readonly string _server;

    public ReconnectBeforeDelete(IConnectionStore<TestConnection> store, Guid client, string server)
    {
        (_store, _client, _server) = (store, client, server);
        // AllListeners calls OnNext for listeners that already exist and for ones created later.
        _subscriptions.Add(DiagnosticListener.AllListeners.Subscribe(this));
    }

    public void OnNext(DiagnosticListener listener)
    {
        // Only the Azure Tables client's events are followed.
        if (listener.Name == "Azure.Data.Tables")
            _subscriptions.Add(listener.Subscribe(this));
    }

    public void OnNext(KeyValuePair<string, object> item)
    {
        // Blocking here finishes writing c3 inside the delete's start event, before the delete
        // itself goes ahead.
        if (item.Key == "TableClient.DeleteEntity.Start")
            _store.AddConnectionAsync(_client, new TestConnection { ConnectionId = "c3", ServerInstanceId = _server }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Ending every subscription stops later deletes from adding c3 again.
    /// </summary>
    public void Dispose() => _subscriptions.ForEach(s => s.Dispose());

    public void OnCompleted() { }
    public void OnError(Exception error) { }
}

public sealed class TestConnection : IConnectionData
{
    public string ConnectionId { get; set; }
    public string ServerInstanceId { get; set; }
    public DateTime ConnectedAtUtc { get; set; }
}
