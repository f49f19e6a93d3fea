/*
 * Entry point for the background service. It resolves and creates the data directory and, on
 * Windows, adjusts the shared directory's access. It then loads settings once, before any host
 * exists, so the log level and retention can configure logging up front. A generic host registered
 * as a Windows service is built with the object graph from ConfigureServices and run until
 * shutdown. Main returns 0 on a normal stop and 1 if anything throws.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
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
using GarleDex.Infrastructure.Ipc;
using GarleDex.Infrastructure.Logging;
using GarleDex.Infrastructure.Storage;
using GarleDex.Infrastructure.Windows;
using GarleDex.Network.Bypass;
using GarleDex.Network.Diagnostics;
using GarleDex.Network.Failover;
using GarleDex.Network.Gaming;
using GarleDex.Network.Monitoring;

namespace GarleDex.Service
{
    public static class Program
    {
        public const string WindowsServiceName = "GarleDexService";

        public static async Task<int> Main(string[] args)
        {
            // The environment variable is passed as is, so AppPaths receives null when it is
            // unset.
            var paths = new AppPaths(Environment.GetEnvironmentVariable("GARLEDEX_DATA_DIR"));
            paths.EnsureCreated();

            if (OperatingSystem.IsWindows())
            {
                SharedDataAclHelper.EnsureSharedDirectoryWritable(paths);
            }

            // This store is built by hand with a no-op logger because logging depends on the
            // settings it is about to load.
            var settingsStore = new JsonSettingsStore(paths, Microsoft.Extensions.Logging.Abstractions.NullLogger<JsonSettingsStore>.Instance);
            var initial = settingsStore.Load();

            // The log level and retention days come from the settings loaded just above, so
            // changing them takes effect only on the next start.
            using var loggerFactory = LoggingSetup.CreateLoggerFactory(paths, "service",
                initial.Settings.Performance.LogLevel,
                initial.Settings.Performance.LogRetentionDays);
            var logger = loggerFactory.CreateLogger("GarleDex.Service");

            try
            {
                var builder = Host.CreateApplicationBuilder(args);
                builder.Services.AddWindowsService(options => options.ServiceName = WindowsServiceName);
                // The host's default log providers are removed. ConfigureServices then registers
                // the prebuilt factory, and because the later registration wins, loggers resolved
                // from the container write through it.
                builder.Logging.ClearProviders();

                ConfigureServices(builder, paths, initial, loggerFactory);

                using var host = builder.Build();
                await host.RunAsync().ConfigureAwait(false);
                return 0;
            }
            catch (Exception error)
            {
                // Failures in building or running the host are logged through the prebuilt logger,
                // which still exists here.
                logger.LogCritical(error, "GarleDex background service terminated unexpectedly.");
                return 1;
            }
            finally
            {
                // Runs on both the normal and the failing path, so log shutdown happens whichever
                // exit code is returned.
                LoggingSetup.Shutdown();
            }
        }

        /// <summary>
        /// The service's object graph; the tests build the same graph through this method.
        /// </summary>
        public static void ConfigureServices(HostApplicationBuilder builder, IAppPaths paths, SettingsLoadResult initial, ILoggerFactory loggerFactory)
        {
            builder.Services.AddSingleton(loggerFactory);
            builder.Services.AddSingleton<IAppPaths>(paths);
            builder.Services.AddSingleton<ISettingsStore, JsonSettingsStore>();
            // The factory hands SettingsService the result already loaded in Main alongside the
            // store, rather than the store alone.
            builder.Services.AddSingleton<ISettingsService>(sp =>
                new SettingsService(sp.GetRequiredService<ISettingsStore>(), sp.GetRequiredService<ILogger<SettingsService>>(), initial));
            builder.Services.AddSingleton<INetworkInfoService, NetworkInfoService>();
            builder.Services.AddSingleton<IBootRecoveryRegistrar, RegistryBootRecoveryRegistrar>();
            builder.Services.AddSingleton<IWindowsDnsManager, WindowsNetworkDnsService>();
            builder.Services.AddSingleton<IWindowsProxyManager, WindowsSystemProxyService>();
            builder.Services.AddSingleton<IDnsCryptProxyManager, DnsCryptProxyManager>();
            builder.Services.AddSingleton<IDnsUpstreamClient, DohDnsUpstream>();
            builder.Services.AddSingleton<IDnsUpstreamClient, DotDnsUpstream>();
            builder.Services.AddSingleton<IDnsUpstreamClient, UdpTcpDnsUpstream>();
            // Four IDnsUpstreamClient singletons are registered. A consumer taking the enumerable
            // receives all four in registration order, while a single resolution receives this
            // last one.
            builder.Services.AddSingleton<IDnsUpstreamClient>(sp =>
            {
                var settings = sp.GetRequiredService<ISettingsService>();
                // The port is read through a lambda on each use, so a change to
                // DnsCryptInternalPort in current settings is seen without rebuilding the
                // upstream.
                return new DnsCryptUpstream(sp.GetRequiredService<IDnsCryptProxyManager>(), () => settings.Current.Dns.DnsCryptInternalPort);
            });
            builder.Services.AddSingleton<IResolverLibraryService, ResolverLibraryService>();
            builder.Services.AddSingleton<IDnsRoutingService, DnsRoutingService>();
            builder.Services.AddSingleton<IDnsFilteringService, DnsFilteringService>();
            builder.Services.AddSingleton<IDnsCacheService, DnsCacheService>();
            builder.Services.AddSingleton<IDnsReverseLookupCache, DnsReverseLookupCache>();
            builder.Services.AddSingleton<IDnsFailoverService, DnsFailoverService>();
            builder.Services.AddSingleton<IBrowserPolicyInspector, WindowsBrowserPolicyInspector>();
            builder.Services.AddSingleton<INetworkDiagnosticsService, NetworkDiagnosticsService>();
            builder.Services.AddSingleton<IWindowsFirewallManager, WindowsFirewallService>();
            builder.Services.AddSingleton<IDnsEngine, DnsEngineService>();
            builder.Services.AddSingleton<IGamingEngineService, GamingEngineService>();
            builder.Services.AddSingleton<IBypassEngineService, BypassEngineService>();
            builder.Services.AddSingleton<ServiceStateManager>();
            // Forwards to the ServiceStateManager singleton, so the IPC handler and the state used
            // by the worker are the same instance.
            builder.Services.AddSingleton<IServiceIpcHandler>(sp => sp.GetRequiredService<ServiceStateManager>());
            builder.Services.AddSingleton<NamedPipeIpcServer>();
            // Both optional constructor parameters of the worker are registered above, so the
            // container supplies the bypass engine and firewall manager.
            builder.Services.AddHostedService<DnsBackgroundWorker>();
        }
    }
}
