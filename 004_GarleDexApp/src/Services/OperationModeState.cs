using Microsoft.Extensions.Logging;
using GarleDex.Core.Configuration;
using GarleDex.Core.Services;

namespace GarleDex.App.Services;

/// <summary>Snapshot of operation mode preferences and effective behavior for the UI.</summary>
public sealed record OperationModeState(
    AppOperationMode SelectedMode,
    AppOperationMode EffectiveMode,
    AutoModeReason AutoReason,
    string AutoDetail,
    bool MinimizeVisualEffects,
    bool IsApplying);
