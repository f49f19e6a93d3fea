/*
 * Hosts the service's lifetime under the .NET generic host. Starting opens the named-pipe IPC
 * server before the base class runs ExecuteAsync. ExecuteAsync switches the Windows service entry
 * off delayed auto-start, loads state from settings, then waits until shutdown. Stopping tears
 * down the IPC server, bypass engine, transient firewall rules and DNS engine in that order. Each
 * teardown step has its own try block, so one that throws is logged and the rest still run.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using GarleDex.Core.Interfaces;
using GarleDex.Infrastructure.Ipc;

namespace GarleDex.Service
{
    public sealed class DnsBackgroundWorker : BackgroundService
    {
        private readonly ServiceStateManager _state;
        private readonly IDnsEngine _dnsEngine;
        private readonly IBypassEngineService _bypassEngine;
        private readonly IWindowsFirewallManager _firewallManager;
        private readonly NamedPipeIpcServer _ipcServer;
        private readonly ILogger<DnsBackgroundWorker> _logger;

        /// <summary>
        /// The bypass engine and firewall manager are optional; when either is null, StopAsync
        /// skips its teardown step.
        /// </summary>
        public DnsBackgroundWorker(
            ServiceStateManager state,
            IDnsEngine dnsEngine,
            NamedPipeIpcServer ipcServer,
            ILogger<DnsBackgroundWorker> logger,
            IBypassEngineService? bypassEngine = null,
            IWindowsFirewallManager? firewallManager = null)
        {
            _state = state;
            _dnsEngine = dnsEngine;
            _ipcServer = ipcServer;
            _logger = logger;
            _bypassEngine = bypassEngine!;
            _firewallManager = firewallManager!;
        }

        public override async Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("GarleDex background service starting.");
            // Started before base.StartAsync, which is what invokes ExecuteAsync, so the pipe is
            // already listening while settings initialization runs.
            _ipcServer.Start();
            await base.StartAsync(cancellationToken).ConfigureAwait(false);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Runs synchronously before the first await, so the registry check finishes while the
            // host is still starting this worker.
            EnsureNonDelayedAutoStart();

            try
            {
                await _state.InitializeFromSettingsAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Cancellation during initialization ends the worker without entering the idle
                // wait.
                return;
            }
            catch (Exception error)
            {
                // Any other initialization error is only logged: the worker keeps running and the
                // IPC server stays open.
                _logger.LogError(error, "Service initialization encountered an unexpected error.");
            }

            try
            {
                // Keeps ExecuteAsync pending so the host treats the worker as running; it only
                // completes when stoppingToken is cancelled.
                await Task.Delay(Timeout.Infinite, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
            }
        }

        private void EnsureNonDelayedAutoStart()
        {
            // The Windows registry does not exist on other platforms, so the migration is skipped
            // there.
            if (!OperatingSystem.IsWindows()) return;
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(
                    $@"SYSTEM\CurrentControlSet\Services\{Program.WindowsServiceName}", writable: true);
                // The value is rewritten only when it exists as an int other than 0. A
                // DelayedAutostart of 1 becomes a DWORD 0. A missing key, a missing value or an
                // existing 0 are left alone.
                if (key?.GetValue("DelayedAutostart") is int delayed && delayed != 0)
                {
                    key.SetValue("DelayedAutostart", 0, RegistryValueKind.DWord);
                    _logger.LogInformation("Migrated GarleDexService startup from Delayed Auto-Start to immediate Automatic startup.");
                }
            }
            catch (Exception error)
            {
                // Registry failures are logged at debug level and swallowed, so startup continues
                // whatever happens here.
                _logger.LogDebug(error, "Skipped DelayedAutostart migration check.");
            }
        }

        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("GarleDex background service stopping.");
            try
            {
                await _ipcServer.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception error)
            {
                _logger.LogWarning(error, "Error while stopping IPC server.");
            }

            if (_bypassEngine != null)
            {
                try
                {
                    await _bypassEngine.StopAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    _logger.LogWarning(error, "Error while stopping Bypass engine.");
                }
            }

            if (_firewallManager != null)
            {
                try
                {
                    await _firewallManager.ClearLockdownAndLeakGuardAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    _logger.LogWarning(error, "Error while clearing transient firewall rules.");
                }
            }

            try
            {
                await _dnsEngine.StopAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                _logger.LogWarning(error, "Error while stopping DNS engine.");
            }

            // Called last; the base implementation cancels stoppingToken, which ends the infinite
            // delay in ExecuteAsync.
            await base.StopAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
