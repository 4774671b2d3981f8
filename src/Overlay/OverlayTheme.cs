/*
 * The overlay's colours, taken from the launcher's brand so the shot table, the ruler and the
 * title-bar toggle match the launcher. Mix blends two colours, which the launcher also uses for
 * its hover and link shades.
 */
using System;
using System.Drawing;

namespace SolvoVel.Overlay
{
    /// <summary>Màu của lớp phủ, lấy theo thương hiệu.</summary>
    public sealed class OverlayTheme
    {
        /// <summary>Nền bảng và nút (đục).</summary>
        public Color Background { get; }
        /// <summary>Nền dải nút, hàng xen kẽ.</summary>
        public Color Surface { get; }
        public Color Text { get; }
        public Color Muted { get; }
        public Color Accent { get; }
        public Color AccentText { get; }
        /// <summary>Viền bảng, kẻ lưới.</summary>
        public Color Border { get; }
        /// <summary>Màu vạch thước (trước khi áp độ mờ của RulerSpec).</summary>
        public Color Tick { get; }

        public OverlayTheme(Brand brand)
        {
            Background = brand.Background;
            Surface = brand.Surface;
            Text = brand.Text;
            Muted = brand.Muted;
            Accent = brand.Accent;
            AccentText = brand.AccentText;
            Border = Mix(brand.Surface, brand.Text, 0.3);
            Tick = brand.Text;
        }

        /// <summary>
        /// Trộn a với b theo t (0 = a, 1 = b), kể cả kênh alpha; t ngoài 0..1 bị kẹp lại.
        /// </summary>
        public static Color Mix(Color a, Color b, double t)
        {
            t = BrilaTroCompat.Compat.Clamp(t, 0, 1);
            int M(int x, int y) => (int)Math.Round(x + (y - x) * t);
            return Color.FromArgb(M(a.A, b.A), M(a.R, b.R), M(a.G, b.G), M(a.B, b.B));
        }
    }
}
