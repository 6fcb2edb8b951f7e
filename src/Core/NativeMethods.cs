/*
 * Declares the Win32 calls for hooking, input, key state and system parameters, with their
 * constants and struct layouts. It also builds INPUT values stamped with the injected marker.
 * MouseHookManager and ButtonMapper send through Send, and the hook recognises its own events by
 * that marker.
 */
using System.Runtime.InteropServices;

namespace ClickForge.Core;

/// <summary>
/// The Win32 calls of the mouse hook and the button mapper, and nothing else.
/// </summary>
internal static class NativeMethods
{
    /// <summary>dwExtraInfo of every event that ClickForge sends, so that its hook lets them pass.</summary>
    public static readonly IntPtr InjectedMarker = new(0x434C4B46);

    /// <summary>
    /// Win32 values for the hook type and for the mouse messages that HandleEvent maps.
    /// </summary>
    public const int WH_MOUSE_LL = 14;
    public const int WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202;
    public const int WM_RBUTTONDOWN = 0x0204, WM_RBUTTONUP = 0x0205;
    public const int WM_MBUTTONDOWN = 0x0207, WM_MBUTTONUP = 0x0208;
    public const int WM_MOUSEWHEEL = 0x020A, WM_XBUTTONDOWN = 0x020B, WM_XBUTTONUP = 0x020C, WM_MOUSEHWHEEL = 0x020E;

    /// <summary>
    /// The INPUT type tags and event flags that MouseInput and KeyInput set.
    /// </summary>
    public const uint INPUT_MOUSE = 0, INPUT_KEYBOARD = 1;
    public const uint MOUSEEVENTF_LEFTDOWN = 0x0002, MOUSEEVENTF_LEFTUP = 0x0004;
    public const uint MOUSEEVENTF_RIGHTDOWN = 0x0008, MOUSEEVENTF_RIGHTUP = 0x0010;
    public const uint MOUSEEVENTF_MIDDLEDOWN = 0x0020, MOUSEEVENTF_MIDDLEUP = 0x0040;
    public const uint MOUSEEVENTF_WHEEL = 0x0800, MOUSEEVENTF_HWHEEL = 0x1000;
    public const uint KEYEVENTF_KEYUP = 0x0002;

    /// <summary>
    /// SystemParametersInfo actions for the three-int threshold and acceleration array, and for the
    /// pointer speed of 1 to 20.
    /// </summary>
    public const uint SPI_GETMOUSE = 0x0003, SPI_SETMOUSE = 0x0004;
    public const uint SPI_GETMOUSESPEED = 0x0070, SPI_SETMOUSESPEED = 0x0071;

    public delegate IntPtr LowLevelMouseProc(int nCode, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Field order and types follow the native struct that lParam points to, so PtrToStructure can
    /// read it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MSLLHOOKSTRUCT
    {
        public int X, Y;
        public uint MouseData, Flags, Time;
        public IntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        public int Dx, Dy;
        public uint MouseData, Flags, Time;
        public IntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        public ushort Vk, Scan;
        public uint Flags, Time;
        public IntPtr ExtraInfo;
    }

    /// <summary>
    /// Both members start at offset 0, so the union takes the size of its larger member,
    /// MOUSEINPUT, as the native INPUT does.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT Mouse;
        [FieldOffset(0)] public KEYBDINPUT Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        public uint Type;
        public InputUnion U;

        /// <summary>
        /// mouseData is cast unchecked so a negative wheel delta such as -120 keeps its bit
        /// pattern.
        /// </summary>
        public static INPUT MouseInput(uint flags, int mouseData = 0) => new()
        {
            Type = INPUT_MOUSE,
            U = new InputUnion { Mouse = new MOUSEINPUT { Flags = flags, MouseData = unchecked((uint)mouseData), ExtraInfo = InjectedMarker } }
        };

        /// <summary>
        /// Scan stays 0, so the virtual-key code alone names the key.
        /// </summary>
        public static INPUT KeyInput(int vk, bool up) => new()
        {
            Type = INPUT_KEYBOARD,
            U = new InputUnion { Keyboard = new KEYBDINPUT { Vk = (ushort)vk, Flags = up ? KEYEVENTF_KEYUP : 0, ExtraInfo = InjectedMarker } }
        };
    }

    public static void Send(INPUT[] inputs)
    {
        // An empty array, such as an empty shortcut gives, sends nothing.
        if (inputs.Length > 0)
            SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
    }

    /// <summary>
    /// SendInput needs cbSize to match the native INPUT size, hence Marshal.SizeOf&lt;INPUT&gt;().
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int vKey);

    /// <summary>
    /// SetLastError lets Start read the failure code through Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern IntPtr SetWindowsHookEx(int idHook, LowLevelMouseProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    public static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Passing null returns the handle of the running executable, which SetWindowsHookEx takes as
    /// hMod.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr GetModuleHandle(string? lpModuleName);

    /// <summary>
    /// Three overloads for pvParam: an int written back by SPI_GETMOUSESPEED, a three-int array for
    /// SPI_GETMOUSE and SPI_SETMOUSE, and a plain value for SPI_SETMOUSESPEED.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref int pvParam, uint fWinIni);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SystemParametersInfo(uint uiAction, uint uiParam, int[] pvParam, uint fWinIni);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SystemParametersInfo(uint uiAction, uint uiParam, IntPtr pvParam, uint fWinIni);
}
