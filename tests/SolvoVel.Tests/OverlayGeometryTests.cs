using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using SolvoVel.Overlay;
using Xunit;

namespace SolvoVel.Tests
{
    /// <summary>The game-window jobs of the overlay: process tree, sizer and layout, through fakes.</summary>
    public class OverlayGeometryTests
    {
        private sealed class FakeProcesses : IProcessSource
        {
            public readonly Dictionary<int, (long Created, bool Alive)> Info = new();
            public readonly List<(int Pid, int PPid)> Pairs = new();
            public long Clock = 1_000;
            public IReadOnlyList<(int Pid, int PPid)> Snapshot() => Pairs.ToList();
            public bool TryGetInfo(int pid, out long created, out bool alive)
            {
                bool has = Info.TryGetValue(pid, out var i);
                created = i.Created; alive = i.Alive;
                return has;
            }
            public long Now() => Clock;
            public void Add(int pid, int ppid, long created) { Info[pid] = (created, true); Pairs.Add((pid, ppid)); }
        }

        [Fact]
        public void ProcessTreeFollowsChildrenAndRefusesReusedPids()
        {
            var src = new FakeProcesses();
            src.Add(10, 1, 100);
            src.Add(11, 10, 150);       // con
            src.Add(12, 11, 160);       // cháu
            src.Add(13, 10, 50);        // pid sinh trước cha: không phải con thật
            var tree = new GameProcessTree(src);
            tree.Reset(10);
            Assert.Equal(new[] { 10, 11, 12 }, tree.Pids.OrderBy(p => p));

            // The root dies; its pid is reused by a newer process, which is not the game.
            src.Info[10] = (900, true);
            src.Clock = 2_000;
            tree.Refresh();
            Assert.False(tree.Contains(10));
            Assert.True(tree.AnyAlive);

            // An orphan born while the root lived is still claimed from the tomb.
            src.Add(14, 10, 400);
            tree.Refresh();
            Assert.True(tree.Contains(14));
            // ...but not after the tomb expired.
            src.Clock += GameProcessTree.TombstoneTtl + 1;
            src.Add(15, 10, 450);
            tree.Refresh();
            Assert.False(tree.Contains(15));
        }

        [Fact]
        public void ProcessTreeStopsAtMaxTracked()
        {
            var src = new FakeProcesses();
            src.Add(1, 0, 10);
            for (int i = 0; i < 100; i++) src.Add(100 + i, 1, 20);
            var tree = new GameProcessTree(src);
            tree.Reset(1);
            Assert.Equal(GameProcessTree.MaxTracked, tree.Pids.Count);
        }

        private sealed class FakeWindow : IGameWindowOps
        {
            public GameWindowState State;
            public bool Readable = true;
            public readonly List<Rectangle> Moves = new();
            public bool TryRead(IntPtr hwnd, out GameWindowState state) { state = State; return Readable; }
            public void Move(IntPtr hwnd, Rectangle r)
            {
                Moves.Add(r);
                State = new GameWindowState(true, r, State.Frame, State.Dpi);
            }
            public IReadOnlyList<ScreenArea> Screens() => new[] { new ScreenArea(new Rectangle(0, 0, 1920, 1040), 96) };
        }

        [Fact]
        public void SizerWaitsForWindowedGameAppliesGuardsAndSavesOnStop()
        {
            string dir = TestDirs.New();
            new GameWindowSettings { ClientWidth = 1250, ClientHeight = 750, Dpi = 96 }.Save(dir);
            var frame = new FrameInsets(8, 31, 8, 8);
            var ops = new FakeWindow { State = new GameWindowState(false, new Rectangle(0, 0, 1920, 1080), frame, 96) };
            var now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var sizer = new GameWindowSizer(ops, () => now, dir);
            var hwnd = new IntPtr(42);
            sizer.Start(new Rectangle(0, 0, 1920, 1040));

            sizer.Poll(hwnd);                                 // full screen: wait
            Assert.Empty(ops.Moves);
            ops.State = new GameWindowState(true, new Rectangle(5, 5, 816, 539), frame, 96);
            now = now.AddSeconds(1);
            sizer.Poll(hwnd);
            // The saved 1250×750 client, capped by 0.75 of the work area's height, centred.
            Assert.Equal(new Rectangle(334, 130, 1251, 780), Assert.Single(ops.Moves));

            // The game resets itself to its movie size: reapplied at most MaxReapply times.
            for (int i = 0; i < 5; i++)
            {
                ops.State = new GameWindowState(true, new Rectangle(0, 0, 1016, 639), frame, 96);
                now = now.AddSeconds(1);
                sizer.Poll(hwnd);
            }
            Assert.Equal(1 + GameWindowSizer.MaxReapply, ops.Moves.Count);

            // The user moves it; Stop saves the last normal placement.
            ops.State = new GameWindowState(true, new Rectangle(100, 50, 1266, 789), frame, 96);
            now = now.AddSeconds(5);
            sizer.Poll(hwnd);
            sizer.Stop();
            var saved = GameWindowSettings.Load(dir);
            Assert.Equal(new Point(100, 50), saved.Window);
            Assert.Equal(new Size(1250, 750), saved.Client);
        }

        [Fact]
        public void LayoutCentresBaseSizeAndClampsToTheWorkArea()
        {
            var frame = new FrameInsets(8, 31, 8, 8);
            var big = new ScreenArea(new Rectangle(0, 0, 1920, 1040), 96);
            Assert.Equal(new Rectangle(452, 200, 1016, 639), GameWindowLayout.Place(new[] { big }, 0, frame));
            // A saved client from 96 DPI on a 144 DPI screen: scaled, capped at 1.25 × base.
            var hi = new ScreenArea(new Rectangle(0, 0, 3840, 2100), 144);
            Assert.Equal(new Size(1800, 1080), GameWindowLayout.ClampClient(new SizeF(1800, 1080), hi, frame));
            Assert.Equal(new Size(1875, 1125), GameWindowLayout.ClampClient(new SizeF(4000, 4000), hi, frame));
            // A small work area wins over the minimum scale, keeping 5:3.
            var small = new ScreenArea(new Rectangle(0, 0, 800, 500), 96);
            Assert.Equal(new Size(768, 461), GameWindowLayout.ClampClient(new SizeF(1000, 600), small, frame));
            Assert.Throws<ArgumentException>(() => GameWindowLayout.Place(Array.Empty<ScreenArea>(), 0, frame));
        }
    }
}
