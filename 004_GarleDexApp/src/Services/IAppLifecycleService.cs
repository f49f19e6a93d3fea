using System.Windows;
using GarleDex.App.ViewModels;
using GarleDex.Core.Interfaces;

namespace GarleDex.App.Services;

public interface IAppLifecycleService
{
    /// <summary>
    /// The delegate reports whether the updater launched; the message is returned to the caller so
    /// it can be shown on failure.
    /// </summary>
    Task<(bool Ok, string? Message)> ApplyUpdateAndRestartAsync(Func<(bool Ok, string Message)> launchUpdater);
}
