/*
 * Base for page view models that stores the title and subtitle keys. It offers empty navigation
 * and shell suspend/resume hooks for derived pages to override. Disposal uses the Dispose(bool)
 * pattern, which derived classes extend.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GarleDex.App.ViewModels;

public abstract class PageViewModel : ObservableObject, IDisposable
{
    protected PageViewModel(string titleKey, string subtitleKey)
    {
        TitleKey = titleKey;
        SubtitleKey = subtitleKey;
    }

    public string TitleKey { get; }

    public string SubtitleKey { get; }

    public virtual void OnNavigatedTo()
    {
    }

    public virtual void OnNavigatedFrom()
    {
    }

    public virtual void OnShellSuspended()
    {
    }

    public virtual void OnShellResumed()
    {
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
    }
}
