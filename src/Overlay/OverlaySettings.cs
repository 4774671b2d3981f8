/*
 * overlay.json in the launcher's data folder: whether the ruler is on and where the shot table
 * was left, on which monitor and at what DPI. Load gives defaults for a missing or broken file;
 * Save writes a .part file and moves it into place and only logs a failure. RestorePosition gives
 * the saved point back, scaled against the monitor's work area when its DPI has changed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.Json;
using BrilaTroCompat;

namespace SolvoVel.Overlay
{
    /// <summary>overlay.json: thước bật/tắt và vị trí bảng đã lưu.</summary>
    internal sealed class OverlaySettings
    {
        public const string FileName = "overlay.json";

        /// <summary>Where Load read the file, and where Save writes it.</summary>
        private string _path = "";

        /// <summary>Thước bật/tắt; null (chưa chọn) được OverlayController đọc là bật.</summary>
        public bool? RulerOn { get; set; }
        /// <summary>Góc trên trái của bảng, tọa độ màn hình; null khi chưa lưu.</summary>
        public int? TableX { get; set; }
        public int? TableY { get; set; }
        /// <summary>Screen.DeviceName của màn chứa bảng lúc lưu.</summary>
        public string? TableMonitor { get; set; }
        /// <summary>DPI của màn đó lúc lưu (0 khi chưa lưu).</summary>
        public int TableDpi { get; set; }
        /// <summary>
        /// Top-left of that monitor's work area when saved: the offset scaled on a DPI change is
        /// measured from it, since the work area itself can shift (a left or top taskbar grows).
        /// </summary>
        public int TableWorkX { get; set; }
        public int TableWorkY { get; set; }

        public static OverlaySettings Load(string? dataDir)
        {
            var path = Path.Combine(dataDir ?? AccountStore.DefaultDataDir, FileName);
            OverlaySettings s;
            try
            {
                // A missing file, or one holding the JSON literal null, gives defaults.
                s = File.Exists(path)
                    ? JsonSerializer.Deserialize<OverlaySettings>(File.ReadAllText(path)) ?? new OverlaySettings()
                    : new OverlaySettings();
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException || ex is UnauthorizedAccessException)
            {
                s = new OverlaySettings(); // tệp hỏng/bị khóa: dùng mặc định
            }
            s._path = path;
            return s;
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // Written beside the file and moved over it, so a failed write keeps the old settings.
                var tmp = _path + ".part";
                File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
                Compat.MoveOverwrite(tmp, _path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // The caller keeps running with the values in memory.
                LauncherLog.Error("lưu " + FileName, ex);
            }
        }

        /// <summary>Ghi nhớ vị trí bảng cùng màn, vùng làm việc và DPI của màn đó (chưa lưu ra tệp).</summary>
        public void RememberPosition(Point location, string monitor, Rectangle workArea, int dpi)
        {
            TableX = location.X;
            TableY = location.Y;
            TableMonitor = monitor;
            TableDpi = dpi;
            TableWorkX = workArea.Left;
            TableWorkY = workArea.Top;
        }

        /// <summary>
        /// The saved point, or null when none is saved. When the saved monitor's work area is given
        /// and its DPI differs from the saved one, the point's offset from the work area's top-left
        /// is scaled by dpi/savedDpi; otherwise the exact saved point comes back.
        /// </summary>
        public Point? RestorePosition(Rectangle? workArea, int dpi)
        {
            if (TableX is not int x || TableY is not int y) return null;
            if (workArea is not Rectangle wa || dpi <= 0 || TableDpi <= 0 || dpi == TableDpi)
                return new Point(x, y);
            // Example: saved (1300, 140) on a work area at (0, 0) at 96 DPI, now 144 DPI: (1950, 210).
            double ratio = (double)dpi / TableDpi;
            return new Point(wa.Left + (int)Math.Round((x - TableWorkX) * ratio),
                             wa.Top + (int)Math.Round((y - TableWorkY) * ratio));
        }
    }
}
