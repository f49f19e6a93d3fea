/*
 * Contract for applying an update and restarting, with the updater launch supplied as a delegate
 * returning success and an optional error.
 */
using System.Windows;
using GarleDex.App.ViewModels;
using GarleDex.Core.Interfaces;

namespace GarleDex.App.Services;

public interface IAppLifecycleService
{
    Task<(bool Success, string? ErrorMessage)> ApplyUpdateAndRestartAsync(Func<(bool Success, string? ErrorMessage)> launchUpdater);
}
