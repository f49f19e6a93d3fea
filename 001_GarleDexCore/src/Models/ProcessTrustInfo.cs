/*
 * Carries a trust verdict for one executable; RiskReason is nullable, while Publisher is not.
 */
using GarleDex.Core.Models;

namespace GarleDex.Core.Models;

public sealed record ProcessTrustInfo(
    string ExecutablePath,
    ProcessTrustLevel Level,
    string Publisher,
    bool IsRiskyPath,
    bool IsMasqueradingSystemBinary,
    string? RiskReason);
