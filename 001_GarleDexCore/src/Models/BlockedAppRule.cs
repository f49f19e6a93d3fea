/*
 * Describes one application rule by path and process name; AddedAtUtc is stamped at creation, and
 * a with-copy keeps that time.
 */
using System;

namespace GarleDex.Core.Models;

public sealed record BlockedAppRule
{
    public required string ExecutablePath { get; init; }
    public required string ProcessName { get; init; }
    public string? Note { get; init; }
    public DateTimeOffset AddedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public bool IsEnabled { get; init; } = true;
}
