/*
 * Turns diagnostics data into CSV text, one header row and then one row per item. SerializeQueries
 * and SerializeDomainAnalytics both send text fields through SanitizeAndEscapeCell, which keeps
 * each value on one line and inside its own cell. Numbers and timestamps use the invariant
 * culture, so decimal points stay dots whatever the machine's locale.
 */
using System.Globalization;
using System.Text;
using GarleDex.Core.Models;

namespace GarleDex.Core.Diagnostics;

/// <summary>Builds CSV utf-8 text for diagnostics exports (live monitor, domain analytics).</summary>
public static class CsvExportHelper
{
    /// <summary>
    /// Empty or null input gives an empty cell. Line breaks become spaces. A leading '=', '+', '-',
    /// '@' or tab gets an apostrophe in front, so a spreadsheet shows the value as text rather than
    /// running it as a formula. Example: =1,"a" becomes '=1,"a" and then "'=1,""a""".
    /// </summary>
    public static string SanitizeAndEscapeCell(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // The "\r\n" pair is replaced first, so a CRLF becomes one space and not two.
        var clean = value.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
        // Indexing is safe because every replacement keeps a non-empty string non-empty.
        if (clean[0] is '=' or '+' or '-' or '@' or '\t')
        {
            clean = "'" + clean;
        }

        // The apostrophe is added before quoting, so it ends up inside the quotes.
        if (clean.Contains(',') || clean.Contains('"'))
        {
            return "\"" + clean.Replace("\"", "\"\"") + "\"";
        }

        return clean;
    }

    public static string SerializeQueries(IEnumerable<LiveQueryMonitorEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var sb = new StringBuilder(4096);
        // This column order must match the order of the appends below.
        sb.AppendLine("Timestamp,Domain,RecordType,Outcome,ResponseCode,AnswerSummary,MatchedRule,ResolverName,Protocol,LatencyMs");
        foreach (var e in entries)
        {
            sb.Append(SanitizeAndEscapeCell(e.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))).Append(',');
            sb.Append(SanitizeAndEscapeCell(e.Domain)).Append(',');
            sb.Append(SanitizeAndEscapeCell(e.RecordType)).Append(',');
            sb.Append(SanitizeAndEscapeCell(e.Outcome)).Append(',');
            sb.Append(SanitizeAndEscapeCell(e.ResponseCode)).Append(',');
            sb.Append(SanitizeAndEscapeCell(e.AnswerSummary)).Append(',');
            sb.Append(SanitizeAndEscapeCell(e.MatchedRule)).Append(',');
            sb.Append(SanitizeAndEscapeCell(e.ResolverName)).Append(',');
            sb.Append(SanitizeAndEscapeCell(e.Protocol.ToString())).Append(',');
            // A null latency leaves the last cell empty. Values are rounded to one decimal, so
            // 12.345 becomes 12.3.
            sb.AppendLine(e.LatencyMs.HasValue ? e.LatencyMs.Value.ToString("0.0", CultureInfo.InvariantCulture) : string.Empty);
        }

        return sb.ToString();
    }

    public static string SerializeDomainAnalytics(IEnumerable<DomainQueryAggregate> aggregates)
    {
        ArgumentNullException.ThrowIfNull(aggregates);
        var sb = new StringBuilder(2048);
        sb.AppendLine("Domain,TotalCount,QueriesPerMinute,IsHighFrequency,BlockedCount,CachedCount,FailedCount,RoutedCount,RewrittenCount,AverageLatencyMs,LastOutcome,LastResolver,LastAnswer,LastSeenUtc");
        foreach (var e in aggregates)
        {
            sb.Append(SanitizeAndEscapeCell(e.Domain)).Append(',');
            // Counts skip the sanitizer because invariant-culture integers contain no commas,
            // quotes or line breaks.
            sb.Append(e.TotalCount.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(e.QueriesPerMinute.ToString("0.0", CultureInfo.InvariantCulture)).Append(',');
            sb.Append(e.IsHighFrequency ? "True" : "False").Append(',');
            sb.Append(e.BlockedCount.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(e.CachedCount.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(e.FailedCount.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(e.RoutedCount.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(e.RewrittenCount.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(e.AverageLatencyMs.ToString("0.0", CultureInfo.InvariantCulture)).Append(',');
            sb.Append(SanitizeAndEscapeCell(e.LastOutcome)).Append(',');
            sb.Append(SanitizeAndEscapeCell(e.LastResolverName)).Append(',');
            sb.Append(SanitizeAndEscapeCell(e.LastAnswerSummary)).Append(',');
            // This timestamp has no milliseconds, unlike the query timestamps.
            sb.AppendLine(SanitizeAndEscapeCell(e.LastSeenUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
        }

        return sb.ToString();
    }
}
