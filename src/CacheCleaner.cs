/*
 * Removes the Flash data that the game's hosts left on this machine: their shared objects under
 * #SharedObjects\<random folder>\<host> and their settings folder sys\#<host>. The hosts are the
 * configured GameCacheHosts plus every host a login played on, which RememberHostOf keeps in
 * game_hosts.json in the launcher's data folder. Reparse points are never followed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BrilaTroCompat;

namespace SolvoVel
{
    /// <summary>Xoá cache Flash của game (shared objects và thư mục cài đặt theo host).</summary>
    public sealed class CacheCleaner
    {
        public const string HostsFileName = "game_hosts.json";

        /// <summary>Deleted: files removed. Failed: files that could not be removed (e.g. locked).</summary>
        public sealed class ClearResult
        {
            public int Deleted { get; set; }
            public int Failed { get; set; }
        }

        /// <summary>Thư mục dữ liệu Flash Player của người dùng: %AppData%\Macromedia\Flash Player.</summary>
        public static string DefaultFlashRoot =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Macromedia", "Flash Player");

        private static readonly char[] PathChars =
            Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':', '*', '?' }).ToArray();

        private readonly string _flashRoot;
        private readonly string _hostsPath;

        /// <summary>Null arguments fall back to DefaultFlashRoot and AccountStore.DefaultDataDir.</summary>
        public CacheCleaner(string? flashRoot = null, string? dataDir = null)
        {
            _flashRoot = flashRoot ?? DefaultFlashRoot;
            _hostsPath = Path.Combine(dataDir ?? AccountStore.DefaultDataDir, HostsFileName);
        }

        /// <summary>
        /// Trimmed, lowercased, without a trailing dot; null for a blank host, one with path
        /// characters, or anything Uri.CheckHostName does not call Dns or IPv4. The result is used
        /// as a folder name. Example: " Game.Example.COM. " gives "game.example.com".
        /// </summary>
        public static string? NormalizeHost(string? raw)
        {
            string h = (raw ?? "").Trim().ToLowerInvariant();
            if (h.EndsWith(".")) h = h.Substring(0, h.Length - 1);
            // "." and ".." would name the folder itself or its parent.
            if (h.Length == 0 || h.StartsWith(".") || h.IndexOfAny(PathChars) >= 0) return null;
            var kind = Uri.CheckHostName(h);
            return kind == UriHostNameType.Dns || kind == UriHostNameType.IPv4 ? h : null;
        }

        /// <summary>
        /// Ghi nhớ host của URL vừa chơi để lần xoá cache sau dọn cả host đó. Ignores a null or bad
        /// URL and a host already kept; never throws (failures are logged).
        /// </summary>
        public void RememberHostOf(string? playUrl)
        {
            try
            {
                string? host = FlashStorageQuota.HostOf(playUrl);
                if (host == null) return;
                var hosts = ReadHosts();
                if (hosts.Contains(host)) return;
                hosts.Add(host);
                Directory.CreateDirectory(Path.GetDirectoryName(_hostsPath)!);
                string tmp = _hostsPath + ".part";
                File.WriteAllText(tmp, JsonSerializer.Serialize(hosts, new JsonSerializerOptions { WriteIndented = true }));
                Compat.MoveOverwrite(tmp, _hostsPath);
            }
            catch (Exception ex)
            {
                LauncherLog.Error("ghi nhớ host game", ex);
            }
        }

        /// <summary>
        /// Deletes the shared objects and the settings folder of every game host. Nothing there
        /// gives 0 deleted and 0 failed.
        /// </summary>
        public ClearResult Clear(LauncherConfig cfg)
        {
            var result = new ClearResult();
            var hosts = new List<string>();
            foreach (string raw in (cfg.GameCacheHosts ?? Array.Empty<string>()).Concat(ReadHosts()))
                if (NormalizeHost(raw) is string h && !hosts.Contains(h)) hosts.Add(h);
            if (hosts.Count == 0) return result;

            // #SharedObjects\<thư mục ngẫu nhiên>\<host>\...
            var shared = new DirectoryInfo(Path.Combine(_flashRoot, "#SharedObjects"));
            if (shared.Exists && !IsLink(shared))
                foreach (var random in shared.EnumerateDirectories())
                {
                    if (IsLink(random)) continue;
                    foreach (string h in hosts) DeleteTree(new DirectoryInfo(Path.Combine(random.FullName, h)), result);
                }
            // macromedia.com\support\flashplayer\sys\#<host>
            foreach (string h in hosts)
                DeleteTree(new DirectoryInfo(Path.Combine(FlashStorageQuota.SysDir(_flashRoot), "#" + h)), result);
            return result;
        }

        /// <summary>The remembered hosts; a missing file is an empty list, a broken one is logged and empty.</summary>
        private List<string> ReadHosts()
        {
            try
            {
                if (!File.Exists(_hostsPath)) return new List<string>();
                return JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_hostsPath)) ?? new List<string>();
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException || ex is UnauthorizedAccessException)
            {
                LauncherLog.Error("đọc " + HostsFileName, ex);
                return new List<string>();
            }
        }

        /// <summary>
        /// Deletes the files under dir, then the emptied folders. A linked folder is neither entered
        /// nor removed; a file link is deleted as a link (File.Delete does not follow it). A file
        /// that cannot be deleted, or a folder that cannot be listed, counts as failed.
        /// </summary>
        private static void DeleteTree(DirectoryInfo dir, ClearResult result)
        {
            if (!dir.Exists || IsLink(dir)) return;
            try
            {
                foreach (var file in dir.GetFiles())
                {
                    try { file.Delete(); result.Deleted++; }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { result.Failed++; }
                }
                foreach (var sub in dir.GetDirectories()) DeleteTree(sub, result);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                result.Failed++;
                return;
            }
            // A folder still holding a failed file or a link stays; its files are already counted.
            try { dir.Delete(false); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }

        private static bool IsLink(FileSystemInfo info) => (info.Attributes & FileAttributes.ReparsePoint) != 0;
    }
}
