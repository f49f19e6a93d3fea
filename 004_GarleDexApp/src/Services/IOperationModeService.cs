/*
 * Contract for tracking and switching the operation mode: a current state with a change event,
 * per-mode profiles and auto-mode rules that can be read, replaced or reset asynchronously, and
 * Start and Dispose bounding its lifetime.
 */
using GarleDex.Core.Configuration;

namespace GarleDex.App.Services;

public interface IOperationModeService : IDisposable
{
    OperationModeState CurrentState { get; }

    event EventHandler<OperationModeState> StateChanged;

    void Start();

    Task SetModeAsync(AppOperationMode mode, CancellationToken cancellationToken = default);

    OperationModeProfile GetProfileCopy(AppOperationMode mode);

    AutoModeRulesSettings GetAutoRulesCopy();

    Task UpdateModeProfileAsync(AppOperationMode mode, OperationModeProfile updatedProfile, CancellationToken cancellationToken = default);

    Task UpdateAutoRulesAsync(AutoModeRulesSettings updatedRules, CancellationToken cancellationToken = default);

    Task ResetModeToDefaultAsync(AppOperationMode mode, CancellationToken cancellationToken = default);
}
