/*
 * Four states for an IP address family, from None to Global.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GarleDex.App.ViewModels;

public enum IpFamilyStatus
{
    None,
    LinkLocal,
    Configured,
    Global
}
