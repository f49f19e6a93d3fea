/*
 * Immutable records for bug reporting: the user's draft report and a snapshot of app, OS, DNS,
 * bypass and adapter state with recent log lines.
 */
using System.Collections.Generic;

namespace GarleDex.Core.Models;

/// <summary>
/// Attached image paths default to null, so consumers must treat null as meaning no attachments.
/// </summary>
public sealed record BugReportDraft(
    BugReportCategory Category,
    string Title,
    string Description,
    bool IncludeDiagnostics,
    IReadOnlyList<string>? AttachedImagePaths = null);

public sealed record BugDiagnosticsSnapshot(
    string AppVersion,
    string OsVersion,
    string DnsEngineState,
    string ActiveResolver,
    string BypassState,
    string BypassCoverage,
    string PrimaryAdapter,
    IReadOnlyList<string> RecentLogLines);
