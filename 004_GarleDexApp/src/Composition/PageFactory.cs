/*
 * Maps a page key string to a page view model resolved from the dependency injection container.
 * Callers pass one of twelve fixed keys and get back the registered view model for that page.
 */
using Microsoft.Extensions.DependencyInjection;
using GarleDex.App.ViewModels;

namespace GarleDex.App.Composition;

public sealed class PageFactory : IPageFactory
{
    private readonly IServiceProvider _services;

    public PageFactory(
        IServiceProvider services)
    {
        _services = services;
    }

    /// <summary>
    /// Keys are matched exactly and case-sensitively. A null or unlisted key falls to the discard
    /// arm and throws ArgumentOutOfRangeException. GetRequiredService throws if the matched view
    /// model type is not registered. Whether a call returns a new or a shared instance depends on
    /// the lifetime it was registered with.
    /// </summary>
    public PageViewModel Create(string pageKey)
    {
        return pageKey switch
        {
            "Dashboard" => _services.GetRequiredService<DashboardViewModel>(),
            "Settings" => _services.GetRequiredService<SettingsViewModel>(),
            "Appearance" => _services.GetRequiredService<AppearanceViewModel>(),
            "DnsManager" => _services.GetRequiredService<DnsManagerViewModel>(),
            "Resolvers" => _services.GetRequiredService<ResolverLibraryViewModel>(),
            "Routing" => _services.GetRequiredService<RoutingViewModel>(),
            "Filtering" => _services.GetRequiredService<FilteringViewModel>(),
            "Gaming" => _services.GetRequiredService<GamingViewModel>(),
            "Bypass" => _services.GetRequiredService<BypassViewModel>(),
            "Diagnostics" => _services.GetRequiredService<DiagnosticsViewModel>(),
            "Monitor" => _services.GetRequiredService<LiveMonitorViewModel>(),
            "Connections" => _services.GetRequiredService<ConnectionMonitorViewModel>(),
            _ => throw new ArgumentOutOfRangeException(nameof(pageKey), pageKey, "Unknown page.")
        };
    }
}
