using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using GarleDex.App.Localization;

namespace GarleDex.App.Controls;

/// <summary>
/// Adds a "copy value" affordance without changing how the button displays: hovering or
/// focusing it announces "Copy" (the copy glyph and its bound theme brush stay in
/// place), and a left-click copies <see cref="CopyTextProperty"/> to the clipboard and
/// flashes a ✓ — in the theme's success accent — for ~1.5 s. The originals are
/// recorded as local values and restored afterwards, so a themed resource binding on
/// the button's content/foreground keeps working.
/// </summary>
public static class CopyTextBehavior
{
    /// <summary>
    /// Setting a non-null value wires the click and unload handlers and adds a "Copy" tooltip; null
    /// unwires them. Only Button targets are handled.
    /// </summary>
    public static readonly DependencyProperty CopyTextProperty =
        DependencyProperty.RegisterAttached(
            "CopyText",
            typeof(string),
            typeof(CopyTextBehavior),
            new PropertyMetadata(null, OnCopyTextChanged));

    /// <summary>
    /// Holds the pending restore timer while the ✓ is showing; its presence marks a flash in
    /// progress.
    /// </summary>
    private static readonly DependencyProperty ResetTimerProperty =
        DependencyProperty.RegisterAttached(
            "ResetTimer",
            typeof(System.Windows.Threading.DispatcherTimer),
            typeof(CopyTextBehavior),
            new PropertyMetadata(null));

    /// <summary>
    /// Snapshot of the content and local foreground taken before the first flash, used to put the
    /// button back.
    /// </summary>
    private static readonly DependencyProperty SavedStateProperty =
        DependencyProperty.RegisterAttached(
            "SavedState",
            typeof(SavedButtonState),
            typeof(CopyTextBehavior),
            new PropertyMetadata(null));

    public static string? GetCopyText(DependencyObject obj) => (string?)obj.GetValue(CopyTextProperty);
    public static void SetCopyText(DependencyObject obj, string? value) => obj.SetValue(CopyTextProperty, value);

    private static void OnCopyTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Button button)
        {
            return;
        }

        // The property may be rebound, so make attachment idempotent.
        button.Click -= OnCopyButtonClick;
        button.Unloaded -= OnButtonUnloaded;

        if (e.NewValue is not null)
        {
            button.Click += OnCopyButtonClick;
            button.Unloaded += OnButtonUnloaded;

            // An existing tooltip is kept, but once a copy happens RestoreVisualState always
            // replaces it with the localized "Copy" text.
            if (button.ToolTip is null)
            {
                button.ToolTip = LocalizationManager.Instance["Common_Copy"];
            }
        }
    }

    /// <summary>Drop a pending restore timer if the flashing button leaves the tree
    /// (e.g. its page gets swapped), so swapping the content can't target a detached
    /// element.</summary>
    private static void OnButtonUnloaded(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button
            || button.GetValue(ResetTimerProperty) is not System.Windows.Threading.DispatcherTimer pending)
        {
            return;
        }

        pending.Stop();
        RestoreVisualState(button);
    }

    private static void OnCopyButtonClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }

        var text = GetCopyText(button);
        // Null or empty text copies nothing and shows no flash.
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        try
        {
            System.Windows.Clipboard.SetText(text);
        }
        catch (ExternalException)
        {
            // Clipboard held by another process — skip the flash, nothing was copied.
            return;
        }

        // A second click within the flash window restarts it without overwriting the
        // original snapshot (which would otherwise save the ✓ itself and lose it).
        if (button.GetValue(ResetTimerProperty) is System.Windows.Threading.DispatcherTimer pending)
        {
            pending.Stop();
        }
        else
        {
            // ReadLocalValue returns UnsetValue when the foreground comes only from a style or
            // theme, so the restore can clear it instead of pinning a fixed brush.
            button.SetValue(SavedStateProperty, new SavedButtonState(
                button.Content,
                button.ReadLocalValue(Control.ForegroundProperty)));
        }

        button.Content = "\uE73E"; // Check mark glyph
        // A resource reference keeps the check mark's colour tracking theme changes during the
        // flash.
        button.SetResourceReference(Control.ForegroundProperty, "Brush.Success");
        button.ToolTip = LocalizationManager.Instance["Common_Copied"];

        // A new timer per click; the old one was already stopped above, so only the latest tick
        // restores the button.
        var resetTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Normal,
            button.Dispatcher)
        {
            Interval = TimeSpan.FromSeconds(1.5)
        };
        resetTimer.Tick += (_, _) =>
        {
            resetTimer.Stop();
            RestoreVisualState(button);
        };
        button.SetValue(ResetTimerProperty, resetTimer);
        resetTimer.Start();
    }

    private static void RestoreVisualState(Button button)
    {
        if (button.GetValue(SavedStateProperty) is SavedButtonState saved)
        {
            button.Content = saved.Content;
            // UnsetValue means there was no local foreground; ClearValue lets the style or theme
            // value apply again.
            if (ReferenceEquals(saved.LocalForeground, DependencyProperty.UnsetValue))
            {
                button.ClearValue(Control.ForegroundProperty);
            }
            else
            {
                button.SetValue(Control.ForegroundProperty, saved.LocalForeground);
            }
        }

        button.ToolTip = LocalizationManager.Instance["Common_Copy"];
        // Clearing both slots lets the next click take a fresh snapshot.
        button.ClearValue(ResetTimerProperty);
        button.ClearValue(SavedStateProperty);
    }

    private sealed record SavedButtonState(object? Content, object LocalForeground);
}
