/*
 * Runs the launcher in demo mode against a throwaway data folder holding two demo accounts. It
 * opens the main form once per display scale and saves a PNG of each window to the output folder.
 * Each Application.Run blocks until the form's Shown handler has captured and closed it, so the
 * scales run one after another. Returns 0, or 1 when a layout check fails or anything throws.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using SolvoVel.Overlay;

namespace SolvoVel;

/// <summary>
/// Chạy launcher ở chế độ demo (thư mục dữ liệu tạm) và chụp ảnh giao diện ở vài mức DPI.
/// </summary>
internal static class UiDemo
{
    internal const string Arg = "--demo-ui";

    public static int Run(string outDir)
    {
        Directory.CreateDirectory(outDir);
        int code = 0;
        string temp = Path.Combine(Path.GetTempPath(), "brilatro-ui-demo-" + Guid.NewGuid().ToString("N"));
        try
        {
            var accounts = new AccountStore(temp);
            accounts.Save("demo_user1", "x", "1", false);
            accounts.Save("demo_user2", "x", "1", false);
            var scales = new[] { (1f, "dpi100"), (1.25f, "dpi125"), (1.5f, "dpi150") };
            for (int i = 0; i < scales.Length; i++)
            {
                var (scale, name) = scales[i];
                using var f = new MainForm(demo: true, scaleOverride: scale, dataDir: temp);
                f.StartPosition = FormStartPosition.Manual;     // vị trí cố định — không phụ thuộc
                f.Location = new Point(20, 20);                 // kích thước màn hình làm phép chụp
                // The work waits until the form is shown and activated, because the screen pixels
                // are copied; DoEvents, a pause, then DoEvents again let pending painting finish
                // first.
                f.Shown += (_, _) =>
                {
                    f.Activate();
                    f.PrepareDemo(name == "dpi125");
                    Application.DoEvents();
                    Thread.Sleep(350);
                    Application.DoEvents();
                    string path = Path.Combine(outDir, "launcher_" + name + ".png");
                    Shot(f, path);
                    // The closure sets the shared code to 1, and a later scale passing never
                    // resets it.
                    if (!f.CheckLayout(Console.Out))
                        code = 1;
                    if (name == "dpi100")                       // chú thích xóa cache
                    {
                        f.ShowClearCacheTip();
                        Application.DoEvents();
                        Thread.Sleep(400);
                        Application.DoEvents();
                        Shot(f, path.Replace("dpi100", "chu_thich_xoa_cache"));
                    }
                    f.Close();
                };
                Application.Run(f);
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            code = 1;
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot change the exit code.
            try { Directory.Delete(temp, true); } catch { }
        }
        return code;
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out Native.RECT value, int size);

    /// <summary>Chụp khung cửa sổ theo DWM (không lấy được thì dùng Bounds),
    /// cắt theo màn hình ảo, lưu PNG.</summary>
    private static void Shot(Form f, string path)
    {
        // Uses the DWM frame rectangle when the call returns 0, otherwise the form's Bounds.
        var r = DwmGetWindowAttribute(f.Handle, 9, out var frame, Marshal.SizeOf<Native.RECT>()) == 0
            ? frame.ToRectangle() : f.Bounds;
        // Clipping to the virtual screen keeps the copy within monitor pixels; CopyFromScreen
        // takes whatever is visible there, so overlapping windows end up in the image.
        r.Intersect(SystemInformation.VirtualScreen);
        using var bmp = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
            g.CopyFromScreen(r.Location, Point.Empty, r.Size);
        bmp.Save(path, ImageFormat.Png);
        Console.WriteLine("Đã chụp " + path + " (" + r.Width + "×" + r.Height + ")");
    }
}
