/*
 * Stand-in for the game client that MainForm.LaunchClient starts with the play URL as its one
 * argument. It opens a 1000×600 client window whose title and body show that URL and runs until
 * the window is closed, so the launcher has a real child process and window to attach to.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GameClient
{
    internal static class Program
    {
        /// <summary>Shows the play URL (the first argument, or a note that none came) until closed.</summary>
        [STAThread]
        private static void Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : "(no play URL)";
            Application.EnableVisualStyles();
            var form = new Form
            {
                Text = "Game client – " + url,
                ClientSize = new Size(1000, 600),
                StartPosition = FormStartPosition.CenterScreen,
                BackColor = Color.FromArgb(24, 28, 36),
            };
            form.Controls.Add(new Label
            {
                Text = "Game client stand-in\n\n" + url,
                UseMnemonic = false, // a URL's '&' is text, not an access key
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.White,
                Font = new Font(FontFamily.GenericSansSerif, 14f),
            });
            Application.Run(form);
        }
    }
}
