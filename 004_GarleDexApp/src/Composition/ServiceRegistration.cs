/*
 * Builds the application's dependency-injection container from four objects created before it: the
 * app paths, the logger factory, the settings store and the settings already loaded from it. These
 * are registered as ready-made instances. A few services are built by factory lambdas that pass
 * those objects along with fixed arguments. Everything else is mapped from interface to
 * implementation, so the container wires the constructors itself. All registrations are singletons
 * except the page view models, which are transient.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GarleDex.App.Services;
using GarleDex.App.ViewModels;
using GarleDex.App.Views;
using GarleDex.Core.Configuration;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Ipc;
using GarleDex.Core.Services;
using GarleDex.DNS.Cache;
using GarleDex.DNS.DnsCrypt;
using GarleDex.DNS.DNSOverHTTPS;
using GarleDex.DNS.DNSOverTLS;
using GarleDex.DNS.Filtering;
using GarleDex.DNS.Proxy;
using GarleDex.DNS.Resolver;
using GarleDex.DNS.Routing;
using GarleDex.Infrastructure.Diagnostics;
using GarleDex.Infrastructure.Ipc;
using GarleDex.Infrastructure.Updates;
using GarleDex.Infrastructure.Windows;
using GarleDex.Network.Bypass;
using GarleDex.Network.Diagnostics;
using GarleDex.Network.Failover;
using GarleDex.Network.Gaming;
using GarleDex.Network.Monitoring;
using GarleDex.Network.Security;

namespace GarleDex.App.Composition;

public static class ServiceRegistration
{
    public static ServiceProvider Build(
        IAppPaths paths,
        ILoggerFactory loggerFactory,
        ISettingsStore store,
        SettingsLoadResult initialSettings)
    {
        var services = new ServiceCollection();

        // Core
        services.AddSingleton(paths);
        // The factory instance is registered itself because the open-generic Logger<T> mapped
        // below takes an ILoggerFactory in its constructor; without this line no ILogger<T> could
        // be resolved.
        services.AddSingleton(loggerFactory);
        // Open-generic mapping: any request for ILogger<T> builds a Logger<T> whose category is
        // T's full type name, so each service gets a logger named after the type it asks for.
        services.AddSingleton(typeof(ILogger<>), typeof(Logger<>));

        // Registered as an already-built instance, so the container hands out this same object
        // and, since it did not create it, does not dispose it when the provider is disposed.
        services.AddSingleton<ISettingsStore>(store);
        // Factory registration so the settings service receives the very same store object plus
        // the settings the caller loaded before the container existed, values the container could
        // not build itself; the lambda runs once, on first request.
        services.AddSingleton<ISettingsService>(sp =>
            new SettingsService(store, sp.GetRequiredService<ILogger<GarleDex.Core.Services.SettingsService>>(), initialSettings));

        services.AddSingleton<IStartupService>(sp =>
            new RegistryStartupService(sp.GetRequiredService<ILogger<RegistryStartupService>>(), null, null));
        // The pipe name is fixed here; a named-pipe client can only connect to a server listening
        // under exactly the same name.
        services.AddSingleton<IServiceClient>(sp =>
            new NamedPipeServiceClient(sp.GetRequiredService<ILogger<NamedPipeServiceClient>>(), "GarleDex.Ipc.v1"));

        // Infrastructure
        services.AddSingleton<IProcessPerformanceService, ProcessPerformanceService>();
        // Plain interface-to-type mappings are built lazily on first request, with each
        // constructor argument resolved from this same collection; that one instance is then
        // shared for the provider's lifetime.
        services.AddSingleton<INetworkInfoService, NetworkInfoService>();
        services.AddSingleton<INetworkTelemetryService, NetworkTelemetryService>();
        services.AddSingleton<IBootRecoveryRegistrar, RegistryBootRecoveryRegistrar>();
        services.AddSingleton<IWindowsDnsManager, WindowsNetworkDnsService>();
        services.AddSingleton<IWindowsProxyManager, WindowsSystemProxyService>();
        services.AddSingleton<IDnsCryptProxyManager, DnsCryptProxyManager>();

        // DNS upstream clients
        services.AddSingleton<IDnsUpstreamClient, DohDnsUpstream>();
        // Several implementations share one interface: a consumer taking
        // IEnumerable<IDnsUpstreamClient> receives all four in registration order, while one
        // asking for a single IDnsUpstreamClient gets only the last registered, the DnsCrypt
        // upstream.
        services.AddSingleton<IDnsUpstreamClient, DotDnsUpstream>();
        services.AddSingleton<IDnsUpstreamClient, UdpTcpDnsUpstream>();
        // The port is passed as a delegate over settings.Current rather than as a number, so each
        // invocation reads the value current at that moment and a port changed after this
        // singleton is built is still seen.
        services.AddSingleton<IDnsUpstreamClient>(sp =>
        {
            var settings = sp.GetRequiredService<ISettingsService>();
            return new DnsCryptUpstream(
                sp.GetRequiredService<IDnsCryptProxyManager>(),
                () => settings.Current.Dns.DnsCryptInternalPort);
        });
        services.AddSingleton<IResolverLibraryService, ResolverLibraryService>();

        services.AddSingleton<IDnsRoutingService, DnsRoutingService>();
        services.AddSingleton<IDnsFilteringService, DnsFilteringService>();
        services.AddSingleton<IDnsCacheService, DnsCacheService>();
        services.AddSingleton<IDnsReverseLookupCache, DnsReverseLookupCache>();
        services.AddSingleton<IDnsFailoverService, DnsFailoverService>();
        services.AddSingleton<IBrowserPolicyInspector, WindowsBrowserPolicyInspector>();
        services.AddSingleton<INetworkDiagnosticsService, NetworkDiagnosticsService>();
        services.AddSingleton<IConnectionMonitorService, WindowsConnectionTableReader>();
        services.AddSingleton<IIpEnrichmentService, IpEnrichmentService>();
        services.AddSingleton<IProcessTrustInspector, ProcessTrustInspector>();
        services.AddSingleton<IThreatIntelligenceService, ThreatIntelligenceService>();
        services.AddSingleton<IWindowsFirewallManager, WindowsFirewallService>();
        services.AddSingleton<IFirewallBlocklistCoordinator, FirewallBlocklistCoordinator>();
        // Registered under its concrete type only; requests for IDnsEngine resolve to
        // HybridDnsEngineProxy, so this instance is obtained only by asking for DnsEngineService
        // itself.
        services.AddSingleton<DnsEngineService>();
        services.AddSingleton<IDnsEngine, HybridDnsEngineProxy>();
        services.AddSingleton<IGamingEngineService, GamingEngineService>();
        // Same arrangement as the DNS engine: IBypassEngineService resolves to the hybrid proxy,
        // and the concrete service is reachable only by its own type.
        services.AddSingleton<BypassEngineService>();
        services.AddSingleton<IBypassEngineService, HybridBypassEngineProxy>();

        // Lifecycle / misc
        services.AddSingleton<IUpdateService, GitHubUpdateService>();
        services.AddSingleton<IBugDiagnosticsCollector, BugDiagnosticsCollector>();

        // App services
        services.AddSingleton<IThemeService, ThemeService>();
        services.AddSingleton<IAppearanceService, AppearanceService>();
        services.AddSingleton<IOperationModeService, OperationModeService>();
        services.AddSingleton<INavigationService, NavigationService>();
        services.AddSingleton<ITrayIconService, TrayIconService>();
        services.AddSingleton<IAboutWindowService, AboutWindowService>();
        services.AddSingleton<IAppLifecycleService, AppLifecycleService>();

        // ViewModels
        services.AddSingleton<IPageFactory, PageFactory>();
        // The shell view model and the main window are singletons, so one instance of each lives
        // as long as the provider.
        services.AddSingleton<ShellViewModel>();

        // Windows
        services.AddSingleton<MainWindow>();

        // Individual pages are transient (one per navigation cycle).
        services.AddTransient<AboutViewModel>();
        services.AddTransient<DashboardViewModel>();
        services.AddTransient<DnsManagerViewModel>();
        services.AddTransient<ResolverLibraryViewModel>();
        services.AddTransient<RoutingViewModel>();
        services.AddTransient<FilteringViewModel>();
        services.AddTransient<GamingViewModel>();
        services.AddTransient<BypassViewModel>();
        services.AddTransient<DiagnosticsViewModel>();
        services.AddTransient<LiveMonitorViewModel>();
        services.AddTransient<ConnectionMonitorViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<AppearanceViewModel>();

        // ValidateOnBuild checks at this call that every registered service's constructor
        // dependencies can be satisfied, throwing here instead of on first resolution;
        // ValidateScopes rejects scoped services resolved from the root, though none are
        // registered. The caller owns the returned provider, and disposing it disposes the
        // disposable singletons and transients it created.
        return services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
    }
}
