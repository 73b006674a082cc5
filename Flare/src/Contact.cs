/*
 * Holds a fixed privacy notice about a user's mobile number, plus P/Invoke declarations for user32
 * and kernel32 functions. The declarations cover window creation, the message loop, low-level and
 * WinEvent hooks, hotkeys, foreground-window queries and memory status, together with the structs
 * and callback delegates those signatures marshal.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Flare
{
    /// <summary>
    /// String literals concatenated in a const initializer are folded at compile time, so
    /// MobileNotice is a single constant string.
    /// </summary>
    internal static class ContactPrivacy
    {
        internal const string MobileNotice =
            "Your mobile number is confidential and used only for support, " +
            "including helping verify your identity when you contact us. " +
            "It will never be sold or shared.";
    }
    /// <summary>
    /// These are signatures only, and each call goes straight to the Win32 function named in
    /// EntryPoint. CharSet.Unicode makes the marshaler pick the wide-character export for functions
    /// that take strings.
    /// </summary>
    internal static class Native
    {
        [DllImport("user32.dll", EntryPoint = "CreateWindowEx", CharSet = CharSet.Unicode)]
        internal static extern IntPtr CreateWindowEx(uint extended, string cls, string name, uint style,
            int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr parameter);
        [DllImport("user32.dll", EntryPoint = "DestroyWindow")]
        internal static extern bool DestroyWindow(IntPtr hwnd);
        /// <summary>
        /// Returns a positive value for an ordinary message, zero when WM_QUIT is retrieved and -1
        /// on error, so a loop that tests only for nonzero keeps running after a failure.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetMessage", CharSet = CharSet.Unicode)]
        internal static extern Int32 GetMessage(out WindowMessage message, IntPtr hwnd, uint min, uint max);
        [DllImport("user32.dll", EntryPoint = "TranslateMessage")]
        internal static extern bool TranslateMessage(ref WindowMessage message);
        [DllImport("user32.dll", EntryPoint = "DispatchMessage", CharSet = CharSet.Unicode)]
        internal static extern IntPtr DispatchMessage(ref WindowMessage message);
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        internal static extern bool SetForegroundWindow(IntPtr hwnd);
        /// <summary>
        /// The delegate passed here must stay referenced from managed code while the hook is
        /// installed. The garbage collector cannot see the native copy of the function pointer, so
        /// an unreferenced delegate can be collected while Windows still calls it.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowsHookEx", CharSet = CharSet.Unicode)]
        internal static extern IntPtr SetWindowsHookEx(Int32 id, MouseDelegate callback, IntPtr module, uint thread);
        [DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx")]
        internal static extern bool UnhookWindowsHookEx(IntPtr hook);
        /// <summary>
        /// A hook callback hands each event on through this call so later hooks in the chain still
        /// receive it.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "CallNextHookEx")]
        internal static extern IntPtr CallNextHookEx(IntPtr hook, Int32 code, UIntPtr message, IntPtr data);
        [DllImport("user32.dll", EntryPoint = "PostMessage")]
        internal static extern bool PostMessage(IntPtr hwnd, Int32 message, IntPtr wparam, IntPtr lparam);
        [DllImport("kernel32.dll", EntryPoint = "GetModuleHandle", CharSet = CharSet.Unicode)]
        internal static extern IntPtr GetModuleHandle(string name);
        [DllImport("user32.dll", EntryPoint = "RegisterHotKey")]
        internal static extern bool RegisterHotKey(IntPtr hwnd, Int32 id, uint modifiers, uint key);
        [DllImport("user32.dll", EntryPoint = "UnregisterHotKey")]
        internal static extern bool UnregisterHotKey(IntPtr hwnd, Int32 id);
        /// <summary>
        /// The same lifetime rule applies here: the WinEventDelegate must stay referenced until
        /// UnhookWinEvent succeeds.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWinEventHook")]
        internal static extern IntPtr SetWinEventHook(uint min, uint max, IntPtr module,
            WinEventDelegate callback, uint process, uint thread, uint flags);
        [DllImport("user32.dll", EntryPoint = "UnhookWinEvent")]
        internal static extern bool UnhookWinEvent(IntPtr hook);
        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        internal static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        internal static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        /// <summary>
        /// Copies at most length minus one characters plus a terminator into the builder, so the
        /// builder's capacity must be at least length.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowText", CharSet = CharSet.Unicode)]
        internal static extern Int32 GetWindowText(IntPtr hwnd, StringBuilder title, Int32 length);
        [DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx")]
        internal static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);
        /// <summary>
        /// Field order matches the native MEMORYSTATUSEX layout, and the default sequential struct
        /// layout preserves that order.
        /// </summary>
        internal struct MemoryStatus
        {
            /// <summary>
            /// Must be set to the struct's size in bytes before GlobalMemoryStatusEx is called, or
            /// the call fails.
            /// </summary>
            public UInt32 length;
            public UInt32 load;
            public UInt64 totalPhysical;
            public UInt64 availablePhysical;
            public UInt64 totalPage;
            public UInt64 availablePage;
            public UInt64 totalVirtual;
            public UInt64 availableVirtual;
            public UInt64 availableExtendedVirtual;
        }
        /// <summary>
        /// Hook callback shape: the hook code, the message identifier and a pointer to the event
        /// data.
        /// </summary>
        internal delegate IntPtr MouseDelegate(Int32 code, UIntPtr message, IntPtr data);
        internal delegate void WinEventDelegate(IntPtr hook, uint ev, IntPtr hwnd,
            Int32 objectId, Int32 childId, uint threadId, uint time);
        /// <summary>
        /// Mirrors the native MSG structure that GetMessage fills and that TranslateMessage and
        /// DispatchMessage take by reference.
        /// </summary>
        internal struct WindowMessage
        {
            public IntPtr hwnd;
            public uint message;
            public UIntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public Int32 x;
            public Int32 y;
            public uint privateData;
        }
    }
}
