/*
 * Reads the data files that the build embeds into SolvoVel.exe (everything in src/Resources, under
 * its bare file name) and tells whether a folder is the launcher's own folder, the only place
 * where those embedded copies stand in for files missing on disk.
 */
using System;
using System.IO;
using System.Text;

namespace SolvoVel
{
    public static class EmbeddedFiles
    {
        /// <summary>
        /// Text of the embedded file <paramref name="name"/> read as UTF-8, or null when the build
        /// has no such resource.
        /// </summary>
        public static string? ReadText(string name)
        {
            using Stream? s = typeof(EmbeddedFiles).Assembly.GetManifestResourceStream(name);
            if (s == null) return null;
            using var reader = new StreamReader(s, Encoding.UTF8);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// True for null (the caller's default folder) and for the application's own folder; full
        /// paths are compared without trailing separators and ignoring case, as LegacyCleanup does.
        /// </summary>
        public static bool IsAppDir(string? dir)
        {
            if (dir == null) return true;
            return string.Equals(Full(dir), Full(AppContext.BaseDirectory), StringComparison.OrdinalIgnoreCase);
        }

        private static string Full(string dir) => Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar);
    }
}
