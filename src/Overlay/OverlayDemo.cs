using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace SolvoVel.Overlay;

// Thực thi duy nhất: mở cửa sổ QA mô phỏng HUD trên, hiện lại launcher thật
// với --demo-overlay. Không tải/chạy BrilaTro; chỉ xác minh hành vi overlay.
internal static class OverlayDemo
{
    /// <summary>
    /// These switches are passed to child copies of SolvoVel.exe: HostArg by Run to start the fake
    /// game, and RestoreArg by TestFreePositions together with the data folder.
    /// </summary>
    internal const string Arg = "--demo-overlay";
    internal const string HostArg = "--demo-overlay-host";
    internal const string RestoreArg = "--demo-overlay-restore";
    /// <summary>
    /// Private messages, at or above WM_APP (0x8000), handled by FakeGameForm.WndProc. Configure
    /// carries the DPI percent in wParam and the mode in lParam: 0 normal, 1 maximized, 2
    /// borderless full screen, 3 normal plus the legacy ruler strip. Query returns the counter
    /// chosen by wParam.
    /// </summary>
    private const int Configure = 0x8001, Query = 0x8002;
    /// <summary>
    /// Static so that Check, WithDesktopRetry and Drag can all append to it; Run clears it at the
    /// start and writes it to ket_qua.txt in its finally block.
    /// </summary>
    private static readonly List<string> Log = [];
    /// <summary>
    /// Run copies this before each case, and the case's matrix row reads ĐẠT only if no Check
    /// failed during that case.
    /// </summary>
    private static int _failures;
    /// <summary>
    /// EnsureQaForeground ignores the foreground while this is 0. Run sets it only once the game
    /// window exists, and resets it before cleanup so that releasing keys and restoring focus can
    /// never throw an interference error.
    /// </summary>
    private static int _gamePid; // 0 khi đang thiết lập; QA chỉ được chạy khi game giữ tiêu điểm

    /// <summary>
    /// Runs the fake game's message loop until the form closes, either through WM_CLOSE from Run or
    /// through Run killing the process.
    /// </summary>
    internal static int RunHost()
    {
        Application.Run(new FakeGameForm());
        return 0;
    }

    // Tiến trình độc lập: dựng overlay mới trên cùng dữ liệu.
    internal static int RunRestore(string data)
    {
        // Builds a new controller in a separate process on the same data folder, so only what was
        // saved to disk can restore the position. It opens the table, pumps 200 ms so the table is
        // laid out, then writes "X<tab>Y". TestFreePositions compares that text with the point it
        // dragged to.
        Brand brand = Brand.Load();
        using var o = new OverlayController(brand, Strings.Load(brand), null, data);
        o.SetTableOpen(true);
        Pump(200);
        File.WriteAllText(Path.Combine(data, "restored-position.txt"), $"{o.TableBounds.X}\t{o.TableBounds.Y}");
        return 0;
    }

    public static int Run(string outDir)
    {
        Directory.CreateDirectory(outDir);
        Log.Clear();
        _failures = 0;
        // Header of the summary table; each of the nine DPI/mode cases adds one tab-separated row.
        List<string> matrix = ["DPI mô phỏng\tCỡ\tClient (screen px)\tStage\tThanh lực\tThước\tBảng\tKết quả"];
        Native.POINT originalCursor;
        // The cursor position and foreground window saved here are put back in the finally block.
        Native.GetCursorPos(out originalCursor);
        nint originalForeground = Native.GetForegroundWindow();
        // A fresh folder for each run, so overlay settings start empty. It is handed to every
        // controller and restore process and is deleted in the finally block.
        string data = Path.Combine(Path.GetTempPath(), "brilatro-overlay-demo-" + Guid.NewGuid().ToString("N"));
        // CreateNoWindow only suppresses a console; the host's form still shows. The
        // null-coalescing throw covers Process.Start returning no process.
        using var process = Process.Start(new ProcessStartInfo(
            Path.Combine(AppContext.BaseDirectory, "SolvoVel.exe"),
            $"{HostArg} hud")
        { UseShellExecute = false, CreateNoWindow = true })
            ?? throw new InvalidOperationException("Không mở được game mô phỏng");
        nint game = IntPtr.Zero;
        try
        {
            // Polls up to 100 times at about 100 ms, roughly 10 s in total, and stops early if the
            // host exits. Refresh is needed because Process caches MainWindowHandle after the
            // first read.
            for (int i = 0; i < 100 && game == IntPtr.Zero && !process.HasExited; i++)
            {
                Pump(100);
                process.Refresh();
                game = process.MainWindowHandle;
            }
            if (game == IntPtr.Zero) throw new InvalidOperationException("Game mô phỏng không có cửa sổ");
            // From here on, Check and input helpers treat any third process in the foreground as
            // interference.
            _gamePid = process.Id;
            Log.Add($"Game QA HWND={game}, PID={process.Id}; overlay QA PID={BrilaTroCompat.Compat.ProcessId}");
            SetForegroundWindow(game); Pump(150);
            // Mode 3 draws the legacy ruler across stage rows 580..600 for the reference
            // screenshot. The next Configure returns the window to mode 0 before the overlay is
            // attached.
            Native.SendMessage(game, Configure, 100, 3); // fixed ở 100%
            Pump(200);
            Shot(game, Path.Combine(outDir, "truoc_sua_thuoc_che_thanh_luc.png"));
            Native.SendMessage(game, Configure, 100, 0); // background mặc định
            Pump(150);

            Brand brand = Brand.Load();
            using var overlay = new OverlayController(brand, Strings.Load(brand), null, data);
            // One controller is attached and its table opened once; all cases reuse it and only
            // change its simulated scale.
            overlay.AttachWindow(game);
            overlay.SetTableOpen(true);

            // Three scale factors times three modes gives nine cases. Each case runs inside
            // WithDesktopRetry, so a case interrupted by another app is repeated from its start.
            int[] dpis = [100, 125, 150];
            foreach (int dpi in dpis)
            for (int mode = 0; mode < 3; mode++)
            {
                WithDesktopRetry(game, () =>
                {
                string modeName = new[] { "mac_dinh", "phong_to", "toan_man_hinh" }[mode];
                string name = $"{modeName}_dpi{dpi}";
                int before = _failures;
                Native.SendMessage(game, Configure, dpi, mode);
                // Only the overlay's scale factor changes; Windows DPI stays the same, as the
                // final log line records.
                overlay.DemoDpiScale = dpi / 100f;
                overlay.PrepareForDemo();
                SetForegroundWindow(game); Pump(250); overlay.RefreshForDemo(); Pump(100);
                // The reset button gives every size the same starting table position, so earlier
                // drags don't carry over.
                Click(overlay.ResetPoint); Pump(150); // vị trí sạch cho từng cỡ

                RulerSpec spec = new();
                Rectangle cr = Native.ClientRectOnScreen(game);
                Rectangle stage = RulerLayout.StageRect(cr, spec);
                Rectangle power = RulerLayout.MapStageRect(cr, spec, RulerLayout.PowerHitArea);
                // The strip from stage row 470 to 600 of the 1000×600 stage, mapped to screen
                // pixels for this window size. The ruler and table must not overlap it after a
                // reset, while the drag at the end of the case must be allowed to.
                Rectangle legacyRuler = RulerLayout.MapStageRect(cr, spec, new Rectangle(0, RulerLayout.HudTop, 1000, 130));
                Rectangle ruler = RulerLayout.RulerRect(cr, spec);
                Check(!ruler.IntersectsWith(legacyRuler) && !overlay.TableBounds.IntersectsWith(legacyRuler),
                    name + ": thước/bảng ngoài HUD");
                Check(Native.GetForegroundWindow() == game, name + ": mở bảng không đổi foreground");

                // Click UI chỉ khi QA là foreground; không thao tác desktop/app đang dùng.
                if (Native.GetForegroundWindow() != game)
                    throw new InvalidOperationException("Không gửi input khi game mô phỏng chưa ở trước");

                Point panel = Center(overlay.TableBounds);
                // WindowFromPoint returning the game window means the overlay at that point is
                // transparent to hit-testing.
                Check(Hit(panel) == game, name + ": thân bảng xuyên chuột KHÁC tiến trình");
                Check(Hit(Center(ruler)) == game && Hit(Center(power)) == game, name + ": thước/thanh lực xuyên chuột");
                // Query kinds used here: 0 charging flag, 1 focus losses while charging, 2 shots,
                // 3 power-bar clicks, 4 angle keys, 5 all mouse-downs, 8 current force.
                int clicksBefore = State(game, 5);
                Click(panel); Pump(100);
                Check(State(game, 5) == clicksBefore + 1, name + ": click thân bảng được game nhận");

                int powerClicksBefore = State(game, 3);
                Click(Center(power)); Pump(100);
                Drag(new Point(power.Left + power.Width / 4, power.Top + power.Height / 2),
                    new Point(power.Left + power.Width * 3 / 4, power.Top + power.Height / 2));
                Pump(100);
                // Expects +2 because the click and the drag both press inside the power bar. Each
                // therefore sets the fake game's drag flag, and each release counts one power
                // click.
                Check(State(game, 3) == powerClicksBefore + 2, name + ": click và kéo lực tới game");

                int angle0 = State(game, 4);
                Key(Keys.Up, true); Pump(80); Key(Keys.Up, false); Pump(80);
                Check(State(game, 4) > angle0, name + ": phím chọn góc tới game");

                double windBefore = overlay.WindForDemo;
                Click(overlay.WindUpPoint); Pump(100);
                Check(overlay.WindForDemo > windBefore, name + ": nút gió vẫn thao tác được");
                Check(Native.GetForegroundWindow() == game, name + ": nút gió không activate");

                Shot(game, Path.Combine(outDir, name + ".png"), overlay);

                int interruptionsBefore = State(game, 1), shotsBefore = State(game, 2);
                Key(Keys.Space, true); Pump(180);
                // After 180 ms of holding Space, the game's 30 ms timer has raised the force. This
                // snapshot is later compared to show the force kept rising through the two toggle
                // clicks.
                int forceAtVisibilityChange = State(game, 8);
                Check(State(game, 0) == 1 && !overlay.TableVisible, name + ": giữ Space -> tăng lực, bảng tự ẩn");
                // The toggle button must be the one overlay element that receives clicks. Its
                // window has to belong to this process, which hosts the overlay.
                Check(Native.WindowPid(Hit(Center(overlay.ToggleBounds))) == BrilaTroCompat.Compat.ProcessId,
                    name + ": hit-test nút Công thức tới launcher");
                Click(Center(overlay.ToggleBounds)); Pump(150);
                Check(!overlay.TableOpen, name + ": nút Công thức thực sự đóng bảng lúc giữ Space");
                Click(Center(overlay.ToggleBounds)); Pump(150);
                Check(overlay.TableOpen, name + ": nút Công thức thực sự mở bảng lúc giữ Space");
                // Charging still 1 and force still rising show that clicking the launcher button
                // did not deactivate the game.
                Check(Native.GetForegroundWindow() == game && State(game, 0) == 1 && State(game, 8) > forceAtVisibilityChange,
                    name + ": bấm Công thức khi giữ Space không ngắt lực/đổi focus");
                // Unchanged interruption and shot counters mean the game neither lost activation
                // nor fired while the button was used.
                Check(State(game, 1) == interruptionsBefore && State(game, 2) == shotsBefore, name + ": không deactivate/không bắn sớm");
                if (dpi == 150 && mode == 2)
                    Shot(game, Path.Combine(outDir, "giu_space_bang_tu_an.png"), overlay);
                Key(Keys.Space, false); Pump(150);
                // Releasing Space must add exactly one shot and bring the auto-hidden table back.
                Check(State(game, 2) == shotsBefore + 1 && overlay.TableVisible, name + ": thả Space bắn đúng một lần, bảng trở lại");

                // F8 is a toggle, so two press/release pairs test hiding and then showing all
                // overlay windows.
                Key(Keys.F8, true); Pump(140); Key(Keys.F8, false); Pump(100);
                Check(!overlay.AnyVisible, name + ": F8 ẩn toàn bộ");
                Key(Keys.F8, true); Pump(140); Key(Keys.F8, false); Pump(100);
                Check(overlay.AnyVisible && overlay.TableVisible, name + ": F8 hiện lại");

                DragTable(overlay, power.Location);
                Check(overlay.TableBounds.Location == power.Location && overlay.TableBounds.IntersectsWith(legacyRuler),
                    name + $": tự kéo đè HUD được giữ nguyên (đích={power.Location}, thực={overlay.TableBounds.Location})");
                // The row is marked ĐẠT only if _failures still equals the count taken at the
                // start of this case.
                matrix.Add($"{dpi}%\t{modeName}\t{cr}\t{stage}\t{power}\t{ruler}\t{overlay.TableBounds}\t{(_failures == before ? "ĐẠT" : "LỖI")}");
                });
            }

            // The free-position test runs once, after the matrix, at 100% with the simulated scale
            // cleared.
            WithDesktopRetry(game, () =>
            {
            overlay.PrepareForDemo();
            TestFreePositions(game, overlay, data);
            });

            // Thiết bị: thu nhỏ ẩn, khôi phục hiện, mở ứng dụng khác không cướp bảng.
            ShowWindow(game, 6); Pump(200);
            // ShowWindow 6 is SW_MINIMIZE and 9 is SW_RESTORE; the overlay must follow the game's
            // visibility.
            Check(!overlay.AnyVisible, "thu nhỏ game -> ẩn tất cả");
            ShowWindow(game, 9); SetForegroundWindow(game); Pump(200);
            Check(overlay.AnyVisible, "khôi phục game -> hiện lại");
            // This form belongs to the QA process, so EnsureQaForeground accepts it in the
            // foreground. The check only asks that the overlay does not pull focus back.
            using (Form other = new() { Text = "QA chuyển cửa sổ", Size = new Size(240, 120) })
            {
                other.Show(); other.Activate(); Pump(200);
                Check(Native.GetForegroundWindow() == other.Handle, "overlay không giành lại focus khi chuyển cửa sổ");
                other.Close();
            }
            // WM_CLOSE ends the host's message loop; once the window is gone, every overlay window
            // must hide.
            Native.SendMessage(game, 0x0010, 0, 0); Pump(200); // WM_CLOSE
            Check(!overlay.AnyVisible, "game thoát -> ẩn tất cả");
        }
        catch (Exception ex) { _gamePid = 0; Check(false, ex.ToString()); }
        finally
        {
            // Releases every key a case may have left held if it aborted mid-press. Key-up never
            // checks the foreground, so these calls cannot throw here.
            Key(Keys.Space, false); Key(Keys.F8, false); Key(Keys.Up, false);
            _gamePid = 0; // dừng xác thực trước khi dọn desktop/game mô phỏng
            // Kills the host if an earlier failure skipped the WM_CLOSE step.
            if (!process.HasExited) { process.Kill(); process.WaitForExit(3000); }
            SetCursorPos(originalCursor.X, originalCursor.Y);
            if (Native.IsWindow(originalForeground)) SetForegroundWindow(originalForeground);
            // Deleting the temp folder is best effort: I/O and access errors are ignored so that
            // the log and matrix are still written.
            try { Directory.Delete(data, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            Log.Add($"TỔNG: {_failures} lỗi; DPI 125/150 là giả lập hệ số, chưa đổi DPI Windows thật.");
            File.WriteAllLines(Path.Combine(outDir, "ket_qua.txt"), Log);
            File.WriteAllLines(Path.Combine(outDir, "ma_tran.tsv"), matrix);
        }
        // Exit code 1 if any Check failed, including a failure recorded from an exception.
        return _failures == 0 ? 0 : 1;
    }

    /// <summary>
    /// Thrown only by EnsureQaForeground, to mark a failure caused by a third application owning
    /// the foreground; WithDesktopRetry catches it.
    /// </summary>
    private sealed class DesktopInterferenceException : Exception
    {
        public DesktopInterferenceException(string message) : base(message) { }
    }

    /// <summary>
    /// Runs the case and returns on success. Other exceptions pass straight through. After the
    /// third interference, it wraps the error in an InvalidOperationException for Run's catch.
    /// Checks already passed in an interrupted attempt stay in Log. The Check that detected the
    /// interference is not counted, because the throw happens before _failures is incremented.
    /// </summary>
    private static void WithDesktopRetry(nint game, Action test)
    {
        for (int attempt = 1; ; attempt++)
        {
            try { test(); return; }
            catch (DesktopInterferenceException ex)
            {
                Log.Add($"GIÁN ĐOẠN lượt {attempt}/3 (ứng dụng khác giành foreground): {ex.Message}");
                Console.WriteLine(Log[Log.Count - 1]);
                // 0x0004 is MOUSEEVENTF_LEFTUP; it frees a button left down by a drag that was cut
                // off between press and release.
                mouse_event(0x0004, 0, 0, 0, UIntPtr.Zero); // gỡ trạng thái nút có thể mắc ở chuột giả lập
                Key(Keys.Space, false); Key(Keys.F8, false); Key(Keys.Up, false);
                if (attempt == 3)
                    throw new InvalidOperationException("Desktop liên tục bị ứng dụng khác giành foreground; không xác nhận ca này.", ex);
                // Gives the game the foreground and 300 ms to settle before the case starts again
                // from its first step.
                SetForegroundWindow(game); Pump(300);
            }
        }
    }

    /// <summary>
    /// Throws only when the game PID is known and the foreground window belongs to a process other
    /// than the game or this QA process. A foreground PID of 0 is not treated as interference.
    /// </summary>
    private static void EnsureQaForeground(string step)
    {
        nint foreground = Native.GetForegroundWindow();
        int foregroundPid = Native.WindowPid(foreground);
        if (_gamePid != 0 && foregroundPid != 0 && foregroundPid != _gamePid && foregroundPid != BrilaTroCompat.Compat.ProcessId)
            throw new DesktopInterferenceException($"{step}; foreground={foreground}, PID={foregroundPid}, game PID={_gamePid}");
    }

    private static void DragTable(OverlayController overlay, Point location)
    {
        // Grabs the table 20 px from its left edge at half the input height, and releases at the
        // same offset from the target. This makes the top-left land on location: a table at
        // (100,200) with input height 40 is pressed at (120,220), and for target (500,300)
        // released at (520,320).
        Point grip = new(20, overlay.TableInputBounds.Height / 2);
        Drag(new Point(overlay.TableBounds.Left + grip.X, overlay.TableBounds.Top + grip.Y),
            new Point(location.X + grip.X, location.Y + grip.Y));
        Pump(250);
    }

    private static void TestFreePositions(nint game, OverlayController overlay, string data)
    {
        Native.SendMessage(game, Configure, 100, 0);
        // null clears the simulated scale, so positions here use the real screen scale.
        overlay.DemoDpiScale = null;
        SetForegroundWindow(game); Pump(250);
        Click(overlay.ResetPoint); Pump(150);
        Rectangle cr = Native.ClientRectOnScreen(game);
        Screen current = Screen.FromHandle(game);
        Rectangle wa = current.WorkingArea;
        // Picks any monitor other than the game's. On a single-monitor machine the last target
        // becomes the left edge of the working area.
        Screen? other = Array.Find(Screen.AllScreens, s => s.DeviceName != current.DeviceName);
        // Targets include a point inside the client area, one beside the game clamped to the
        // working area, a screen corner, and the power bar itself.
        List<(string Name, Point Point)> targets =
        [
            ("trong game", new Point(cr.Left + 30, cr.Top + 60)),
            ("ngoài game", new Point(Math.Min(wa.Right - 80, cr.Right + 20), wa.Top + 80)),
            ("góc màn hình", new Point(wa.Right - 70, wa.Bottom - 40)),
            ("đè HUD", RulerLayout.MapStageRect(cr, new RulerSpec(), RulerLayout.PowerHitArea).Location),
            (other == null ? "mép trái màn hình" : "màn hình khác",
                other == null ? new Point(wa.Left, wa.Top + 40) : new Point(other.WorkingArea.Left + 20, other.WorkingArea.Top + 40)),
        ];
        if (other == null) Log.Add("SKIP kéo sang màn hình khác: máy chỉ có một màn hình; thay bằng mép trái.");
        foreach ((string label, Point point) in targets)
        {
            DragTable(overlay, point);
            // Three refresh ticks let any automatic placement run, proving the overlay does not
            // move the table back after the drop.
            for (int i = 0; i < 3; i++) { Pump(70); overlay.RefreshForDemo(); }
            Check(overlay.TableBounds.Location == point, $"kéo {label}: thả + chờ 3 tick giữ nguyên {point}");
            Check(Native.GetForegroundWindow() == game, $"kéo {label}: không đổi foreground");
            overlay.SetTableOpen(false); overlay.SetTableOpen(true); Pump(100);
            Check(overlay.TableBounds.Location == point, $"kéo {label}: đóng/mở bảng giữ nguyên");
            overlay.SetTableOpen(false);
            // A new launcher process reads the settings saved under data. The wait pumps messages
            // for up to 10 s, and a process that overruns is killed and aborts the test.
            using (Process next = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "SolvoVel.exe"),
                $"{RestoreArg} \"{data}\"") { UseShellExecute = false, CreateNoWindow = true })!)
            {
                Stopwatch wait = Stopwatch.StartNew();
                while (!next.HasExited && wait.ElapsedMilliseconds < 10000) Pump(50);
                if (!next.HasExited) { next.Kill(); throw new InvalidOperationException("Khởi động lại overlay quá hạn"); }
                string saved = Path.Combine(data, "restored-position.txt");
                Check(next.ExitCode == 0 && File.Exists(saved) && File.ReadAllText(saved) == $"{point.X}\t{point.Y}",
                    $"kéo {label}: tiến trình launcher mới đọc đúng vị trí đã lưu");
                // Deleting the file keeps the next target from passing on a value written for this
                // one.
                if (File.Exists(saved)) File.Delete(saved);
            }
            SetForegroundWindow(game);
            overlay.SetTableOpen(true); Pump(150);
        }
        Rectangle free = overlay.TableBounds;

        Rectangle gameBeforeMove = Native.WindowRect(game);
        // Moves the game by (15,20) and shrinks it by 80×60 without activating it
        // (SWP_NOACTIVATE). A table placed freely must keep both its location and its size.
        Native.SetWindowPos(game, IntPtr.Zero, gameBeforeMove.Left + 15, gameBeforeMove.Top + 20,
            gameBeforeMove.Width - 80, gameBeforeMove.Height - 60, 0x0010 /*SWP_NOACTIVATE*/);
        Pump(300); overlay.RefreshForDemo();
        Check(overlay.TableBounds == free, "game di chuyển/đổi cỡ: bảng giữ nguyên vị trí và kích thước");
        Click(overlay.ResetPoint); Pump(250);
        Rectangle reset = overlay.TableBounds;
        RulerSpec spec = new();
        Rectangle tableArea = RulerLayout.TableArea(Native.ClientRectOnScreen(game), spec);
        // The reset must move the table off the free spot and onto the location PlaceTable gives
        // with no saved position and no obstacles, inside the table area of the resized client.
        Check(reset.Location != free.Location &&
            reset.Location == RulerLayout.PlaceTable(null, reset.Size, [], tableArea),
            "nút Đặt lại vị trí đưa bảng về vị trí mặc định trên game");
        // Reloads the settings from disk, so the check covers what a later launch would read, not
        // the controller's memory.
        OverlaySettings settings = OverlaySettings.Load(data);
        Check(settings.TableX == reset.Left && settings.TableY == reset.Top && settings.TableMonitor != null && settings.TableDpi > 0,
            "Đặt lại lưu vị trí mới cùng màn hình và DPI");
        Check(Native.GetForegroundWindow() == game, "Đặt lại không lấy tiêu điểm game");
    }

    private static void Check(bool ok, string message)
    {
        // The interference test runs before anything is logged; on a foreign foreground it throws
        // and this failure is neither logged nor counted.
        if (!ok) EnsureQaForeground(message);
        string line = (ok ? "ĐẠT " : "LỖI ") + message;
        // Only handles, PIDs and a form type name from this process are appended; no window titles
        // or contents.
        if (!ok) // chuẩn đoán visibility/focus mà không log nội dung cửa sổ người dùng
        {
            nint foreground = Native.GetForegroundWindow();
            line += $" [foreground={foreground}, PID={Native.WindowPid(foreground)}, QA PID={BrilaTroCompat.Compat.ProcessId}, form={Control.FromHandle(foreground)?.GetType().Name ?? "ngoài tiến trình QA"}]";
        }
        Log.Add(line);
        Console.WriteLine(line);
        if (!ok) _failures++;
    }

    /// <summary>
    /// Returns the fake game's counter for kind, or -1 for a kind FakeGameForm does not answer.
    /// </summary>
    private static int State(nint game, int kind) => (int)Native.SendMessage(game, Query, kind, IntPtr.Zero);
    private static Point Center(Rectangle r) => new(r.Left + r.Width / 2, r.Top + r.Height / 2);
    [DllImport("user32.dll")] private static extern nint WindowFromPoint(Native.POINT p);
    /// <summary>
    /// Returns the top-level window under the screen point, the same one that would get a click
    /// there.
    /// </summary>
    private static nint Hit(Point p) => WindowFromPoint(new Native.POINT { X = p.X, Y = p.Y });
    [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint h, int cmd);
    [DllImport("user32.dll")] private static extern void keybd_event(byte key, byte scan, uint flags, nuint extra);
    private static void Key(Keys key, bool down)
    {
        // The foreground is checked only on key down, so releases always go out, including during
        // cleanup.
        if (down) EnsureQaForeground("trước phím " + key);
        keybd_event((byte)key, 0, down ? 0u : 2u, UIntPtr.Zero); // 2 = phát hành
    }
    private static void Click(Point p)
    {
        // The cursor is placed and given 100 ms before the foreground check. Press and release are
        // each followed by a pump so the target processes them in order.
        SetCursorPos(p.X, p.Y); Pump(100);
        EnsureQaForeground("trước click");
        mouse_event(0x0002, 0, 0, 0, UIntPtr.Zero); Pump(100); mouse_event(0x0004, 0, 0, 0, UIntPtr.Zero); Pump(100);
    }
    private static void Drag(Point from, Point to)
    {
        // Presses at from, jumps the cursor to to and releases. It logs a mismatch rather than
        // failing, because the position Checks after the drag decide the result.
        SetCursorPos(from.X, from.Y); Pump(100);
        EnsureQaForeground("trước kéo");
        mouse_event(0x0002, 0, 0, 0, UIntPtr.Zero); Pump(100);
        SetCursorPos(to.X, to.Y); Pump(100); mouse_event(0x0004, 0, 0, 0, UIntPtr.Zero); Pump(100);
        if (Native.GetCursorPos(out Native.POINT actual) && (actual.X != to.X || actual.Y != to.Y))
            Log.Add($"INPUT: chuột thực ({actual.X},{actual.Y}) khác đích ({to.X},{to.Y}) sau kéo.");
    }
    [DllImport("user32.dll")] private static extern void mouse_event(uint flags, uint dx, uint dy, uint data, nuint extra);
    /// <summary>
    /// Waits at least ms while keeping this thread's messages flowing; the overlay windows and the
    /// QA form run on it. The last DoEvents handles messages queued during the final sleep.
    /// </summary>
    private static void Pump(int ms)
    {
        Stopwatch sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
        Application.DoEvents();
    }

    [DllImport("user32.dll")] private static extern bool PrintWindow(nint h, nint dc, uint flags);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hwnd, int attr, out Native.RECT value, int size);

    /// <summary>
    /// Captures the whole game window with PrintWindow and can draw the overlay on top at the
    /// window's origin. It then crops to DWM's extended frame bounds, the visible frame, falling
    /// back to the window rectangle when that query fails.
    /// </summary>
    private static void Shot(nint game, string path, OverlayController? overlay = null)
    {
        Pump(80);
        Rectangle windowRect = Native.WindowRect(game);
        Rectangle visible = DwmGetWindowAttribute(game, 9 /*DWMWA_EXTENDED_FRAME_BOUNDS*/, out Native.RECT frame,
            Marshal.SizeOf<Native.RECT>()) == 0 ? frame.ToRectangle() : windowRect;
        using Bitmap capture = new(windowRect.Width, windowRect.Height, PixelFormat.Format32bppArgb);
        using (Graphics graphics = Graphics.FromImage(capture))
        {
            nint hdc = graphics.GetHdc();
            // Flags 0 make PrintWindow send WM_PRINT, which FakeGameForm.WndProc handles by
            // painting the frame and the shifted client.
            try { if (!PrintWindow(game, hdc, 0)) throw new InvalidOperationException("Không chụp được cửa sổ QA"); }
            finally { graphics.ReleaseHdc(hdc); }
            overlay?.DrawForDemo(graphics, windowRect.Location);
        }
        // Keeps the crop inside the captured bitmap. A frame at (40,40) sized 1000×625 in a window
        // at (32,33) is cut from bitmap offset (8,7).
        visible.Intersect(windowRect);
        using Bitmap png = capture.Clone(new Rectangle(visible.Left - windowRect.Left, visible.Top - windowRect.Top,
            visible.Width, visible.Height), PixelFormat.Format32bppArgb);
        png.Save(path, ImageFormat.Png);
    }

    private sealed class FakeGameForm : Form
    {
        private bool _charging, _dragging, _legacy;
        private int _interruptions, _shots, _powerClicks, _angleKeys, _clicks;
        private int _force;
        /// <summary>
        /// Every 30 ms tick while charging adds 3 to _force, about 100 per second.
        /// </summary>
        private readonly System.Windows.Forms.Timer _clock = new() { Interval = 30 };
        private int _dpi = 100;

        public FakeGameForm()
        {
            Text = "QA HUD mô phỏng BrilaTro — không phải Flash";
            AutoScaleMode = AutoScaleMode.None; ClientSize = new Size(1000, 600);
            StartPosition = FormStartPosition.Manual; Location = new Point(40, 40); BackColor = Color.Black;
            DoubleBuffered = ResizeRedraw = KeyPreview = true;
            _clock.Tick += (_, _) => { if (_charging) { _force += 3; Invalidate(); } };
            _clock.Start();
        }

        protected override void WndProc(ref Message m)
        {
            // WM_PRINT (0x0317) and WM_PRINTCLIENT (0x0318) are painted directly through
            // OnPaintBackground/OnPaint into the supplied DC, and the default handling is skipped.
            if (m.Msg is 0x0317 or 0x0318) // PRINT / PRINT_CLIENT
            {
                if (m.Msg == 0x0317) base.WndProc(ref m);
                using Graphics graphics = Graphics.FromHdc(m.WParam);
                if (m.Msg == 0x0317)
                {
                    // Launcher đặt overlay bằng tọa độ client screen (có viền/title bar).
                    // PRINT vẽ non-client ở offset 0 nên chuyển client xuống (0, caption), không
                    // che bảng launcher giả bằng HUD QA.
                    Rectangle window = Native.WindowRect(Handle), client = Native.ClientRectOnScreen(Handle);
                    graphics.TranslateTransform(client.Left - window.Left, client.Top - window.Top);
                }
                OnPaintBackground(new PaintEventArgs(graphics, ClientRectangle));
                OnPaint(new PaintEventArgs(graphics, ClientRectangle));
                m.Result = IntPtr.Zero;
                return;
            }
            // Resets to Normal first so the maximized state does not block the new bounds. Modes 0
            // and 3 scale the client size by _dpi, so 125 gives 1250×750.
            if (m.Msg == Configure)
            {
                _dpi = (int)m.WParam;
                int mode = (int)m.LParam;
                _legacy = mode == 3;
                WindowState = FormWindowState.Normal;
                FormBorderStyle = mode == 2 ? FormBorderStyle.None : FormBorderStyle.Sizable;
                if (mode == 2) Bounds = Screen.FromHandle(Handle).Bounds;
                else if (mode == 1) WindowState = FormWindowState.Maximized;
                else { Location = new Point(40, 40); ClientSize = new Size(1000 * _dpi / 100, 600 * _dpi / 100); }
                Invalidate(); m.Result = IntPtr.Zero; return;
            }
            if (m.Msg == Query)
            {
                m.Result = (IntPtr)(((int)m.WParam) switch
                {
                    0 => _charging ? 1 : 0, 1 => _interruptions, 2 => _shots,
                    3 => _powerClicks, 4 => _angleKeys, 5 => _clicks, 8 => _force, _ => -1
                });
                return;
            }
            base.WndProc(ref m);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // A repeated KeyDown while Space is held does not reset the force; only a fresh press
            // starts charging from 0.
            if (e.KeyCode == Keys.Space && !_charging) { _charging = true; _force = 0; }
            if (e.KeyCode is Keys.Up or Keys.Down) { _angleKeys++; Invalidate(); }
        }
        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            if (e.KeyCode == Keys.Space && _charging) { _charging = false; _shots++; Invalidate(); }
        }
        /// <summary>
        /// Losing activation while charging ends the charge without a shot and counts an
        /// interruption; Run's kinds 1 and 2 rely on this.
        /// </summary>
        protected override void OnDeactivate(EventArgs e) { if (_charging) { _charging = false; _interruptions++; } base.OnDeactivate(e); }
        /// <summary>
        /// The power bar in client coordinates, the same mapping Run uses with the client rectangle
        /// in screen coordinates.
        /// </summary>
        private Rectangle PowerRect => RulerLayout.MapStageRect(new Rectangle(Point.Empty, ClientSize), new RulerSpec(), RulerLayout.PowerHitArea);
        /// <summary>
        /// Every press counts as a click, but only a press inside the power bar arms the power
        /// click that the next release counts.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); _clicks++; _dragging = PowerRect.Contains(e.Location); Invalidate(); }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); if (_dragging) { _powerClicks++; _dragging = false; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            // Fixed stage; render ở vùng client đã co DPI, không vẽ tràn sang chrome.
            Rectangle source = new(Point.Empty, ClientSize), stage = RulerLayout.StageRect(source, new RulerSpec());
            if (stage.IsEmpty) return;
            GraphicsState state = g.Save();
            g.TranslateTransform(stage.Left, stage.Top);
            g.ScaleTransform(stage.Width / 1000f, stage.Height / 600f);
            using (LinearGradientBrush sky = new(new Rectangle(0, 0, 1000, 600), Color.LightSkyBlue, Color.AliceBlue, 90f))
                g.FillRectangle(sky, 0, 0, 1000, 600);
            using (SolidBrush dirt = new(Color.DarkOliveGreen)) g.FillRectangle(dirt, 0, 410, 1000, 90);
            using (SolidBrush strip = new(Color.FromArgb(40, 48, 57))) g.FillRectangle(strip, 0, 498, 1000, 102);
            using Font label = new("Segoe UI", 14, FontStyle.Bold, GraphicsUnit.Pixel);
            g.DrawString($"HUD MÔ PHỎNG 1000×600 | DPI {_dpi}% giả lập | KHÔNG CHẠY FLASH", label, Brushes.DarkSlateGray, 16, 20);
            g.DrawString("Vùng chơi — thước đặt trên HUD, thân bảng xuyên chuột", label, Brushes.DarkSlateGray, 16, 420);
            g.DrawString("HUD y=498 | Góc ↑↓ | Giữ/thả Space: tăng lực/bắn | F8: ẩn/hiện overlay", label, Brushes.White, 15, 507);
            g.DrawString($"Góc: {_angleKeys} | Click lực: {_powerClicks} | Bắn: {_shots} | Mất focus lúc giữ: {_interruptions}", label, Brushes.White, 15, 537);
            Rectangle r = RulerLayout.PowerHitArea;
            g.FillRectangle(Brushes.Black, r);
            // The gold width is force mod 499, capped at 498: force 600 gives 101, so the bar
            // wraps instead of overflowing.
            g.FillRectangle(Brushes.Gold, r.X, r.Y, Math.Min(498, _force % 499), 25);
            using Pen frame = new(Color.Orange, 2); g.DrawRectangle(frame, r);
            g.DrawString(_charging ? "ĐANG GIỮ SPACE" : "THANH LỰC (151,576) 499×25", label, Brushes.White, 665, 578);
            // Mode 3 only: draws the ruler image over stage rows 580..600, on top of the power
            // bar, for the reference screenshot.
            if (_legacy)
            {
                using Bitmap legacy = RulerForm.Draw(new Size(1000, 20), new RulerSpec(), new OverlayTheme(Brand.Load()));
                g.DrawImage(legacy, new Rectangle(0, 580, 1000, 20));
                g.DrawString("TRƯỚC SỬA: thước cũ y=580..600 che thanh lực", label, Brushes.DarkRed, 16, 460);
            }
            g.Restore(state);
        }
        /// <summary>
        /// The timer is disposed with the form so its Tick handler stops firing.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) _clock.Dispose(); base.Dispose(disposing); }
    }
}
