using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Flare {
/// <summary>
/// Flare.exe: "--maintenance" is the SYSTEM task; "--launch --source name" opens one request and
/// exits; no arguments is the logon task, the resident with the tray icon and the keyboard shortcut.
/// </summary>
static class Program {
    internal static string Root { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Flare"); } }
    static volatile int shortcut;
    /// <summary>The registered function key's number; 0 while keyboard launch is off, including
    /// where user32 is missing or another program holds the key.</summary>
    internal static int ShortcutNumber { get { return shortcut; } }
    internal static string ShortcutName { get { return LaunchKeys.Name(shortcut); } }

    [STAThread]
    static int Main(string[] args) {
        if (Array.IndexOf(args, "--maintenance") >= 0) return MachineLifecycle.Maintain();
        AppBranding.Configure(null, AppBranding.Argument(args));
        if (MachineLifecycle.CutoverBlocked() || MachineLifecycle.CheckLaunch(null)) return 1;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (Array.IndexOf(args, "--launch") >= 0) {
            int at = Array.IndexOf(args, "--source");
            // The source travels with the evidence, so only a short plain name is taken.
            string source = at >= 0 && at + 1 < args.Length && Regex.IsMatch(args[at + 1], "^[a-z0-9-]{1,32}$") ? args[at + 1] : "launch";
            Application.Run(new RequestForm(source, new List<Activity>(), CaptureScreen(), new List<ReplayFrame>()));
            return 0;
        }
        bool first;
        using (Mutex single = new Mutex(true, @"Local\FlareResident", out first)) {
            if (!first) return 0;
            using (Resident resident = new Resident()) Application.Run(resident);
        }
        return 0;
    }

    /// <summary>The whole desktop as JPEG, or null when the screen cannot be read (locked, none).</summary>
    internal static byte[] CaptureScreen() {
        try {
            Rectangle area = SystemInformation.VirtualScreen;
            using (Bitmap bitmap = new Bitmap(area.Width, area.Height)) {
                using (Graphics graphics = Graphics.FromImage(bitmap)) graphics.CopyFromScreen(area.Location, Point.Empty, area.Size);
                using (MemoryStream output = new MemoryStream()) { bitmap.Save(output, ImageFormat.Jpeg); return output.ToArray(); }
            }
        } catch { return null; }
    }

    /// <summary>
    /// The logon-task process. It keeps the recent activity and replay frames on the UI thread,
    /// where the request form reads and clears them.
    /// </summary>
    sealed class Resident : ApplicationContext {
        const int ActivityLimit = 100, FrameLimit = 12;
        static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
        readonly List<Activity> activity = new List<Activity>();
        readonly List<ReplayFrame> frames = new List<ReplayFrame>();
        readonly NotifyIcon tray = new NotifyIcon();
        readonly Control ui = new Control();
        readonly Recorder recorder;
        RequestForm open;

        internal Resident() {
            ui.CreateControl();
            tray.Text = "Flare";
            tray.Icon = AppBranding.WindowIcon();
            tray.ContextMenuStrip = new ContextMenuStrip();
            tray.ContextMenuStrip.Items.Add("Send a flare", null, delegate { Launch("tray"); });
            tray.Visible = true;
            AppBranding.Changed += BrandingChanged;
            recorder = new Recorder(this);
            AppBranding.Start();
            if (!RequesterStore.ValidEmail(RequesterStore.Load().email)) new WelcomeForm(null).Show();
            // Updates left over from a receipt closed while offline go out now.
            QuietFollowUp.Run(delegate { OptionalUpdateOutbox.DrainCurrent(); });
        }

        void Post(MethodInvoker work) { try { if (!ui.IsDisposed) ui.BeginInvoke(work); } catch (InvalidOperationException) { } }

        void BrandingChanged() {
            recorder.Rebind();
            Post(delegate { Icon old = tray.Icon; tray.Icon = AppBranding.WindowIcon(); if (old != null) old.Dispose(); });
        }

        /// <summary>One request window at a time; asking again brings it forward.</summary>
        void Launch(string source) {
            if (open != null && !open.IsDisposed) { open.Activate(); return; }
            AppBranding.Refresh();
            Trim();
            RequestForm form = new RequestForm(source, activity, CaptureScreen(), frames);
            form.FormClosed += delegate { if (ReferenceEquals(open, form)) open = null; };
            open = form;
            form.Show();
            try { Native.SetForegroundWindow(form.Handle); } catch { form.Activate(); }
        }

        void Keep(Activity entry, ReplayFrame frame) {
            activity.Add(entry);
            if (frame != null && frame.image != null) frames.Add(frame);
            Trim();
        }
        void Trim() {
            string cutoff = DateTime.UtcNow.Subtract(Window).ToString("o");
            activity.RemoveAll(delegate(Activity entry) { return string.CompareOrdinal(entry.time, cutoff) < 0; });
            frames.RemoveAll(delegate(ReplayFrame frame) { return string.CompareOrdinal(frame.time, cutoff) < 0; });
            if (activity.Count > ActivityLimit) activity.RemoveRange(0, activity.Count - ActivityLimit);
            if (frames.Count > FrameLimit) frames.RemoveRange(0, frames.Count - FrameLimit);
        }

        protected override void Dispose(bool disposing) {
            if (disposing) { AppBranding.Changed -= BrandingChanged; recorder.Dispose(); tray.Visible = false; tray.Dispose(); ui.Dispose(); }
            base.Dispose(disposing);
        }

        /// <summary>
        /// A thread with its own message loop for the shortcut and the two hooks (foreground window
        /// changes, clicks). Without user32 the first call throws and all of it stays off.
        /// </summary>
        sealed class Recorder : IDisposable {
            const int HotKey = 1, MouseLowLevel = 14, LeftDown = 0x0201, WmHotKey = 0x0312, WmQuit = 0x0012, WmRebind = 0x8001;
            const uint ForegroundEvent = 3, Alt = 0x1, Ctrl = 0x2, NoRepeat = 0x4000, F1 = 0x70;
            readonly Resident owner;
            readonly int self = Process.GetCurrentProcess().Id;
            // Held in fields so the collector keeps the delegates alive while native code calls them.
            Native.MouseDelegate mouse;
            Native.WinEventDelegate focus;
            IntPtr window, mouseHook, focusHook;
            int lastFrame;

            internal Recorder(Resident owner) {
                this.owner = owner;
                new Thread(Run) { IsBackground = true, Name = "Flare shortcut and activity" }.Start();
            }

            void Run() {
                try {
                    IntPtr module = Native.GetModuleHandle(null);
                    // A message-only window (parent HWND_MESSAGE) receives the shortcut.
                    window = Native.CreateWindowEx(0, "STATIC", "Flare", 0, 0, 0, 0, 0, new IntPtr(-3), IntPtr.Zero, module, IntPtr.Zero);
                    if (window == IntPtr.Zero) return;
                    Register();
                    mouseHook = Native.SetWindowsHookEx(MouseLowLevel, mouse = Click, module, 0);
                    focusHook = Native.SetWinEventHook(ForegroundEvent, ForegroundEvent, IntPtr.Zero, focus = Foreground, 0, 0, 0);
                    Native.WindowMessage message;
                    while (Native.GetMessage(out message, IntPtr.Zero, 0, 0) > 0) {
                        if (message.message == WmHotKey) owner.Post(delegate { owner.Launch("shortcut"); });
                        else if (message.message == WmRebind) Register();
                        Native.TranslateMessage(ref message);
                        Native.DispatchMessage(ref message);
                    }
                } catch { }
                finally {
                    shortcut = 0;
                    try {
                        if (focusHook != IntPtr.Zero) Native.UnhookWinEvent(focusHook);
                        if (mouseHook != IntPtr.Zero) Native.UnhookWindowsHookEx(mouseHook);
                        if (window != IntPtr.Zero) Native.DestroyWindow(window);
                    } catch { }
                }
            }

            /// <summary>Registers the branding's key with Ctrl + Alt; a key another program holds
            /// leaves keyboard launch off.</summary>
            void Register() {
                if (shortcut != 0) { Native.UnregisterHotKey(window, HotKey); shortcut = 0; }
                int number = LaunchKeys.Number(AppBranding.Current.windowsLaunchKey);
                if (number > 0 && Native.RegisterHotKey(window, HotKey, Ctrl | Alt | NoRepeat, (uint)(F1 + number - 1))) shortcut = number;
            }

            IntPtr Click(int code, UIntPtr message, IntPtr data) {
                if (code >= 0 && message.ToUInt64() == LeftDown) try { Note("click", Native.GetForegroundWindow()); } catch { }
                return Native.CallNextHookEx(mouseHook, code, message, data);
            }
            void Foreground(IntPtr hook, uint ev, IntPtr hwnd, int objectId, int childId, uint thread, uint time) {
                try { Note("focus", hwnd); } catch { }
            }

            /// <summary>
            /// Notes what the user is doing, skipping Flare's own windows. At most one frame every
            /// three seconds; the capture runs on the pool so the hook returns at once.
            /// </summary>
            void Note(string kind, IntPtr hwnd) {
                uint process;
                Native.GetWindowThreadProcessId(hwnd, out process);
                if (process == 0 || process == self) return;
                StringBuilder title = new StringBuilder(256);
                Native.GetWindowText(hwnd, title, title.Capacity);
                bool picture = kind == "click" && unchecked(Environment.TickCount - lastFrame) >= 3000;
                if (picture) lastFrame = Environment.TickCount;
                Activity entry = new Activity { time = DateTime.UtcNow.ToString("o"), kind = kind, title = title.ToString(), app = "" };
                ThreadPool.QueueUserWorkItem(delegate {
                    try { using (Process owning = Process.GetProcessById((int)process)) entry.app = owning.ProcessName; } catch { }
                    ReplayFrame frame = picture ? new ReplayFrame { time = entry.time, image = CaptureScreen() } : null;
                    owner.Post(delegate { owner.Keep(entry, frame); });
                });
            }

            internal void Rebind() { try { if (window != IntPtr.Zero) Native.PostMessage(window, WmRebind, IntPtr.Zero, IntPtr.Zero); } catch { } }
            public void Dispose() { try { if (window != IntPtr.Zero) Native.PostMessage(window, WmQuit, IntPtr.Zero, IntPtr.Zero); } catch { } }
        }
    }
}
}
