namespace GarleDex.Core.Models;

/// <summary>
/// Represents the outcome of a resolver configuration validation.
/// </summary>
public sealed record ResolverValidationResult(
    bool IsValid,
    string? ErrorKey = null,
    string? ErrorMessage = null);
