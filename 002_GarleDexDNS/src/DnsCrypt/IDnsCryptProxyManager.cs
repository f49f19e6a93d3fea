using GarleDex.Core.Models;

namespace GarleDex.DNS.DnsCrypt;

/// <summary>
/// Owns the dnscrypt-proxy helper process that DnsCryptUpstream talks plain DNS to on loopback.
/// </summary>
public interface IDnsCryptProxyManager
{
    /// <summary>Port the running helper listens on; 0 while none runs.</summary>
    int ActivePort { get; }
    string ExecutablePath { get; }
    bool IsInstalled { get; }

    /// <summary>
    /// Starts the helper for the resolver's sdns:// stamp on 127.0.0.1:internalPort, or keeps the
    /// running one when stamp and port are unchanged.
    /// </summary>
    Task<(bool started, string? error)> EnsureRunningAsync(DnsResolverEndpoint resolver, int internalPort, CancellationToken cancellationToken);

    Task<(bool ok, string? version, string? error)> InstallOrUpdateAsync(string? version = null, CancellationToken ct = default);

    Task<string?> DetectInstalledVersionAsync(CancellationToken ct = default);

    /// <summary>Stops the helper if it runs; the engine calls this when it stops.</summary>
    Task StopAsync();
}
