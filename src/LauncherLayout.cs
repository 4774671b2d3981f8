/*
 * Computes every control rectangle of the launcher window from one scale factor K. The constructor
 * settles the image's aspect ratio and derives K from the DPI scale and, when one is given, the
 * work area. It then places the controls in a 960-wide base space that R and S scale by K. The
 * client height follows the width through the ratio, so the backdrop fills the client exactly, and
 * PanelItems hands the panel rectangles out in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using BrilaTroCompat;

namespace SolvoVel
{
    /// <summary>
    /// View-backdrop.png drawn edge-to-edge at its native proportion, sized and placed from the work area,
    /// so the whole image stays on screen at any display scaling.
    /// </summary>
    public sealed class LauncherLayout
    {
        public const int BaseWidth = 960;

        /// <summary>
        /// Top-left that centres the window in the work area, never above or left of it.
        /// </summary>
        public static Point CenterIn(Rectangle work, Size window) => new Point(
            work.X + Math.Max(0, (work.Width - window.Width) / 2),
            work.Y + Math.Max(0, (work.Height - window.Height) / 2));

        /// <summary>
        /// The backdrop's native size; its ratio, about 0.563, is the proportion the panel rows
        /// below are laid out for.
        /// </summary>
        public static readonly Size DefaultImageSize = new Size(1672, 941);

        /// <summary>Pixels per logical base-pixel — the same factor for everything, which is what keeps the shape.</summary>
        public float K { get; }

        public Size Client { get; }
        public Rectangle FreeZone { get; }
        public Rectangle Panel { get; }
        public Rectangle Logo { get; }
        public Rectangle Home { get; }
        public Rectangle Zalo { get; }

        public Rectangle LblSaved { get; }
        public Rectangle CboSaved { get; }
        public Rectangle LblUser { get; }
        public Rectangle TxtUser { get; }
        public Rectangle LblPass { get; }
        public Rectangle TxtPass { get; }
        public Rectangle LblServer { get; }
        public Rectangle CboServer { get; }
        public Rectangle BtnRefresh { get; }
        public Rectangle ChkRemember { get; }
        public Rectangle LnkForgot { get; }
        public Rectangle BtnLogin { get; }
        public Rectangle BtnRegister { get; }
        public Rectangle BtnShotTable { get; }
        public Rectangle LnkClearAccounts { get; }
        public Rectangle LnkClearCache { get; }
        public Rectangle Status { get; }

        public float FontLabel => 13f * K;
        public float FontInput => 14f * K;
        public float FontLogin => 17f * K;
        public float FontButton => 13.5f * K;
        public float FontLink => 12.5f * K;
        public float FontIcon => 15f * K;
        public int PanelRadius => S(12);

        public LauncherLayout(float dpiScale, Size? imageSize = null, float panelLeft = 0.66f,
                              Size? workArea = null, Size? frame = null)
        {
            // A null or non-positive image size falls back to DefaultImageSize.
            Size size = imageSize is Size img && img.Width > 0 && img.Height > 0 ? img : DefaultImageSize;
            float ratio = (float)size.Height / size.Width;
            // An empty, corrupt or overridden image falls back to the proportion the panel is laid out for.
            if (ratio < 0.4f || ratio > 0.75f) ratio = (float)DefaultImageSize.Height / DefaultImageSize.Width;
            panelLeft = Compat.Clamp(panelLeft, 0.5f, 0.8f);
            // DPI scales below 0.5 are raised to 0.5.
            float scale = Math.Max(0.5f, dpiScale);
            if (workArea is Size area && area.Width > 0 && area.Height > 0)
            {
                Size chrome = frame ?? Size.Empty;
                // Shrink (down to 60%) so the window plus its frame fits within 96% of the work area.
                float fw = (area.Width * 0.96f - chrome.Width) / (BaseWidth * scale);
                // fh divides by the scaled base height. For example, a 1280×720 work area at 150%
                // with no frame gives fw = 1228.8/1440 ≈ 0.853 and fh = 691.2/810.4 ≈ 0.853, so K
                // ≈ 1.28 and the client is about 1228 pixels wide.
                float fh = (area.Height * 0.96f - chrome.Height) / (BaseWidth * ratio * scale);
                float w = Math.Min(1f, Math.Min(fw, fh));
                // K never rises above the DPI scale and never falls below 60% of it; on a very
                // small work area the 60% floor wins over fitting.
                if (w < 1f) scale *= Math.Max(0.6f, w);
            }
            K = scale;

            // At K = 1 with the default image this gives 960 wide and round(540.3) = 540 high.
            int width = (int)Math.Round(BaseWidth * scale), height = (int)Math.Round(width * ratio);
            Client = new Size(width, height);
            // The base-space height (BaseWidth × ratio, 540 for the default image), used below to
            // place the panel's bottom edge.
            int baseHeight = (int)Math.Round(BaseWidth * ratio);

            // Rounding up keeps the panel at or right of the panelLeft fraction: 0.66 × 960 =
            // 633.6 becomes 634.
            int panelStart = (int)Math.Ceiling(BaseWidth * panelLeft);
            FreeZone = new Rectangle(S(panelStart), 0, width - S(panelStart), height);

            // Logo at the client's top-left, left of the free zone; Home/Zalo right-aligned at the panel's edge.
            Logo = R(14, 10, 150, 150);
            // With the defaults, padL is 642 and panelRight is 944, so the panel is 302 base
            // pixels wide and the controls sit at lx 660 with width lw 266.
            int padL = panelStart + 8, panelRight = BaseWidth - 16, panelWidth = panelRight - padL;
            int lx = padL + 18, lw = panelWidth - 36;
            Home = R(panelRight - 34, 10, 34, 30);
            Zalo = R(panelRight - 34 - 8 - 54, 10, 54, 30);

            int panelTop = 50, panelBottom = baseHeight - 16;
            Panel = R(padL, panelTop, panelWidth, panelBottom - panelTop);

            // Rows stack from the top: each label is 20 high, then its 26-high field and a 12 gap
            // (y += 38).
            int y = panelTop + 18;
            LblSaved = R(lx, y, lw, 20); y += 20;
            CboSaved = R(lx, y, lw, 26); y += 38;
            LblUser = R(lx, y, lw, 20); y += 20;
            TxtUser = R(lx, y, lw, 26); y += 38;
            LblPass = R(lx, y, lw, 20); y += 20;
            TxtPass = R(lx, y, lw, 26); y += 38;
            LblServer = R(lx, y, lw, 20); y += 20;
            // The server combo shares its row with the 72-wide refresh button, 6 base pixels
            // apart.
            CboServer = R(lx, y, lw - 72 - 6, 26);
            BtnRefresh = R(lx + lw - 72, y, 72, 26); y += 38;
            ChkRemember = R(lx, y, 140, 22);
            LnkForgot = R(lx + lw - 112, y + 1, 112, 20); y += 32;
            BtnLogin = R(lx, y, lw, 46); y += 56;
            // The two buttons split lw with 6 base pixels between them: (266 − 6) / 2 = 130 each
            // by default.
            int half = (lw - 6) / 2;
            BtnRegister = R(lx, y, half, 34);
            BtnShotTable = R(lx + lw - half, y, half, 34); y += 46;
            LnkClearAccounts = R(lx, y, 170, 20);
            LnkClearCache = R(lx + lw - 80, y, 80, 20); y += 28;
            // Status takes the room left above panelBottom minus 10, at least 36; with the
            // defaults y is 462 and panelBottom is 524, so its height is 52.
            Status = R(lx, y, lw, Math.Max(36, panelBottom - 10 - y));
        }

        public int S(int v) => (int)Math.Round(v * K);

        /// <summary>
        /// Edges are scaled instead of width and height, so rectangles that share a base edge also
        /// share the same rounded pixel edge.
        /// </summary>
        private Rectangle R(int x, int y, int w, int h) =>
            Rectangle.FromLTRB(S(x), S(y), S(x + w), S(y + h));

        /// <summary>Stable order.</summary>
        public IReadOnlyList<(string Name, Rectangle Rect)> PanelItems() => new[]
        {
            ("LblSaved", LblSaved), ("CboSaved", CboSaved), ("LblUser", LblUser), ("TxtUser", TxtUser),
            ("LblPass", LblPass), ("TxtPass", TxtPass), ("LblServer", LblServer), ("CboServer", CboServer),
            ("BtnRefresh", BtnRefresh), ("ChkRemember", ChkRemember), ("LnkForgot", LnkForgot),
            ("BtnLogin", BtnLogin), ("BtnRegister", BtnRegister), ("BtnShotTable", BtnShotTable),
            ("LnkClearAccounts", LnkClearAccounts), ("LnkClearCache", LnkClearCache), ("Status", Status)
        };
    }
}
