/*
 * Decides which overlay windows may show on this tick. Pure: OverlayController hands in the table
 * and ruler choices and what it read about the game window, and gets back the situation (mode)
 * plus one flag per window. The F8 and Space hiding stay with the controller.
 */
namespace SolvoVel.Overlay
{
    /// <summary>Tình huống hiển thị của lớp phủ.</summary>
    internal enum OverlayMode
    {
        /// <summary>Nothing shows: the table is closed with no game, or the game is not found, minimized or behind another app.</summary>
        Hidden,
        /// <summary>No game attached: only the table, opened from the launcher.</summary>
        TableOnly,
        /// <summary>The game (or the launcher) is in front: toggle, table and ruler as chosen.</summary>
        OverGame,
    }

    /// <summary>Kết quả của <see cref="OverlayVisibility.Decide"/>: tình huống và cửa sổ nào được hiện.</summary>
    internal readonly record struct OverlayDecision(OverlayMode Mode, bool Toggle, bool Table, bool Ruler);

    internal static class OverlayVisibility
    {
        /// <summary>
        /// Without a game the table shows when open and nothing else. With a game attached, a window
        /// that is not found, minimized, or not in front (nor the launcher) shows nothing; in front,
        /// the toggle shows, the table when open, and the ruler when it is on and follows the open table.
        /// </summary>
        public static OverlayDecision Decide(bool tableOpen, bool rulerOn, bool attached, bool found, bool minimized, bool foreground)
        {
            if (!attached)
                return tableOpen
                    ? new OverlayDecision(OverlayMode.TableOnly, false, true, false)
                    : new OverlayDecision(OverlayMode.Hidden, false, false, false);
            if (!found || minimized || !foreground)
                return new OverlayDecision(OverlayMode.Hidden, false, false, false);
            return new OverlayDecision(OverlayMode.OverGame, true, tableOpen, tableOpen && rulerOn);
        }
    }
}
