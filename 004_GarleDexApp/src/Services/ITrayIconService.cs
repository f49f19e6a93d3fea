/*
 * Disposable tray icon contract: call Initialize, then handle its open and exit requests.
 */
using GarleDex.Core.Configuration;

namespace GarleDex.App.Services;

public interface ITrayIconService : IDisposable
{
    event EventHandler OpenRequested;
    event EventHandler ExitRequested;
    void Initialize();
}
