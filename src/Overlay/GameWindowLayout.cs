/*
 * Computes the size and position at which the game window opens, and stores its last size and
 * position. Place picks the launcher's screen. It scales a saved client by the DPI ratio, or the
 * 1000×600 base by DPI/96. The result passes through ClampClient, which fixes the scale and 5:3
 * aspect within the screen's work area, and the frame is then added and the window centred.
 * ScreenArea, FrameInsets and GameWindowState carry the measurements, IsMovieSize tests for base
 * size, and GameWindowSettings loads and saves game_window.json.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrilaTroCompat;

namespace SolvoVel.Overlay
{
    /// <summary>Vùng làm việc của một màn và DPI của màn đó (mặc định 96).</summary>
    internal readonly struct ScreenArea
    {
        public ScreenArea(Rectangle work, int dpi)
        {
            Work = work;
            // A non-positive DPI falls back to 96, so later divisions by DPI never see zero.
            Dpi = dpi > 0 ? dpi : 96;
        }
        public Rectangle Work { get; }
        public int Dpi { get; }
    }

    /// <summary>Độ dày khung cửa sổ (viền + thanh tiêu đề) ở từng cạnh.</summary>
    internal readonly struct FrameInsets
    {
        public FrameInsets(int left, int top, int right, int bottom)
        {
            Left = left; Top = top; Right = right; Bottom = bottom;
        }
        public int Left { get; }
        public int Top { get; }
        public int Right { get; }
        public int Bottom { get; }
        /// <summary>
        /// Total horizontal and vertical frame sizes, added to or subtracted from the client size.
        /// </summary>
        public int Width => Left + Right;
        public int Height => Top + Bottom;
    }

    /// <summary>Hình học cửa sổ game (thuần, kiểm thử được): gốc 1000×600 theo DPI, phóng 1.0..1.25,
    /// giới hạn theo vùng làm việc của màn.</summary>
    internal static class GameWindowLayout
    {
        public const int BaseWidth = 1000;
        public const int BaseHeight = 600;
        public const double MaxScale = 1.25;
        public const double MinScale = 1.0;
        public const double MaxWorkAreaFraction = 0.75;
        /// <summary>
        /// Because this is a constant false, Place always centres; the saved-position branch
        /// applies only when this is true.
        /// </summary>
        public const bool RememberPosition = false; // false = tâm màn đích lúc mở

        /// <summary>Khung mở tại màn launcher: client = gốc theo DPI, hoặc client đã lưu nhân tỷ lệ
        /// savedDpi→DPI màn đích; rồi chặn qua <see cref="ClampClient"/>. Vị trí ở tâm vùng làm việc.
        /// Kết quả = khung ngoài (client + frame).</summary>
        public static Rectangle Place(
            IReadOnlyList<ScreenArea> screens, int launcherScreen, FrameInsets frame,
            Point? savedWindow = null, Size? savedClient = null, int savedDpi = 0)
        {
            if (screens.Count == 0)
            {
                throw new ArgumentException("cần ít nhất một màn hình", nameof(screens));
            }
            // An out-of-range screen index falls back to the first screen.
            var src = launcherScreen >= 0 && launcherScreen < screens.Count ? launcherScreen : 0;
            // A saved client counts only when both sides are positive.
            var hasSaved = savedClient.HasValue && savedClient.Value.Width > 0 && savedClient.Value.Height > 0;
            var restored = hasSaved && RememberPosition && savedWindow.HasValue;
            var s = screens[src];
            // Client đã lưu nhân tỷ lệ savedDpi→màn đích; không có thì gốc × DPI/96.
            var dpiRatio = savedDpi > 0 ? (double)s.Dpi / savedDpi : 1.0;
            // Example: a client saved as 1200×720 at 96 DPI and placed on a 144 DPI screen becomes
            // 1800×1080 before clamping.
            var logicalClient = hasSaved
                ? new SizeF((float)(savedClient!.Value.Width * dpiRatio),
                    (float)(savedClient.Value.Height * dpiRatio))
                : new SizeF((float)BaseWidth * s.Dpi / 96f, (float)BaseHeight * s.Dpi / 96f);
            // Example: a work area of 1920×1040 at 96 DPI, frame 8/31/8/8, nothing saved. The
            // client stays 1000×600, outer becomes 1016×639, and the position is (452, 200) from
            // integer halves of 904 and 401.
            var client = ClampClient(logicalClient, s, frame);
            var outer = new Size(client.Width + frame.Width, client.Height + frame.Height);
            var w = s.Work;
            var pos = restored
                ? new Point(
                    Compat.Clamp(savedWindow!.Value.X, w.Left, Math.Max(w.Left, w.Right - outer.Width)),
                    Compat.Clamp(savedWindow!.Value.Y, w.Top, Math.Max(w.Top, w.Bottom - outer.Height)))
                : new Point(
                    w.Left + ((w.Width - outer.Width) / 2),
                    w.Top + ((w.Height - outer.Height) / 2));
            return new Rectangle(pos, outer);
        }

        /// <summary>Client vật lý trên màn: tỷ lệ so với gốc theo DPI, giữ aspect 5:3, không dưới
        /// <see cref="MinScale"/>, không vượt min(<see cref="MaxScale"/>, vùng làm việc trừ khung,
        /// max(gốc, 0.75 vùng làm việc trừ khung)).</summary>
        internal static Size ClampClient(SizeF client, ScreenArea screen, FrameInsets frame)
        {
            var dpiScale = screen.Dpi / 96.0;
            var baseW = BaseWidth * dpiScale;
            var baseH = BaseHeight * dpiScale;
            var availW = Math.Max(1, screen.Work.Width - frame.Width);
            var availH = Math.Max(1, screen.Work.Height - frame.Height);
            // Trần 0.75 vùng làm việc, nhưng không dưới gốc.
            var capW = Math.Max(baseW, screen.Work.Width * MaxWorkAreaFraction - frame.Width);
            var capH = Math.Max(baseH, screen.Work.Height * MaxWorkAreaFraction - frame.Height);
            // Tỷ lệ lớn nhất không vượt mọi ràng buộc.
            var ceiling = Math.Min(MaxScale, Math.Min(
                Math.Min(capW, availW) / baseW,
                Math.Min(capH, availH) / baseH));
            // Tỷ lệ yêu cầu: cạnh nhỏ hơn theo aspect.
            var need = Math.Min(
                Math.Max(1f, client.Width) / baseW,
                Math.Max(1f, client.Height) / baseH);
            // The smaller side ratio wins, so the output keeps 5:3 whatever aspect was requested,
            // and requests below base size are raised to 1.0. The 1800×1080 request at 144 DPI
            // gives need 1.2.
            need = Math.Max(need, MinScale);
            // On a small work area the ceiling can fall below 1.0 and wins over MinScale, so the
            // client can end up smaller than base.
            var scale = Math.Min(need, ceiling);
            // Rounded, and at least 1 px on each side.
            return new Size(
                Math.Max(1, (int)Math.Round(baseW * scale)),
                Math.Max(1, (int)Math.Round(baseH * scale)));
        }

        /// <summary>Client có phải kích thước gốc (1000×600, hoặc gốc × DPI/96) — sai lệch ≤ 2 px.</summary>
        public static bool IsMovieSize(Size client, int dpi)
        {
            // The plain 1000×600 check ignores DPI, so an unscaled client matches on any screen.
            if (Near(client, BaseWidth, BaseHeight))
            {
                return true;
            }
            var scale = (dpi > 0 ? dpi : 96) / 96.0;
            // Example: 120 DPI gives 1250×750; 1252×749 still matches, but 1253×750 does not.
            return Near(client, (int)Math.Round(BaseWidth * scale), (int)Math.Round(BaseHeight * scale));
        }

        private static bool Near(Size s, int w, int h) =>
            Math.Abs(s.Width - w) <= 2 && Math.Abs(s.Height - h) <= 2;
    }

    /// <summary>Trạng thái cửa sổ game đọc một lần, bất biến.</summary>
    internal readonly struct GameWindowState
    {
        public GameWindowState(bool normal, Rectangle outer, FrameInsets frame, int dpi)
        {
            Normal = normal; Outer = outer; Frame = frame; Dpi = dpi;
        }
        /// <summary>Cửa sổ thường: không phóng tối đa, không thu nhỏ.</summary>
        public bool Normal { get; }
        /// <summary>Hình chữ nhật ngoài của cửa sổ.</summary>
        public Rectangle Outer { get; }
        /// <summary>Khung hiện hành.</summary>
        public FrameInsets Frame { get; }
        public int Dpi { get; }
        /// <summary>Client suy từ Outer trừ Frame.</summary>
        public Size Client => new Size(Outer.Width - Frame.Width, Outer.Height - Frame.Height);
    }

    /// <summary>game_window.json: vị trí và client đã lưu của cửa sổ game.</summary>
    internal sealed class GameWindowSettings
    {
        public const string FileName = "game_window.json";

        /// <summary>
        /// Property names become JSON keys as written; a value stays null when its key is absent
        /// from the file.
        /// </summary>
        public int? WindowX { get; set; }
        public int? WindowY { get; set; }
        /// <summary>Client px vật lý tại DPI màn lúc lưu.</summary>
        public int? ClientWidth { get; set; }
        public int? ClientHeight { get; set; }
        /// <summary>DPI màn lúc lưu client.</summary>
        public int? Dpi { get; set; }
        /// <summary>Vị trí đã lưu (null nếu thiếu X hoặc Y).</summary>
        [JsonIgnore] public Point? Window => WindowX is { } x && WindowY is { } y ? new Point(x, y) : (Point?)null;
        /// <summary>Client đã lưu (null nếu thiếu hoặc không dương).</summary>
        [JsonIgnore] public Size? Client => ClientWidth is int w and > 0 && ClientHeight is int h and > 0
            ? new Size(w, h) : (Size?)null;

        public static GameWindowSettings Load(string? dataDir)
        {
            // A null dataDir falls back to AccountStore.DefaultDataDir.
            var path = Path.Combine(dataDir ?? AccountStore.DefaultDataDir, FileName);
            // Only JSON, IO and access errors are mapped to defaults; any other exception
            // propagates.
            try
            {
                if (!File.Exists(path))
                {
                    return new GameWindowSettings();
                }
                // A file containing the JSON literal null also yields defaults.
                return JsonSerializer.Deserialize<GameWindowSettings>(File.ReadAllText(path)) ?? new GameWindowSettings();
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException || ex is UnauthorizedAccessException)
            {
                return new GameWindowSettings(); // tệp hỏng/bị khóa: dùng mặc định
            }
        }

        public void Save(string? dataDir)
        {
            var path = Path.Combine(dataDir ?? AccountStore.DefaultDataDir, FileName);
            try
            {
                var dir = Path.GetDirectoryName(path);
                Directory.CreateDirectory(dir!);
                // Written to a .part file and moved into place with Compat.MoveOverwrite, so a
                // failed write leaves the previous settings file as it was.
                var tmp = path + ".part";
                File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
                Compat.MoveOverwrite(tmp, path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Save failures are logged, not thrown, so the caller keeps running with the
                // values it holds in memory.
                LauncherLog.Error("lưu game_window.json", ex);
            }
        }
    }
}
