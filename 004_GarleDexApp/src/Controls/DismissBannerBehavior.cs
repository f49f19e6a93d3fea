/*
 * Decides whether a banner element is shown from its BannerContent value, and lets a button inside
 * the banner dismiss it. With a non-blank PersistKey, dismissal is stored as a "key|content"
 * signature in a static set shared by every banner, and all live banners with that key are
 * re-evaluated, so the same message stays hidden until its content changes or
 * ResetSessionDismissals runs. Without a key, dismissal is a flag on that one element, and the
 * view-model property behind the content binding is cleared by reflection. UpdateBannerVisibility
 * holds the visibility rule; property-change callbacks and DismissBanner call it.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace GarleDex.App.Controls;

// Reusable attached behavior so any banner element can opt in to dismissal without
// copying the same event logic into every card.
public static class DismissBannerBehavior
{
    /// <summary>
    /// Lock for both static collections, since RefreshLiveBannersWithKey can reach banners owned by
    /// different dispatchers.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Signatures of dismissed keyed banners, compared ordinally; they last for the process until
    /// ResetSessionDismissals clears them.
    /// </summary>
    private static readonly HashSet<string> DismissedSignatures = new(StringComparer.Ordinal);
    /// <summary>
    /// Weak references, so listing a banner does not keep it alive; dead entries are pruned on
    /// every register and refresh. An element stays listed after its key changes, which is why
    /// Refresh re-checks the key.
    /// </summary>
    private static readonly List<WeakReference<FrameworkElement>> LivePersistentBanners = [];

    /// <summary>
    /// The value whose truthiness decides visibility (see HasActiveContent); any change clears a
    /// local dismissal.
    /// </summary>
    public static readonly DependencyProperty BannerContentProperty =
        DependencyProperty.RegisterAttached(
            "BannerContent",
            typeof(object),
            typeof(DismissBannerBehavior),
            new PropertyMetadata(null, OnBannerStateChanged));

    /// <summary>
    /// A non-blank key switches the banner from the per-element flag to the shared signature set.
    /// </summary>
    public static readonly DependencyProperty PersistKeyProperty =
        DependencyProperty.RegisterAttached(
            "PersistKey",
            typeof(string),
            typeof(DismissBannerBehavior),
            new PropertyMetadata(null, OnPersistKeyChanged));

    /// <summary>
    /// Flips bool content, and is also the value written back to a bool view-model property on
    /// local dismissal.
    /// </summary>
    public static readonly DependencyProperty InvertBoolProperty =
        DependencyProperty.RegisterAttached(
            "InvertBool",
            typeof(bool),
            typeof(DismissBannerBehavior),
            new PropertyMetadata(false, OnBannerStateChanged));

    public static readonly DependencyProperty IsDismissButtonProperty =
        DependencyProperty.RegisterAttached(
            "IsDismissButton",
            typeof(bool),
            typeof(DismissBannerBehavior),
            new PropertyMetadata(false, OnIsDismissButtonChanged));

    /// <summary>
    /// Dismissal flag used only by banners without a persist key.
    /// </summary>
    private static readonly DependencyProperty IsLocallyDismissedProperty =
        DependencyProperty.RegisterAttached(
            "IsLocallyDismissed",
            typeof(bool),
            typeof(DismissBannerBehavior),
            new PropertyMetadata(false));

    public static object? GetBannerContent(DependencyObject obj) => obj.GetValue(BannerContentProperty);
    public static void SetBannerContent(DependencyObject obj, object? value) => obj.SetValue(BannerContentProperty, value);

    public static string? GetPersistKey(DependencyObject obj) => (string?)obj.GetValue(PersistKeyProperty);
    public static void SetPersistKey(DependencyObject obj, string? value) => obj.SetValue(PersistKeyProperty, value);

    public static bool GetInvertBool(DependencyObject obj) => (bool)obj.GetValue(InvertBoolProperty);
    public static void SetInvertBool(DependencyObject obj, bool value) => obj.SetValue(InvertBoolProperty, value);

    public static bool GetIsDismissButton(DependencyObject obj) => (bool)obj.GetValue(IsDismissButtonProperty);
    public static void SetIsDismissButton(DependencyObject obj, bool value) => obj.SetValue(IsDismissButtonProperty, value);

    /// <summary>
    /// Does not refresh live banners: they only reappear on their next UpdateBannerVisibility call,
    /// triggered by a property change.
    /// </summary>
    public static void ResetSessionDismissals()
    {
        lock (Sync)
        {
            DismissedSignatures.Clear();
        }
    }

    /// <summary>
    /// Uses the same signature rules as the banners, so callers can check a message's state without
    /// an element.
    /// </summary>
    public static bool IsSignatureDismissed(
        string? persistKey,
        object? content)
    {
        var signature = BuildSignature(persistKey, content);
        lock (Sync)
        {
            return DismissedSignatures.Contains(signature);
        }
    }

    private static void OnPersistKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement fe)
        {
            return;
        }

        // Only a non-blank key registers the element; a blank key leaves it in local mode.
        if (e.NewValue is string persistKey && !string.IsNullOrWhiteSpace(persistKey))
        {
            RegisterLiveBanner(fe);
        }

        UpdateBannerVisibility(fe);
    }

    private static void OnBannerStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement fe)
        {
            return;
        }

        // New content counts as a new message, so an earlier local dismissal must not keep hiding
        // it.
        fe.SetValue(IsLocallyDismissedProperty, false);
        UpdateBannerVisibility(fe);
    }

    private static void OnIsDismissButtonChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Button button)
        {
            return;
        }

        // Unsubscribe first so setting the flag to true again does not attach the handler twice.
        button.Click -= OnDismissButtonClick;

        if (e.NewValue is true)
        {
            button.Click += OnDismissButtonClick;
        }
    }

    private static void OnDismissButtonClick(object sender, RoutedEventArgs e)
    {
        if (sender is not DependencyObject start)
        {
            return;
        }

        var banner = FindAncestorBanner(start);
        if (banner is null)
        {
            return;
        }

        DismissBanner(banner);
    }

    public static void DismissBanner(FrameworkElement banner)
    {
        ArgumentNullException.ThrowIfNull(banner);

        var persistKey = GetPersistKey(banner);
        var content = GetBannerContent(banner);

        // Keyed path: record the signature and re-evaluate every live banner with this key, so
        // copies of the same message elsewhere hide too; no local flag is set and no view-model
        // value is written.
        if (!string.IsNullOrWhiteSpace(persistKey))
        {
            var signature = BuildSignature(persistKey, content);
            lock (Sync)
            {
                DismissedSignatures.Add(signature);
            }

            RefreshLiveBannersWithKey(persistKey);
            return;
        }

        // If clearing the view-model value flows back through the binding, OnBannerStateChanged
        // resets this flag, but the emptied content then collapses the banner anyway.
        banner.SetValue(IsLocallyDismissedProperty, true);
        TryClearBoundViewModelProperty(banner);
        UpdateBannerVisibility(banner);
    }

    private static void UpdateBannerVisibility(FrameworkElement banner)
    {
        var content = GetBannerContent(banner);
        var invert = GetInvertBool(banner);
        // Empty or false content hides the banner whatever its dismissal state.
        var shouldCheck = HasActiveContent(content, invert);

        if (!shouldCheck)
        {
            banner.Visibility = Visibility.Collapsed;
            return;
        }

        var persistKey = GetPersistKey(banner);
        if (!string.IsNullOrWhiteSpace(persistKey))
        {
            // For example key "update" with content " v2 " gives "update|v2"; when different
            // content arrives the signature differs and the banner shows again.
            var signature = BuildSignature(persistKey, content);
            bool dismissed;
            lock (Sync)
            {
                dismissed = DismissedSignatures.Contains(signature);
            }

            banner.Visibility = dismissed
                ? Visibility.Collapsed
                : Visibility.Visible;
            return;
        }

        var locallyDismissed = (bool)banner.GetValue(IsLocallyDismissedProperty);
        banner.Visibility = locallyDismissed ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Null is hidden, a bool is used as-is or inverted, a blank string is hidden, and every other
    /// object, including a numeric 0, counts as active.
    /// </summary>
    private static bool HasActiveContent(object? content, bool invertBool) =>
        content switch
        {
            null => false,
            bool boolValue => invertBool ? !boolValue : boolValue,
            string str => !string.IsNullOrWhiteSpace(str),
            _ => true
        };

    private static string BuildSignature(string? persistKey, object? content)
    {
        // Strings are trimmed so whitespace-only differences map to one signature; other objects
        // use their ToString text.
        var normalizedContent = content switch
        {
            null => string.Empty,
            string text => text.Trim(),
            _ => content.ToString() ?? string.Empty
        };

        return persistKey + "|" + normalizedContent;
    }

    private static FrameworkElement? FindAncestorBanner(DependencyObject start)
    {
        // Climbs visual parents, falling back to the logical parent when an element has no visual
        // one.
        for (var current = start; current is not null; current = VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current))
        {
            // A binding counts as a local value, so a bound BannerContent marks the banner; the
            // nearest such ancestor wins.
            if (current is FrameworkElement fe
                && (fe.ReadLocalValue(BannerContentProperty) != DependencyProperty.UnsetValue
                    || !string.IsNullOrWhiteSpace(GetPersistKey(fe))))
            {
                return fe;
            }
        }

        return null;
    }

    private static void TryClearBoundViewModelProperty(FrameworkElement banner)
    {
        // Only a plain property name directly on the DataContext can be written back; dotted paths
        // are skipped.
        var expression = BindingOperations.GetBinding(banner, BannerContentProperty)?.Path?.Path;

        if (banner.DataContext is null
            || string.IsNullOrWhiteSpace(expression)
            || expression.Contains('.'))
        {
            return;
        }

        var property = banner.DataContext.GetType()
            .GetProperty(expression, BindingFlags.Instance | BindingFlags.Public);
        if (property is null || !property.CanWrite)
        {
            return;
        }

        try
        {
            // Reference types, string included, are set to null; a bool gets InvertBool so
            // HasActiveContent returns false (true inverted); other value types are left alone.
            if (property.PropertyType == typeof(string) || !property.PropertyType.IsValueType)
            {
                property.SetValue(banner.DataContext, null);
                return;
            }

            if (property.PropertyType == typeof(bool))
            {
                property.SetValue(banner.DataContext, GetInvertBool(banner));
            }
        }
        catch
        {
            // Some ViewModels expose computed notification properties. Failing to clear these
            // backing values should not break the UI command.
        }
    }

    /// <summary>
    /// Registration is deduplicated by reference, so repeated key changes list the element once.
    /// </summary>
    private static void RegisterLiveBanner(FrameworkElement banner)
    {
        lock (Sync)
        {
            PruneLiveBannersLocked();
            foreach (var weak in LivePersistentBanners)
            {
                if (weak.TryGetTarget(out var existing) && ReferenceEquals(existing, banner))
                {
                    return;
                }
            }

            LivePersistentBanners.Add(new WeakReference<FrameworkElement>(banner));
        }
    }

    private static void RefreshLiveBannersWithKey(string? persistKey)
    {
        // Targets are copied under the lock and updated outside it, so UI work and dispatcher
        // calls never hold Sync.
        List<FrameworkElement> liveBanners = [];
        lock (Sync)
        {
            PruneLiveBannersLocked();
            foreach (var weak in LivePersistentBanners)
            {
                if (weak.TryGetTarget(out var fe))
                {
                    liveBanners.Add(fe);
                }
            }
        }

        foreach (var fe in liveBanners)
        {
            // Elements of another dispatcher are updated asynchronously on their own thread.
            if (fe.Dispatcher.CheckAccess())
            {
                Refresh(fe);
                continue;
            }

            _ = fe.Dispatcher.BeginInvoke(DispatcherPriority.Normal, () => Refresh(fe));
        }

        void Refresh(FrameworkElement fe)
        {
            // The list holds every keyed banner, so only those whose current key matches are
            // updated.
            if (!string.Equals(GetPersistKey(fe), persistKey, StringComparison.Ordinal))
            {
                return;
            }

            UpdateBannerVisibility(fe);
        }
    }

    private static void PruneLiveBannersLocked()
    {
        LivePersistentBanners.RemoveAll(w => !w.TryGetTarget(out _));
    }
}
