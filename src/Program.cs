/*
 * Starts the launcher. The demo switches run their self-tests and return their exit code; with no
 * switch the launcher confirms a pending self-update, cleans files of older builds and opens the
 * main window. A start-up failure is logged and shown to the user in plain words.
 */
using System;
using System.Windows.Forms;
using SolvoVel.Overlay;

namespace SolvoVel
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // The demo folder argument is optional; without it the pictures go to the current folder.
            string? Arg1() => args.Length > 1 ? args[1] : null;
            switch (args.Length > 0 ? args[0] : null)
            {
                case UiDemo.Arg: return UiDemo.Run(Arg1() ?? Environment.CurrentDirectory);
                case OverlayDemo.Arg: return OverlayDemo.Run(Arg1() ?? Environment.CurrentDirectory);
                case OverlayDemo.HostArg: return OverlayDemo.RunHost();
                case OverlayDemo.RestoreArg when Arg1() != null: return OverlayDemo.RunRestore(Arg1()!);
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                // Bản vừa cập nhật xác nhận đã chạy được, để bản cũ thoát và tệp cũ được dọn.
                UpdateApply.Commit(AppContext.BaseDirectory);
                LegacyCleanup.Run(AppContext.BaseDirectory, true);
                Application.Run(new MainForm());
                return 0;
            }
            catch (Exception ex)
            {
                LauncherLog.Error("khởi động", ex);
                Brand brand = Brand.Load();
                MessageBox.Show(ErrorText.StartupReason(Strings.Load(brand), ex), brand.DisplayName,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}
