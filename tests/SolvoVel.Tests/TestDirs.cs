using System;
using System.IO;

namespace SolvoVel.Tests
{
    /// <summary>Fresh temporary folders for tests; the launcher's log goes to the last one made.</summary>
    internal static class TestDirs
    {
        public static string New()
        {
            string dir = Path.Combine(Path.GetTempPath(), "solvovel-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            LauncherLog.DirOverride = dir;
            return dir;
        }
    }
}
