/*
 * Win32 declarations and small helpers. They cover global hotkey registration, live key-state
 * polling, lookup of the foreground window, its thread and focus, the clipboard sequence, window
 * class and attributes, process token queries, and synthetic keyboard input. Both structs are laid
 * out to match the native memory structures they are passed as.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace MixVoice;

/// <summary>Minimal Win32 surface used by the on-demand application.</summary>
static class Native
{
    /// <summary>
    /// Mirrors GUITHREADINFO. Win32 requires Size to hold the struct's byte size before the call,
    /// and the last four ints are the caret rectangle.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct GuiInfo
    {
        public int Size;
        public uint Flags;
        public IntPtr Active;
        public IntPtr Focus;
        public IntPtr Capture;
        public IntPtr MenuOwner;
        public IntPtr MoveSize;
        public IntPtr Caret;
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    // Must be a real 64-bit INPUT: the first four fields have padding before the SendInput union.
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    internal struct Input
    {
        [FieldOffset(0)] public uint Type;
        /// <summary>
        /// Keyboard union fields: virtual key at 8, scan code at 10 and flags at 12. The undeclared
        /// bytes at 16 hold the event time and stay zero, and the extra-info pointer sits at 24.
        /// </summary>
        [FieldOffset(8)] public ushort Key;
        [FieldOffset(10)] public ushort Scan;
        [FieldOffset(12)] public uint Flags;
        [FieldOffset(24)] public UIntPtr Extra;
    }

    /// <summary>
    /// Modifier flags for RegisterHotKey; MOD_NOREPEAT stops the hotkey from repeating while it is
    /// held.
    /// </summary>
    internal const uint MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_NOREPEAT = 0x4000, VK_SPACE = 0x20;

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool RegisterHotKey(IntPtr window, int id, uint mods, uint key);

    [DllImport("user32.dll")]
    internal static extern bool UnregisterHotKey(IntPtr window, int id);

    // Key state is a live poll: GetKeyState only reflects the calling thread's input queue.
    [DllImport("user32.dll")]
    internal static extern short GetAsyncKeyState(int key);

    /// <summary>
    /// GetAsyncKeyState sets the high bit, making the short negative, while the key is down.
    /// </summary>
    internal static bool Held(int key) { return GetAsyncKeyState(key) < 0; }
    /// <summary>
    /// Checks Shift (0x10), Ctrl (0x11), Alt (0x12) and the left and right Windows keys (0x5B,
    /// 0x5C).
    /// </summary>
    internal static bool ModifiersHeld() { return Held(0x10) || Held(0x11) || Held(0x12) || Held(0x5b) || Held(0x5c); }

    [DllImport("user32.dll")]
    internal static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    internal static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);

    [DllImport("user32.dll")]
    internal static extern bool GetGUIThreadInfo(uint thread, ref GuiInfo info);

    [DllImport("user32.dll")]
    internal static extern uint GetClipboardSequenceNumber();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern int GetClassName(IntPtr window, StringBuilder name, int length);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    internal static extern IntPtr GetWindowLongPtr(IntPtr window, int index);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern IntPtr OpenProcess(uint rights, bool inherit, uint id);

    [DllImport("kernel32.dll")]
    internal static extern bool CloseHandle(IntPtr handle);

    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool OpenProcessToken(IntPtr process, uint rights, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool GetTokenInformation(IntPtr token, int info, IntPtr data, int size, out int needed);

    [DllImport("advapi32.dll")]
    internal static extern IntPtr GetSidSubAuthorityCount(IntPtr sid);

    /// <summary>
    /// Returns a pointer to the requested sub-authority value, and the count function returns a
    /// pointer to the count byte; both must be dereferenced.
    /// </summary>
    [DllImport("advapi32.dll")]
    internal static extern IntPtr GetSidSubAuthority(IntPtr sid, uint index);

    /// <summary>
    /// The size argument must be the byte size of Input, which is 40 here.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern uint SendInput(uint count, Input[] input, int size);
}
