using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GarleDex.Core.Models;

/// <summary>
/// Point-in-time snapshot of the Windows Internet Settings proxy keys.
/// </summary>
public sealed record WindowsProxyBackup
{
    /// <summary><c>ProxyEnable</c> (DWORD). Null when the key was missing.</summary>
    public int? ProxyEnable { get; init; }

    /// <summary><c>ProxyServer</c> (REG_SZ). Null when the key was missing.</summary>
    public string? ProxyServer { get; init; }

    /// <summary><c>ProxyOverride</c> (REG_SZ). Null when the key was missing.</summary>
    public string? ProxyOverride { get; init; }

    /// <summary><c>AutoConfigURL</c> (REG_SZ). Null when the key was missing.</summary>
    public string? AutoConfigUrl { get; init; }

    /// <summary><c>AutoDetect</c> (DWORD). Null when the key was missing.</summary>
    public int? AutoDetect { get; init; }

    /// <summary>
    /// IsActive is not part of the hashed payload, so changing it leaves Sha256 valid.
    /// </summary>
    public bool IsActive { get; init; } = true;

    /// <summary>
    /// UTC timestamp when this snapshot was first captured.
    /// </summary>
    public required DateTimeOffset CreatedAtUtc { get; init; }

    /// <summary>
    /// SHA-256 over the payload fields (everything except this hash itself).
    /// </summary>
    public required string Sha256 { get; init; }

    public string ComputePayloadHash()
    {
        // Nulls are written as "<null>" so a missing key hashes differently from an empty one.
        // Invariant culture keeps the numbers stable across locales. The timestamp enters as Unix
        // milliseconds, so sub-millisecond changes do not alter the hash.
        var payload = string.Create(CultureInfo.InvariantCulture, $"pe={ProxyEnable?.ToString(CultureInfo.InvariantCulture) ?? "<null>"};ps={ProxyServer ?? "<null>"};po={ProxyOverride ?? "<null>"};ac={AutoConfigUrl ?? "<null>"};ad={AutoDetect?.ToString(CultureInfo.InvariantCulture) ?? "<null>"};at={CreatedAtUtc.ToUnixTimeMilliseconds()}");
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(payload));
        // This gives 64 uppercase hex characters.
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// A blank Sha256 always fails. Case is ignored, so lowercase stored hashes still match.
    /// </summary>
    public bool VerifyIntegrity()
        => !string.IsNullOrWhiteSpace(Sha256)
           && string.Equals(Sha256, ComputePayloadHash(), StringComparison.OrdinalIgnoreCase);
}
