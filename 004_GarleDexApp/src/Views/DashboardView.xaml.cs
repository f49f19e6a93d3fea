/*
 * Drives the dashboard's animation from one render-priority timer that steps five gauges, the
 * telemetry wave and the status dot's opacity pulse. Animation runs only while the view is loaded
 * and visible, its host window is visible and not minimized, and the session is not locked.
 * UpdateMotionState re-checks these conditions whenever any of them changes, and switches the view
 * model's live telemetry to match. The host window, the view model and the static session event
 * are each tracked, so re-attaching removes the old handlers first. When the engine goes from
 * stopped to running, the gauges get an ignition sweep.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using GarleDex.App.ViewModels;
using GarleDex.App.Controls;
using GarleDex.Core.Configuration;
using GarleDex.Core.Models;

namespace GarleDex.App.Views;

public partial class DashboardView : UserControl
{
    /// <summary>
    /// Ticks every 33 ms, or every 66 ms while the view model asks for minimized effects.
    /// </summary>
    private readonly DispatcherTimer _frameTimer;
    private long _lastFrameTimestamp;
    private double _pulseTime;
    /// <summary>
    /// Seconds collected in reduced mode, released as one gauge step once they reach 0.25.
    /// </summary>
    private double _lowPowerGaugeAccum;
    /// <summary>
    /// The previous IsEngineRunning value, used to detect the stopped-to-running edge.
    /// </summary>
    private bool _wasEngineRunning;
    private Window? _hostWindow;
    private DashboardViewModel? _attachedVm;
    private bool _isSessionLocked;
    /// <summary>
    /// SystemEvents.SessionSwitch is static and holds its handlers, so this flag adds the handler
    /// once and removes it on unload.
    /// </summary>
    private bool _isSessionHooked;

    public DashboardView()
    {
        InitializeComponent();
        _frameTimer = new DispatcherTimer(DispatcherPriority.Render, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(33)
        };
        _frameTimer.Tick += OnFrameTick;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        IsVisibleChanged += OnViewVisibilityChanged;
        DataContextChanged += OnDataContextChanged;
    }

    #region Lifecycle & binding

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        AttachWindow(Window.GetWindow(this));
        AttachViewModel(DataContext as DashboardViewModel);
        if (!_isSessionHooked)
        {
            SystemEvents.SessionSwitch += OnSessionSwitch;
            _isSessionHooked = true;
        }

        UpdateMotionState();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        StopFrameTimer();
        ApplyStatusPulseFrame(forceReset: true);
        DetachWindow();

        if (_isSessionHooked)
        {
            SystemEvents.SessionSwitch -= OnSessionSwitch;
            _isSessionHooked = false;
        }

        _attachedVm?.SetLiveTelemetryActive(false);
        DetachViewModel();
    }

    private void OnViewVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) =>
        UpdateMotionState();

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Before load, OnLoaded attaches the current DataContext itself.
        if (!IsLoaded)
        {
            return;
        }

        AttachViewModel(e.NewValue as DashboardViewModel);
        UpdateMotionState();
    }

    private void AttachWindow(Window? window)
    {
        if (ReferenceEquals(_hostWindow, window))
        {
            return;
        }

        DetachWindow();
        _hostWindow = window;
        if (_hostWindow is null)
        {
            return;
        }

        _hostWindow.StateChanged += OnHostStateChanged;
        _hostWindow.IsVisibleChanged += OnHostVisibilityChanged;
    }

    private void DetachWindow()
    {
        if (_hostWindow is null)
        {
            return;
        }

        _hostWindow.StateChanged -= OnHostStateChanged;
        _hostWindow.IsVisibleChanged -= OnHostVisibilityChanged;
        _hostWindow = null;
    }

    private void AttachViewModel(DashboardViewModel? vm)
    {
        if (ReferenceEquals(_attachedVm, vm))
        {
            return;
        }

        DetachViewModel();
        _attachedVm = vm;
        if (_attachedVm is null)
        {
            return;
        }

        // Seeding this from the current state means that attaching to an engine that is already
        // running fires no sweep.
        _wasEngineRunning = _attachedVm.IsEngineRunning;
        _attachedVm.PropertyChanged += OnViewModelPropertyChanged;
        _attachedVm.TelemetrySampleArrived += OnTelemetrySampleArrived;
        // The wave is filled with the view model's existing samples before live samples arrive.
        TelemetryWave.SetSamples(_attachedVm.GetInitialTelemetrySamples());
        if (IsLoaded)
        {
            ApplyStatusPulseFrame(forceReset: false);
        }
    }

    private void DetachViewModel()
    {
        if (_attachedVm is null)
        {
            return;
        }

        _attachedVm.PropertyChanged -= OnViewModelPropertyChanged;
        _attachedVm.TelemetrySampleArrived -= OnTelemetrySampleArrived;
        _attachedVm = null;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_attachedVm is null)
        {
            return;
        }

        // A null or empty property name means every property may have changed.
        var needsRedraw = string.IsNullOrEmpty(e.PropertyName) ||
                          e.PropertyName is nameof(DashboardViewModel.IsEngineRunning)
                              or nameof(DashboardViewModel.EngineState)
                              or nameof(DashboardViewModel.StatusPulseStyle)
                              or nameof(DashboardViewModel.MinimizeVisualEffects);
        if (!needsRedraw)
        {
            return;
        }

        var running = _attachedVm.IsEngineRunning;
        if (running && !_wasEngineRunning && IsLoaded && !_attachedVm.MinimizeVisualEffects
            && GaugeDetails.IsExpanded
            && AnimatedContentControl.MotionScale > 0)
        {
            TriggerAllGaugesIgnitionSweep();
        }

        _wasEngineRunning = running;
        _frameTimer.Interval = _attachedVm.MinimizeVisualEffects
            ? TimeSpan.FromMilliseconds(66)
            : TimeSpan.FromMilliseconds(33);
        // While the timer is stopped, the dot is forced to its idle frame.
        ApplyStatusPulseFrame(forceReset: !_frameTimer.IsEnabled);
    }

    private void OnHostStateChanged(object? sender, EventArgs e) => UpdateMotionState();

    private void OnHostVisibilityChanged(object? sender, DependencyPropertyChangedEventArgs e) =>
        UpdateMotionState();

    private void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        // Any other reason, including unlock, clears the flag. The motion update is queued on the
        // view's dispatcher.
        _isSessionLocked = e.Reason is SessionSwitchReason.SessionLock;
        Dispatcher.BeginInvoke(UpdateMotionState);
    }

    private void OnTelemetrySampleArrived(object? sender, NetworkTelemetrySample sample) =>
        TelemetryWave.AddSample(sample);

    private void UpdateMotionState()
    {
        // Example: minimizing the host window yields false, which stops the timer, resets the dot
        // and pauses live telemetry.
        var shouldAnimate = IsLoaded
                            && IsVisible
                            && !_isSessionLocked
                            && _hostWindow is { IsVisible: true } host
                            && host.WindowState != WindowState.Minimized;

        _attachedVm?.SetLiveTelemetryActive(shouldAnimate);

        if (shouldAnimate)
        {
            if (!_frameTimer.IsEnabled)
            {
                // Resetting the timestamp stops the first tick's delta from covering the time the
                // timer was stopped.
                _lastFrameTimestamp = Stopwatch.GetTimestamp();
                _frameTimer.Start();
            }

            ApplyStatusPulseFrame(forceReset: false);
        }
        else
        {
            StopFrameTimer();
            ApplyStatusPulseFrame(forceReset: true);
        }
    }

    private void StopFrameTimer()
    {
        if (_frameTimer.IsEnabled)
        {
            _frameTimer.Stop();
        }
    }

    private void TriggerAllGaugesIgnitionSweep()
    {
        LatencyGauge.TriggerIgnitionSweep();
        QueriesGauge.TriggerIgnitionSweep();
        BlockedGauge.TriggerIgnitionSweep();
        CacheHitGauge.TriggerIgnitionSweep();
        StabilityGauge.TriggerIgnitionSweep();
    }

    #endregion

    #region Status dot pulse animation

    private void ApplyStatusPulseFrame(bool forceReset)
    {
        // The dot is Off when forced, when MotionScale is 0, when no view model is attached or the
        // engine is stopped, or under minimized effects.
        var isIdle = forceReset || AnimatedContentControl.MotionScale == 0 || _attachedVm?.IsEngineRunning != true || _attachedVm.MinimizeVisualEffects;
        var style = isIdle ? StatusPulseStyle.Off : _attachedVm!.StatusPulseStyle;
        var frame = StatusPulseMath.Evaluate(style, _pulseTime);
        StatusDot.Opacity = frame.SurfaceOpacity;
    }

    private void OnFrameTick(object? sender, EventArgs e)
    {
        var now = Stopwatch.GetTimestamp();
        // The delta is clamped to between 0.005 and 0.15 seconds. For example, a 400 ms stall
        // counts as 0.15 s, so animations don't jump.
        var deltaSec = Math.Clamp((now - _lastFrameTimestamp) / (double)Stopwatch.Frequency, 0.005, 0.15);
        _lastFrameTimestamp = now;
        _pulseTime += deltaSec;

        var lowPower = _attachedVm?.MinimizeVisualEffects ?? false;
        var reduced = lowPower || AnimatedContentControl.MotionScale == 0;
        // With 66 ms ticks, three ticks sum to 0.198 s and return early. The fourth reaches 0.264
        // s, which is applied as one step. _pulseTime still advances on every tick.
        if (reduced)
        {
            _lowPowerGaugeAccum += deltaSec;
            if (_lowPowerGaugeAccum < 0.25)
            {
                return;
            }

            deltaSec = _lowPowerGaugeAccum;
            _lowPowerGaugeAccum = 0;
        }

        // Collapsed gauges are not stepped.
        if (GaugeDetails.IsExpanded)
        {
            LatencyGauge.StepFrame(deltaSec);
            QueriesGauge.StepFrame(deltaSec);
            BlockedGauge.StepFrame(deltaSec);
            CacheHitGauge.StepFrame(deltaSec);
            StabilityGauge.StepFrame(deltaSec);
        }

        TelemetryWave.StepFrame(deltaSec);

        // In reduced mode the dot stays at its idle frame.
        ApplyStatusPulseFrame(forceReset: reduced);
    }

    #endregion
}
