using System.Windows;
using System.Windows.Media;
using H.NotifyIcon;
using Microsoft.Extensions.Logging;
using GarleDex.App.Views;
using GarleDex.Core.Configuration;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Ipc;

namespace GarleDex.App.Services;

/// <summary>
/// The notification-area icon (H.NotifyIcon). A click opens the quick-controls popup
/// (TrayControlCenterWindow) above the tray, a double click opens the main window; the popup's
/// own open and exit buttons come back out as OpenRequested and ExitRequested.
/// </summary>
public sealed class TrayIconService : ITrayIconService
{
    private readonly IServiceClient _serviceClient;
    private readonly IDnsEngine _dnsEngine;
    private readonly IBypassEngineService _bypassEngine;
    private readonly IGamingEngineService _gamingEngine;
    private readonly ISettingsService _settings;
    private readonly IFirewallBlocklistCoordinator _firewall;
    private readonly IDnsCacheService _cache;
    private readonly ILogger<TrayIconService> _logger;
    private TaskbarIcon? _icon;
    private TrayControlCenterWindow? _popup;

    public TrayIconService(
        IServiceClient serviceClient,
        IDnsEngine dnsEngine,
        IBypassEngineService bypassEngine,
        IGamingEngineService gamingEngine,
        ISettingsService settings,
        IFirewallBlocklistCoordinator firewall,
        IDnsCacheService cache,
        ILogger<TrayIconService> logger)
    {
        _serviceClient = serviceClient;
        _dnsEngine = dnsEngine;
        _bypassEngine = bypassEngine;
        _gamingEngine = gamingEngine;
        _settings = settings;
        _firewall = firewall;
        _cache = cache;
        _logger = logger;
    }

    public event EventHandler? OpenRequested;
    public event EventHandler? ExitRequested;

    public void Initialize()
    {
        if (_icon is not null || !OperatingSystem.IsWindows())
        {
            return;
        }

        _icon = new TaskbarIcon
        {
            ToolTipText = "GarleDex",
            NoLeftClickDelay = true,
            IconSource = new GeneratedIconSource
            {
                Text = "G",
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromRgb(0x70, 0x42, 0xAC)),
                FontWeight = FontWeights.Bold,
            },
        };
        _icon.TrayLeftMouseUp += (_, _) => ShowPopup();
        _icon.TrayRightMouseUp += (_, _) => ShowPopup();
        _icon.TrayMouseDoubleClick += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);
        // Created from code, so it has to be forced into the notification area; efficiency mode
        // would throttle the whole app while it sits in the tray.
        _icon.ForceCreate(enablesEfficiencyMode: false);
        _logger.LogInformation("Tray icon created.");
    }

    private void ShowPopup()
    {
        // One popup for the app's life; it hides itself when it loses focus.
        _popup ??= new TrayControlCenterWindow(
            _serviceClient,
            _dnsEngine,
            _bypassEngine,
            _gamingEngine,
            _settings,
            _firewall,
            _cache,
            () => OpenRequested?.Invoke(this, EventArgs.Empty),
            () => ExitRequested?.Invoke(this, EventArgs.Empty));
        _popup.ShowNearTray();
    }

    public void Dispose()
    {
        _popup?.Close();
        _popup = null;
        _icon?.Dispose();
        _icon = null;
    }
}
