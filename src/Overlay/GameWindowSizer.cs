/*
 * Runs one game launch as a state machine driven by repeated Poll calls. Start arms it with the
 * launcher's work area. Poll waits until the reported window is in normal windowed state, then
 * Apply moves it onto the screen that overlaps the launcher most, using the placement loaded from
 * GameWindowSettings. For GuardTime afterwards, Poll reapplies at most MaxReapply times when the
 * client size drifts; through Guard and Done it samples the normal-state placement every
 * TrackInterval, and Stop saves the last sample. Window access and the clock come through
 * IGameWindowOps and the injected time function.
 */
using System;
using System.Drawing;

namespace SolvoVel.Overlay {
    /// <summary>
    /// Khi game vừa mở, đặt cửa sổ game lên màn hình trùng nhiều nhất với launcher rồi giãn ra cỡ đã lưu; nếu game tự đổi lại cỡ thì đặt lại. Game tự dựng cửa sổ trong lần chạy đầu, nên phải chờ nó về chế độ cửa sổ trước.
    /// </summary>
    internal sealed class GameWindowSizer {
        /// <summary>
        /// Start moves any phase to Waiting, Waiting goes to Guard or Done, Guard goes to Done, and
        /// Stop returns to Idle.
        /// </summary>
        private enum Phase {
            /// <summary>Không có gì.</summary>
            Idle,
            /// <summary>Chờ cửa sổ game về chế độ cửa sổ.</summary>
            Waiting,
            /// <summary>Đã đặt cỡ — canh game tự đổi cỡ lại để đặt lại.</summary>
            Guard,
            /// <summary>Xong — chỉ theo dõi cỡ người dùng đổi để ghi lại.</summary>
            Done
        };

        /// <summary>Số lần kích hoạt lại tối đa.</summary>
        internal const int MaxReapply = 2;

        /// <summary>
        /// Measured from _firstSeen; a window that stays fullscreen or minimized this long ends in
        /// Done without any placement.
        /// </summary>
        internal static readonly TimeSpan NormalWaitTimeout = TimeSpan.FromSeconds(30);
        internal static readonly TimeSpan GuardTime = TimeSpan.FromMinutes(3);
        internal static readonly TimeSpan TrackInterval = TimeSpan.FromMilliseconds(500);

        private readonly IGameWindowOps _ops;
        private readonly Func<DateTime> _now;
        private readonly string _dataDir;
        private Phase _phase = Phase.Idle;
        private Rectangle _launcherWork;
        private IntPtr _hwnd;
        private DateTime _firstSeen;
        private DateTime _guardUntil;
        private DateTime _nextTrack;
        /// <summary>
        /// Client size implied by the last applied rectangle; Guard compares the live client size
        /// against it.
        /// </summary>
        private Size _appliedClient;
        private int _reapplied;
        /// <summary>
        /// Latest normal-state placement seen; it stays null until a sample is taken, and then Stop
        /// saves nothing.
        /// </summary>
        private GameWindowSettings _last;

        public GameWindowSizer(string dataDir = null)
            : this(WindowsGameWindowOps.Instance, () => DateTime.UtcNow, dataDir) { }

        /// <summary>
        /// now should return UTC like the public constructor's clock, since every deadline here is
        /// compared against it.
        /// </summary>
        internal GameWindowSizer(IGameWindowOps ops, Func<DateTime> now, string dataDir) {
            _ops = ops;
            _now = now;
            _dataDir = dataDir;
        }

        internal bool Active => _phase == Phase.Waiting || _phase == Phase.Guard;
        internal Rectangle LastApplied { get; private set; }
        internal int ApplyCount { get; private set; }

        /// <summary>Bắt đầu cho một lần mở game; launcherWork là vùng làm việc của màn hình launcher.</summary>
        public void Start(Rectangle launcherWork) {
            _phase = Phase.Waiting;
            _launcherWork = launcherWork;
            // Clearing the handle makes the next Poll treat any window as new, which stamps
            // _firstSeen and starts the wait timeout.
            _hwnd = IntPtr.Zero;
            _reapplied = 0;
            _last = null;
            ApplyCount = 0;
            LastApplied = Rectangle.Empty;
        }

        /// <summary>
        /// Xem cửa sổ game trỏ đến. Nên gọi đều đặn trong khi chờ/chạy game; hàm tự hạ tốc khi đã xong.
        /// </summary>
        public void Poll(IntPtr hwnd) {
            // Zero handles are ignored, so the wait timeout does not start until a real window is
            // reported.
            if (_phase == Phase.Idle || hwnd == IntPtr.Zero) return;
            var now = _now();
            if (hwnd != _hwnd) {
                _hwnd = hwnd;
                // Cửa sổ mới (game dựng lại cửa sổ) → tính lại thời gian chờ.
                if (_phase == Phase.Waiting) _firstSeen = now;
            }
            // Once Done, calls inside TrackInterval return before reading the window at all.
            if (_phase == Phase.Done && now < _nextTrack) return;
            GameWindowState s;
            // A failed read skips everything, including the wait-timeout check.
            if (!_ops.TryRead(hwnd, out s)) return; // chưa đọc được; đợi lần sau
            switch (_phase) {
                case Phase.Waiting:
                    if (!s.Normal) {
                        // game còn toàn màn hình/thu nhỏ; quá thời gian chờ thì thôi.
                        if (now - _firstSeen >= NormalWaitTimeout) _phase = Phase.Done;
                        return;
                    }
                    Apply(hwnd, s);
                    _phase = Phase.Guard;
                    // Guarding lasts GuardTime from the first placement; reapplies do not extend
                    // it.
                    _guardUntil = now + GuardTime;
                    return;
                case Phase.Guard:
                    if (now >= _guardUntil) _phase = Phase.Done;
                    else if (_reapplied < MaxReapply && s.Normal && s.Client != _appliedClient
                             && GameWindowLayout.IsMovieSize(s.Client, s.Dpi)) {
                        _reapplied++;
                        Apply(hwnd, s);
                        return;
                    }
                    // Guard falls through to sampling, so placements are recorded while guarding
                    // too; a reapply returns early and skips this call's sample.
                    break;
            }
            // done — theo dõi cỡ người dùng đổi; cửa sổ về max/toàn màn hình → giữ cỡ cũ.
            if (now < _nextTrack) return;
            _nextTrack = now + TrackInterval;
            if (s.Normal) _last = new GameWindowSettings {
                WindowX = s.Outer.X, WindowY = s.Outer.Y,
                ClientWidth = s.Client.Width, ClientHeight = s.Client.Height, Dpi = s.Dpi
            };
        }

        /// <summary>Dừng và ghi lại cỡ đã thấy.</summary>
        public void Stop() {
            // Idle returns early, so a second Stop does not save again.
            if (_phase == Phase.Idle) return;
            _phase = Phase.Idle;
            _hwnd = IntPtr.Zero;
            _last?.Save(_dataDir);
            _last = null;
        }

        private void Apply(IntPtr hwnd, GameWindowState s) {
            var screens = _ops.Screens();
            if (screens.Count == 0) return;
            // Chọn màn hình trùng nhiều nhất với vùng làm việc của launcher; bằng nhau thì giữ màn hình trước.
            int best = 0;
            // Starting at -1 lets screen 0 win when nothing overlaps, and the strict > keeps the
            // earlier screen on ties: overlaps 0, 500, 500 pick index 1.
            long bestOverlap = -1;
            for (int i = 0; i < screens.Count; i++) {
                var o = Rectangle.Intersect(screens[i].Work, _launcherWork);
                long area = o.IsEmpty ? 0 : (long)o.Width * o.Height;
                if (area > bestOverlap) { bestOverlap = area; best = i; }
            }
            var saved = GameWindowSettings.Load(_dataDir);
            var r = GameWindowLayout.Place(screens, best, s.Frame, saved.Window, saved.Client, saved.Dpi ?? 0);
            _ops.Move(hwnd, r);
            // The frame size is subtracted from the outer rectangle: r of 1296x759 with a 16x39
            // frame gives a 1280x720 client.
            _appliedClient = new Size(r.Width - s.Frame.Width, r.Height - s.Frame.Height);
            LastApplied = r;
            ApplyCount++;
            _nextTrack = _now() + TrackInterval;
            LauncherLog.Write($"đặt cửa sổ game: client {s.Client.Width}x{s.Client.Height} -> {_appliedClient.Width}x{_appliedClient.Height}"
                              + $" tại ({r.X},{r.Y}), DPI {s.Dpi}, {(saved.Client != null ? "cỡ đã lưu" : "mặc định")}");
        }
    }
}
