using System.Collections.Generic;

namespace GarleDex.Core.Models;

/// <summary>
/// Leak report built with init-only required members, so every field must be set when the object is
/// created.
/// </summary>
public sealed record DnsLeakTestReport
{
    /// <summary>
    /// Indicates if the system is actively leaking context (e.g. bypassing the loopback proxy).
    /// </summary>
    public required bool IsLeakDetected { get; init; }

    /// <summary>
    /// True if the OS adapter is correctly locked to 127.0.0.1 or [::1].
    /// </summary>
    public required bool IsAdapterUsingLocalProxy { get; init; }

    /// <summary>
    /// List of physical adapter DNS endpoints detected.
    /// </summary>
    public required IReadOnlyList<string> AdapterDnsServers { get; init; }

    /// <summary>
    /// Name of the configured encrypted resolver currently servicing proxy requests.
    /// </summary>
    public required string ActiveEncryptedResolver { get; init; }

    /// <summary>
    /// Resolution protocol transport.
    /// </summary>
    public required DnsProtocol ActiveProtocol { get; init; }

    /// <summary>
    /// Human readable diagnostics summary.
    /// </summary>
    public required string Summary { get; init; }
}
