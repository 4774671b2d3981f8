/*
 * Builds the shot table the launcher shows. Load takes the user's JSON file beside the launcher,
 * or the embedded copy when that default file is missing, or the built-in defaults. Parse then
 * fills the title, distances, rows, wind levels, note and ruler from that JSON. Distances must be
 * parsed before rows, because every column's length is checked against them. Each row keeps one
 * cell array per discrete wind, keyed by the wind rounded to two decimals, and lookups use the
 * same rounding. When loading fails, the table keeps the built-in rows, distances, winds and note,
 * LoadError holds the reason, and nothing here ever writes the user's file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SolvoVel;

/// <summary>
/// Bảng công thức bắn: lực (%) cho từng mốc cự ly. Nguồn sự thật = file
/// cong_thuc_ban.json cạnh launcher (người dùng tự sửa). Tối đa 10 hàng.
/// Hai kiểu hàng:
///  • lực: mỗi mốc cự ly 1 lực ở góc cố định của hàng (hàng 20/30/45/50/65/70°).
///  • góc trực tiếp: bắn 90° lực L95 hoặc Full rồi chỉ HẠ thêm góc (hàng 90°).
/// Mỗi hàng có thể gắn theo vài mức gió rời rạc.
/// </summary>
public sealed class ShotTable
{
    public enum RowMode { Force, Angle }

    public sealed class Row
    {
        public string Label { get; init; } = "";
        public int Angle { get; init; }            // độ cao nòng (90 = bắn thẳng góc hàng)
        public RowMode Mode { get; init; }
        public int NominalForce { get; init; }     // lực danh nghĩa (hàng Angle)
        /// <summary>
        /// Cột theo gió rời rạc: wind → 1 ô/mốc cự ly; ô null = không khả thi ở mốc
        /// đó (chữ hiện "rơi kém").
        /// </summary>
        public IReadOnlyDictionary<double, ShotCell?[]> ByWind { get; init; }
            = new Dictionary<double, ShotCell?[]>();
        /// <summary>
        /// Rounds the wind to two decimals to match the keys ParseRow stores, so 1.004 finds column
        /// 1.0; returns null when the row has no column for that wind.
        /// </summary>
        public ShotCell?[]? At(double wind) =>
            ByWind.TryGetValue(Math.Round(wind, 2), out var v) ? v : null;
        /// <summary>
        /// Force per distance from the wind-0 column, with -1 for empty cells; a row with no wind-0
        /// column yields an empty array.
        /// </summary>
        public int[] Forces => (At(0) ?? Array.Empty<ShotCell?>()).Select(c => c?.Force ?? -1).ToArray();
    }

    public string Title { get; private set; } = "Công thức bắn";
    public string DistanceLabel { get; private set; } = "CỰ LY";
    /// <summary>
    /// Parse replaces this with 1 to 30 integers from the file, and every cell array must then have
    /// exactly this many entries.
    /// </summary>
    public int[] Distances { get; private set; } = DefaultDistances();
    /// <summary>Các mức gió từ file (vài giá trị) – lọc chip gió.</summary>
    public double[] Winds { get; private set; } = new[] { 0.0 };
    public IReadOnlyList<Row> Rows { get; private set; } = DefaultRows();
    public string Note { get; private set; } = DefaultNote;
    public RulerSpec Ruler { get; private set; } = new();

    /// <summary>True khi số liệu khởi đầu lấy từ file cong_thuc_ban.json cạnh launcher.</summary>
    public bool FromFile { get; private set; }
    /// <summary>Nguyên nhân không dùng được file.</summary>
    public string? LoadError { get; private set; }

    public const string FileName = "cong_thuc_ban.json";
    public const int MaxRows = 10;
    public const string DefaultNote = "Tính từ vật lý server BrilaTro · đất phẳng, mục tiêu cùng độ cao";

    /// <summary>
    /// Distances 1 through 20, matching the 20 values each default row supplies.
    /// </summary>
    public static int[] DefaultDistances() => Enumerable.Range(1, 20).ToArray();

    /// <summary>
    /// Builds new Row objects on every call, so a reset table never shares rows with another table.
    /// </summary>
    public static Row[] DefaultRows() => new[]
    {
        ForceRow(20, "GÓC 20",
            18, 25, 30, 36, 40, 44, 48, 51, 54, 57,
            60, 63, 65, 68, 71, 73, 76, 78, 80, 83),
        ForceRow(30, "GÓC 30",
            16, 22, 27, 31, 35, 38, 41, 44, 47, 50,
            53, 55, 58, 60, 63, 65, 67, 69, 71, 73),
        ForceRow(45, "GÓC 45",
            16, 21, 26, 29, 33, 36, 40, 43, 45, 48,
            51, 53, 56, 58, 60, 63, 65, 67, 69, 71),
        ForceRow(50, "GÓC 50",
            16, 21, 26, 30, 34, 37, 40, 43, 46, 49,
            52, 54, 57, 59, 62, 64, 66, 68, 71, 73),
        ForceRow(65, "GÓC 65",
            18, 25, 30, 35, 39, 44, 48, 51, 55, 58,
            62, 65, 68, 71, 74, 77, 80, 83, 85, 88),
        ForceRow(70, "GÓC 70",
            20, 28, 33, 39, 44, 48, 53, 57, 61, 65,
            69, 72, 76, 80, 83, 86, 90, 93, 96, 99),
        // Hàng 90°: bắn góc 90 lực L95 (hoặc Full) rồi hạ góc.
        AngleRow(95, "90° L95",
            null, null, (87, 99), (86, 98), (85, 97), (84, 98), (83, 97), (82, 97), (81, 97), (80, 97),
            (79, 97), (77, 94), (76, 94), (75, 94), (74, 95), (73, 95), (72, 95), (71, 96), (70, 96), (68, 94)),
        AngleRow(100, "90° FULL",
            null, null, (87, 100), (86, 100), (85, 100), (84, 100), (83, 99), (82, 99), (81, 99), (80, 99),
            (79, 99), (78, 98), (77, 98), (76, 98), (75, 99), (74, 99), (73, 99), (72, 99), (71, 99), (70, 100)),
    };

    /// <summary>
    /// Wraps the forces as the wind-0 column; each cell is built from the row angle and the force,
    /// and a null force stays a null cell.
    /// </summary>
    private static Row ForceRow(int angle, string label, params int?[] forces) => new()
    {
        Label = label, Angle = angle, Mode = RowMode.Force,
        ByWind = new Dictionary<double, ShotCell?[]>
        {
            [0.0] = forces.Select(f => f == null ? (ShotCell?)null : new ShotCell(angle, f.Value))
                     .ToArray(),
        },
    };
    /// <summary>
    /// Angle rows always sit at 90° with NominalForce set; each (dip, limit) pair is passed to the
    /// cell in that order, and null marks a distance marked not feasible.
    /// </summary>
    private static Row AngleRow(int force, string label, params (int dip, int limit)?[] cells) => new()
    {
        Label = label, Angle = 90, Mode = RowMode.Angle, NominalForce = force,
        ByWind = new Dictionary<double, ShotCell?[]>
        {
            [0.0] = cells.Select(c => c == null ? (ShotCell?)null : new ShotCell(c.Value.dip, c.Value.limit))
                     .ToArray(),
        },
    };

    /// <summary>
    /// Falls back to the launcher's base directory when no directory is given.
    /// </summary>
    public static string DefaultPath(string? baseDir = null)
        => Path.Combine(baseDir ?? AppContext.BaseDirectory, FileName);

    /// <summary>
    /// Listed I/O and format errors never escape: the result is either the parsed table, or
    /// defaults with LoadError set.
    /// </summary>
    public static ShotTable Load(string path)
    {
        var t = new ShotTable();
        string? embedded = null;
        // Không có file ở đường dẫn mặc định → dùng bản nhúng sẵn.
        if (!File.Exists(path))
        {
            // Both paths are made absolute and compared case-insensitively, so a relative spelling
            // of the default path still gets the embedded copy; LoadError stays null in these
            // early returns.
            if (!string.Equals(Path.GetFullPath(path), Path.GetFullPath(DefaultPath()),
                    StringComparison.OrdinalIgnoreCase))
                return t;                      // đường dẫn tùy ý → dùng bản đặt mẫu
            embedded = EmbeddedFiles.ReadText(FileName);
            if (embedded == null) return t;     // bản build lỗi — bản đặt mẫu
        }

        try
        {
            // embedded is non-null only when the default file was missing, so a file on disk
            // always wins over the embedded copy.
            t.Parse(embedded ?? File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException
                                       or InvalidOperationException or FormatException
                                       or ArgumentException)
        {
            // File JSON hỏng/sai định dạng → dùng bản đặt mẫu, ghi nhận lỗi (KHÔNG ghi
            // đè file của người dùng).
            t.LoadError = ex.Message;
            t.ResetToDefault();
        }
        return t;
    }

    /// <summary>Parse một đối tượng JSON bảng – dùng cho test headless.</summary>
    public static ShotTable FromJson(string json)
    {
        var t = new ShotTable();
        // Unlike Load, any exception from Parse reaches the caller here.
        t.Parse(json);
        return t;
    }

    /// <summary>Quay về số liệu mặc định của hàng, cự ly, gió và ghi chú.</summary>
    private void ResetToDefault()
    {
        // Title, DistanceLabel, Ruler and LoadError are left as they are.
        Rows = DefaultRows();
        Distances = DefaultDistances();
        Winds = new[] { 0.0 };
        Note = DefaultNote;
        FromFile = false;
    }

    /// <summary>Chỉ số mức gió gần nhất trong bảng.</summary>
    public int WindIndex(double wind)
    {
        // Linear scan for the closest wind, where strict < keeps the lower index on ties: for
        // Winds [-2, 0, 3] and wind 1.5 the gaps are 3.5, 1.5 and 1.5, so the result is index 1
        // (wind 0).
        int best = 0;
        for (int i = 1; i < Winds.Length; i++)
            if (Math.Abs(Winds[i] - wind) < Math.Abs(Winds[best] - wind)) best = i;
        return best;
    }

    /// <summary>
    /// Zero prints bare; any other wind gets a sign (U+2212 when negative) and at most one decimal
    /// in invariant culture, e.g. 2 → "+2" and -1.5 → "−1.5".
    /// </summary>
    public static string WindText(double w) =>
        w == 0 ? "0" : (w > 0 ? "+" : "−") + Math.Abs(w).ToString("0.#", CultureInfo.InvariantCulture);

    // === parse =====================================================

    private void Parse(string json)
    {
        // Comments and trailing commas are accepted because the file is edited by hand; malformed
        // JSON throws JsonException, which Load catches.
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true,
        });
        var root = doc.RootElement;
        // A non-object root throws before any property is changed.
        if (root.ValueKind != JsonValueKind.Object)
            throw new FormatException("gốc không phải đối tượng JSON");

        // A missing or blank title or label keeps the current value, but a missing note becomes
        // empty rather than DefaultNote.
        Title = Str(root, "title") ?? Title;
        DistanceLabel = Str(root, "distanceLabel") ?? DistanceLabel;
        Note = Str(root, "note") ?? "";

        if (root.TryGetProperty("distances", out var ds) && ds.ValueKind == JsonValueKind.Array)
        {
            // Non-number and non-Int32 entries are dropped, e.g. [1, 2.5, "x", 3] → [1, 3]; the
            // result is used only when 1 to 30 values remain, otherwise the previous distances
            // stay.
            var d = ds.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Number &&
                                                   e.TryGetInt32(out _)).Select(e => e.GetInt32()).ToArray();
            if (d.Length >= 1 && d.Length <= 30) Distances = d;
        }

        var parsed = new List<Row>();
        if (root.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
            foreach (var item in rows.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                // Skips non-object items and rows that ParseRow rejects, and stops once MaxRows
                // valid rows are collected, so any later rows are ignored.
                if (ParseRow(item) is { } row) { parsed.Add(row); if (parsed.Count >= MaxRows) break; }
            }

        if (parsed.Count > 0)
        {
            Rows = parsed;
            FromFile = true;
            // Wind levels are the sorted union of all row keys plus 0, e.g. rows keyed {-2, 3} and
            // {3} give [-2, 0, 3].
            Winds = parsed.SelectMany(r => r.ByWind.Keys).Append(0.0)
                .Distinct().OrderBy(w => w).ToArray();
        }
        else
        {
            // ??= keeps any earlier message; the table falls back to defaults without throwing, so
            // Load returns it with LoadError set.
            LoadError ??= "không có hàng hợp lệ trong \"rows\"";
            ResetToDefault();   // gốc JSON đã parse được nhưng không có dữ liệu dùng được
        }

        // The ruler is read independently of rows, so it applies even when rows fell back to
        // defaults; without a ruler object the current spec stays.
        if (root.TryGetProperty("ruler", out var rl) && rl.ValueKind == JsonValueKind.Object)
            Ruler = RulerSpec.FromJson(rl);
    }

    /// <summary>
    /// Instance method because column lengths are checked against the already parsed Distances;
    /// returns null when no wind column survives.
    /// </summary>
    private Row? ParseRow(JsonElement e)
    {
        int angle = e.TryGetProperty("angle", out var a) && a.ValueKind == JsonValueKind.Number &&
                    a.TryGetInt32(out var ai) ? ai : 0;
        // Mode is Angle only for the exact lowercase string "angle" after trimming; anything else,
        // including a missing mode, means Force.
        var mode = Str(e, "mode") == "angle" ? RowMode.Angle : RowMode.Force;
        int force = e.TryGetProperty("force", out var f) && f.ValueKind == JsonValueKind.Number &&
                    f.TryGetInt32(out var fi) ? fi : 0;

        var byWind = new Dictionary<double, ShotCell?[]>();
        // When byWind is an object, any flat angles or forces array is ignored entirely.
        if (e.TryGetProperty("byWind", out var bw) && bw.ValueKind == JsonValueKind.Object)
        {
            // Vài mức gió rời rạc, mỗi mức 1 ô/mốc cự ly. Ô null = "rơi kém".
            foreach (var kv in bw.EnumerateObject())
            {
                // Keys are rounded to two decimals, so "1.234" and "1.23" land on the same key and
                // the later one wins.
                if (!double.TryParse(kv.Name, NumberStyles.Float, CultureInfo.InvariantCulture, out var wkey) ||
                    wkey is < -10 or > 10) continue;            // gió ngoài ±10 → bỏ
                var cells = ParseCells(kv.Value, mode, angle);
                if (cells != null) byWind[Math.Round(wkey, 2)] = cells;
            }
        }
        else if (e.TryGetProperty(mode == RowMode.Angle ? "angles" : "forces", out var arr))
        {
            var cells = ParseCells(arr, mode, angle);
            if (cells != null) byWind[0.0] = cells;
        }

        if (byWind.Count == 0) return null;
        // Angle rows default to 90° when the angle is missing; Force rows keep 0 and then get an
        // empty label unless one is given.
        if (mode == RowMode.Angle && angle == 0) angle = 90;
        var label = Str(e, "label") ?? (angle > 0 ? "GÓC " + angle : "");
        return new Row { Label = label, Angle = angle, Mode = mode, NominalForce = force, ByWind = byWind };
    }

    /// <summary>Một mức gió gồm 1 ô/mốc cự ly
    ///  · chế độ góc: [dip, limit] · chế độ lực: 1 số (null = trống).
    /// Số cột khác số mốc cự ly hoặc ô sai định dạng → bỏ hàng.</summary>
    private ShotCell?[]? ParseCells(JsonElement arr, RowMode mode, int rowAngle)
    {
        // A column that is not an array, or whose length differs from Distances, is rejected
        // whole.
        if (arr.ValueKind != JsonValueKind.Array || arr.GetArrayLength() != Distances.Length) return null;
        var cells = new List<ShotCell?>();
        foreach (var c in arr.EnumerateArray())
        {
            if (c.ValueKind == JsonValueKind.Null) { cells.Add(null); continue; }   // "rơi kém"
            if (mode == RowMode.Force)
            {
                // A non-integer force or one outside 0 to 100 rejects the whole column, not just
                // that cell.
                if (c.ValueKind != JsonValueKind.Number || !c.TryGetInt32(out var fv) || fv is < 0 or > 100) return null;
                cells.Add(new ShotCell(rowAngle, fv));
            }
            else
            {
                // Angle cells must be two-element arrays [dip, limit]: [85, 97] passes, while
                // [85], or [95, 97] with dip over 90, rejects the column.
                if (c.ValueKind != JsonValueKind.Array || c.GetArrayLength() != 2) return null;
                var dipEl = c[0];
                var limitEl = c[1];
                if (dipEl.ValueKind != JsonValueKind.Number || !dipEl.TryGetInt32(out var dip) || dip is < 0 or > 90) return null;
                if (limitEl.ValueKind != JsonValueKind.Number || !limitEl.TryGetInt32(out var lim) || lim is < 0 or > 100) return null;
                cells.Add(new ShotCell(dip, lim));
            }
        }
        return cells.ToArray();
    }

    /// <summary>
    /// Returns the trimmed string, or null when the key is missing, not a string, or whitespace
    /// only.
    /// </summary>
    private static string? Str(JsonElement e, string key) =>
        e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String &&
        !string.IsNullOrWhiteSpace(v.GetString()) ? v.GetString()!.Trim() : null;
}

/// <summary>
/// Khung ảo 1000×600 và vạch chia độ neo theo KHUNG (tỉ lệ GIỮ NGUYÊN:
/// KeepAspect mặc định bật).
/// </summary>
public sealed class RulerSpec
{
    public int StageWidth { get; init; } = 1000;
    public int StageHeight { get; init; } = 600;
    public int Divisions { get; init; } = 10;
    public int MinorPerDivision { get; init; } = 4;
    public int HeightPx { get; init; } = 20;
    public int BottomOffsetPx { get; init; }
    public double Opacity { get; init; } = 0.62;
    public bool KeepAspect { get; init; } = true;

    /// <summary>
    /// Each integer falls back to its default when missing, non-integer or out of range, e.g.
    /// divisions 50 → 10 and heightPx 5 → 20; an opacity outside 0.2 to 1.0 becomes 0.62.
    /// </summary>
    internal static RulerSpec FromJson(JsonElement e)
    {
        static int V(string k, int def, int min, int max, JsonElement e)
            => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number &&
               v.TryGetInt32(out var n) && n >= min && n <= max ? n : def;
        var opacity = e.TryGetProperty("opacity", out var op) && op.ValueKind == JsonValueKind.Number &&
                      op.TryGetDouble(out var d) && d is >= 0.2 and <= 1.0 ? d : 0.62;
        // KeepAspect turns off only for a literal JSON false; the string "false" or any other
        // value leaves it on.
        return new RulerSpec
        {
            StageWidth = V("stageWidth", 1000, 100, 10000, e),
            StageHeight = V("stageHeight", 600, 100, 10000, e),
            Divisions = V("divisions", 10, 1, 40, e),
            MinorPerDivision = V("minorPerDivision", 4, 1, 10, e),
            HeightPx = V("heightPx", 20, 8, 80, e),
            BottomOffsetPx = V("bottomOffsetPx", 0, 0, 2000, e),
            Opacity = opacity,
            KeepAspect = !(e.TryGetProperty("keepAspect", out var ka) && ka.ValueKind == JsonValueKind.False),
        };
    }
}

/// <summary>파워 슬라이드 한 칸(각도, 힘).</summary>
public readonly record struct ShotCell(int Angle, int Force);
