/*
 * Takes the menu bar off the game's projector window while the game runs and gives it back when
 * the game ends (LauncherConfig.HideProjectorMenu). Poll runs on every overlay tick with the
 * tracked game window; the window and its menu handle are remembered so Stop and Dispose can put
 * the same menu back on a window that still exists.
 */
using System;

namespace SolvoVel.Overlay
{
    /// <summary>Ẩn thanh menu của cửa sổ projector khi game chạy, trả lại khi game kết thúc.</summary>
    internal sealed class ProjectorMenu : IDisposable
    {
        private readonly bool _hide;
        private bool _started;
        /// <summary>The window whose menu was taken, and that menu; both zero when nothing is held.</summary>
        private IntPtr _window;
        private IntPtr _menu;

        /// <summary>With hide false every member does nothing.</summary>
        public ProjectorMenu(bool hide)
        {
            _hide = hide;
        }

        /// <summary>The game started: from now on Poll takes the menu off its window.</summary>
        public void Start()
        {
            _started = _hide;
        }

        /// <summary>The game ended: stop polling and give the menu back.</summary>
        public void Stop()
        {
            _started = false;
            Restore();
        }

        /// <summary>
        /// Takes the menu off the tracked game window when it has one. IntPtr.Zero (window not found
        /// this tick) changes nothing, so a window that briefly hides does not get its menu back and
        /// lose it again; a different window gets the old one's menu restored first.
        /// </summary>
        public void Poll(IntPtr hwnd)
        {
            if (!_started || hwnd == IntPtr.Zero) return;
            if (_window != IntPtr.Zero && _window != hwnd) Restore();
            var menu = Native.GetMenu(hwnd);
            if (menu == IntPtr.Zero) return;
            _window = hwnd;
            _menu = menu;
            Native.SetMenu(hwnd, IntPtr.Zero);
            Native.DrawMenuBar(hwnd);
        }

        /// <summary>Puts the remembered menu back if its window still exists, then forgets both.</summary>
        private void Restore()
        {
            if (_window == IntPtr.Zero) return;
            if (Native.IsWindow(_window))
            {
                Native.SetMenu(_window, _menu);
                Native.DrawMenuBar(_window);
            }
            _window = _menu = IntPtr.Zero;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
