/*
 * Declares an entry that pairs a network with a reason code and detail, and the result record
 * returned when an IP block is validated.
 */
namespace GarleDex.Core.Security;

public sealed record ProtectedTargetEntry(CidrNetwork Network, string ReasonCode, string Detail);

public sealed record IpBlockValidationResult(
    bool IsValid,
    bool IsProtectedViolation,
    bool RequiresConfirmation,
    CidrNetwork? NormalizedNetwork,
    string ErrorCode,
    string Message,
    string? WarningCode = null,
    string? WarningMessage = null);
