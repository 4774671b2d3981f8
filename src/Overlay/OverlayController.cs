/*
 * Keeps a shot table, an aiming ruler and a title-bar toggle button lined up with a tracked game
 * window. One 60 ms timer drives Tick: it polls the tracker, reloads the table file about every
 * two seconds when its write time changes, reads the foreground window and the F8/Space keys, and
 * lets OverlayVisibility.Decide say which windows should show. Window events from GameWindowEvents
 * call FollowGame between ticks to move the toggle and ruler sooner, while Tick still decides what
 * is shown. The table form is made on first open, placed once from saved settings and saves its
 * position whenever it moves. When the tracker reports the game gone, everything is hidden, the
 * timer stops and GameEnded fires.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using System.Diagnostics;


namespace SolvoVel.Overlay
{
    /// <summary>
    /// The overlay's hub: two game-relative windows (ruler, quick-menu toggle) and one free window (the shot table).
    /// They change for different reasons, so each has its own state and its own tick. The tick reads game-window state
    /// only: it never touches the launcher's UI.
    /// </summary>
    public sealed class OverlayController : IDisposable
    {
        /// <summary>
        /// Passed to SetWindowPos so moving or restacking the toggle leaves its owner's place in
        /// the z-order alone and does not wait on other threads.
        /// </summary>
        private const uint SWP_NOOWNERZORDER = 0x0200;
        private const uint SWP_ASYNCWINDOWPOS = 0x4000;

        private readonly Brand _brand;
        private readonly Strings _s;
        private readonly OverlayTheme _theme;
        private readonly OverlaySettings _settings;
        private readonly string _tablePath;
        private readonly ProjectorMenu _projectorMenu;

        private readonly GameWindowTracker _tracker = new GameWindowTracker();
        private readonly GameWindowEvents _events = new GameWindowEvents();
        private readonly GameWindowSizer _sizer;
        internal bool FollowEventsEnabled { get; set; } = true;
        /// <summary>
        /// Set by Tick from the visibility decision and the F8 state and read by FollowToggle,
        /// including from event-driven follows between ticks; cleared when the game ends so late
        /// window events cannot show the toggle again.
        /// </summary>
        private bool _toggleAllowed;
        /// <summary>
        /// Only one timer drives everything; it keeps running while a game is attached or the table
        /// is open.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 60 };

        private ShotTable _table;
        /// <summary>
        /// Write time of the table file when it was last loaded, or DateTime.MinValue if it did not
        /// exist; ReloadTableIfChanged compares against it.
        /// </summary>
        private DateTime _tableStamp;
        private ShotTableForm? _tableForm;
        private RulerForm? _rulerForm;
        private ToggleButtonForm? _toggle;
        private bool _tableOpen;
        /// <summary>
        /// Once true, reopening the table keeps it wherever the user left it instead of placing it
        /// again.
        /// </summary>
        private bool _tablePlaced;
        /// <summary>
        /// Counts ticks between file checks: 33 ticks × 60 ms ≈ 2 s.
        /// </summary>
        private int _reloadTick;
        /// <summary>
        /// Toggled by an F8 press over the game; while true, the table, ruler and toggle stay
        /// hidden whatever the visibility decision says.
        /// </summary>
        private bool _quickHidden;
        /// <summary>
        /// F8 state seen on the previous tick, so that holding the key flips _quickHidden once
        /// rather than on every tick.
        /// </summary>
        private bool _f8Down;

        /// <summary>
        /// Set before <see cref="PrepareForDemo"/> and cleared after <see cref="RefreshForDemo"/>: the DPI scale to lay
        /// the overlay out with while it is painted into a demo bitmap.
        /// </summary>
        internal float? DemoDpiScale { get; set; }
        internal Rectangle TableBounds => _tableForm?.Bounds ?? Rectangle.Empty;
        internal Rectangle TableInputBounds => _tableForm?.InputBounds ?? Rectangle.Empty;
        internal Rectangle ToggleBounds => _toggle?.Bounds ?? Rectangle.Empty;
        internal IntPtr ToggleHandle => _toggle?.Handle ?? IntPtr.Zero;
        internal bool ToggleVisible => _toggle?.Visible ?? false;
        internal bool TableVisible => _tableForm?.Visible ?? false;
        internal Point WindUpPoint => _tableForm?.WindUpPoint ?? Point.Empty;
        internal double WindForDemo => _tableForm?.Wind ?? 0;
        internal void RefreshForDemo() => Tick();
        internal Point ResetPoint => _tableForm?.ResetPoint ?? Point.Empty;

        /// <summary>Force the three same-shape frames for the demo: table open (ruler, when on, follows).</summary>
        internal void PrepareForDemo()
        {
            // Clears any F8 or hidden state first, otherwise the demo frames could come out empty.
            _quickHidden = _f8Down = false;
            SetTableOpen(true);
        }

        /// <summary>The three overlay frames composed onto a screenshot of the game, for docs and website assets only.</summary>
        internal void DrawForDemo(Graphics g, Point origin)
        {
            var surfaces = new Form?[] { _tableForm, _toggle };
            foreach (var f in surfaces)
            {
                // Hidden or not yet created forms are skipped, so only what the user would see
                // ends up in the picture.
                if (f == null || !f.Visible) continue;
                using var bmp = new Bitmap(f.Width, f.Height);
                f.DrawToBitmap(bmp, new Rectangle(Point.Empty, f.Size));
                // Form positions are in screen coordinates; subtracting origin moves them into the
                // screenshot's coordinates.
                g.DrawImageUnscaled(bmp, f.Left - origin.X, f.Top - origin.Y);
            }
            if (_rulerForm != null && _rulerForm.Visible)
            {
                // The ruler is painted with the static RulerForm.Draw from its current size and
                // spec, not copied from the form like the other two.
                using var bmp = RulerForm.Draw(_rulerForm.Size, _table.Ruler, _theme);
                g.DrawImageUnscaled(bmp, _rulerForm.Left - origin.X, _rulerForm.Top - origin.Y);
            }
        }

        /// <summary>The shot table is open (user-requested).</summary>
        public event Action<bool>? TableOpenChanged;
        public bool TableOpen => _tableOpen;
        // Rulers default on
        public bool RulerOn => _settings.RulerOn ?? true;
        public bool GameAttached => _tracker.Attached;
        /// <summary>Fired when the watched game's window goes away: the launcher shuts its overlay down with the game.</summary>
        public event Action? GameEnded;

        /// <summary>Which of the overlay's independent elements is up, if any. See <see cref="OverlayVisibility"/>.</summary>
        internal OverlayMode Mode { get; private set; }

        internal void StepWindForDemo(int delta) => _tableForm?.StepWind(delta);

        internal bool AnyVisible =>
            (_tableForm?.Visible ?? false) ||
            (_rulerForm?.Visible ?? false) ||
            (_toggle?.Visible ?? false);

        /// <summary>
        /// The table is loaded here, before any timer or event can run, so _table is never null
        /// afterwards.
        /// </summary>
        public OverlayController(Brand brand, Strings strings, string? tablePath = null,
                                 string? dataDir = null, bool hideProjectorMenu = true)
        {
            _projectorMenu = new ProjectorMenu(hideProjectorMenu);
            _brand = brand;
            _s = strings;
            _theme = new OverlayTheme(brand);
            _settings = OverlaySettings.Load(dataDir);
            _sizer = new GameWindowSizer(dataDir);
            _tablePath = tablePath ?? ShotTable.DefaultPath(null);
            _table = LoadTable();

            // Window events and the timer can both trigger a follow; FollowEventsEnabled only
            // turns off the event path, and the timer path stays on.
            _timer.Tick += (_, _) => Tick();
            _tracker.Ended += OnGameEnded;
            // Event-driven screen follow, the timer tick stays as the fallback for whatever the events miss.
            _events.Changed += (_, _) => { if (FollowEventsEnabled) FollowGame(); };
        }

        private ShotTable LoadTable()
        {
            // If the file cannot be used, the returned table carries a LoadError; that error is
            // logged and the table is still used.
            var t = ShotTable.Load(_tablePath);
            if (t.LoadError != null) LauncherLog.Write("cong_thuc_ban.json không dùng được, dùng bảng mặc định: " + t.LoadError);
            // The stamp is taken right after loading, so a later change to the file is seen by the
            // next ReloadTableIfChanged.
            _tableStamp = File.Exists(_tablePath) ? File.GetLastWriteTimeUtc(_tablePath) : DateTime.MinValue;
            return t;
        }

        /// <summary>Track a game started as a child process.</summary>
        public void AttachGame(Process p, Rectangle? launcherWork = null)
        {
            _tracker.AttachProcess(p);
            // The sizer gets the launcher's work area, or else the primary screen's, or an empty
            // rectangle if there is no primary screen.
            _sizer.Start(launcherWork ?? Screen.PrimaryScreen?.WorkingArea ?? Rectangle.Empty);
            _projectorMenu.Start();
            EnsureToggle();
            _timer.Start();
        }

        /// <summary>
        /// Track a game we didn't start: e.g. the toolstore shortcut exits as soon as Steam takes the launch,
        /// so by the time we'd attach we are tracking its grandchild, which never showed us a window.
        /// </summary>
        internal void AttachWindow(IntPtr hwnd)
        {
            // Unlike AttachGame, the sizer and projector menu are not started here; the immediate
            // Tick shows the overlay without waiting for the first timer tick.
            _tracker.AttachWindow(hwnd);
            EnsureToggle();
            _timer.Start();
            Tick();
        }

        /// <summary>
        /// Runs when the tracker raises Ended. Everything is hidden before GameEnded fires, so the
        /// launcher sees a quiet overlay.
        /// </summary>
        private void OnGameEnded()
        {
            _sizer.Stop();
            _events.Watch(IntPtr.Zero);
            _toggleAllowed = false;
            _projectorMenu.Stop();
            _toggle?.Hide();
            _rulerForm?.Hide();
            _tableForm?.Hide();
            // Closing through SetTableOpen also resets the toggle's Active state and raises
            // TableOpenChanged(false).
            if (_tableOpen) SetTableOpen(false);
            // Stopped explicitly because SetTableOpen only stops it when the tracker is no longer
            // attached.
            _timer.Stop();
            GameEnded?.Invoke();
        }

        /// <summary>Toggle the on-demand table window.</summary>
        public void ToggleTable()
        {
            SetTableOpen(!_tableOpen);
        }
        public void SetTableOpen(bool open)
        {
            // Returns early so repeated calls with the same value never raise TableOpenChanged
            // twice.
            if (open == _tableOpen) return;
            _tableOpen = open;
            if (open)
            {
                if (_tableForm == null)
                {
                    _tableForm = new ShotTableForm(_table, _theme, _s) { RulerOn = RulerOn };
                    _tableForm.CloseClicked += () => SetTableOpen(false);
                    _tableForm.RulerClicked += ToggleRuler;
                    _tableForm.ResetClicked += ResetTablePosition;
                    // Every move is saved at once, so the next start restores the last spot.
                    _tableForm.Moved += _ => SaveTablePosition();
                }
                if (!_tablePlaced)
                {
                    PlaceTable();
                    _tablePlaced = true;
                }
                // The form is not shown here; the Tick below decides whether it may be visible
                // right now.
                _timer.Start();
            }
            else
            {
                _tableForm?.Hide();
                _rulerForm?.Hide();
                // The timer keeps running while a game is tracked, because the toggle and ruler
                // still need following.
                if (!_tracker.Attached) _timer.Stop();
            }
            if (_toggle != null) { _toggle.Active = open; _toggle.Invalidate(); }
            Tick();
            TableOpenChanged?.Invoke(open);
        }

        /// <summary>Turns the per-gun ruler on or off and remembers the choice.</summary>
        public void ToggleRuler()
        {
            // Flips the stored value, which may still be null: null reads as on, so the first
            // toggle stores false.
            _settings.RulerOn = !RulerOn;
            _settings.Save();
            if (_tableForm != null) { _tableForm.RulerOn = RulerOn; _tableForm.Invalidate(); }
            Tick();
        }

        private void PlaceTable()
        {
            // Every monitor's bounds are collected so PlaceTable can keep the table on some
            // screen.
            var bounds = Screen.AllScreens.Select(s => s.Bounds).ToList();
            // The saved position wins; if none, default to the table area below the ruler.
            var rect = _tracker.Poll()
                ? RulerLayout.TableArea(_tracker.ClientRect, _table.Ruler)
                : (Screen.PrimaryScreen?.WorkingArea ?? bounds[0]);
            var target = Screen.AllScreens.FirstOrDefault(
                s => s.DeviceName == _settings.TableMonitor);
            // The saved spot is restored against the monitor it was saved on; if that monitor is
            // gone, a null work area and 96 DPI are passed.
            var saved = _settings.RestorePosition(target?.WorkingArea, target == null ? 96 : Native.ScreenDpi(target));
            // The height passed here is 26, not the form's full height.
            _tableForm!.Location = RulerLayout.PlaceTable(saved, new Size(_tableForm.Width, 26), bounds, rect);
        }

        // Remembers where the table last was and on which monitor, so the next start restores it
        private void SaveTablePosition()
        {
            if (_tableForm == null) return;
            // The monitor is the one holding the table's top-left corner, and its DPI is saved
            // with the position so it can be scaled on restore.
            var screen = Screen.FromPoint(_tableForm.Location);
            _settings.RememberPosition(_tableForm.Location, screen.DeviceName,
                                       screen.WorkingArea, Native.ScreenDpi(screen));
            _settings.Save();
        }

        private void ResetTablePosition()
        {
            if (_tableForm == null) return;
            // While the game is minimized its client rectangle is not used, and the primary work
            // area is taken instead.
            var rect = _tracker.Poll() && !_tracker.Minimized
                ? RulerLayout.TableArea(_tracker.ClientRect, _table.Ruler)
                : (Screen.PrimaryScreen?.WorkingArea ?? Rectangle.Empty);
            // A null saved position and no screen list are passed, so only the default table area
            // decides the spot; the result is saved at once.
            _tableForm.Location = RulerLayout.PlaceTable(null, _tableForm.Size, Array.Empty<Rectangle>(), rect);
            SaveTablePosition();
        }

        private void Tick()
        {
            if (++_reloadTick >= 33) { _reloadTick = 0; ReloadTableIfChanged(); }                // ~2 s
            // Poll refreshes the tracker's window, rectangles and minimized state that the rest of
            // Tick reads.
            var found = _tracker.Poll();
            _projectorMenu.Poll(found ? _tracker.Window : IntPtr.Zero);
            if (found) _sizer.Poll(_tracker.Window);
            // Window events follow boundary changes; the poll above stays the fallback for whatever they miss.
            _events.Watch(found ? _tracker.Window : IntPtr.Zero);
            var fg = Native.GetForegroundWindow();
            // The launcher's own surface (a settings window, the table dragged out, a notifier) has the foreground: the
            // overlay stays visible.
            bool over_launcher = fg != IntPtr.Zero && Native.WindowPid(fg) == BrilaTroCompat.Compat.ProcessId;
            // Foreground windows of the launcher's own process count like the game's, so opening
            // launcher windows does not make the overlay vanish.
            bool over_game = found && _tracker.OwnsWindow(fg);
            // F8 in-game toggles hiding the overlay and putting it back
            bool f8 = (Native.GetAsyncKeyState(0x77) & 0x8000) != 0;
            // Reacts only on the press edge (down now, up last tick) and only while the game has
            // the foreground.
            if (over_game && f8 && !_f8Down) _quickHidden = !_quickHidden;
            // Recorded on every tick, even when not over the game, so a press made elsewhere and
            // held into the game does not toggle.
            _f8Down = f8;
            // Space held over the game hides the table while it is down
            bool space_passthrough = over_game && (Native.GetAsyncKeyState(0x20) & 0x8000) != 0;

            // The last argument treats either the launcher or the game owning the foreground as a
            // reason to keep the overlay up.
            var v = OverlayVisibility.Decide(_tableOpen, RulerOn, _tracker.Attached, found, found && _tracker.Minimized, over_launcher || _tracker.OwnsWindow(fg));
            Mode = v.Mode;
            _toggleAllowed = v.Toggle && !_quickHidden;
            FollowToggle();
            if (_tableForm != null)
            {
                // Passes the demo scale on every tick, also when it is null, so the table drops
                // demo layout once the property is cleared.
                _tableForm.SetDemoScale(DemoDpiScale);
                if (v.Table && !_quickHidden && !space_passthrough)
                {
                    if (!_tableForm.Visible) _tableForm.Show();
                    // Re-assert topmost so the table floats above the game again after it takes the foreground
                    Native.PlaceTopmost(_tableForm.Handle, Rectangle.Empty, false);
                    // Keep the table's input surface on top as well
                    _tableForm.KeepInputOnTop();
                }
                else if (_tableForm.Visible) _tableForm.Hide();
            }

            // The ruler is created lazily the first time it may show and is moved to the game's
            // client area on every tick.
            if (v.Ruler && !_quickHidden)
            {
                if (_rulerForm == null) _rulerForm = new RulerForm(_table.Ruler, _theme);
                var rr = RulerLayout.RulerRect(_tracker.ClientRect, _table.Ruler);
                // A ruler rectangle narrower than 20 pixels, for example from a tiny or collapsed
                // game window, hides the ruler instead of placing it.
                if (rr.Width >= 20)
                {
                    _rulerForm.Place(rr);
                    if (!_rulerForm.Visible) _rulerForm.Show();
                }
                else if (_rulerForm.Visible) _rulerForm.Hide();
            }
            else if (_rulerForm?.Visible ?? false) _rulerForm.Hide();
        }

        /// <summary>
        /// Called from window events: moves only what is already shown; showing and hiding stay
        /// with Tick.
        /// </summary>
        private void FollowGame()
        {
            if (!_tracker.Attached || _tracker.Window == IntPtr.Zero) return;
            FollowToggle();
            if (_rulerForm?.Visible ?? false)
            {
                var rr = RulerLayout.RulerRect(_tracker.ClientRect, _table.Ruler);
                if (rr.Width >= 20) _rulerForm.Place(rr);
            }
        }

        private void FollowToggle()
        {
            if (_toggle == null) return;
            var game = _tracker.Window;
            // The toggle shows only when it is allowed, the game window is visible and not
            // minimized, and PlaceToggle found rectangles to place it in.
            if (_toggleAllowed && game != IntPtr.Zero && Native.IsWindowVisible(game) && !Native.IsIconic(game) && PlaceToggle())
            {
                // Keep it stacked directly above the game
                StackToggleAboveGame();
                // Showing can change the z-order, so the toggle is stacked once more right after
                // Show.
                if (!_toggle.Visible) { _toggle.Show(); StackToggleAboveGame(); }
            }
            else if (_toggle.Visible) _toggle.Hide();
        }

        private void StackToggleAboveGame()
        {
            // Per game (HWND_TOPMOST is shared)
            var game = _tracker.Window;
            var us = _toggle!.Handle;
            // GW_HWNDPREV returns the window directly above the game; if that is already the
            // toggle, there is nothing to do.
            var above = Native.GetWindow(game, Native.GW_HWNDPREV);
            if (above == us) return;
            // With nothing above the game, or a topmost window above it, the toggle goes to the
            // top (IntPtr.Zero); otherwise it is inserted just below that window, which puts it
            // directly over the game.
            bool insert_top = above == IntPtr.Zero || (Native.GetWindowLong(above, Native.GWL_EXSTYLE) & Native.WS_EX_TOPMOST) != 0;
            Native.SetWindowPos(us, insert_top ? IntPtr.Zero : above, 0, 0, 0, 0,
                Native.SWP_NOSIZE | Native.SWP_NOMOVE | Native.SWP_NOACTIVATE | SWP_NOOWNERZORDER);
        }

        private void EnsureToggle()
        {
            // Only one toggle is ever made; Active starts from the current table state.
            if (_toggle != null) return;
            _toggle = new ToggleButtonForm(_theme, _s.Get("overlay.toggle"))
            {
                Active = _tableOpen,
            };
            _toggle.Clicked += ToggleTable;
        }

        /// <summary>Places the toggle in the game's title bar near its right end, or else in the client's top-right corner.</summary>
        private bool PlaceToggle()
        {
            var wnd = _tracker.WindowRect;
            var cli = _tracker.ClientRect;
            if (wnd.IsEmpty || cli.IsEmpty) return false;
            // A demo scale of 1.5 gives 144 DPI; otherwise the game window's own DPI is used.
            int win_dpi = DemoDpiScale is float sc ? (int)Math.Round(sc * 96) : (int)Native.GetDpiForWindow(_tracker.Window);
            // Height of the non-client strip above the client area, that is the title bar plus the
            // top border.
            int strip = cli.Top - wnd.Top;
            // Windowed (dwStyle carries WS_CAPTION) with a top bar tall enough to sit in. Fullscreen borderless has no bar at all
            bool bar = (Native.GetWindowLong(_tracker.Window, Native.GWL_STYLE)
                        & Native.WS_CAPTION) == Native.WS_CAPTION
                       && strip >= 16 * win_dpi / 96;
            // At 96 DPI h = 20; at 144 DPI h = 30. Never below 18.
            int h = Math.Max(18, 20 * win_dpi / 96);
            var size = _toggle!.Measure(h);
            // At 144 DPI with strip = 40: x = wnd.Right − 225 − width, y = wnd.Top + (40 − 30)/2 +
            // 3 = wnd.Top + 8. Without a bar the toggle sits 4 pixels inside the client's
            // top-right corner.
            var want = bar
                ? new Rectangle(wnd.Right - 150 * win_dpi / 96 - size.Width,
                                cli.Top - strip + (strip - h) / 2 + 2 * win_dpi / 96,
                                size.Width, h)
                : new Rectangle(cli.Right - size.Width - 4, cli.Top + 4, size.Width, h);
            // SetWindowPos is skipped when the toggle is already shown in the right place, so it
            // does not move on every tick.
            if (_toggle.Bounds != want || !_toggle.Visible)
                Native.SetWindowPos(_toggle.Handle, IntPtr.Zero, want.X, want.Y, want.Width, want.Height,
                    Native.SWP_NOACTIVATE | Native.SWP_NOZORDER | SWP_NOOWNERZORDER | SWP_ASYNCWINDOWPOS);
            return true;
        }

        private void ReloadTableIfChanged()
        {
            // Any difference counts as a change, including an older time or the file being deleted
            // (MinValue), so those reload once too.
            var stamp = File.Exists(_tablePath) ? File.GetLastWriteTimeUtc(_tablePath) : DateTime.MinValue;
            if (stamp == _tableStamp) return;
            _table = LoadTable();
            // The new table is handed to forms that already exist; forms made later pick it up
            // from _table.
            _tableForm?.SetTable(_table);
            _rulerForm?.SetSpec(_table.Ruler);
        }

        public void Dispose()
        {
            // The timer is disposed first so no Tick runs while the other parts are being torn
            // down.
            _timer.Dispose(); _events.Dispose(); _sizer.Stop(); _projectorMenu.Dispose(); _tracker.Dispose();
            _tableForm?.Dispose(); _rulerForm?.Dispose(); _toggle?.Dispose();
        }
    }
}
