/*
 * Choices for what closing a window does: hide to tray, exit, or ask the user.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarleDex.App.Services;
using GarleDex.Core.Configuration;

namespace GarleDex.App.ViewModels;

public enum WindowCloseAction
{
    HideToTray,
    ExitApplication,
    PromptUser
}
