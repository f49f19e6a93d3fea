using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Extensions.Logging;
using GarleDex.Core.Configuration;

namespace GarleDex.App.Services;

/// <summary>
/// Puts one window's native backdrop material behind its transparent client area: the DWM system
/// backdrop (Mica, Acrylic) on Windows 11 22H2 and later, the legacy accent blur on Windows 10,
/// plus the dark caption and corner geometry that go with it.
/// </summary>
public sealed class WindowBackdropController
{
    private const int BackdropNone = 1;
    private const int BackdropMica = 2;
    private const int BackdropAcrylic = 3;
    private const int WcaAccentPolicy = 19;
    private const int AccentDisabled = 0;
    private const int AccentEnableBlurBehind = 3;

    private readonly Window _window;
    private readonly ILogger _logger;

    public WindowBackdropController(Window window, ILogger logger)
    {
        _window = window;
        _logger = logger;
    }

    /// <summary>True once the window has a native handle (after SourceInitialized) on Windows.</summary>
    public bool IsReady => OperatingSystem.IsWindows() && Handle != IntPtr.Zero;

    private IntPtr Handle => new WindowInteropHelper(_window).Handle;

    /// <summary>The system backdrop attribute arrived in build 22621; the accent blur works from Windows 10.</summary>
    public static BackdropSupport DetectSupport()
    {
        if (!OperatingSystem.IsWindows())
        {
            return default;
        }

        var systemBackdrop = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22621);
        return new BackdropSupport(systemBackdrop, systemBackdrop, OperatingSystem.IsWindowsVersionAtLeast(10));
    }

    /// <summary>Returns false when DWM rejects the material, so the caller keeps the window opaque.</summary>
    public bool Apply(BackdropKind kind, bool isDark, WindowCornerStyle corner)
    {
        if (!IsReady)
        {
            return false;
        }

        var hwnd = Handle;
        DwmInterop.TrySetImmersiveDarkMode(hwnd, isDark);
        if (DwmInterop.SupportsCornerPreference)
        {
            // DWMWCP_DEFAULT 0, DWMWCP_DONOTROUND 1, DWMWCP_ROUND 2.
            DwmInterop.TrySetAttribute(hwnd, DwmInterop.DwmwaWindowCornerPreference, corner switch
            {
                WindowCornerStyle.Rounded => 2,
                WindowCornerStyle.Square => 1,
                _ => 0,
            });
        }

        // The material shows only where WPF paints nothing, so the render target goes transparent
        // while a material is on.
        if (HwndSource.FromHwnd(hwnd)?.CompositionTarget is { } target)
        {
            target.BackgroundColor = kind == BackdropKind.None ? SystemColors.WindowColor : Colors.Transparent;
        }

        bool ok = kind switch
        {
            BackdropKind.Mica => SetSystemBackdrop(hwnd, BackdropMica) && SetAccent(hwnd, AccentDisabled),
            BackdropKind.Acrylic => SetSystemBackdrop(hwnd, BackdropAcrylic) && SetAccent(hwnd, AccentDisabled),
            BackdropKind.Blur => SetAccent(hwnd, AccentEnableBlurBehind),
            _ => ClearBackdrop(hwnd),
        };

        if (!ok)
        {
            _logger.LogDebug("Backdrop {Kind} was rejected by the window manager.", kind);
        }

        return ok;
    }

    private static bool SetSystemBackdrop(IntPtr hwnd, int type) =>
        DwmInterop.TryExtendFrame(hwnd, true)
        && DwmInterop.TrySetAttribute(hwnd, DwmInterop.DwmwaSystemBackdropType, type);

    private static bool ClearBackdrop(IntPtr hwnd)
    {
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22621))
        {
            DwmInterop.TrySetAttribute(hwnd, DwmInterop.DwmwaSystemBackdropType, BackdropNone);
        }

        DwmInterop.TryExtendFrame(hwnd, false);
        return SetAccent(hwnd, AccentDisabled);
    }

    /// <summary>The undocumented accent policy behind the Windows 10 blur.</summary>
    private static bool SetAccent(IntPtr hwnd, int state)
    {
        var policy = new AccentPolicy { AccentState = state };
        var size = Marshal.SizeOf<AccentPolicy>();
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(policy, buffer, false);
            var data = new WindowCompositionAttributeData { Attribute = WcaAccentPolicy, Data = buffer, SizeOfData = size };
            return SetWindowCompositionAttribute(hwnd, ref data) != 0;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AccentPolicy
    {
        public int AccentState;
        public int AccentFlags;
        public int GradientColor;
        public int AnimationId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WindowCompositionAttributeData
    {
        public int Attribute;
        public IntPtr Data;
        public int SizeOfData;
    }

    [DllImport("user32.dll")]
    private static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref WindowCompositionAttributeData data);
}
