/*
 * Deletes files left by older builds from the launcher folder at start-up. Run always removes the
 * AlwaysRemove entries. If either layout marker is present, it also removes the net48 dependency
 * DLLs and data files, plus launcher.config.json and README.md when they are unedited, then drops
 * an empty Branding folder. Every path goes through SafeFile, which refuses missing files and
 * reparse points, and through Remove, which deletes the file or, when it is locked, renames it so
 * a background thread can retry. Run logs and returns the handled relative paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading;

namespace SolvoVel
{
    // Dọn "mảnh vụn" của các bản cũ trong thư mục chạy.
    //
    // Tệp runtime net8/WPF luôn bị xoá. Khi thấy dấu hiệu của layout net48
    // (Branding/brand.json hoặc SolvoVel.exe.config) thì xoá thêm các dll phụ thuộc và
    // tệp dữ liệu theo danh sách KHOÁ CỨNG. Tệp đang bị giữ được đổi tên rồi xoá sau.
    internal static class LegacyCleanup
    {
        /// <summary>
        /// Paths are relative with '/' separators; SafeFile and Remove swap in the platform
        /// separator before combining them with the folder.
        /// </summary>
        internal static readonly string[] AlwaysRemove =
        {                                              // xoá bất kỳ lúc nào
            "D3DCompiler_47_cor3.dll", "PenImc_cor3.dll", "PresentationNative_cor3.dll",
            "vcruntime140_cor3.dll", "wpfgfx_cor3.dll", "Branding/background.png"
        };
        /// <summary>
        /// Finding either file alone puts Run into the net48 branch.
        /// </summary>
        internal static readonly string[] Net48LayoutMarkers =
        {                                              // chỉ có ở layout net48 — xuất hiện thì đã rõ
            "Branding/brand.json", "SolvoVel.exe.config"
        };
        internal static readonly string[] Net48DataFiles =
        {                                              // tệp dữ liệu của layout net48
            "cong_thuc_ban.json", "Branding/strings.vi.json", "Branding/logo.png",
            "Branding/background.jpg", "Branding/icon.ico",
            "SolvoVel.exe.config",
            "Branding/brand.json"
        };
        /// <summary>
        /// These are deleted only when none of them was loaded from this folder in the current
        /// session; LoadsDllsFrom matches loaded file names against this list.
        /// </summary>
        internal static readonly string[] Net48Dlls =
        {                                              // dll phụ thuộc của layout net48
            "Microsoft.Bcl.AsyncInterfaces.dll", "System.Buffers.dll", "System.Memory.dll",
            "System.Numerics.Vectors.dll", "System.Runtime.CompilerServices.Unsafe.dll",
            "System.Text.Encodings.Web.dll", "System.Threading.Tasks.Extensions.dll",
            "System.ValueTuple.dll", "System.Text.Json.dll"
        };

        internal const string ReadmeFile = "README.md";
        internal const string ReadmeSignature = "# Tệp phát kèm launcher";    // dòng mở đầu của README mẫu
        /// <summary>
        /// Added to a parked file's name with eight hex characters from a new GUID, for example
        /// "System.Memory.dll.brilatro-old-legacy-1a2b3c4d", so repeated parks never collide.
        /// </summary>
        internal const string LegacySuffix = ".brilatro-old-legacy";            // tách khỏi .brilatro-old

        // Ghi nhật ký từng tệp đã dọn. Trả danh sách tệp đã dọn.
        internal static List<string> Run(string appDir, bool retryInBackground)
        {
            // removed holds relative paths for the log and the return value; pending holds full
            // paths of renamed files.
            List<string> removed = new List<string>();
            List<string> pending = new List<string>();   // tệp đang bị giữ: thử lại sau khi khởi động
            string app;
            // If GetFullPath rejects the folder, nothing is cleaned and an empty list is returned.
            // Trimming the trailing separator lets later directory comparisons against app match.
            try { app = Path.GetFullPath(appDir).TrimEnd(Path.DirectorySeparatorChar); }
            catch { return removed; }
            foreach (string rel in AlwaysRemove) Remove(app, rel, removed, pending);
            bool net48 = false;
            foreach (string marker in Net48LayoutMarkers) net48 |= SafeFile(app, marker) != null;
            if (net48)
            {
                // khi phiên này đã tải các dll từ thư mục này thì không xoá chúng => xoá lần sau
                bool dllsGone = !LoadsDllsFrom(app);
                if (dllsGone) foreach (string d in Net48Dlls) dllsGone &= Remove(app, d, removed, pending);
                // launcher.config: chỉ khi các trường có hiệu lực trùng bản nhúng; khác là bản người dùng sửa — không xoá
                if (ConfigMatchesEmbedded(app)) Remove(app, "launcher.config.json", removed, pending);
                // README.md: chỉ xoá khi phần mở đầu giống hệt mẫu cũ
                if (ReadmeIsOurs(app)) Remove(app, ReadmeFile, removed, pending);
                // Every other data file is removed whatever the DLL outcome.
                foreach (string rel in Net48DataFiles)
                    if (dllsGone || rel != "SolvoVel.exe.config")
                        Remove(app, rel, removed, pending);
                // Deletes Branding only when the removals above left it empty.
                TryRemoveEmptyDir(app, "Branding");
            }
            // không phải layout net48: chỉ dọn thư mục Branding RỖNG khi không còn background.png
            else if (SafeFile(app, "Branding/background.png") == null) TryRemoveEmptyDir(app, "Branding");

            // Logging runs after all removals, once per entry, parked ones included.
            foreach (string r in removed) UpdateApply.Log(app, "Đã dọn tệp thừa của bản cũ: " + r);

            if (pending.Count > 0 && retryInBackground)
            {
                // Only this thread uses pending once Run returns. As a background thread it does
                // not keep the process alive, and it retries up to 12 times at 5-second intervals,
                // about a minute.
                new Thread(() =>
                {
                    for (int i = 0; i < 12 && pending.Count > 0; i++)
                    {
                        Thread.Sleep(5000);
                        // An entry leaves the list when deletion succeeds or the file is already
                        // gone; otherwise it waits for the next round.
                        pending.RemoveAll(p => { try { File.Delete(p); return true; } catch { return !File.Exists(p); } });
                    }
                }) { IsBackground = true, Name = "BrilaTro.LegacyCleanup" }.Start();
            }
            return removed;
        }

        // dll có bị tải vào phiên này từ thư mục này không — khi có thì KHÔNG xoá luôn, để sang lần sau
        internal static bool LoadsDllsFrom(string root)
        {
            try
            {
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    string loc;
                    // Dynamic assemblies have no file location and are skipped, as is any assembly
                    // whose Location throws.
                    try { if (a.IsDynamic) continue; loc = a.Location; } catch { continue; }
                    // A match needs both the containing directory equal to root, ignoring case,
                    // and the file name listed in Net48Dlls. Any failure while enumerating counts
                    // as no match.
                    if (!string.IsNullOrEmpty(loc)
                        && string.Equals(Path.GetDirectoryName(loc)?.TrimEnd(Path.DirectorySeparatorChar),
                                          root, StringComparison.OrdinalIgnoreCase)
                        && Array.Exists(Net48Dlls, d => string.Equals(d, Path.GetFileName(loc), StringComparison.OrdinalIgnoreCase)))
                        return true;
                }
            }
            catch { }
            return false;
        }

        // true = tệp không còn (đã xoá hoặc vốn không có)
        static bool Remove(string root, string rel, List<string> done, List<string> pending)
        {
            string full = SafeFile(root, rel);
            // When SafeFile refuses the path, true means nothing exists there. A reparse point
            // still present gives false, so it is neither deleted nor counted as gone.
            if (full == null) return !File.Exists(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            // A failed delete, such as a locked file, falls through to renaming.
            try { File.Delete(full); done.Add(rel); return true; } catch { }
            // đang bị giữ: đổi tên ngay để tên gốc trống, rồi xoá phần đã đổi tên sau
            try
            {
                string parked = full + LegacySuffix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                File.Move(full, parked);
                pending.Add(parked);
                // A parked file counts as handled, because its original name is now free.
                done.Add(rel + " (đổi tên, xoá sau)");
                return true;
            }
            catch { return false; }
        }

        static string SafeFile(string root, string rel)
        {
            try
            {
                string p = Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(p)) return null;
                // A file that is a reparse point is refused, as is a containing subfolder that is
                // one; root itself is not checked.
                if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) return null;
                string dir = Path.GetDirectoryName(p);
                if (dir != null
                    && !string.Equals(dir.TrimEnd(Path.DirectorySeparatorChar), root, StringComparison.OrdinalIgnoreCase)
                    && (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) return null;
                return p;
            }
            catch { return null; }
        }

        // xoá thư mục khi không còn gì (Directory.Delete không đệ quy)
        static void TryRemoveEmptyDir(string root, string rel)
        {
            try
            {
                string p = Path.Combine(root, rel);
                if (!Directory.Exists(p)) return;
                if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) return;
                // Non-recursive delete, attempted only when the folder has no entries left.
                if (Directory.GetFileSystemEntries(p).Length == 0) Directory.Delete(p, false);
            }
            catch { }
        }

        // launcher.config.json là bản cũ CHỈ KHI các trường có hiệu lực trùng bản đã nhúng; sửa tay là khác => không xoá
        internal static bool ConfigMatchesEmbedded(string root)
        {
            try
            {
                string local = SafeFile(root, "launcher.config.json");
                string embedded = EmbeddedFiles.ReadText("launcher.config.json");
                // A missing local file or missing embedded copy returns false, so the config is
                // kept.
                if (local == null || embedded == null) return false;
                JsonSerializerOptions o = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                LauncherConfig a = JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(local), o);
                LauncherConfig b = JsonSerializer.Deserialize<LauncherConfig>(embedded, o);
                // Comparing through EffectiveKey ignores formatting, property order, name case and
                // fields outside the key. Unparsable JSON throws and also keeps the file.
                return a != null && b != null && EffectiveKey(a) == EffectiveKey(b);
            }
            catch { return false; }
        }

        // các trường launcher dùng — cùng tập thì cùng hành vi
        internal static string EffectiveKey(LauncherConfig c)
        {
            // Null links become "-", a null key becomes "" after trimming, and null hosts become
            // an empty list. Hosts are joined in order, so reordering them gives a different key.
            return string.Join("|",
                c.ApiBaseUrl, c.LoginPath, c.ServerListPath, c.Rsa1PublicN, c.Rsa1PublicE,
                c.ClientExe, c.HideProjectorMenu ? "1" : "0", c.UpdateManifestUrl,
                (c.UpdatePublicKeyXml ?? "").Trim(),
                c.RegisterLink ?? "-", c.ForgotPasswordLink ?? "-", c.HomeLink ?? "-", c.ZaloLink ?? "-",
                string.Join(",", c.GameCacheHosts ?? Array.Empty<string>()));
        }

        static bool ReadmeIsOurs(string root)
        {
            try
            {
                string p = SafeFile(root, ReadmeFile);
                if (p == null) return false;
                // Anything over 16384 bytes is treated as the user's own file without being read.
                if (new FileInfo(p).Length > 16384) return false;   // file của người dùng — thoát trong O(1)
                // A leading BOM is stripped before the case-sensitive prefix check.
                return File.ReadAllText(p).TrimStart('\uFEFF').StartsWith(ReadmeSignature, StringComparison.Ordinal);
            }
            catch { return false; }
        }
    }
}
