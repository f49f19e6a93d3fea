/*
 * Prepares the running app for an in-place update, then shuts down the WPF UI. It stops the bypass
 * and DNS engines, flushes settings, clears boot-recovery entries when no DNS or proxy backup is
 * active, runs the caller's updater launcher and, on success, shuts down through the UI
 * dispatcher. Each service is resolved optionally, so an unregistered one is skipped.
 */
using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GarleDex.App.ViewModels;
using GarleDex.Core.Configuration;
using GarleDex.Core.Interfaces;

namespace GarleDex.App.Services;

public sealed class AppLifecycleService : IAppLifecycleService
{
    private readonly IServiceProvider _services;
    private readonly ILogger<AppLifecycleService> _logger;

    public AppLifecycleService(IServiceProvider services, ILogger<AppLifecycleService> logger)
    {
        _services = services;
        _logger = logger;
    }

    public async Task<(bool Success, string? ErrorMessage)> ApplyUpdateAndRestartAsync(
        Func<(bool Success, string? ErrorMessage)> launchUpdater)
    {
        ArgumentNullException.ThrowIfNull(launchUpdater);

        try
        {
            // One 8-second budget covers both engine stops and the settings flush; on expiry the
            // OperationCanceledException is caught below.
            using var stopCts = new CancellationTokenSource(TimeSpan.FromSeconds(8));

            // Stop the engines before the updater replaces files.
            var bypass = _services.GetService<IBypassEngineService>();
            if (bypass is not null)
                await bypass.StopAsync(stopCts.Token).ConfigureAwait(false);

            var dns = _services.GetService<IDnsEngine>();
            if (dns is not null)
                await dns.StopAsync(stopCts.Token).ConfigureAwait(false);

            // Persist any pending settings.
            var settings = _services.GetService<ISettingsService>();
            if (settings is not null)
                await settings.FlushAsync(stopCts.Token).ConfigureAwait(false);

            // With no DNS or proxy backup active, the boot-recovery entries are stale and can be cleared.
            var hasDnsBackup = _services.GetService<IWindowsDnsManager>()?.HasActiveBackup() ?? false;
            var hasProxyBackup = _services.GetService<IWindowsProxyManager>()?.HasActiveBackup() ?? false;
            if (!hasDnsBackup && !hasProxyBackup)
                _services.GetService<IBootRecoveryRegistrar>()?.ClearAll();

            // On failure the engines stopped above are not restarted here.
            var launched = launchUpdater();
            if (!launched.Success)
                return (false, launched.ErrorMessage ?? "Failed to launch the updater.");

            _logger.LogInformation("Updater launched; shutting down UI for in-place update.");

            var app = Application.Current;
            if (app is not null)
            {
                // Shutdown runs on the UI thread through the dispatcher, because after
                // ConfigureAwait(false) this code may be on a pool thread. With no
                // Application.Current, success is returned without shutting down.
                await app.Dispatcher.InvokeAsync(() =>
                {
                    var shell = _services.GetService<ShellViewModel>();
                    if (shell is not null)
                        shell.IsExplicitExit = true;

                    app.Shutdown(0);
                });
            }

            return (true, null);
        }
        catch (Exception ex) when (ex is OperationCanceledException or System.IO.IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _logger.LogError(ex, "Applying update and restarting failed.");
            return (false, ex.Message);
        }
    }
}
