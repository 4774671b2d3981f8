/*
 * Keeps the launcher in the tray while a game session runs. The constructor builds a hidden
 * NotifyIcon and subscribes OnClosing to FormClosing. OnClosing hides the form instead of letting
 * it close, and Restore, from the menu or a double-click, brings it back. SessionChanged, called
 * when a session ends, finishes the close the user asked for. hasSession is called fresh at each
 * of these points and never cached.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SolvoVel
{
    /// <summary>
    /// Closing the window with the X while a game session runs hides it into the notification tray instead
    /// of exiting; the game keeps running.
    ///
    /// Minimize still minimizes. Every other close reason still closes.
    /// </summary>
    internal sealed class GameSessionLifetime : IDisposable
    {
        private readonly Form _form;
        private readonly Func<bool> _hasSession;
        private readonly NotifyIcon _tray;
        private readonly ContextMenuStrip _menu = new ContextMenuStrip();

        internal bool InTray { get; private set; }

        internal GameSessionLifetime(Form form, Func<bool> hasSession, string title, string restoreText)
        {
            _form = form;
            _hasSession = hasSession;
            // Double-click restores; the menu offers the same.
            _menu.Items.Add(restoreText, null, (_, _) => Restore());
            _tray = new NotifyIcon
            {
                Icon = form.Icon ?? SystemIcons.Application,
                // NotifyIcon.Text is capped at 63 characters.
                Text = title.Length > 63 ? title.Substring(0, 63) : title,
                ContextMenuStrip = _menu,
            };
            _tray.DoubleClick += (_, _) => Restore();
            form.FormClosing += OnClosing;
        }

        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason != CloseReason.UserClosing || !_hasSession()) return;
            e.Cancel = true;
            InTray = true;
            _tray.Visible = true;
            _form.Hide();
        }

        internal void Restore()
        {
            InTray = false;
            _tray.Visible = false;
            _form.Show();
            // WindowState is reset after Show so that a window hidden while minimized comes back
            // at normal size.
            _form.WindowState = FormWindowState.Normal;
            _form.Activate();
        }

        /// <summary>
        /// Called after a session ends. If the window is in the tray, the X went nowhere — close it now,
        /// which is what the X would have done. Deferred through BeginInvoke.
        /// </summary>
        internal void SessionChanged()
        {
            // BeginInvoke needs a window handle, hence the IsHandleCreated guard; nothing is
            // posted unless the form is in the tray with no session left.
            if (!InTray || _hasSession() || _form.IsDisposed || !_form.IsHandleCreated) return;
            _form.BeginInvoke(new Action(() =>
            {
                // Checked again because the user may restore the window, or a new session may
                // start, before the posted call runs; Close then passes OnClosing because no
                // session remains.
                if (InTray && !_hasSession() && !_form.IsDisposed) _form.Close();
            }));
        }

        public void Dispose()
        {
            _form.FormClosing -= OnClosing;
            // Hidden before Dispose so that no icon stays behind in the tray.
            _tray.Visible = false;
            _tray.Dispose();
            _menu.Dispose();
        }
    }
}
