using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace GarleDex.Core.Network;

/// <summary>
/// Keeps listening sockets from being inherited by child processes (helpers, updaters), which
/// would otherwise hold the port open after the engine stops.
/// </summary>
public static class SocketHandleGuard
{
    private const uint HandleFlagInherit = 0x1;

    public static void DisableInheritance(Socket socket)
    {
        ArgumentNullException.ThrowIfNull(socket);
        if (!OperatingSystem.IsWindows())
            return; // .NET opens sockets with close-on-exec elsewhere.
        SetHandleInformation(socket.Handle, HandleFlagInherit, 0);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetHandleInformation(IntPtr handle, uint mask, uint flags);
}
