/*
 * Four severity levels a gauge can show, from Neutral through Danger.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace GarleDex.App.Controls;

public enum GaugeSeverity
{
    Neutral,
    Good,
    Warning,
    Danger
}
