/*
 * Normalizes version strings and orders them by semantic-versioning precedence. NormalizeVersion
 * strips whitespace, a leading v and any "+" build metadata. Parse splits that result at the first
 * dash into numeric core parts and dot-separated prerelease identifiers. Compare walks the core
 * parts and then the prerelease lists, and IsNewer is a strict greater-than over Compare.
 */
using System;
using System.Globalization;

namespace GarleDex.Core.Services;

/// <summary>
/// SemVer形式のバージョン文字列を正規化・比較するためのユーティリティ。
/// </summary>
public static class AppVersionComparer
{
    /// <summary>
    /// バージョン文字列を正規化します（先頭の "v" とビルドメタデータ（+sha 等）を除去）。
    /// 空の場合は "0.0.0" を返します。
    /// </summary>
    public static string NormalizeVersion(string? raw)
    {
        // Null, empty or whitespace-only input becomes "0.0.0", as does input that is left empty
        // after stripping "v" or build metadata, so callers always get a comparable value.
        if (string.IsNullOrWhiteSpace(raw)) return "0.0.0";
        var version = raw.Trim();
        // For example, " v1.4.0+abc " is trimmed to "v1.4.0+abc", loses the "v", and is then cut
        // at "+" to give "1.4.0".
        if (version.StartsWith('v') || version.StartsWith('V')) version = version[1..];
        var buildMetadataIndex = version.IndexOf('+');
        if (buildMetadataIndex >= 0) version = version[..buildMetadataIndex];
        return !string.IsNullOrWhiteSpace(version) ? version.Trim() : "0.0.0";
    }

    public static bool IsNewer(string? candidate, string? current)
        => Compare(candidate, current) > 0;

    /// <summary>
    /// SemVer（Major.Minor.Patch + プレリリース識別子）として２つのバージョンを比較。
    /// ビルドメタデータ（+sha）は無視されるので、"0.3.1" と "0.3.1+abc" は同値として扱われる。
    /// </summary>
    public static int Compare(string? left, string? right)
    {
        var (leftCore, leftPre) = Parse(left);
        var (rightCore, rightPre) = Parse(right);
        // Missing core parts count as 0, so "1.2" equals "1.2.0".
        var length = Math.Max(leftCore.Length, rightCore.Length);
        for (var i = 0; i < length; i++)
        {
            var l = i < leftCore.Length ? leftCore[i] : 0;
            var r = i < rightCore.Length ? rightCore[i] : 0;
            if (l != r) return l.CompareTo(r);
        }
        if (leftPre.Length == 0 && rightPre.Length == 0) return 0;
        // SemVer: 通常バージョンは、同じバージョンのプレリリースタグを打たれたものより常に新しい。
        if (leftPre.Length == 0) return 1;
        if (rightPre.Length == 0) return -1;
        var preLength = Math.Max(leftPre.Length, rightPre.Length);
        for (var i = 0; i < preLength; i++)
        {
            // When all shared identifiers tie, the shorter list is older, so "1.0.0-alpha" is less
            // than "1.0.0-alpha.1".
            if (i >= leftPre.Length) return -1;
            if (i >= rightPre.Length) return 1;
            var l = leftPre[i];
            var r = rightPre[i];
            bool lNum = int.TryParse(l, NumberStyles.None, CultureInfo.InvariantCulture, out var ln);
            bool rNum = int.TryParse(r, NumberStyles.None, CultureInfo.InvariantCulture, out var rn);
            // Numeric identifiers compare by value and sort before alphanumeric ones, and
            // alphanumeric identifiers compare ordinally ignoring case. For example, "rc.2" is
            // less than "rc.10", and "alpha.1" is less than "alpha.beta".
            int cmp = (lNum, rNum) switch {
                (true, false) => -1,
                (false, true) => 1,
                (true, true) => ln.CompareTo(rn),
                _ => string.Compare(l, r, StringComparison.OrdinalIgnoreCase),
            };
            if (cmp != 0) return cmp;
        }
        return 0;
    }

    private static (int[] Core, string[] Prerelease) Parse(string? raw)
    {
        var normalized = NormalizeVersion(raw);
        // Only the first dash splits, so "1.0.0-rc-1" keeps "rc-1" as one prerelease identifier.
        var dash = normalized.IndexOf('-');
        var corePart = dash >= 0 ? normalized[..dash] : normalized;
        var prePart = dash >= 0 ? normalized[(dash + 1)..] : string.Empty;

        var coreComponents = corePart.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var core = new int[coreComponents.Length];
        for (var i = 0; i < coreComponents.Length; i++)
        {
            // A part that is not plain digits, such as "3a" or "-1", or that overflows int, leaves
            // 0 in its slot.
            int.TryParse(coreComponents[i], NumberStyles.None, CultureInfo.InvariantCulture, out core[i]);
        }

        var preComponents = string.IsNullOrWhiteSpace(prePart) ? Array.Empty<string>() : prePart.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return (core, preComponents);
    }
}
