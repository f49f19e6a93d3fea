/*
 * Captures per-adapter DNS settings with a SHA-256 fingerprint so a stored backup can be checked
 * before use. ComputeHash builds the fingerprint, and VerifyIntegrity recomputes it over Adapters
 * and compares it with IntegrityHash.
 */
using System.Security.Cryptography;
using System.Text;

namespace GarleDex.Core.Models;

public sealed record AdapterDnsBackupDocument
{
    public required DateTimeOffset CreatedAt { get; init; }

    public required bool IsActive { get; init; }

    public required IReadOnlyList<AdapterDnsBackupEntry> Adapters { get; init; }

    public required string IntegrityHash { get; init; }

    public static string ComputeHash(IReadOnlyList<AdapterDnsBackupEntry> adapters)
    {
        var payload = new StringBuilder();
        // Sorting by AdapterId ordinally makes the hash independent of list order: entries B then
        // A hash the same as A then B. Server lists are joined in their own order, so reordering
        // servers changes the hash.
        foreach (var entry in adapters.OrderBy(x => x.AdapterId, StringComparer.Ordinal))
        {
            payload.Append(entry.AdapterId)
                .Append('|')
                .Append(entry.AdapterName)
                .Append('|')
                .Append(entry.WasIpv4Dhcp ? '1' : '0')
                .Append('|')
                .Append(string.Join(',', entry.Ipv4DnsServers))
                .Append('|')
                .Append(entry.WasIpv6Dhcp ? '1' : '0')
                .Append('|')
                .Append(string.Join(',', entry.Ipv6DnsServers))
                .Append('\n');
        }

        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(payload.ToString()));
        return Convert.ToHexString(bytes);
    }

    public bool VerifyIntegrity()
    {
        if (Adapters is null)
        {
            return false;
        }

        var expected = ComputeHash(Adapters);
        // ToHexString yields uppercase hex, so ignoring case also accepts a stored hash written in
        // lowercase.
        return string.Equals(IntegrityHash, expected, StringComparison.OrdinalIgnoreCase);
    }
}
