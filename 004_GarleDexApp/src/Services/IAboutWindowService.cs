/*
 * Contract for showing the About window, opened on Overview unless another of its three tabs is
 * requested.
 */
using GarleDex.App.ViewModels;
using GarleDex.App.Views;
using GarleDex.Core.Configuration;

namespace GarleDex.App.Services;

public interface IAboutWindowService
{
    void Show(AboutWindowTab initialTab = AboutWindowTab.Overview);
}

public enum AboutWindowTab
{
    Overview,
    HowItWorks,
    BugReport
}
