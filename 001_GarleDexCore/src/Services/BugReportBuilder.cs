/*
 * Builds the text of a bug report and a mail link to send it. BuildMarkdown lays out a Markdown
 * report from the draft. When the draft asks for it and a snapshot is given, it adds an
 * environment section with recent log lines. Log lines and attachment names pass through
 * SanitizeLogLine, which masks the account folder in Windows user-profile paths. CreateEmailLink
 * takes finished report text and puts it in the mail body only if the encoded link stays within a
 * length limit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using GarleDex.Core.Models;

namespace GarleDex.Core.Services;

/// <summary>バグ報告レポート（GitHub Issue / メール用）を組み立てるユーティリティ。</summary>
public static partial class BugReportBuilder
{
    public const string AuthorName = "Sample Developer";
    public const string AuthorHandle = "@sample-dev";
    public const string SupportEmail = "support@bugreports.example";
    public const string GitHubProfileUrl = "https://github.com/sample-dev";

    /// <summary>件名と、長さの制限内であれば本文を含む mailto: リンクを作成します。本文が長すぎる場合は省略されます。</summary>
    public static (string MailtoLink, bool BodyOmitted) CreateEmailLink(BugReportDraft draft, string report)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(report);
        // The subject falls back to the category label when the title is blank. Line breaks become
        // spaces, control characters are dropped, and at most 80 Unicode scalar values are kept,
        // so surrogate pairs are never split.
        var safeTitle = string.Concat((string.IsNullOrWhiteSpace(draft.Title) ? FormatCategory(draft.Category) : draft.Title.Trim())
            .ReplaceLineEndings(" ").EnumerateRunes().Where(r => !Rune.IsControl(r)).Take(80));
        var baseLink = $"mailto:{SupportEmail}?subject=" + Uri.EscapeDataString($"[GarleDex] {safeTitle}");
        // The raw length check skips escaping oversized reports. Escaping can grow the text
        // several times, since each non-ASCII UTF-8 byte becomes %XX, so the escaped link is
        // measured again. If either check fails, the subject-only link is returned with
        // BodyOmitted true.
        if (report.Length <= 1900)
        {
            // Line endings are unified to CRLF before escaping, so every break is sent as %0D%0A.
            var bodyLink = $"{baseLink}&body=" + Uri.EscapeDataString(report.ReplaceLineEndings("\r\n"));
            if (bodyLink.Length <= 1900)
                return (bodyLink, false);
        }
        return (baseLink, true);
    }

    /// <summary> Windowsユーザー名(Users\Name)をログから除去し、公開バグレポートに貼っても安全にします。</summary>
    public static string SanitizeLogLine(string? line)
    {
        if (string.IsNullOrEmpty(line)) return string.Empty;
        // For example, "C:\Users\Name\AppData\x.log" becomes "C:\Users\<user>\AppData\x.log".
        // Matching ignores case, and the folder name ends at the next slash, backslash or line
        // break.
        return UserProfilePathRegex().Replace(line, "${prefix}<user>");
    }

    public static string BuildMarkdown(BugReportDraft draft, BugDiagnosticsSnapshot? diagnostics)
    {
        ArgumentNullException.ThrowIfNull(draft);
        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(draft.Title))
        {
            sb.AppendLine("### Summary");
            sb.AppendLine(draft.Title.Trim());
            sb.AppendLine();
        }
        sb.AppendLine("### Category");
        sb.AppendLine(FormatCategory(draft.Category));
        sb.AppendLine();
        sb.AppendLine("### Description");
        // A blank description is replaced with a placeholder prompt, so the section is never
        // empty.
        sb.AppendLine(string.IsNullOrWhiteSpace(draft.Description) ? "_Describe what happened and how to reproduce it._" : draft.Description.Trim());
        var safeNames = GetSafeAttachmentNames(draft.AttachedImagePaths);
        if (safeNames.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("### Screenshots to attach");
            foreach (var name in safeNames) sb.AppendLine(CultureInfo.InvariantCulture, $"- `{name}`");
        }
        // Diagnostics appear only when the draft flag is set and a snapshot was passed; either one
        // alone leaves the section out.
        if (draft.IncludeDiagnostics && diagnostics is not null)
        {
            sb.AppendLine();
            sb.AppendLine("### Environment");
            sb.AppendLine(CultureInfo.InvariantCulture, $"- **App Version:** {diagnostics.AppVersion}");
            sb.AppendLine(CultureInfo.InvariantCulture, $"- **OS:** {diagnostics.OsVersion}");
            sb.AppendLine(CultureInfo.InvariantCulture, $"- **DNS Engine:** {diagnostics.DnsEngineState} (`{diagnostics.ActiveResolver}`)");
            sb.AppendLine(CultureInfo.InvariantCulture, $"- **DPI Bypass:** {diagnostics.BypassState} (`{diagnostics.BypassCoverage}`)");
            sb.AppendLine(CultureInfo.InvariantCulture, $"- **Primary Adapter:** {diagnostics.PrimaryAdapter}");
            if (diagnostics.RecentLogLines.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("<details>");
                sb.AppendLine(CultureInfo.InvariantCulture, $"<summary>Recent warnings / errors ({diagnostics.RecentLogLines.Count} lines, sanitized)</summary>");
                sb.AppendLine();
                sb.AppendLine("```text");
                foreach (var line in diagnostics.RecentLogLines) sb.AppendLine(SanitizeLogLine(line));
                sb.AppendLine("```");
                sb.AppendLine("</details>");
            }
        }
        // Trailing blank lines from the last section are trimmed, and exactly one newline is
        // appended.
        return sb.ToString().TrimEnd() + Environment.NewLine;
    }

    private static List<string> GetSafeAttachmentNames(IReadOnlyList<string>? paths)
    {
        if (paths is null || paths.Count == 0) return new List<string>();
        // Only file names are listed, never full paths. Blank entries are skipped, and names that
        // repeat with different case collapse to the first one.
        return paths.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => SanitizeLogLine(Path.GetFileName(p.Trim())))
            .Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Categories not listed here map to "Other".
    /// </summary>
    private static string FormatCategory(BugReportCategory category) => category switch
    {
        BugReportCategory.DnsEngine => "DNS Engine",
        BugReportCategory.DpiBypass => "DPI Bypass & Split-Tunnel",
        BugReportCategory.Gaming => "Gaming Mode",
        BugReportCategory.UiAppearance => "UI / Appearance",
        BugReportCategory.AutoUpdate => "Auto-Update",
        _ => "Other",
    };

    [GeneratedRegex(@"(?<prefix>[A-Za-z]:\\Users\\)[^\\/\r\n]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UserProfilePathRegex();
}
