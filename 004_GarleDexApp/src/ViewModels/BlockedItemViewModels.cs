/*
 * Immutable positional records carrying blocked targets, blocked executables and per-IP notes as
 * display rows, with equality comparing every field.
 */
namespace GarleDex.App.ViewModels;

public sealed record BlockedRuleItemViewModel(string Target, string Note, DateTimeOffset AddedAtUtc, bool IsEnabled);

public sealed record BlockedAppItemViewModel(
    string ExecutablePath,
    string ProcessName,
    string Note,
    DateTimeOffset AddedAtUtc,
    bool IsEnabled);

public sealed record IpNoteItemViewModel(string Ip, string Note);
