/*
 * The aiming ruler laid over the game's stage, just above the HUD. It is a click-through layered
 * window: Draw paints the ticks of RulerLayout.Ticks into a transparent 32-bit bitmap and the form
 * hands that bitmap to UpdateLayeredWindow, so only the ticks and numbers show and every click
 * goes to the game. Draw is static so demo pictures can paint the ruler without the window.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows.Forms;

namespace SolvoVel.Overlay
{
    /// <summary>Cửa sổ thước: xuyên chuột, alpha từng điểm ảnh, không bao giờ nhận tiêu điểm.</summary>
    internal sealed class RulerForm : Form
    {
        private readonly OverlayTheme _theme;
        private RulerSpec _spec;
        /// <summary>
        /// True once the current bounds and spec have been pushed to the window; Place and SetSpec
        /// clear it, and showing pushes when it is false.
        /// </summary>
        private bool _pushed;

        public RulerForm(RulerSpec spec, OverlayTheme theme)
        {
            _spec = spec;
            _theme = theme;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
        }

        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                // Layered + transparent: hit-testing falls through to the game below.
                var cp = base.CreateParams;
                cp.ExStyle |= Native.WS_EX_LAYERED | Native.WS_EX_TRANSPARENT | Native.WS_EX_TOOLWINDOW
                            | Native.WS_EX_TOPMOST | Native.WS_EX_NOACTIVATE;
                return cp;
            }
        }

        /// <summary>Đặt thước vào hình chữ nhật màn hình (từ RulerLayout.RulerRect); chỉ vẽ lại khi nó đổi.</summary>
        public void Place(Rectangle r)
        {
            if (r != Bounds) { Bounds = r; _pushed = false; }
            if (Visible && !_pushed) Push();
        }

        /// <summary>Thông số thước mới (bảng vừa nạp lại): vẽ lại.</summary>
        public void SetSpec(RulerSpec spec)
        {
            _spec = spec;
            _pushed = false;
            if (Visible) Push();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible && !_pushed) Push();
        }

        /// <summary>
        /// Hands the ruler bitmap to the layered window at the form's bounds. The only place that
        /// calls gdi32, and it runs only while the ruler is shown over a found game.
        /// </summary>
        private void Push()
        {
            using var bmp = Draw(Size, _spec, _theme);
            IntPtr screen = Native.GetDC(IntPtr.Zero);
            IntPtr mem = Native.CreateCompatibleDC(screen);
            // Nền alpha 0: GDI+ trả về DIB 32-bit đã nhân sẵn alpha, đúng thứ ULW_ALPHA cần.
            IntPtr hbmp = bmp.GetHbitmap(Color.FromArgb(0));
            IntPtr old = Native.SelectObject(mem, hbmp);
            try
            {
                var dst = new Native.POINT { X = Left, Y = Top };
                var size = new Native.SIZE { cx = Width, cy = Height };
                var src = new Native.POINT();
                var blend = new Native.BLENDFUNCTION
                {
                    BlendOp = Native.AC_SRC_OVER,
                    SourceConstantAlpha = 255,
                    AlphaFormat = Native.AC_SRC_ALPHA,
                };
                Native.UpdateLayeredWindow(Handle, screen, ref dst, ref size, mem, ref src, 0, ref blend, Native.ULW_ALPHA);
            }
            finally
            {
                Native.SelectObject(mem, old);
                Native.DeleteObject(hbmp);
                Native.DeleteDC(mem);
                Native.ReleaseDC(IntPtr.Zero, screen);
            }
            _pushed = true;
        }

        /// <summary>
        /// Vẽ thước lên ảnh ARGB trong suốt: mỗi vạch đứng từ đáy lên, vạch lớn kèm số, một
        /// đường đáy mờ; màu theme.Tick ở độ mờ spec.Opacity.
        /// </summary>
        public static Bitmap Draw(Size size, RulerSpec spec, OverlayTheme theme)
        {
            var bmp = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(bmp);
            g.Clear(Color.Transparent);
            int alpha = (int)Math.Round(255 * spec.Opacity);
            int h = size.Height;
            using var tick = new SolidBrush(Color.FromArgb(alpha, theme.Tick));
            using var baseline = new SolidBrush(Color.FromArgb(alpha / 3, theme.Tick));
            g.FillRectangle(baseline, 0, h - 1, size.Width, 1);
            // Số cao khoảng nửa thước, không nhỏ hơn 7 px.
            using var font = new Font("Segoe UI", Math.Max(7f, h * 0.5f), FontStyle.Regular, GraphicsUnit.Pixel);
            // AntiAlias, not ClearType: sub-pixel text needs an opaque background.
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            foreach (var t in RulerLayout.Ticks(size.Width, h, spec))
            {
                g.FillRectangle(tick, t.X, h - t.Height, 1, t.Height);
                if (t.Label is not int n) continue;
                // The label sits right of its tick at the top; the last one, at the right edge,
                // goes left of it so it stays inside the bitmap.
                var text = n.ToString(System.Globalization.CultureInfo.InvariantCulture);
                var w = g.MeasureString(text, font, PointF.Empty, StringFormat.GenericTypographic).Width;
                float x = t.X + 2 + w > size.Width ? t.X - 2 - w : t.X + 2;
                g.DrawString(text, font, tick, x, 0, StringFormat.GenericTypographic);
            }
            return bmp;
        }
    }
}
