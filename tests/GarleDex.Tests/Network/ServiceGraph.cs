/*
 * Builds the service's dependency graph for network tests without starting the host, and points
 * DNS at the stub upstream on a fixed loopback port. StartAsync applies test settings, lets a
 * caller adjust them, and disables every resolver the library already has. It then adds the stub
 * and makes it primary. Tests reuse AddResolverAsync to add more local resolvers.
 */
using System.Net;
using System.Net.Sockets;
using GarleDex.Core.Configuration;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Models;
using GarleDex.Service;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;

namespace GarleDex.Tests.Network;

/// <summary>
/// The service's object graph (Program.ConfigureServices) over a temp data folder, with the
/// built-in resolvers switched off and the stub upstream (stubs/upstream) as the primary resolver.
/// </summary>
internal sealed class ServiceGraph : IAsyncDisposable
{
    public const string StubName = StubUpstream.LoopbackName;

    private readonly IHost _host;

    private ServiceGraph(IHost host, DnsResolverEndpoint stub)
    {
        _host = host;
        Stub = stub;
    }

    public DnsResolverEndpoint Stub { get; }

    public T Get<T>() where T : notnull => _host.Services.GetRequiredService<T>();

    public static async Task<ServiceGraph> StartAsync(Action<AppSettings>? configure = null)
    {
        var paths = new AppPaths(Directory.CreateTempSubdirectory("garledex-net-").FullName);
        paths.EnsureCreated();
        var settings = new AppSettings();
        settings.Dns.ConfigureWindowsAdapter = false;
        settings.Dns.AutoAdaptNetworkChanges = false;
        // A free listen port keeps separate graphs from binding the same DNS port.
        settings.Dns.ListenPort = FreePort();
        settings.Bypass.ProxyPort = 0;
        settings.Bypass.PacPort = 0;
        // Runs after the defaults, so a test's callback can overwrite any of them before
        // Normalize.
        configure?.Invoke(settings);
        var builder = Host.CreateEmptyApplicationBuilder(new HostApplicationBuilderSettings());
        Program.ConfigureServices(builder, paths, new SettingsLoadResult(settings.Normalize(), SettingsLoadOutcome.LoadedClean), NullLoggerFactory.Instance);
        var host = builder.Build();

        var library = host.Services.GetRequiredService<IResolverLibraryService>();
        // Disabling everything first leaves the stub, added next, as the only enabled resolver
        // until a test adds more.
        foreach (var resolver in library.GetAll())
            await library.SetResolverEnabledAsync(resolver.Id, false);
        var stub = await AddResolverAsync(library, "Stub upstream", StubUpstream.UdpPort);
        await library.SetPrimaryResolverAsync(stub.Id);
        return new ServiceGraph(host, stub);
    }

    public static async Task<DnsResolverEndpoint> AddResolverAsync(IResolverLibraryService library, string name, int port)
    {
        // The Id is left empty here; callers read the id from the returned endpoint.
        var (ok, added, validation) = await library.AddCustomResolverAsync(new DnsResolverEndpoint
        {
            Id = string.Empty, Name = name, Provider = "Local", Protocol = DnsProtocol.UdpTcp,
            Endpoint = "127.0.0.1", PrimaryIp = "127.0.0.1", Port = port,
        });
        // Fails the test with the validation's error key as its message if the library rejects the
        // endpoint.
        Assert.True(ok, validation.ErrorKey);
        return added!;
    }

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public ValueTask DisposeAsync() => ((IAsyncDisposable)_host).DisposeAsync();
}

/// <summary>Ports and names served by the stub upstream (stubs/upstream/unbound.conf).</summary>
internal static class StubUpstream
{
    public const int UdpPort = 5390;

    /// <summary>Answers 127.0.0.1, so the bypass proxy can reach a loopback server by a name its rules see.</summary>
    public const string LoopbackName = "bypass.garledex.test";

    /// <summary>
    /// Three names, which is where the factor 3 in the benchmark's probe count comes from.
    /// </summary>
    public static readonly string[] GameNames = ["udp.garledex.test", "dot.garledex.test", "doh.garledex.test"];
}
