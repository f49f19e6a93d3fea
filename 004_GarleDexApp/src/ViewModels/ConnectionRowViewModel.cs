/*
 * Holds one connection's display state for a list row, using the toolkit's source-generated
 * observable properties. Raw values such as timestamps, protocol, trust level and threat data are
 * stored as observable properties. Attributes on them also raise change notifications for the
 * computed text properties that read them, so bound views refresh those strings too. Localized
 * text is looked up on each read, so NotifyLocalizationChanged has to be called after a language
 * switch. User edits to Note go out through an optional callback, while SetNoteSilent loads a note
 * without running it.
 */
using System;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using GarleDex.App.Localization;
using GarleDex.Core.Models;

namespace GarleDex.App.ViewModels;

public sealed partial class ConnectionRowViewModel : ObservableObject
{
    /// <summary>
    /// Receives the row and the new note text, only when the Note setter actually changes the
    /// value; may be null, in which case edits are just stored.
    /// </summary>
    private readonly Action<ConnectionRowViewModel, string>? _noteCommitted;

    public ConnectionRowViewModel(string key, Action<ConnectionRowViewModel, string>? noteCommitted = null)
    {
        Key = key;
        _noteCommitted = noteCommitted;
    }

    public string Key { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FirstSeenText))]
    private DateTimeOffset _firstSeen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LastSeenText))]
    private DateTimeOffset _lastSeen;

    [ObservableProperty]
    private string _processName = string.Empty;

    [ObservableProperty]
    private int _processId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TrustTooltip))]
    private string? _executablePath;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProtocolLabel))]
    private ConnectionProtocol _protocol;

    [ObservableProperty]
    private string _remoteIp = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PortText))]
    private int _remotePort;

    [ObservableProperty]
    private int _connectionCount = 1;

    /// <summary>
    /// Converted to local time and formatted as 24-hour with the invariant culture, e.g. 14:05:09.
    /// </summary>
    public string FirstSeenText => FirstSeen.LocalDateTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture);

    public string LastSeenText => LastSeen.LocalDateTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Any protocol value not listed falls back to "TCP".
    /// </summary>
    public string ProtocolLabel => Protocol switch
    {
        ConnectionProtocol.Tcp4 => "TCP",
        ConnectionProtocol.Tcp6 => "TCP6",
        ConnectionProtocol.Udp4 => "UDP",
        ConnectionProtocol.Udp6 => "UDP6",
        _ => "TCP"
    };

    /// <summary>
    /// UDP ports get a " (local)" suffix, e.g. 5353 becomes "5353 (local)"; TCP ports show the bare
    /// number.
    /// </summary>
    public string PortText => Protocol is ConnectionProtocol.Udp4 or ConnectionProtocol.Udp6
        ? string.Create(CultureInfo.InvariantCulture, $"{RemotePort} (local)")
        : RemotePort.ToString(CultureInfo.InvariantCulture);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private ConnectionDisplayStatus _status;

    /// <summary>
    /// The resource key is built from the enum name, e.g. "ConnStatus_" followed by the Status
    /// value's name.
    /// </summary>
    public string StatusText => LocalizationManager.Instance.Get("ConnStatus_" + Status);

    [ObservableProperty]
    private string _domain = string.Empty;

    [ObservableProperty]
    private string _organization = string.Empty;

    [ObservableProperty]
    private bool _isLan;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TrustBadgeText))]
    [NotifyPropertyChangedFor(nameof(TrustTooltip))]
    private ProcessTrustLevel _trustLevel;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TrustBadgeText))]
    [NotifyPropertyChangedFor(nameof(TrustTooltip))]
    private string? _publisher;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TrustTooltip))]
    private string? _riskReason;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TrustBadgeText))]
    [NotifyPropertyChangedFor(nameof(TrustTooltip))]
    private bool _isThreatMatch;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TrustBadgeText))]
    [NotifyPropertyChangedFor(nameof(TrustTooltip))]
    private string? _threatLabel;

    /// <summary>
    /// Only the badge is notified, because the tooltip does not read this flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TrustBadgeText))]
    private bool _isAppBlocked;

    public string TrustBadgeText
    {
        get
        {
            // Precedence: a threat match with a non-blank label wins, then the app-blocked badge,
            // then the trust-level badge.
            if (IsThreatMatch && !string.IsNullOrWhiteSpace(ThreatLabel))
                return LocalizationManager.Instance.Format("Conn_Threat_MatchBadge", ThreatLabel);

            if (IsAppBlocked)
                return LocalizationManager.Instance.Get("Conn_AppBlocked_Badge");

            var baseBadge = LocalizationManager.Instance.Get("Trust_" + TrustLevel);
            // Publisher is appended only for these two levels, e.g. "Trust_TrustedSystem" text plus "
            // (Publisher)".
            var isKnown = TrustLevel is ProcessTrustLevel.TrustedSystem or ProcessTrustLevel.Signed;
            if (isKnown && !string.IsNullOrWhiteSpace(Publisher))
                return baseBadge + " (" + Publisher + ")";

            return baseBadge;
        }
    }

    public string TrustTooltip
    {
        get
        {
            // Each non-blank part goes on its own line in the order path, publisher, risk reason,
            // threat label; Trim drops the trailing newline, giving an empty string when nothing
            // is set.
            var sb = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(ExecutablePath))
                sb.AppendLine(ExecutablePath);
            if (!string.IsNullOrWhiteSpace(Publisher))
                sb.AppendLine(Publisher);
            if (!string.IsNullOrWhiteSpace(RiskReason))
                sb.AppendLine(RiskReason);
            if (IsThreatMatch && !string.IsNullOrWhiteSpace(ThreatLabel))
                sb.Append(ThreatLabel);

            return sb.ToString().Trim();
        }
    }

    private string _note = string.Empty;

    public string Note
    {
        get => _note;
        set
        {
            // Null is stored as empty. SetProperty returns true only when the value differs, so
            // assigning the same text raises no event and skips the callback.
            var next = value ?? string.Empty;
            if (SetProperty(ref _note, next))
                _noteCommitted?.Invoke(this, next);
        }
    }

    /// <summary>
    /// Compares ordinally, updates the field and raises the Note change, but never invokes the
    /// commit callback.
    /// </summary>
    public void SetNoteSilent(string? note)
    {
        var next = note ?? string.Empty;
        if (string.Equals(_note, next, StringComparison.Ordinal)) return;
        _note = next;
        OnPropertyChanged(nameof(Note));
    }

    /// <summary>
    /// Only these two properties read localized resources; TrustTooltip shows raw values and needs
    /// no refresh.
    /// </summary>
    public void NotifyLocalizationChanged()
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(TrustBadgeText));
    }
}
