using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using SolvoVel.Overlay;
using Xunit;

namespace SolvoVel.Tests
{
    /// <summary>The shot table over the game: what shows when, and where the table comes back.</summary>
    public class OverlayTests
    {
        [Fact]
        public void VisibilityFollowsTheGameWindowAndTheUsersChoices()
        {
            // No game: the table alone, when open.
            Assert.Equal(new OverlayDecision(OverlayMode.TableOnly, false, true, false), OverlayVisibility.Decide(true, true, false, false, false, false));
            Assert.Equal(OverlayMode.Hidden, OverlayVisibility.Decide(false, true, false, false, false, false).Mode);
            // A game that is lost, minimized or behind another app hides everything.
            Assert.Equal(new OverlayDecision(OverlayMode.Hidden, false, false, false), OverlayVisibility.Decide(true, true, true, false, false, true));
            Assert.False(OverlayVisibility.Decide(true, true, true, true, true, true).Table);
            Assert.False(OverlayVisibility.Decide(true, true, true, true, false, false).Toggle);
            // In front: the toggle always, the table when open, the ruler only with the open table.
            Assert.Equal(new OverlayDecision(OverlayMode.OverGame, true, true, true), OverlayVisibility.Decide(true, true, true, true, false, true));
            Assert.Equal(new OverlayDecision(OverlayMode.OverGame, true, false, false), OverlayVisibility.Decide(false, true, true, true, false, true));
            Assert.False(OverlayVisibility.Decide(true, false, true, true, false, true).Ruler);
        }

        [Fact]
        public void TablePositionAndRulerChoiceSurviveARestart()
        {
            string data = TestDirs.New();
            string table = System.IO.Path.Combine(data, ShotTable.FileName);
            var brand = Brand.Load();
            var strings = Strings.Load(brand);
            var work = Screen.PrimaryScreen.WorkingArea;
            var spot = new Point(work.Left + 40, work.Top + 70);
            using (var first = new OverlayController(brand, strings, table, data))
            {
                bool? opened = null;
                first.TableOpenChanged += open => opened = open;
                first.SetTableOpen(true);
                Assert.True(opened);
                Assert.True(first.TableVisible);
                first.ToggleRuler();
                Assert.False(first.RulerOn);
                // The user drags the table: the form reports the move and the controller saves it.
                var form = (Form)typeof(OverlayController).GetField("_tableForm", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(first);
                form.Location = spot;
                typeof(OverlayController).GetMethod("SaveTablePosition", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(first, null);
                first.SetTableOpen(false);
                Assert.False(first.TableVisible);
            }
            using var second = new OverlayController(brand, strings, table, data);
            second.SetTableOpen(true);
            Assert.Equal(spot, second.TableBounds.Location);
            Assert.False(second.RulerOn);
        }
    }
}
