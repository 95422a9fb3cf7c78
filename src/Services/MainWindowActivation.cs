/*
 * Marks the app's main window with a window property, and later finds and brings forward that
 * marked window for a given process id. Register must be called on the handle first. Find walks
 * all top-level windows and stops at the first one owned by the process whose property equals 1.
 * TryActivate repeats the owner and mark check on that handle before showing and focusing it.
 */
using System;
using System.Runtime.InteropServices;

namespace PeldaRel.Services;

// Свойство окна доказывает принадлежность процессу; неизвестную копию нельзя активировать по заголовку.
internal static class MainWindowActivation
{
    private const string Marker = "FenteTo.MainWindow.20261021";
    private delegate bool EnumWindow(IntPtr hwnd, IntPtr state);

    [DllImport("user32.dll", EntryPoint = "SetProp", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetProp(IntPtr hwnd, string name, IntPtr value);
    [DllImport("user32.dll", EntryPoint = "GetProp", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetProp(IntPtr hwnd, string name);
    [DllImport("user32.dll", EntryPoint = "EnumWindows")]
    private static extern bool EnumWindows(EnumWindow callback, IntPtr state);
    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);
    [DllImport("user32.dll", EntryPoint = "IsIconic")]
    private static extern bool IsIconic(IntPtr hwnd);
    [DllImport("user32.dll", EntryPoint = "ShowWindowAsync")]
    private static extern bool ShowWindowAsync(IntPtr hwnd, int command);
    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool SetForegroundWindow(IntPtr hwnd);

    /// <summary>
    /// A zero handle returns false without calling SetProp. Otherwise the result is SetProp's own
    /// success flag.
    /// </summary>
    internal static bool Register(IntPtr hwnd) => hwnd != IntPtr.Zero && SetProp(hwnd, Marker, (IntPtr)1);

    internal static IntPtr Find(int processId)
    {
        IntPtr found = IntPtr.Zero;
        EnumWindows((hwnd, _) =>
        {
            GetWindowThreadProcessId(hwnd, out uint owner);
            // Returning true continues the enumeration. A window of the right process without the
            // mark, or with another value, is skipped.
            if ((int)owner != processId || GetProp(hwnd, Marker) != 1) return true;
            found = hwnd;
            return false;
        }, IntPtr.Zero);
        return found;
    }

    internal static bool TryActivate(int processId)
    {
        IntPtr hwnd = Find(processId);
        if (hwnd == IntPtr.Zero) return false;
        GetWindowThreadProcessId(hwnd, out uint owner);
        if ((int)owner != processId || GetProp(hwnd, Marker) != 1) return false;
        // Command 9 restores a minimized window; command 5 shows it at its current size and
        // position.
        ShowWindowAsync(hwnd, IsIconic(hwnd) ? 9 : 5);
        SetForegroundWindow(hwnd);
        return true;
    }
}
