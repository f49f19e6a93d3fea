/*
 * Runs the whole service in-process and drives it only through its named-pipe client. The tests
 * cover status, engine start and stop, reload and failover, live queries, cache clearing, bypass,
 * firewall sync errors, and a client with no server. InitializeAsync writes a resolver list and
 * settings into a fresh temp folder before the host is built, then registers the pipe server under
 * a per-run name. DisposeAsync tears all of it down. AskAsync sends real UDP DNS queries to the
 * port the service last reported.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using GarleDex.Core.Configuration;
using GarleDex.Core.Ipc;
using GarleDex.Core.Models;
using GarleDex.DNS.Wire;
using GarleDex.Infrastructure.Ipc;
using GarleDex.Infrastructure.Storage;
using GarleDex.Service;

namespace GarleDex.Tests.Service;

/// <summary>
/// The service as Program builds it (Program.ConfigureServices, hosted worker and all) over a temp
/// data folder, its pipe under a test name and the stub upstream (stubs/upstream, plain UDP) as the
/// only resolver; every request goes NamedPipeServiceClient -> NamedPipeIpcServer -> ServiceStateManager.
/// </summary>
public sealed class ServiceIpcTests : IAsyncLifetime
{
    private readonly string _pipe = "GarleDex.Test." + Guid.NewGuid().ToString("N");
    private readonly AppPaths _paths = new(Directory.CreateTempSubdirectory("garledex-svc-").FullName);
    private IHost _host = null!;
    private NamedPipeServiceClient _client = null!;

    public async Task InitializeAsync()
    {
        _paths.EnsureCreated();
        // Three custom resolvers: two distinct ids on the stub's port, so switching between them
        // changes the id but not the answers, and one on a free port with nothing listening, which
        // is used to force failures.
        File.WriteAllText(Path.Combine(_paths.DataDirectory, "resolvers.json"), $$"""
            {"PrimaryResolverId":"custom-stub","CustomResolvers":[
             {"Id":"custom-stub","Name":"Stub","Provider":"Local","Protocol":"UdpTcp","Endpoint":"127.0.0.1","PrimaryIp":"127.0.0.1","Port":5390},
             {"Id":"custom-stub-2","Name":"Stub 2","Provider":"Local","Protocol":"UdpTcp","Endpoint":"127.0.0.1","PrimaryIp":"127.0.0.1","Port":5390},
             {"Id":"custom-dead","Name":"Dead","Provider":"Local","Protocol":"UdpTcp","Endpoint":"127.0.0.1","PrimaryIp":"127.0.0.1","Port":{{FreePort()}}}]}
            """);
        var settings = new AppSettings();
        // With auto-start off, the engine stays stopped until a test turns it on, which the status
        // test relies on.
        settings.General.AutoStartDnsEngine = false;
        settings.Dns.ConfigureWindowsAdapter = false;
        settings.Dns.AutoAdaptNetworkChanges = false;
        settings.Dns.ListenPort = FreePort();
        // Primary and secondary are both the stub, and the policy keeps failover to those two.
        settings.Dns.ActiveResolverId = settings.Dns.SecondaryResolverId = "custom-stub";
        settings.Routing.IsRoutingEnabled = false;
        settings.Resilience.Policy = FailoverPolicy.PrimaryAndSecondaryOnly;
        settings.Bypass.ProxyPort = FreePort();
        settings.Bypass.PacPort = FreePort();
        // The settings are written to disk through the store, so the reload test can later edit
        // the same file.
        var store = new JsonSettingsStore(_paths, NullLogger<JsonSettingsStore>.Instance);
        await store.SaveAsync(settings);

        var builder = Host.CreateEmptyApplicationBuilder(new HostApplicationBuilderSettings());
        Program.ConfigureServices(builder, _paths, store.Load(), NullLoggerFactory.Instance);
        // Registered after ConfigureServices, so resolving NamedPipeIpcServer yields this instance
        // with the per-run pipe name, which keeps parallel runs apart.
        builder.Services.AddSingleton(sp => new NamedPipeIpcServer(
            sp.GetRequiredService<IServiceIpcHandler>(), sp.GetRequiredService<ILogger<NamedPipeIpcServer>>(), _pipe));
        _host = builder.Build();
        await _host.StartAsync();
        _client = new NamedPipeServiceClient(NullLogger<NamedPipeServiceClient>.Instance, _pipe);
    }

    public async Task DisposeAsync()
    {
        // The client goes first, then the host, and the temp folder is deleted last.
        _client.Dispose();
        await _host.StopAsync();
        _host.Dispose();
        Directory.Delete(_paths.DataDirectory, recursive: true);
    }

    private Task<IpcResponse> SendAsync(IpcRequestKind kind, bool? flag = null, string? text = null) =>
        _client.SendAsync(new IpcRequest(kind, flag, text));

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private async Task<DnsPacket> AskAsync(string name)
    {
        var port = int.Parse(_client.LastStatus!.ListenEndpoint.Split(':')[^1]);
        using var udp = new UdpClient();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await udp.SendAsync(DnsPacket.CreateQuery(name, DnsRecordType.A), new IPEndPoint(IPAddress.Loopback, port), cts.Token);
        var reply = await udp.ReceiveAsync(cts.Token);
        Assert.True(DnsPacket.TryParse(reply.Buffer, out var packet));
        return packet!;
    }

    [Fact]
    public async Task Status_reports_the_service_and_a_stopped_engine()
    {
        var response = await SendAsync(IpcRequestKind.GetStatus);

        Assert.True(response.Success);
        Assert.Equal(DnsEngineState.Stopped, response.Status.EngineState);
        Assert.Equal("custom-stub", response.Status.ActiveResolverId);
        Assert.Equal(ServiceConnectionState.Connected, _client.ConnectionState);
        Assert.Same(response.Status, _client.LastStatus);
    }

    [Fact]
    public async Task Engine_turns_on_to_answer_through_the_stub_and_off_again()
    {
        var on = await SendAsync(IpcRequestKind.SetEngineEnabled, true);
        Assert.True(on.Success, on.Message);
        Assert.Equal(DnsEngineState.Running, on.Status.EngineState);
        // The single A record must carry the stub's answer for this name, which shows the query
        // went through to the stub.
        Assert.Equal("10.53.0.1", Assert.Single((await AskAsync("udp.garledex.test")).Answers).DataSummary);

        var off = await SendAsync(IpcRequestKind.SetEngineEnabled, false);
        Assert.True(off.Success);
        Assert.Equal(DnsEngineState.Stopped, off.Status.EngineState);
    }

    [Fact]
    public async Task Reload_switches_to_the_resolver_of_an_edited_settings_file_and_ends_failover()
    {
        // A reload with the dead resolver's id as its text, followed by a query, leaves the engine
        // Degraded because that resolver never answers.
        Assert.True((await SendAsync(IpcRequestKind.ReloadConfiguration, text: "custom-dead")).Success);
        await SendAsync(IpcRequestKind.SetEngineEnabled, true);
        await AskAsync("udp.garledex.test");
        Assert.Equal(DnsEngineState.Degraded, (await SendAsync(IpcRequestKind.GetStatus)).Status.EngineState);

        var json = JsonNode.Parse(File.ReadAllText(_paths.SettingsFile))!;
        // Editing the saved file directly means the plain reload below must take the new active
        // resolver from disk, which returns the engine to Running.
        json["Dns"]!["ActiveResolverId"] = "custom-stub-2";
        File.WriteAllText(_paths.SettingsFile, json.ToJsonString());

        var response = await SendAsync(IpcRequestKind.ReloadConfiguration);

        Assert.True(response.Success);
        Assert.Equal("custom-stub-2", response.Status.ActiveResolverId);
        Assert.Equal(DnsEngineState.Running, response.Status.EngineState);
    }

    [Fact]
    public async Task Live_queries_list_the_queries_just_sent()
    {
        await SendAsync(IpcRequestKind.SetEngineEnabled, true);
        await AskAsync("dot.garledex.test");

        // The payload asks for entries after 0, at most 10; the list comes back as JSON in the
        // response message.
        var response = await SendAsync(IpcRequestKind.GetLiveQueriesSnapshot, text: "after=0&limit=10");

        var entries = JsonSerializer.Deserialize<List<LiveQueryMonitorEntry>>(response.Message!, SettingsJson.Options)!;
        Assert.Contains(entries, e => e.Domain == "dot.garledex.test");
    }

    [Fact]
    public async Task Cache_clear_empties_the_dns_cache()
    {
        await SendAsync(IpcRequestKind.SetEngineEnabled, true);
        await AskAsync("cached.garledex.test");
        // Reads the cache's current entry count from the JSON snapshot each stats request returns
        // in its message.
        async Task<int> EntriesAsync() => JsonSerializer.Deserialize<ServiceFilterAndCacheSnapshot>(
            (await SendAsync(IpcRequestKind.GetFilterAndCacheStats)).Message!, SettingsJson.Options)!.CacheStats.CurrentEntries;
        Assert.True(await EntriesAsync() > 0);

        Assert.True((await SendAsync(IpcRequestKind.ClearDnsCache)).Success);
        Assert.Equal(0, await EntriesAsync());
    }

    [Fact]
    public async Task Bypass_starts_on_request()
    {
        var response = await SendAsync(IpcRequestKind.SetBypassEnabled, true);

        Assert.True(response.Success, response.Message);
        Assert.True(response.Status.IsBypassRunning);
        // A positive bound port shows the proxy is actually listening, not only that the flag was
        // accepted.
        Assert.True(response.Status.BoundProxyPort > 0);
    }

    [Fact]
    public async Task Firewall_sync_off_windows_fails_with_a_reason_and_a_bad_payload_keeps_the_pipe_open()
    {
        var sync = await SendAsync(IpcRequestKind.SyncFirewallBlocklist);
        Assert.False(sync.Success);
        // Failure is expected on every platform; the message is checked only off Windows.
        if (!OperatingSystem.IsWindows())
            Assert.Contains("only supported on Windows", sync.Message);

        var malformed = await SendAsync(IpcRequestKind.SyncFirewallBlocklist, text: "{not json");
        // The unparseable payload yields an error code instead of a dropped connection, and the
        // status request after it shows the same pipe still serves.
        Assert.Equal("RequestFailed", malformed.ErrorCode);
        Assert.True((await SendAsync(IpcRequestKind.GetStatus)).Success);
    }

    [Fact]
    public async Task Client_without_a_service_reports_it_not_running()
    {
        // No server listens on this suffixed name, so the send returns null instead of throwing,
        // and the state records that the service is not running.
        using var client = new NamedPipeServiceClient(NullLogger<NamedPipeServiceClient>.Instance, _pipe + ".none");

        Assert.Null(await client.SendAsync(new IpcRequest(IpcRequestKind.GetStatus)));
        Assert.Equal(ServiceConnectionState.ServiceNotRunning, client.ConnectionState);
    }
}
