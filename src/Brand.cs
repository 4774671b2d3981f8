/*
 * The launcher's look: display name, colours and panel position from the embedded brand.json, and
 * the embedded icon, backdrop and logo images. A missing or broken brand.json gives the built-in
 * defaults below (the same values the shipped file holds), and a missing image gives null, so the
 * launcher and the overlay always have a usable brand.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace SolvoVel
{
    public sealed class Brand
    {
        private const string FileName = "brand.json";

        public string DisplayName { get; private set; } = "BrilaTro";
        /// <summary>Nền cửa sổ khi không có ảnh nền; nền bảng công thức.</summary>
        public Color Background { get; private set; } = Hex("#E4EAF2");
        /// <summary>Nền panel, hộp thoại và nút phụ.</summary>
        public Color Surface { get; private set; } = Hex("#F8FAFC");
        public Color Text { get; private set; } = Hex("#1C2430");
        public Color Muted { get; private set; } = Hex("#5A6677");
        public Color Accent { get; private set; } = Hex("#1F5FBF");
        /// <summary>Chữ trên nền Accent.</summary>
        public Color AccentText { get; private set; } = Hex("#FFFFFF");
        public Color Error { get; private set; } = Hex("#B3261E");
        /// <summary>Left edge of the login panel as a fraction of the window width (LauncherLayout clamps it).</summary>
        public float PanelLeft { get; private set; } = 0.66f;

        /// <summary>
        /// Reads the embedded brand.json; any field it lacks keeps its default, and a file that is
        /// missing or cannot be read gives the defaults whole.
        /// </summary>
        public static Brand Load()
        {
            string? json = EmbeddedFiles.ReadText(FileName);
            if (json == null) return new Brand();
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                var b = new Brand();
                b.DisplayName = Str(root, "displayName") ?? b.DisplayName;
                b.Background = Col(root, "background") ?? b.Background;
                b.Surface = Col(root, "surface") ?? b.Surface;
                b.Text = Col(root, "text") ?? b.Text;
                b.Muted = Col(root, "muted") ?? b.Muted;
                b.Accent = Col(root, "accent") ?? b.Accent;
                b.AccentText = Col(root, "accentText") ?? b.AccentText;
                b.Error = Col(root, "error") ?? b.Error;
                if (root.TryGetProperty("panelLeft", out var p) && p.ValueKind == JsonValueKind.Number)
                    b.PanelLeft = p.GetSingle();
                return b;
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
            {
                LauncherLog.Error("đọc " + FileName, ex);
                return new Brand();
            }
        }

        /// <summary>Biểu tượng cửa sổ nhúng sẵn; null khi bản build không có.</summary>
        public Icon? LoadIcon()
        {
            using var ms = Resource("icon.ico");
            return ms == null ? null : new Icon(ms);
        }

        /// <summary>Ảnh nền (View-backdrop) nhúng sẵn; null khi bản build không có.</summary>
        public Image? LoadBackground() => LoadImage("background.png");

        public Image? LoadLogo() => LoadImage("logo.png");

        /// <summary>
        /// Image.FromStream needs its stream for the image's whole life, so a Bitmap copy is
        /// returned and the stream and the source image are released here.
        /// </summary>
        private static Image? LoadImage(string name)
        {
            using var ms = Resource(name);
            if (ms == null) return null;
            using var src = Image.FromStream(ms);
            return new Bitmap(src);
        }

        /// <summary>The embedded file's bytes in memory, or null when the build has none.</summary>
        private static MemoryStream? Resource(string name)
        {
            using Stream? s = typeof(Brand).Assembly.GetManifestResourceStream(name);
            if (s == null) return null;
            var ms = new MemoryStream();
            s.CopyTo(ms);
            ms.Position = 0;
            return ms;
        }

        private static string? Str(JsonElement e, string key) =>
            e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(v.GetString()) ? v.GetString()!.Trim() : null;

        private static Color? Col(JsonElement e, string key) => Str(e, key) is { } s ? Hex(s) : null;

        /// <summary>"#RRGGBB" → an opaque colour; anything else throws FormatException.</summary>
        private static Color Hex(string s)
        {
            string h = s.Trim().TrimStart('#');
            if (h.Length != 6 || !int.TryParse(h, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int rgb))
                throw new FormatException("màu không hợp lệ: " + s);
            return Color.FromArgb(255, Color.FromArgb(rgb));
        }
    }
}
