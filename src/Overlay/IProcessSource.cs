/*
 * The process list that GameProcessTree reads: a snapshot of (pid, parent pid) pairs, each
 * process's creation time and liveness, and the current time in the same units. Windows answers
 * through WindowsProcessSource; tests hand in their own.
 */
using System.Collections.Generic;

namespace SolvoVel.Overlay
{
    internal interface IProcessSource
    {
        IReadOnlyList<(int Pid, int PPid)> Snapshot();
        bool TryGetInfo(int pid, out long created, out bool alive);
        /// <summary>FILETIME ticks (100 ns), the unit of the creation times.</summary>
        long Now();
    }
}
