using System.Globalization;
using System.Text;
using GarleDex.Core.Configuration;
using GarleDex.Core.Models;

namespace GarleDex.Network.Bypass;

/// <summary>Генератор PAC: локальные и исключённые хосты DIRECT, остальное по правилам на наш прокси.</summary>
public static class PacScriptGenerator
{
    public static string Generate(BypassSettings settings, int activeProxyPort)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A non-positive active port falls back to the configured port.
        var port = activeProxyPort > 0 ? activeProxyPort : settings.ProxyPort;
        var host = string.IsNullOrWhiteSpace(settings.ListenAddress) ? "127.0.0.1" : settings.ListenAddress.Trim();
        // The address is bracketed when it is a bare IPv6 literal, so "::1" becomes "[::1]" and
        // the later "PROXY [::1]:port" stays parseable.
        if (host.Contains(':', StringComparison.Ordinal) && !host.StartsWith('['))
            host = "[" + host + "]";

        var sb = new StringBuilder(2048);
        sb.AppendLine("function FindProxyForURL(url, host) {");
        sb.AppendLine("  if (!host) return 'DIRECT';");
        sb.AppendLine("  var h = host.toLowerCase();");
        sb.AppendLine("  var colon = h.indexOf(':');");
        // The port is stripped only when there is exactly one colon and no leading bracket, so
        // bare IPv6 literals keep their colons; "example.com:443" becomes "example.com".
        sb.AppendLine("  if (colon > 0 && h.indexOf(':', colon + 1) < 0 && h.charAt(0) !== '[') h = h.substring(0, colon);");
        // A trailing root dot is dropped so "example.com." matches the same checks as
        // "example.com".
        sb.AppendLine("  if (h.charAt(h.length - 1) === '.') h = h.substring(0, h.length - 1);");
        sb.AppendLine("  if (isPlainHostName(h) || h === 'localhost' || h === '127.0.0.1' || h === '::1' || h === '[::1]') return 'DIRECT';");
        sb.AppendLine("  if (shExpMatch(h, '127.*') || shExpMatch(h, '10.*') || shExpMatch(h, '192.168.*') || shExpMatch(h, '169.254.*')) return 'DIRECT';");
        // This covers the 172.16–172.31 private range, which a single shExpMatch pattern cannot
        // express.
        sb.AppendLine("  if (/^172\\.(1[6-9]|2[0-9]|3[0-1])\\./.test(h)) return 'DIRECT';");
        sb.AppendLine("  if (dnsDomainIs(h, '.local') || dnsDomainIs(h, '.lan')) return 'DIRECT';");

        // Order matters because the first matching check returns. Exclusions and direct rules come
        // before any proxy rule, so they win over it.
        foreach (var raw in settings.DirectExclusionDomains ?? [])
        {
            var norm = RoutingMatcher.NormalizeDomain(raw);
            if (string.IsNullOrEmpty(norm)) continue;
            AppendExclusionCheck(sb, norm);
        }

        foreach (var rule in settings.Rules ?? [])
        {
            if (!rule.Enabled || rule.Mode != BypassMode.Direct) continue;
            var pat = RoutingMatcher.NormalizeDomain(rule.Pattern);
            if (string.IsNullOrEmpty(pat)) continue;
            AppendHostMatchCheck(sb, pat, rule.MatchKind, "'DIRECT'");
        }

        // The "; DIRECT" fallback lets the browser connect directly when the local proxy is
        // unreachable.
        sb.Append("  var proxy = 'PROXY ").Append(EscapeJs(host)).Append(':').Append(port.ToString(CultureInfo.InvariantCulture)).AppendLine("; DIRECT';");

        // Режим «всё»: без include — весь трафик идёт через прокси.
        // Иначе на прокси идут только включённые правила.
        if (settings.WindowsProxyMode == WindowsProxyMode.GlobalSystemProxy ||
            settings.CoverageMode == BypassCoverageMode.AllWebsitesSmart)
        {
            // In this mode proxy-mode rules are never emitted, and anything not caught by the
            // direct checks above goes to the proxy.
            sb.AppendLine("  return proxy;");
            sb.AppendLine("}");
            return sb.ToString();
        }

        foreach (var rule in settings.Rules ?? [])
        {
            if (!rule.Enabled || rule.Mode == BypassMode.Direct) continue;
            var pat = RoutingMatcher.NormalizeDomain(rule.Pattern);
            if (string.IsNullOrEmpty(pat)) continue;
            AppendHostMatchCheck(sb, pat, rule.MatchKind, "proxy");
        }

        // Hosts matched by no enabled proxy rule go direct.
        sb.AppendLine("  return 'DIRECT';");
        sb.AppendLine("}");
        return sb.ToString();
    }

    /// <summary>Subdomains: <c>h == pat || dnsDomainIs(h,'.'+pat)</c>; wildcard: shExpMatch.</summary>
    private static void AppendHostMatchCheck(StringBuilder sb, string pat, RoutingMatchKind matchKind, string resultExpr)
    {
        switch (matchKind)
        {
            case RoutingMatchKind.Exact:
                sb.Append("  if (h === '").Append(EscapeJs(pat)).Append("') return ").Append(resultExpr).AppendLine(";");
                break;
            case RoutingMatchKind.DomainSuffix:
                // "*.x" and ".x" both reduce to "x". A pattern that is empty after stripping emits
                // no check.
                if (pat.StartsWith("*.", StringComparison.Ordinal))
                    pat = pat[2..];
                else if (pat.StartsWith('.'))
                    pat = pat[1..];
                if (string.IsNullOrEmpty(pat)) break;
                sb.Append("  if (h === '").Append(EscapeJs(pat)).Append("' || dnsDomainIs(h, '.").Append(EscapeJs(pat)).Append("')) return ").Append(resultExpr).AppendLine(";");
                break;
            case RoutingMatchKind.Wildcard:
                // Правило *.nnmclub.to: shExpMatch('*.nnmclub.to') не матчит apex nnmclub.to.
                if (pat.StartsWith("*.", StringComparison.Ordinal) && !pat[2..].Contains('*') && !pat[2..].Contains('?'))
                {
                    var tail = pat[2..];
                    sb.Append("  if (h === '").Append(EscapeJs(tail)).Append("' || dnsDomainIs(h, '.").Append(EscapeJs(tail)).Append("')) return ").Append(resultExpr).AppendLine(";");
                    break;
                }

                // Patterns with inner wildcards, or not of the form "*.tail", fall through to
                // shExpMatch.
                sb.Append("  if (shExpMatch(h, '").Append(EscapeJs(pat)).Append("')) return ").Append(resultExpr).AppendLine(";");
                break;
        }
    }

    /// <summary>
    /// Апекс и любой суффикс после точки: в PAC суффикс без ведущей точки иначе ложно матчит «xnnmclub.to».
    /// </summary>
    private static void AppendExclusionCheck(StringBuilder sb, string norm)
    {
        if (norm.Contains('*', StringComparison.Ordinal) || norm.Contains('?', StringComparison.Ordinal))
        {
            sb.Append("  if (shExpMatch(h, '").Append(EscapeJs(norm)).AppendLine("')) return 'DIRECT';");
            return;
        }

        sb.Append("  if (h === '").Append(EscapeJs(norm)).Append("' || dnsDomainIs(h, '.").Append(EscapeJs(norm)).AppendLine("')) return 'DIRECT';");
    }

    /// <summary>
    /// Values go inside single-quoted JS literals. Backslashes are doubled first so the escapes
    /// added for quotes are not doubled again. CR, LF, NUL, U+2028 and U+2029 are removed because a
    /// line terminator would end the literal.
    /// </summary>
    private static string EscapeJs(string value) =>
        value.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("'", "\\'", StringComparison.Ordinal)
            .Replace("\r", string.Empty, StringComparison.Ordinal)
            .Replace("\n", string.Empty, StringComparison.Ordinal)
            .Replace("\0", string.Empty, StringComparison.Ordinal)
            .Replace("\u2028", string.Empty, StringComparison.Ordinal)
            .Replace("\u2029", string.Empty, StringComparison.Ordinal);
}
