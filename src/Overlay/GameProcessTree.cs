/*
 * Tracks a game's process tree: a root pid plus every descendant, each identified by pid and
 * creation time so that a reused pid is not taken for the same process. Reset seeds the root, and
 * each Refresh samples an IProcessSource. Processes that died or changed identity move to a
 * tombstone map for TombstoneTtl, and expired tombstones are dropped. Live children of tracked or
 * tombstoned processes are then added until no more appear or MaxTracked is reached.
 * WindowsProcessSource supplies the real samples, and GameWindowEvents separately forwards
 * WinEvents for the watched game window.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SolvoVel.Overlay
{
    /// <summary>Theo dõi cây tiến trình game (gốc + con cháu); dùng mộ (tombstone) chống PID tái sinh.</summary>
    internal sealed class GameProcessTree
    {
        /// <summary>
        /// 600,000,000 ticks of 100 ns is 60 seconds, in the same units as IProcessSource.Now.
        /// </summary>
        internal const long TombstoneTtl = 600_000_000; // 60 s (1 tick = 100 ns)
        /// <summary>
        /// Cap on live entries; Refresh stops adding children once it is reached.
        /// </summary>
        internal const int MaxTracked = 64;

        private readonly IProcessSource _src;
        /// <summary>
        /// Maps each live pid to its creation time. An entry stays only while that pid still
        /// reports the same creation time.
        /// </summary>
        private readonly Dictionary<int, long> _live = new Dictionary<int, long>();
        // Tiến trình đã chết, giữ trong TombstoneTtl để còn nhận con mồ côi: (created, diedAt).
        private readonly Dictionary<int, (long Created, long DiedAt)> _dead = new Dictionary<int, (long Created, long DiedAt)>();

        public GameProcessTree(IProcessSource src) { _src = src; }

        public bool AnyAlive => _live.Count > 0;
        public IReadOnlyCollection<int> Pids => _live.Keys;
        public bool Contains(int pid) => _live.ContainsKey(pid);
        /// <summary>
        /// Clears both maps, so a later Refresh tracks nothing until Reset is called again.
        /// </summary>
        public void Clear() { _live.Clear(); _dead.Clear(); }

        /// <summary>Đặt gốc. Nếu <paramref name="rootCreated"/> có mà không khớp pid đang thấy, gốc được
        /// neo trên danh tính đã biết và coi như đã chết. Gốc đã chết vào mộ để vẫn nhận con của nó.</summary>
        public void Reset(int rootPid, long? rootCreated = null)
        {
            // Any previous tree is dropped before the new root is seeded.
            Clear();
            var has = _src.TryGetInfo(rootPid, out var c, out var alive);
            // Example: Reset(1234, 500) when pid 1234 is absent or now reports creation 900. The
            // root is anchored with created 500 and tombstoned at the current time, so only
            // children created between 500 and now qualify.
            if (rootCreated is { } want && (!has || c != want))
            {
                // Danh tính đã biết nhưng không thấy đúng pid đó: neo gốc trên danh tính đã biết.
                c = want; alive = false;
                has = true;
            }
            if (!has)
            {
                return; // không thấy gốc
            }
            // A live root goes to _live; a dead one goes straight into the tomb so that its
            // orphans can still be claimed for TombstoneTtl.
            if (alive)
            {
                _live[rootPid] = c;
            }
            else
            {
                _dead[rootPid] = (c, _src.Now());
            }
            Refresh(); // lan tới các tiến trình con
        }

        /// <summary>Lấy mẫu một lần: PID chết hoặc đổi danh tính chuyển <b>vào mộ</b> (created, diedAt),
        /// dọn mộ quá hạn, rồi thêm các con đang sống của tiến trình sống hoặc trong mộ.</summary>
        public void Refresh()
        {
            var now = _src.Now();
            // Pids are collected first and moved after the loop because a Dictionary cannot be
            // modified while it is being enumerated.
            List<int> lostIdentity = null;
            foreach (var kv in _live)
            {
                // A pid is lost when it cannot be queried, is dead, or reports a different
                // creation time, which means the pid now belongs to another process.
                if (!_src.TryGetInfo(kv.Key, out var c, out var alive) || !alive || c != kv.Value)
                {
                    (lostIdentity ?? (lostIdentity = new List<int>())).Add(kv.Key);
                }
            }
            if (lostIdentity != null)
            {
                var diedAt = _src.Now();
                foreach (var pid in lostIdentity)
                {
                    // The tombstone keeps the original creation time and the time the loss was
                    // noticed; together these bound the window used by IsChildOf.
                    _dead[pid] = (_live[pid], diedAt);
                    _live.Remove(pid);
                }
            }
            List<int> expired = null;
            foreach (var kv in _dead)
            {
                // Example: a tomb with diedAt 1,000,000,000 expires once now exceeds
                // 1,600,000,000, that is, more than 60 s later.
                if (now - kv.Value.DiedAt > TombstoneTtl)
                {
                    (expired ?? (expired = new List<int>())).Add(kv.Key);
                }
            }
            if (expired != null)
            {
                foreach (var pid in expired)
                {
                    _dead.Remove(pid);
                }
            }
            if (_live.Count == 0 && _dead.Count == 0)
            {
                return; // không còn gì để theo dõi
            }
            // A single snapshot of (pid, parent pid) pairs serves every pass of the loop below.
            var snap = _src.Snapshot();
            // Children rejected during this refresh are remembered so that later passes do not
            // query them again.
            var rejected = new HashSet<int>(); // pid đã bị loại trong lần lấy mẫu này
            var grew = true;
            // Passes repeat until one adds nothing, because a grandchild can come before its
            // parent in the snapshot. For example, pass one adds a child and pass two adds that
            // child's own child.
            while (grew && _live.Count < MaxTracked)
            {
                grew = false;
                foreach (var (child, parent) in snap)
                {
                    // Skips self-parented entries, pids already tracked, and pids rejected earlier
                    // in this refresh.
                    if (child == parent || _live.ContainsKey(child) || rejected.Contains(child))
                    {
                        continue;
                    }
                    // Only children of a live or tombstoned process are candidates.
                    if (!(_live.ContainsKey(parent) || _dead.ContainsKey(parent)))
                    {
                        continue;
                    }
                    if (!_src.TryGetInfo(child, out var childCreated, out var alive))
                    {
                        rejected.Add(child); // không đo được: bỏ qua trong lần lấy mẫu này
                        continue;
                    }
                    if (!alive || !IsChildOf(parent, childCreated))
                    {
                        rejected.Add(child); // đã chết hoặc không phải con thật của cha
                        continue;
                    }
                    // An accepted child enters _live with its creation time.
                    _live[child] = childCreated;
                    // Removing the child from the tomb keeps each pid in at most one of the two
                    // maps.
                    _dead.Remove(child);
                    grew = true;
                    // This break and the while condition together keep _live at no more than
                    // MaxTracked.
                    if (_live.Count >= MaxTracked)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>Con hợp lệ nếu sinh sau cha. Cha trong mộ: con phải sinh trong khoảng [created, diedAt]
        /// của cha, và bị loại nếu pid cha giờ thuộc tiến trình khác sinh không muộn hơn con.</summary>
        private bool IsChildOf(int ppid, long childCreated)
        {
            // Live parent: the child must have been created no earlier than the parent.
            if (_live.TryGetValue(ppid, out var parentCreated))
            {
                return childCreated >= parentCreated;
            }
            if (!_dead.TryGetValue(ppid, out var tomb))
            {
                return false;
            }
            // Tombstoned parent: for example, a tomb of (created 100, diedAt 500) accepts a child
            // created at 250 and rejects one created at 50 or 600.
            if (childCreated < tomb.Created || childCreated > tomb.DiedAt)
            {
                return false;
            }
            // Example: the pid now belongs to a process created at 300. A child created at 400
            // could be that process's child and is refused, while one created at 250 predates it
            // and is accepted. If the pid cannot be queried, or reports the tomb's own creation
            // time, the child is accepted.
            return !(_src.TryGetInfo(ppid, out var c, out _) && c != tomb.Created && childCreated >= c);
        }
    }

    /// <summary>Nguồn tiến trình thật của Windows.</summary>
    internal sealed class WindowsProcessSource : IProcessSource
    {
        public static readonly WindowsProcessSource Instance = new WindowsProcessSource();

        /// <summary>
        /// Snapshot and TryGetInfo delegate straight to Native; nothing is cached.
        /// </summary>
        public IReadOnlyList<(int Pid, int PPid)> Snapshot() => Native.ProcessSnapshot();

        public bool TryGetInfo(int pid, out long created, out bool alive) =>
            Native.ProcessInfo(pid, out created, out alive);

        /// <summary>
        /// FILETIME in UTC, counted in 100 ns ticks, which is the unit TombstoneTtl is expressed
        /// in.
        /// </summary>
        public long Now() => DateTime.UtcNow.ToFileTimeUtc();
    }

    /// <summary>Hook WinEvent (ngoài tiến trình) cho cửa sổ game.</summary>
    internal sealed class GameWindowEvents : IDisposable
    {
        private delegate void WinEventProc(IntPtr hook, uint ev, IntPtr hwnd,
            int idObject, int idChild, uint thread, uint time);

        [DllImport("user32.dll")]
        private static extern IntPtr SetWinEventHook(uint min, uint max, IntPtr module,
            WinEventProc proc, uint pid, uint thread, uint flags);
        [DllImport("user32.dll")]
        private static extern bool UnhookWinEvent(IntPtr hook);

        public const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
        public const uint EVENT_SYSTEM_MOVESIZEEND = 0x000B;
        public const uint EVENT_SYSTEM_MINIMIZESTART = 0x0016;
        public const uint EVENT_SYSTEM_MINIMIZEEND = 0x0017;
        public const uint EVENT_OBJECT_SHOW = 0x8002;
        public const uint EVENT_OBJECT_HIDE = 0x8003;
        public const uint EVENT_OBJECT_REORDER = 0x8004;
        public const uint EVENT_OBJECT_LOCATIONCHANGE = 0x800B;
        private const uint WINEVENT_OUTOFCONTEXT = 0;
        private const uint WINEVENT_SKIPOWNPROCESS = 2;
        private const int OBJID_WINDOW = 0;
        private const int CHILDID_SELF = 0;

        /// <summary>
        /// Holding the delegate in a field keeps it from being garbage collected while native hooks
        /// still call it.
        /// </summary>
        private readonly WinEventProc _proc;
        /// <summary>
        /// The system hook covers foreground and minimize events from all processes; the object
        /// hook only receives events from the game's pid.
        /// </summary>
        private IntPtr _systemHook = IntPtr.Zero;
        private IntPtr _objectHook = IntPtr.Zero;
        private IntPtr _window = IntPtr.Zero;
        /// <summary>
        /// Pid that owns _window, used to decide when the object hook must be rebuilt.
        /// </summary>
        private int _pid;

        /// <summary>Sự kiện đã lọc (hwnd = cửa sổ đang theo dõi; SYSTEM_FOREGROUND: hwnd
        /// foreground mới, có thể là cửa sổ khác).</summary>
        public event Action<uint, IntPtr> Changed;

        public GameWindowEvents() { _proc = OnEvent; }

        public IntPtr Window => _window;

        /// <summary>Đổi cửa sổ theo dõi (Zero = dừng): cập nhật hook object theo pid game.</summary>
        public void Watch(IntPtr hwnd)
        {
            // Watching the same handle again changes nothing.
            if (hwnd == _window)
            {
                return;
            }
            _window = hwnd;
            var pid = hwnd == IntPtr.Zero ? 0 : Native.WindowPid(hwnd);
            // The object hook is replaced only when the owning pid changes, so switching between
            // windows of the same process keeps the existing hook.
            if (pid != _pid)
            {
                if (_objectHook != IntPtr.Zero)
                {
                    UnhookWinEvent(_objectHook);
                    _objectHook = IntPtr.Zero;
                }
                _pid = pid;
                if (pid > 0)
                {
                    // The range EVENT_OBJECT_SHOW..EVENT_OBJECT_LOCATIONCHANGE includes object
                    // events not named here; OnEvent forwards only the listed ones.
                    _objectHook = SetWinEventHook(EVENT_OBJECT_SHOW, EVENT_OBJECT_LOCATIONCHANGE,
                        IntPtr.Zero, _proc, (uint)pid, 0, WINEVENT_OUTOFCONTEXT | WINEVENT_SKIPOWNPROCESS);
                }
            }
            // The system hook is installed once while any window is watched and removed when
            // watching stops.
            if (hwnd != IntPtr.Zero && _systemHook == IntPtr.Zero)
            {
                _systemHook = SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_MINIMIZEEND,
                    IntPtr.Zero, _proc, 0, 0, WINEVENT_OUTOFCONTEXT);
            }
            else if (hwnd == IntPtr.Zero && _systemHook != IntPtr.Zero)
            {
                UnhookWinEvent(_systemHook);
                _systemHook = IntPtr.Zero;
            }
        }

        private void OnEvent(IntPtr hook, uint ev, IntPtr hwnd,
            int idObject, int idChild, uint thread, uint time)
        {
            if (_window == IntPtr.Zero)
            {
                return; // sự kiện còn sót sau Watch(Zero): bỏ qua
            }
            // Foreground changes are passed on whichever window gained focus, so a subscriber can
            // notice the game losing it.
            if (ev == EVENT_SYSTEM_FOREGROUND)
            {
                Changed?.Invoke(ev, hwnd);
                return;
            }
            // Every other event must concern the watched window itself, not a child object inside
            // it.
            if (hwnd != _window || idObject != OBJID_WINDOW || idChild != CHILDID_SELF)
            {
                return;
            }
            switch (ev)
            {
                case EVENT_SYSTEM_MOVESIZEEND:
                case EVENT_SYSTEM_MINIMIZESTART:
                case EVENT_SYSTEM_MINIMIZEEND:
                case EVENT_OBJECT_SHOW:
                case EVENT_OBJECT_HIDE:
                case EVENT_OBJECT_REORDER:
                case EVENT_OBJECT_LOCATIONCHANGE:
                    Changed?.Invoke(ev, hwnd);
                    break;
            }
        }

        /// <summary>
        /// Removes both hooks through Watch(Zero); a later Watch can install them again.
        /// </summary>
        public void Dispose() => Watch(IntPtr.Zero);
    }
}
