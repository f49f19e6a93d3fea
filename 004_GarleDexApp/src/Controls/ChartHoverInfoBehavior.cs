/*
 * Attached properties that give any element a delayed hover popup built from title, description
 * and metrics text. A change to any of the four public properties runs one callback. That callback
 * creates a per-element HoverController when the title or description is non-blank, removes it
 * when both are blank, and otherwise only refreshes the delay. The controller starts a
 * DispatcherTimer on mouse enter. On the tick it checks HoverDelayPolicy and opens a ToolTip it
 * builds itself. A static field tracks the controller whose popup is open, so opening a new popup
 * closes the previous one. Leaving the element, pressing the mouse, hiding, unloading, or
 * deactivating, moving, minimizing or hiding the host window all close the popup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace GarleDex.App.Controls
{
    public static class ChartHoverInfoBehavior
    {
        /// <summary>
        /// Title and Description decide whether a controller exists; all four public properties
        /// share the same change callback.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.RegisterAttached(
                "Title",
                typeof(string),
                typeof(ChartHoverInfoBehavior),
                new PropertyMetadata(string.Empty, OnContentPropertyChanged));

        public static readonly DependencyProperty DescriptionProperty =
            DependencyProperty.RegisterAttached(
                "Description",
                typeof(string),
                typeof(ChartHoverInfoBehavior),
                new PropertyMetadata(string.Empty, OnContentPropertyChanged));

        /// <summary>
        /// Optional text shown under a divider; the two-character sequence backslash plus n in it
        /// becomes a line break.
        /// </summary>
        public static readonly DependencyProperty MetricsMeaningProperty =
            DependencyProperty.RegisterAttached(
                "MetricsMeaning",
                typeof(string),
                typeof(ChartHoverInfoBehavior),
                new PropertyMetadata(string.Empty, OnContentPropertyChanged));

        /// <summary>
        /// Any value is stored here and only clamped when the timer interval is set, so 0.1 becomes
        /// 0.5 s and 100 becomes 30 s.
        /// </summary>
        public static readonly DependencyProperty DelaySecondsProperty =
            DependencyProperty.RegisterAttached(
                "DelaySeconds",
                typeof(double),
                typeof(ChartHoverInfoBehavior),
                new PropertyMetadata(HoverDelayPolicy.DefaultDelaySeconds, OnContentPropertyChanged));

        /// <summary>
        /// Private slot holding the element's controller, so each element has at most one and later
        /// property changes can find it.
        /// </summary>
        private static readonly DependencyProperty ControllerProperty =
            DependencyProperty.RegisterAttached(
                "Controller",
                typeof(HoverController),
                typeof(ChartHoverInfoBehavior),
                new PropertyMetadata((PropertyChangedCallback?)null));

        public static string GetTitle(DependencyObject obj)
            => (string)obj.GetValue(TitleProperty);

        public static void SetTitle(DependencyObject obj, string value)
            => obj.SetValue(TitleProperty, value);

        public static string GetDescription(DependencyObject obj)
            => (string)obj.GetValue(DescriptionProperty);

        public static void SetDescription(DependencyObject obj, string value)
            => obj.SetValue(DescriptionProperty, value);

        public static string GetMetricsMeaning(DependencyObject obj)
            => (string)obj.GetValue(MetricsMeaningProperty);

        public static void SetMetricsMeaning(DependencyObject obj, string value)
            => obj.SetValue(MetricsMeaningProperty, value);

        public static double GetDelaySeconds(DependencyObject obj)
            => (double)obj.GetValue(DelaySecondsProperty);

        public static void SetDelaySeconds(DependencyObject obj, double value)
            => obj.SetValue(DelaySecondsProperty, value);

        /// <summary>
        /// Targets that are not FrameworkElements are ignored because the controller needs their
        /// mouse, visibility and unload events. MetricsMeaning on its own never creates a
        /// controller.
        /// </summary>
        private static void OnContentPropertyChanged(
            DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement element)
                return;

            bool hasContent =
                !string.IsNullOrWhiteSpace(GetTitle(element))
                || !string.IsNullOrWhiteSpace(GetDescription(element));

            var controller = (HoverController?)element.GetValue(ControllerProperty);
            if (hasContent && controller is null)
            {
                controller = new HoverController(element);
                element.SetValue(ControllerProperty, controller);
            }
            else if (!hasContent && controller is not null)
            {
                // Detach runs before the slot is cleared so the element's handlers and any open
                // popup do not outlive the controller.
                controller.Detach();
                element.ClearValue(ControllerProperty);
            }
            else
            {
                // Reached when a controller exists and content is still present, so only the delay
                // may have changed, or when there is no controller and nothing to do.
                controller?.UpdateDelay();
            }
        }

        private sealed class HoverController
        {
            /// <summary>
            /// Controller whose popup is open, if any; ShowPopup closes it before opening another,
            /// so at most one popup from this behavior is open at a time.
            /// </summary>
            private static HoverController? _activeController;

            private readonly FrameworkElement _element;
            private readonly DispatcherTimer _timer;
            /// <summary>
            /// Created on first show and reused afterwards; only its content and placement are
            /// rebuilt each time.
            /// </summary>
            private ToolTip? _toolTip;
            /// <summary>
            /// Window whose events are subscribed while a popup is open, kept so the same handlers
            /// can be removed later.
            /// </summary>
            private Window? _hookedWindow;

            public HoverController(FrameworkElement element)
            {
                _element = element;

                // Turns off the element's ordinary tooltip so it does not show alongside this
                // popup.
                ToolTipService.SetIsEnabled(_element, false);

                // The interval comes from DelaySeconds here and is read again on every mouse
                // enter.
                _timer = new DispatcherTimer(
                    DispatcherPriority.Normal,
                    element.Dispatcher)
                {
                    Interval = TimeSpan.FromSeconds(
                        HoverDelayPolicy.ClampDelaySeconds(GetDelaySeconds(element)))
                };
                _timer.Tick += OnTimerTick;

                _element.MouseEnter += OnMouseEnter;
                _element.MouseLeave += OnMouseLeave;
                // The preview event reaches this element before its children, so a press on a
                // child that handles the event still closes the popup.
                _element.PreviewMouseDown += OnMouseDown;
                _element.IsVisibleChanged += OnElementVisibilityChanged;
                _element.Unloaded += OnUnloaded;
            }

            /// <summary>
            /// Called by the property callback and on each mouse enter, so a DelaySeconds change
            /// takes effect by the next hover.
            /// </summary>
            public void UpdateDelay()
            {
                _timer.Interval = TimeSpan.FromSeconds(
                    HoverDelayPolicy.ClampDelaySeconds(GetDelaySeconds(_element)));
            }

            /// <summary>
            /// Closes any popup, stops the timer and releases the window hooks before dropping the
            /// element subscriptions.
            /// </summary>
            public void Detach()
            {
                DismissPopup();

                _element.MouseEnter -= OnMouseEnter;
                _element.MouseLeave -= OnMouseLeave;
                _element.PreviewMouseDown -= OnMouseDown;
                _element.IsVisibleChanged -= OnElementVisibilityChanged;
                _element.Unloaded -= OnUnloaded;
            }

            private void OnMouseEnter(object? sender, MouseEventArgs e)
            {
                UpdateDelay();
                // Stop then Start restarts the countdown, so entering again waits the full delay.
                _timer.Stop();
                _timer.Start();
            }

            private void OnMouseLeave(object? sender, MouseEventArgs e)
            {
                DismissPopup();
            }

            private void OnMouseDown(object? sender, MouseButtonEventArgs e)
            {
                DismissPopup();
            }

            private void OnElementVisibilityChanged(object? sender, DependencyPropertyChangedEventArgs e)
            {
                if (e.NewValue is bool isVisible && !isVisible)
                    DismissPopup();
            }

            private void OnUnloaded(object? sender, RoutedEventArgs e)
            {
                DismissPopup();
            }

            private void OnTimerTick(object? sender, EventArgs e)
            {
                // Stopping on the first tick makes the timer one-shot; it only runs again after
                // another mouse enter.
                _timer.Stop();

                Window? host = Window.GetWindow(_element);
                // The state is checked again when the timer fires because the pointer or window
                // may have changed during the delay. With no host window, host visibility counts
                // as true and minimized as false, so only the element's own state decides.
                if (!HoverDelayPolicy.ShouldTrigger(
                    _element.IsMouseOver,
                    _element.IsVisible,
                    host?.IsVisible != false,
                    host?.WindowState == WindowState.Minimized))
                {
                    return;
                }

                ShowPopup(host);
            }

            private void ShowPopup(Window? host)
            {
                string title = ChartHoverInfoBehavior.GetTitle(_element);
                string description = ChartHoverInfoBehavior.GetDescription(_element);
                // A null value is treated as empty before the escape sequence is replaced.
                string metricsMeaning = (ChartHoverInfoBehavior.GetMetricsMeaning(_element) ?? string.Empty)
                    .Replace("\\n", Environment.NewLine, StringComparison.Ordinal);

                // Covers content that was cleared between the mouse enter and the tick.
                if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(description))
                    return;

                // The width caps make long text wrap instead of stretching the popup.
                var panel = new StackPanel { MaxWidth = 330 };

                var titleText = new TextBlock
                {
                    Text = title,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 300,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // A resource reference lets the text follow a theme brush change while the popup
                // is open.
                titleText.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextPrimary");
                panel.Children.Add(titleText);

                if (!string.IsNullOrWhiteSpace(description))
                {
                    var descriptionText = new TextBlock
                    {
                        Text = description,
                        TextWrapping = TextWrapping.Wrap
                    };
                    descriptionText.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextSecondary");
                    panel.Children.Add(descriptionText);
                }

                if (!string.IsNullOrWhiteSpace(metricsMeaning))
                {
                    var divider = new Border
                    {
                        Height = 1,
                        Margin = new Thickness(0, 8, 0, 8)
                    };
                    divider.SetResourceReference(Border.BackgroundProperty, "Brush.Divider");
                    panel.Children.Add(divider);

                    var metricsText = new TextBlock
                    {
                        Text = metricsMeaning,
                        TextWrapping = TextWrapping.Wrap
                    };
                    metricsText.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextPrimary");
                    panel.Children.Add(metricsText);
                }

                // Closes another element's popup first so the two never overlap.
                if (_activeController is not null && !ReferenceEquals(_activeController, this))
                    _activeController.DismissPopup();

                // Tall charts place the tooltip at the pointer; compact cards show it below themselves.
                bool isTallElement = _element.ActualHeight > 220d;

                _toolTip ??= new ToolTip { StaysOpen = true };
                _toolTip.Placement = isTallElement
                    ? PlacementMode.Mouse
                    : PlacementMode.Bottom;
                // For example, an element 300 px tall opens the popup at the pointer, 18 px lower,
                // while one 120 px tall opens it under the element with a 6 px gap.
                _toolTip.VerticalOffset = isTallElement ? 18 : 6;
                _toolTip.PlacementTarget = _element;
                _toolTip.Content = panel;

                // Window hooks are attached before opening so that host deactivation, movement,
                // minimizing or hiding closes the popup.
                HookWindow(host);
                _activeController = this;
                _toolTip.IsOpen = true;
            }

            private void HookWindow(Window? host)
            {
                // The same window, including null for both, needs no change. Otherwise the old
                // handlers are removed before the new window is subscribed, so handlers never pile
                // up.
                if (ReferenceEquals(_hookedWindow, host))
                    return;

                UnhookWindow();

                if (host is null)
                    return;

                _hookedWindow = host;
                _hookedWindow.Deactivated += OnHostDeactivated;
                _hookedWindow.StateChanged += OnHostStateChanged;
                _hookedWindow.LocationChanged += OnHostMoved;
                _hookedWindow.IsVisibleChanged += OnHostVisibilityChanged;
            }

            private void UnhookWindow()
            {
                if (_hookedWindow is null)
                    return;

                _hookedWindow.Deactivated -= OnHostDeactivated;
                _hookedWindow.StateChanged -= OnHostStateChanged;
                _hookedWindow.LocationChanged -= OnHostMoved;
                _hookedWindow.IsVisibleChanged -= OnHostVisibilityChanged;
                _hookedWindow = null;
            }

            private void OnHostDeactivated(object? sender, EventArgs e) => DismissPopup();

            private void OnHostMoved(object? sender, EventArgs e) => DismissPopup();

            /// <summary>
            /// StateChanged also fires for maximize and restore; only minimize closes the popup.
            /// </summary>
            private void OnHostStateChanged(object? sender, EventArgs e)
            {
                if (_hookedWindow?.WindowState == WindowState.Minimized)
                    DismissPopup();
            }

            private void OnHostVisibilityChanged(object? sender, DependencyPropertyChangedEventArgs e)
            {
                if (e.NewValue is bool isVisible && !isVisible)
                    DismissPopup();
            }

            /// <summary>
            /// Each step tolerates an already closed state, so every event path can call this
            /// repeatedly. The static field is cleared only when it points here, so another
            /// element's open popup stays registered.
            /// </summary>
            private void DismissPopup()
            {
                _timer.Stop();
                UnhookWindow();
                if (_toolTip is not null)
                    _toolTip.IsOpen = false;
                if (ReferenceEquals(_activeController, this))
                    _activeController = null;
            }
        }
    }
}
