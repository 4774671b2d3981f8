/*
 * The window operations GameWindowSizer needs: read the game window's state, move it, and list the
 * screens' work areas with their DPI. WindowsGameWindowOps does them through Win32; tests hand in
 * their own.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace SolvoVel.Overlay
{
    internal interface IGameWindowOps
    {
        bool TryRead(IntPtr hwnd, out GameWindowState state);
        void Move(IntPtr hwnd, Rectangle r);
        IReadOnlyList<ScreenArea> Screens();
    }
}
