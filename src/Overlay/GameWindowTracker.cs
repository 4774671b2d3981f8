/*
 * Holds the Win32 side of game window handling. WindowsGameWindowOps implements IGameWindowOps for
 * GameWindowSizer: it reads a window's outer rectangle, border insets, normal state and DPI, and
 * moves the window. GameWindowTracker follows the game's main window through a GameProcessTree
 * rooted at the launched process, or through a fixed handle. Callers attach first and then call
 * Poll repeatedly; Ended is raised once the tree has no live process or the fixed window is
 * destroyed. Native gathers the P/Invoke declarations and helpers for window rectangles, monitor
 * DPI, process snapshots and process liveness.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SolvoVel.Overlay {
    /// <summary>
    /// Đọc và đặt cửa sổ game qua Win32.
    /// </summary>
    internal sealed class WindowsGameWindowOps : IGameWindowOps {
        /// <summary>
        /// Shared instance; the class keeps no state.
        /// </summary>
        public static readonly WindowsGameWindowOps Instance = new WindowsGameWindowOps();

        public bool TryRead(IntPtr hwnd, out GameWindowState state) {
            state = default(GameWindowState);
            if (!Native.IsWindow(hwnd) || !Native.IsWindowVisible(hwnd)) return false;
            bool minimized = Native.IsIconic(hwnd);
            var outer = Native.WindowRect(hwnd);
            var origin = new Native.POINT();
            // ClientToScreen on (0,0) gives the client's top-left on screen, so subtracting the
            // outer corner gives the side and top insets: outer Left 100 with client X 108 gives
            // left 8.
            if (outer.IsEmpty || !Native.ClientToScreen(hwnd, ref origin)) return false;
            int left = origin.X - outer.Left;
            int top = origin.Y - outer.Top;
            // thu nhỏ hoặc khung lạ → bỏ qua.
            if (minimized || left < 0 || top < 0 || left * 2 >= outer.Width || top >= outer.Height) return false;
            int bottom = left; // mặc định viền dưới bằng viền bên
            Native.RECT cr;
            // The client height is trusted only when the client width matches the outer width
            // minus two side borders within 1 pixel; then outer 1296x759 with top 31 and client
            // 1280x720 gives bottom 759-31-720 = 8.
            if (Native.GetClientRect(hwnd, out cr) && Math.Abs((cr.Right - cr.Left) - (outer.Width - 2 * left)) <= 1) {
                int d = outer.Height - top - (cr.Bottom - cr.Top);
                if (d >= 0) bottom = d;
            }
            var frame = new FrameInsets(left, top, left, bottom);
            // Normal means not maximized and having both WS_CAPTION bits; a window missing either,
            // such as a borderless one, is not normal.
            bool normal = !Native.IsZoomed(hwnd) && (Native.GetWindowLong(hwnd, Native.GWL_STYLE) & Native.WS_CAPTION) == Native.WS_CAPTION;
            // DPI comes from the screen that Screen.FromRectangle picks for the outer rectangle.
            state = new GameWindowState(normal, outer, frame, Native.ScreenDpi(Screen.FromRectangle(outer)));
            // The read also fails unless the client size derived by GameWindowState is positive in
            // both dimensions.
            return state.Client.Width > 0 && state.Client.Height > 0;
        }

        public void Move(IntPtr hwnd, Rectangle r) {
            // Sets the outer rectangle without changing z-order or activating the window.
            Native.SetWindowPos(hwnd, IntPtr.Zero, r.X, r.Y, r.Width, r.Height,
                Native.SWP_NOZORDER | Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER);
        }

        public System.Collections.Generic.IReadOnlyList<ScreenArea> Screens() {
            var list = new System.Collections.Generic.List<ScreenArea>(Screen.AllScreens.Length);
            // Order follows Screen.AllScreens, and GameWindowSizer's tie-break prefers earlier
            // entries.
            foreach (var s in Screen.AllScreens) list.Add(new ScreenArea(s.WorkingArea, Native.ScreenDpi(s)));
            return list;
        }
    }

    /// <summary>
    /// Theo dõi cửa sổ game qua cây tiến trình mà game khởi chạy. Khớp PID cho đúng cửa sổ, kể cả hai cửa sổ cùng tiêu đề.
    /// </summary>
    public sealed class GameWindowTracker : IDisposable {
        private readonly GameProcessTree _tree;
        /// <summary>
        /// Process passed to AttachProcess; Detach disposes it.
        /// </summary>
        private Process _root;
        private bool _attached;
        /// <summary>
        /// Selects fixed-handle mode, where _fixedPid, read once at attach, is the only owning
        /// process.
        /// </summary>
        private bool _fixed;
        private int _fixedPid;
        private IntPtr _hwnd;
        /// <summary>
        /// Earliest time the next tree refresh and window search may run.
        /// </summary>
        private DateTime _nextSearch;

        public GameWindowTracker() : this(WindowsProcessSource.Instance) { }

        internal GameWindowTracker(IProcessSource source) {
            _tree = new GameProcessTree(source);
        }

        public IntPtr Window { get { return _hwnd; } }

        public bool Attached { get { return _attached; } }

        /// <summary>
        /// Reads the live state on each call; false with no window.
        /// </summary>
        public bool Minimized { get { return _hwnd != IntPtr.Zero && Native.IsIconic(_hwnd); } }

        /// <summary>
        /// Báo khi game kết thúc hoặc cửa sổ theo dõi bị đóng.
        /// </summary>
        public event Action Ended;

        /// <summary>
        /// Theo dõi cây tiến trình (trường hợp phổ biến).
        /// </summary>
        public void AttachProcess(Process p) {
            // The tracker takes ownership of p and disposes it on the next attach, Detach or
            // Dispose.
            AttachPid(p.Id, p);
        }

        /// <summary>
        /// Bắt đầu theo dõi cây tiến trình từ PID (và giờ khởi chạy nếu có).
        /// </summary>
        internal void AttachPid(int pid, Process owner = null) {
            // Detach runs first, so a previous owner is disposed and the tree cleared before
            // reuse.
            Detach();
            _root = owner;
            _attached = true;
            // The start time, or null when it can't be read, goes to the tree with the pid.
            _tree.Reset(pid, TryGetStartTime(owner));
            // MinValue makes the first Poll search at once.
            _nextSearch = DateTime.MinValue;
        }

        /// <summary>
        /// Giờ khởi chạy của tiến trình; null nếu không đọc được.
        /// </summary>
        private static long? TryGetStartTime(Process owner) {
            if (owner == null) return null;
            // Process.StartTime throws when the process has exited or can't be queried, so any
            // failure becomes null; ToFileTimeUtc yields the 100-nanosecond FILETIME units that
            // ProcessInfo reports.
            try { return owner.StartTime.ToUniversalTime().ToFileTimeUtc(); }
            catch { return null; }
        }

        /// <summary>
        /// Theo dõi cố định một cửa sổ cho sẵn thay vì cây tiến trình.
        /// </summary>
        public void AttachWindow(IntPtr hwnd) {
            Detach();
            _attached = true;
            _fixed = true;
            _hwnd = hwnd;
            // OwnsPid compares against this pid for the whole attachment.
            _fixedPid = Native.WindowPid(hwnd);
        }

        public void Detach() {
            if (_root != null) _root.Dispose();
            _root = null;
            _attached = false;
            _fixed = false;
            _fixedPid = 0;
            _hwnd = IntPtr.Zero;
            _tree.Clear();
        }

        /// <summary>
        /// Cập nhật cửa sổ game; trả về true nếu đang có cửa sổ hiện hoặc thu nhỏ.
        /// </summary>
        public bool Poll() {
            if (!_attached) return false;
            if (_fixed) {
                // cửa sổ cố định: chỉ kiểm tra cửa sổ còn tồn tại.
                if (!Native.IsWindow(_hwnd)) { End(); return false; }
                return Native.IsWindowVisible(_hwnd) || Native.IsIconic(_hwnd);
            }
            // giữa các lần tìm chỉ kiểm tra cửa sổ đang có.
            if (DateTime.UtcNow < _nextSearch)
                return _hwnd != IntPtr.Zero && Native.IsWindow(_hwnd)
                    && (Native.IsWindowVisible(_hwnd) || Native.IsIconic(_hwnd));
            // Searches every 40 ms while no window is known, and every 500 ms once one is.
            _nextSearch = DateTime.UtcNow.AddMilliseconds(_hwnd == IntPtr.Zero ? 40 : 500);
            _tree.Refresh();
            if (!_tree.AnyAlive) { End(); return false; } // cả cây đã thoát
            // The current window is kept while it exists, is visible or minimized, and its pid is
            // still in the tree.
            if (_hwnd != IntPtr.Zero && Native.IsWindow(_hwnd)
                && (Native.IsWindowVisible(_hwnd) || Native.IsIconic(_hwnd))
                && _tree.Contains(Native.WindowPid(_hwnd))) return true;
            // Otherwise the largest qualifying window replaces it, or zero when none qualifies
            // yet.
            _hwnd = FindLargestWindow();
            return _hwnd != IntPtr.Zero;
        }

        /// <summary>
        /// Ngừng theo dõi rồi báo sự kiện Ended.
        /// </summary>
        private void End() {
            // Detach runs before the event, so handlers see the tracker already detached, and an
            // attach made inside a handler stands.
            Detach();
            // Handlers run synchronously on the thread that called Poll.
            if (Ended != null) Ended();
        }

        /// <summary>
        /// Cửa sổ có thuộc tiến trình đang theo dõi không.
        /// </summary>
        public bool OwnsWindow(IntPtr hwnd) {
            return hwnd != IntPtr.Zero && OwnsPid(Native.WindowPid(hwnd));
        }

        internal bool OwnsPid(int pid) {
            // In tree mode any pid of the tree counts.
            if (!_fixed) return _tree.Contains(pid);
            return pid == _fixedPid; // chỉ cửa sổ được đăng ký
        }

        public Rectangle ClientRect {
            // Read live on each access; Empty when no window is tracked.
            get { return _hwnd == IntPtr.Zero ? Rectangle.Empty : Native.ClientRectOnScreen(_hwnd); }
        }

        public Rectangle WindowRect {
            get { return _hwnd == IntPtr.Zero ? Rectangle.Empty : Native.WindowRect(_hwnd); }
        }

        /// <summary>
        /// Picks the visible, unowned top-level window of a tree process with the largest client
        /// area, skipping clients under 200x150; for example, a 1280x720 window beats an 800x600
        /// one from the same tree. Ties keep the first window enumerated.
        /// </summary>
        private IntPtr FindLargestWindow() {
            IntPtr best = IntPtr.Zero;
            long bestArea = 0;
            Native.EnumWindows((h, l) => {
                if (!Native.IsWindowVisible(h)) return true;
                // Owned windows, such as dialogs, are skipped so popups are never chosen.
                if (Native.GetWindow(h, 4 /*GW_OWNER*/) != IntPtr.Zero) return true;
                if (!_tree.Contains(Native.WindowPid(h))) return true;
                var r = Native.ClientRectOnScreen(h);
                if (r.Width < 200 || r.Height < 150) return true;
                long area = (long)r.Width * r.Height;
                if (area > bestArea) { bestArea = area; best = h; }
                return true;
            }, IntPtr.Zero);
            return best;
        }

        public void Dispose() {
            // Disposing only detaches, so Ended is not raised.
            Detach();
        }
    }

    /// <summary>
    /// P/Invoke declarations for user32, gdi32, shcore and kernel32, plus helpers that turn their
    /// results into System.Drawing types or tuples.
    /// </summary>
    internal static class Native {
        [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern bool IsZoomed(IntPtr hWnd); // cửa sổ ở max
        [DllImport("user32.dll")] public static extern IntPtr GetMenu(IntPtr hWnd);
        [DllImport("user32.dll", SetLastError = true)] public static extern bool SetMenu(IntPtr hWnd, IntPtr menu);
        [DllImport("user32.dll")] public static extern bool DrawMenuBar(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern IntPtr GetWindow(IntPtr hWnd, uint cmd);
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern uint GetDpiForWindow(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int key);
        [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT p);
        [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hWnd, out RECT r);
        [DllImport("user32.dll")] public static extern bool GetClientRect(IntPtr hWnd, out RECT r);
        [DllImport("user32.dll")] public static extern bool ClientToScreen(IntPtr hWnd, ref POINT p);
        [DllImport("user32.dll")] public static extern int GetWindowLong(IntPtr hWnd, int index);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] public static extern bool ReleaseCapture();
        [DllImport("user32.dll")] public static extern IntPtr SendMessage(IntPtr hWnd, int msg, nint w, nint l);
        [DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern int ReleaseDC(IntPtr hWnd, IntPtr dc);
        [DllImport("gdi32.dll")] public static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] public static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")] public static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
        [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr obj);
        [DllImport("user32.dll")]
        public static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr dst, ref POINT pptDst,
            ref SIZE psize, IntPtr src, ref POINT pptSrc, int crKey, ref BLENDFUNCTION blend, int flags);

        [DllImport("shcore.dll")]
        private static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint x, out uint y);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(POINT point, uint flags);

        // Chụp danh sách tiến trình để dựng cây PID.
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool Process32FirstW(IntPtr snap, ref PROCESSENTRY32 e);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool Process32NextW(IntPtr snap, ref PROCESSENTRY32 e);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);

        // Giờ khởi chạy và trạng thái sống của tiến trình.
        [DllImport("kernel32.dll")] private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll")] private static extern bool GetProcessTimes(IntPtr h, out long creation,
            out long exit, out long kernel, out long user);
        [DllImport("kernel32.dll")] private static extern uint WaitForSingleObject(IntPtr h, uint ms);

        private const uint TH32CS_SNAPPROCESS = 0x2;
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        private const uint SYNCHRONIZE = 0x00100000;
        private const uint WAIT_TIMEOUT = 0x102;

        public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        public const int WS_EX_TOPMOST = 0x8;
        public const int WS_EX_TRANSPARENT = 0x20;
        public const int WS_EX_TOOLWINDOW = 0x80;
        public const int WS_EX_LAYERED = 0x80000;
        public const int WS_EX_NOACTIVATE = 0x08000000;
        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HTCAPTION = 2;
        public const int WM_MOUSEACTIVATE = 0x21;
        public const int MA_NOACTIVATE = 3; // không kích hoạt cửa sổ khi bấm
        public const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10;
        public const uint SWP_SHOWWINDOW = 0x40;
        public const uint SWP_NOOWNERZORDER = 0x200;
        public const uint SWP_ASYNCWINDOWPOS = 0x4000;
        public const uint GW_HWNDPREV = 3;
        public const int GWL_STYLE = -16, GWL_EXSTYLE = -20;
        public const int WS_CAPTION = 0x00C00000;
        public const byte AC_SRC_OVER = 0, AC_SRC_ALPHA = 1;
        public const int ULW_ALPHA = 2;

        /// <summary>
        /// DPI hiệu dụng của màn hình qua 'GetDpiForMonitor' (shcore); lỗi thì trả 96.
        /// </summary>
        internal static int ScreenDpi(Screen screen) {
            const uint MDT_EFFECTIVE_DPI = 0;
            uint dx, dy;
            // Returns the horizontal effective DPI of the monitor nearest the screen's top-left
            // corner; a failing HRESULT or zero DPI falls back to 96.
            var pt = new POINT { X = screen.Bounds.Left, Y = screen.Bounds.Top };
            if (GetDpiForMonitor(MonitorFromPoint(pt, 2 /*MONITOR_DEFAULTTONEAREST*/), (int)MDT_EFFECTIVE_DPI, out dx, out dy) != 0
                || dx == 0) return 96;
            return (int)dx;
        }

        /// <summary>
        /// Chụp danh sách tiến trình: từng cặp (pid, pid cha).
        /// </summary>
        public static System.Collections.Generic.List<System.ValueTuple<int, int>> ProcessSnapshot() {
            var list = new System.Collections.Generic.List<System.ValueTuple<int, int>>();
            IntPtr snap = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
            // Both a null handle and INVALID_HANDLE_VALUE mean failure, and an empty list is
            // returned.
            if (snap == IntPtr.Zero || snap == new IntPtr(-1)) return list;
            try {
                // dwSize must be set before Process32FirstW; Marshal.SizeOf accounts for the
                // pointer field, which changes the size between 32- and 64-bit processes.
                var e = new PROCESSENTRY32 { dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32)) };
                if (!Process32FirstW(snap, ref e)) return list;
                // Each entry is added as (pid, parent pid), and the snapshot handle is closed on
                // every path.
                do list.Add(((int)e.th32ProcessID, (int)e.th32ParentProcessID));
                while (Process32NextW(snap, ref e));
            } finally { CloseHandle(snap); }
            return list;
        }

        /// <summary>
        /// Đọc giờ khởi chạy của tiến trình và nó còn sống không.
        /// </summary>
        public static bool ProcessInfo(int pid, out long created, out bool alive) {
            created = 0;
            alive = false;
            // Non-positive pids return false without opening anything.
            if (pid <= 0) return false;
            // SYNCHRONIZE lets the zero-timeout wait below test the handle; limited query rights
            // suffice for GetProcessTimes.
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION | SYNCHRONIZE, false, pid);
            // không mở được (vd thiếu quyền)
            if (h == IntPtr.Zero) return false;
            try {
                long exit, kernel, user;
                // created is a FILETIME value in 100-nanosecond units, comparable with
                // TryGetStartTime.
                if (!GetProcessTimes(h, out created, out exit, out kernel, out user)) return false;
                // A process handle becomes signaled when the process exits, so WAIT_TIMEOUT from a
                // zero wait means it is still running; any other result counts as exited.
                alive = WaitForSingleObject(h, 0) == WAIT_TIMEOUT;
                return true;
            } finally { CloseHandle(h); }
        }

        public static int WindowPid(IntPtr hWnd) {
            uint pid;
            // The thread id result is discarded; only the pid is returned.
            GetWindowThreadProcessId(hWnd, out pid);
            return (int)pid;
        }

        public struct POINT { public int X, Y; }
        public struct SIZE { public int cx, cy; }
        public struct RECT { public int Left, Top, Right, Bottom;
            /// <summary>
            /// Converts edge coordinates into a width and height via Rectangle.FromLTRB.
            /// </summary>
            public Rectangle ToRectangle() { return Rectangle.FromLTRB(Left, Top, Right, Bottom); } }
        /// <summary>
        /// Pack 1 keeps the four bytes contiguous, as the native structure expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BLENDFUNCTION { public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; }
        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// Vùng client theo tọa độ màn hình.
        /// </summary>
        public static Rectangle ClientRectOnScreen(IntPtr hWnd) {
            RECT c;
            // Size comes from GetClientRect and position from mapping the client origin; if either
            // call fails, the result is Rectangle.Empty.
            if (!GetClientRect(hWnd, out c)) return Rectangle.Empty;
            POINT origin = new POINT();
            if (!ClientToScreen(hWnd, ref origin)) return Rectangle.Empty;
            return new Rectangle(origin.X, origin.Y, c.Right - c.Left, c.Bottom - c.Top);
        }

        public static Rectangle WindowRect(IntPtr hWnd) {
            RECT r;
            if (!GetWindowRect(hWnd, out r)) return Rectangle.Empty;
            return r.ToRectangle();
        }

        /// <summary>Đặt cửa sổ lên trên cùng, không kích hoạt (NOACTIVATE). move=false giữ nguyên vị trí và cỡ.</summary>
        public static void PlaceTopmost(IntPtr hWnd, Rectangle r, bool move = true) {
            // With move false, SWP_NOSIZE and SWP_NOMOVE make the call change only the z-order and
            // ignore r.
            SetWindowPos(hWnd, HWND_TOPMOST, r.X, r.Y, r.Width, r.Height,
                SWP_NOOWNERZORDER | SWP_NOACTIVATE | (move ? 0 : SWP_NOSIZE | SWP_NOMOVE));
        }

        /// <summary>
        /// Sequential Unicode layout matching the wide entry used by Process32FirstW and
        /// Process32NextW; szExeFile holds 260 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PROCESSENTRY32 {
            public uint dwSize, cntUsage, th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID, cntThreads, th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExeFile;
        }
    }
}
