/*
 * Checks and installs a signed launcher update package (a zip with update.json at its root), and
 * confirms or undoes it. Apply extracts within UpdateLimits into a staging folder, writes a journal,
 * then parks each replaced file as "<name>.brilatro-old" and moves the new one in. StartNewAndConfirm
 * waits for the new build's Commit; Rollback puts the old build back from the journal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using BrilaTroCompat;

namespace SolvoVel;

/// <summary>
/// Kiểm và áp dụng gói cập nhật: chữ ký RSA-SHA256, update.json, giới hạn UpdateLimits; thay tệp có
/// nhật ký để hoàn tác; mở bản mới và chờ nó xác nhận (Commit) rồi mới dọn bản cũ.
/// </summary>
public static class UpdateApply
{
    /// <summary>Đuôi của tệp bản cũ được giữ lại cho tới khi bản mới xác nhận (khác ".brilatro-old-legacy").</summary>
    private const string OldSuffix = ".brilatro-old";
    /// <summary>Tên gói thông tin ở gốc zip; không được cài vào thư mục ứng dụng.</summary>
    private const string PackageInfoName = "update.json";
    private const string Product = "SolvoVel";

    private const string WorkDirName = ".update";
    private const string JournalName = "journal.json";
    private const string ConfirmName = "confirmed";
    private const string StagingName = "staging";
    private const string LogName = "update.log";
    /// <summary>Thời gian tối đa chờ bản mới xác nhận.</summary>
    private static readonly TimeSpan ConfirmTimeout = TimeSpan.FromSeconds(30);

    private static readonly object _logLock = new object();

    /// <summary>Kết quả của Apply: thư mục ứng dụng, phiên bản mới và tệp chạy của nó.</summary>
    public sealed class ApplyResult
    {
        public string AppDir { get; init; } = "";
        public Version Version { get; init; } = new Version(0, 0, 0, 0);
        /// <summary>Đường dẫn đầy đủ của tệp chạy mới.</summary>
        public string EntryPath { get; init; } = "";
    }

    /// <summary>Nhật ký áp dụng, ghi trước khi chạm vào tệp của ứng dụng (khóa chữ thường).</summary>
    private sealed class Journal
    {
        public string version { get; set; } = "";
        public string entry { get; set; } = "";
        /// <summary>Tệp đã có, được đổi tên thành &lt;tên&gt;.brilatro-old.</summary>
        public List<string> replaced { get; set; } = new List<string>();
        /// <summary>Tệp mới hoàn toàn.</summary>
        public List<string> added { get; set; } = new List<string>();
        /// <summary>Thư mục do Apply tạo, cha trước con.</summary>
        public List<string> dirs { get; set; } = new List<string>();
    }

    /// <summary>Build/Revision thiếu thành 0; null thành 0.0.0.0.</summary>
    public static Version Normalize(Version v)
    {
        if (v is null)
        {
            return new Version(0, 0, 0, 0);
        }
        return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
    }

    /// <summary>Đọc chuỗi phiên bản (vd "1.0.1") ở dạng chuẩn hóa; sai thì UpdateException.</summary>
    public static Version ParseVersion(string s)
    {
        if (string.IsNullOrWhiteSpace(s) || !Version.TryParse(s.Trim(), out var v))
        {
            throw new UpdateException("Phiên bản không hợp lệ: \"" + s + "\".");
        }
        return Normalize(v);
    }

    /// <summary>https tuyệt đối có host, hoặc http tới máy cục bộ (như AuthClient).</summary>
    public static bool IsAllowedUpdateUrl(string url) =>
        !string.IsNullOrWhiteSpace(url) &&
        Uri.TryCreate(url, UriKind.Absolute, out var u) &&
        !string.IsNullOrEmpty(u.Host) &&
        (u.Scheme == Uri.UriSchemeHttps || (u.Scheme == Uri.UriSchemeHttp && u.IsLoopback));

    /// <summary>Khóa công khai RSA từ XML (RSA.ToXmlString(false)); trống hoặc hỏng thì UpdateException.</summary>
    public static RSA LoadPublicKey(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
        {
            throw new UpdateException("Chưa cấu hình khóa công khai để kiểm gói cập nhật.");
        }
        var rsa = RSA.Create();
        try
        {
            rsa.FromXmlString(xml);
            return rsa;
        }
        catch (Exception ex)
        {
            rsa.Dispose();
            throw new UpdateException("Khóa công khai kiểm gói cập nhật không hợp lệ.", ex);
        }
    }

    /// <summary>SHA-256 dạng hex chữ thường.</summary>
    public static string Sha256Hex(byte[] data)
    {
        using var sha = SHA256.Create();
        return Compat.ToHexLower(sha.ComputeHash(data));
    }

    /// <summary>Kiểm chữ ký, update.json (sản phẩm, phiên bản mới hơn / đúng phiên bản chờ, tệp chạy)
    /// và mọi mục zip theo giới hạn; trả thông tin gói, sai thì UpdateException.</summary>
    public static UpdatePackageInfo Validate(byte[] package, byte[] signature, string publicKeyXml, Version current,
        string? expectedVersion, UpdateLimits? limits)
    {
        limits ??= UpdateLimits.Default;
        if (package is null || package.Length == 0)
        {
            throw new UpdateException("Gói cập nhật trống.");
        }
        if (package.Length > limits.MaxPackageBytes)
        {
            throw new UpdateException("Gói cập nhật vượt giới hạn dung lượng.");
        }
        using (var rsa = LoadPublicKey(publicKeyXml))
        {
            bool ok;
            try
            {
                ok = signature is { Length: > 0 } &&
                     rsa.VerifyData(package, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch (CryptographicException)
            {
                ok = false;
            }
            if (!ok)
            {
                throw new UpdateException("Chữ ký gói cập nhật KHÔNG hợp lệ — hủy (nghi bị giả mạo).");
            }
        }
        using var zip = OpenZip(package);
        return Inspect(zip, current, expectedVersion, limits);
    }

    /// <summary>Thư mục làm việc &lt;appDir&gt;/.update (tạo khi cần).</summary>
    public static string WorkDir(string appDir)
    {
        var dir = Path.Combine(AppRoot(appDir), WorkDirName);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Ghi một dòng có thời điểm và pid vào update.log; không bao giờ ném lỗi.</summary>
    public static void Log(string appDir, string text)
    {
        try
        {
            lock (_logLock)
            {
                File.AppendAllText(Path.Combine(WorkDir(appDir), LogName),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + Compat.ProcessId + "] " + text + Environment.NewLine,
                    Encoding.UTF8);
            }
        }
        catch { }
    }

    /// <summary>Kiểm gói như Validate, giải nén có giới hạn vào thư mục tạm, ghi nhật ký rồi thay tệp
    /// (tệp cũ giữ dưới tên .brilatro-old). Lỗi giữa chừng: tự hoàn tác và ném UpdateException.</summary>
    public static ApplyResult Apply(byte[] package, byte[] signature, string publicKeyXml, Version current, string appDir,
        string? expectedVersion, UpdateLimits limits)
    {
        limits ??= UpdateLimits.Default;
        var info = Validate(package, signature, publicKeyXml, current, expectedVersion, limits);
        var version = ParseVersion(info.version);
        var app = AppRoot(appDir);
        var work = WorkDir(app);
        var journalPath = Path.Combine(work, JournalName);
        // Một lần cập nhật trước chưa được xác nhận/hoàn tác: không chồng nhật ký mới lên.
        if (File.Exists(journalPath))
        {
            throw new UpdateException("Lần cập nhật trước chưa hoàn tất, hãy khởi động lại launcher rồi thử lại.");
        }
        var staging = Path.Combine(work, StagingName);
        Log(app, $"Bắt đầu áp dụng bản {version} (đang chạy {Normalize(current)}).");
        try
        {
            DeleteDir(staging);
            Directory.CreateDirectory(staging);
            var files = Extract(package, staging, limits);

            // Lập kế hoạch trước khi chạm vào tệp ứng dụng.
            var journal = new Journal { version = version.ToString(), entry = info.entry };
            foreach (var rel in files)
            {
                var target = FullPath(app, rel);
                if (Directory.Exists(target))
                {
                    throw new UpdateException("Gói cập nhật ghi đè lên một thư mục: " + rel);
                }
                for (var parent = Path.GetDirectoryName(rel.Replace('/', Path.DirectorySeparatorChar));
                     !string.IsNullOrEmpty(parent); parent = Path.GetDirectoryName(parent))
                {
                    var relDir = parent!.Replace(Path.DirectorySeparatorChar, '/');
                    if (!Directory.Exists(FullPath(app, relDir)) && !journal.dirs.Contains(relDir))
                    {
                        journal.dirs.Add(relDir);
                    }
                }
                if (File.Exists(target))
                {
                    // .brilatro-old còn sót từ trước bị xoá TRƯỚC khi ghi nhật ký, để mọi .brilatro-old
                    // mà Rollback thấy đều là của lần này.
                    if (File.Exists(target + OldSuffix))
                    {
                        File.Delete(target + OldSuffix);
                    }
                    journal.replaced.Add(rel);
                }
                else
                {
                    journal.added.Add(rel);
                }
            }
            // Cha trước con (đường ngắn hơn trước), để Rollback xoá theo thứ tự ngược.
            journal.dirs.Sort((a, b) => a.Length.CompareTo(b.Length));
            WriteAtomic(journalPath, JsonSerializer.SerializeToUtf8Bytes(journal));

            var replaced = new HashSet<string>(journal.replaced, StringComparer.Ordinal);
            foreach (var rel in files)
            {
                var target = FullPath(app, rel);
                if (replaced.Contains(rel))
                {
                    File.Move(target, target + OldSuffix);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                }
                File.Move(FullPath(staging, rel), target);
            }
            DeleteDir(staging);
            Log(app, $"Đã áp dụng bản {version}: thay {journal.replaced.Count} tệp, thêm {journal.added.Count} tệp.");
        }
        catch (Exception ex)
        {
            Log(app, "Áp dụng thất bại, hoàn tác: " + ex.GetType().Name + ": " + ex.Message);
            Rollback(app);
            DeleteDir(staging);
            if (ex is UpdateException)
            {
                throw;
            }
            throw new UpdateException("Áp dụng bản cập nhật thất bại, đã giữ bản cũ.", ex);
        }
        return new ApplyResult
        {
            AppDir = app,
            Version = version,
            EntryPath = FullPath(app, info.entry),
        };
    }

    /// <summary>Mở tệp chạy mới rồi chờ (tối đa 30 giây) bản mới xác nhận qua Commit. Bản mới thoát
    /// trước khi xác nhận hoặc hết giờ: hoàn tác và ném UpdateException.</summary>
    public static void StartNewAndConfirm(ApplyResult result, string[]? args)
    {
        var confirm = Path.Combine(WorkDir(result.AppDir), ConfirmName);
        // Xác nhận cũ còn sót không được tính.
        if (File.Exists(confirm))
        {
            File.Delete(confirm);
        }
        var psi = new ProcessStartInfo(result.EntryPath)
        {
            UseShellExecute = false,
            WorkingDirectory = result.AppDir,
        };
        Compat.SetArguments(psi, args ?? Array.Empty<string>());
        // Process.Start ném lỗi thì để người gọi (Updater) hoàn tác.
        using var process = Process.Start(psi);
        Log(result.AppDir, $"Đã mở bản {result.Version} (pid {process.Id}), chờ xác nhận.");

        string failure;
        var clock = Stopwatch.StartNew();
        while (true)
        {
            if (File.Exists(confirm))
            {
                string text = "";
                try { text = File.ReadAllText(confirm).Trim(); File.Delete(confirm); } catch { }
                Log(result.AppDir, $"Bản mới đã xác nhận: {text}.");
                return;
            }
            if (process.HasExited)
            {
                // Xác nhận có thể vừa ghi ngay trước khi tiến trình thoát.
                if (File.Exists(confirm))
                {
                    continue;
                }
                failure = $"Bản mới thoát (mã {process.ExitCode}) trước khi xác nhận.";
                break;
            }
            if (clock.Elapsed > ConfirmTimeout)
            {
                failure = "Bản mới không xác nhận trong thời gian chờ.";
                // Tiến trình treo vẫn giữ tệp mới: dừng nó trước khi đặt lại bản cũ.
                try { process.Kill(); process.WaitForExit(5000); } catch { }
                break;
            }
            Thread.Sleep(200);
        }
        Log(result.AppDir, failure + " Hoàn tác.");
        Rollback(result.AppDir);
        throw new UpdateException(failure + " Đã khôi phục bản cũ.");
    }

    /// <summary>Theo nhật ký: xoá tệp mới thêm, đặt mọi .brilatro-old về tên cũ, xoá nhật ký. Không có
    /// nhật ký thì không làm gì; không ném lỗi (ghi log). Lỗi một tệp: giữ nhật ký để thử lại được.</summary>
    public static void Rollback(string appDir)
    {
        try
        {
            var app = AppRoot(appDir);
            var journalPath = Path.Combine(app, WorkDirName, JournalName);
            if (!File.Exists(journalPath))
            {
                return;
            }
            var journal = ReadJournal(journalPath);
            if (journal is null)
            {
                Log(app, "Nhật ký cập nhật hỏng, không thể hoàn tác.");
                return;
            }
            bool complete = true;
            int removed = 0, restored = 0;
            foreach (var rel in journal.added)
            {
                try
                {
                    var target = FullPath(app, rel);
                    if (File.Exists(target))
                    {
                        File.Delete(target);
                        removed++;
                    }
                }
                catch (Exception ex)
                {
                    complete = false;
                    Log(app, $"Hoàn tác: không xoá được {rel}: {ex.Message}");
                }
            }
            foreach (var rel in journal.replaced)
            {
                try
                {
                    // Không có .brilatro-old nghĩa là tệp gốc chưa bị đổi tên: giữ nguyên.
                    var target = FullPath(app, rel);
                    if (File.Exists(target + OldSuffix))
                    {
                        Compat.MoveOverwrite(target + OldSuffix, target);
                        restored++;
                    }
                }
                catch (Exception ex)
                {
                    complete = false;
                    Log(app, $"Hoàn tác: không đặt lại được {rel}: {ex.Message}");
                }
            }
            for (int i = journal.dirs.Count - 1; i >= 0; i--)
            {
                try
                {
                    var dir = FullPath(app, journal.dirs[i]);
                    if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0)
                    {
                        Directory.Delete(dir, false);
                    }
                }
                catch { }
            }
            DeleteDir(Path.Combine(app, WorkDirName, StagingName));
            if (complete)
            {
                File.Delete(journalPath);
                Log(app, $"Đã hoàn tác bản {journal.version}: đặt lại {restored} tệp, xoá {removed} tệp mới.");
            }
            else
            {
                Log(app, $"Hoàn tác bản {journal.version} chưa trọn, giữ nhật ký để thử lại.");
            }
        }
        catch (Exception ex)
        {
            Log(appDir, "Hoàn tác thất bại: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>Gọi ở mỗi lần launcher khởi động. Có nhật ký: ghi xác nhận cho bản cũ đang chờ, ghi log
    /// phiên bản đang chạy, xoá nhật ký, thư mục tạm và các .brilatro-old (tệp còn bị giữ thì thử lại ở
    /// luồng nền). Không ném lỗi.</summary>
    public static void Commit(string appDir)
    {
        try
        {
            var app = AppRoot(appDir);
            var journalPath = Path.Combine(app, WorkDirName, JournalName);
            if (!File.Exists(journalPath))
            {
                return;
            }
            var journal = ReadJournal(journalPath);
            var running = Updater.CurrentVersion;
            WriteAtomic(Path.Combine(app, WorkDirName, ConfirmName),
                Encoding.UTF8.GetBytes($"{running} pid {Compat.ProcessId}"));
            Log(app, $"Đã khởi động phiên bản {running}.");
            // Nhật ký xoá trước các .brilatro-old: đã xác nhận thì không còn hoàn tác nữa.
            File.Delete(journalPath);
            DeleteDir(Path.Combine(app, WorkDirName, StagingName));

            var pending = new List<string>();
            foreach (var rel in journal?.replaced ?? new List<string>())
            {
                string old;
                try { old = FullPath(app, rel) + OldSuffix; } catch { continue; }
                try { File.Delete(old); }
                catch { pending.Add(old); }     // Windows: tiến trình cũ có thể chưa thoát hẳn
            }
            if (pending.Count > 0)
            {
                new Thread(() =>
                {
                    for (int i = 0; i < 12 && pending.Count > 0; i++)
                    {
                        Thread.Sleep(5000);
                        pending.RemoveAll(p => { try { File.Delete(p); return true; } catch { return !File.Exists(p); } });
                    }
                    if (pending.Count > 0)
                    {
                        Log(app, "Chưa xoá được tệp bản cũ: " + string.Join(", ", pending));
                    }
                }) { IsBackground = true, Name = "BrilaTro.UpdateCommit" }.Start();
            }
        }
        catch (Exception ex)
        {
            Log(appDir, "Xác nhận cập nhật thất bại: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    // ---- helpers ----

    private static string AppRoot(string appDir) =>
        Path.GetFullPath(appDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    private static ZipArchive OpenZip(byte[] package)
    {
        try
        {
            return new ZipArchive(new MemoryStream(package, false), ZipArchiveMode.Read);
        }
        catch (Exception ex) when (ex is InvalidDataException || ex is IOException)
        {
            throw new UpdateException("Gói cập nhật không phải tệp zip hợp lệ.", ex);
        }
    }

    /// <summary>Kiểm mọi mục theo giới hạn và đường dẫn, rồi update.json.</summary>
    private static UpdatePackageInfo Inspect(ZipArchive zip, Version current, string? expectedVersion, UpdateLimits limits)
    {
        IReadOnlyCollection<ZipArchiveEntry> entries;
        try
        {
            entries = zip.Entries;
        }
        catch (InvalidDataException ex)
        {
            throw new UpdateException("Gói cập nhật không phải tệp zip hợp lệ.", ex);
        }
        if (entries.Count > limits.MaxEntries)
        {
            throw new UpdateException("Gói cập nhật có quá nhiều mục.");
        }
        long total = 0;
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var files = new HashSet<string>(StringComparer.Ordinal);
        ZipArchiveEntry? infoEntry = null;
        foreach (var e in entries)
        {
            CheckPath(e.FullName, limits);
            if (IsSymlink(e))
            {
                throw new UpdateException("Gói cập nhật chứa liên kết, từ chối: " + e.FullName);
            }
            if (e.Length < 0 || e.Length > limits.MaxEntryBytes)
            {
                throw new UpdateException("Một tệp trong gói cập nhật vượt giới hạn dung lượng: " + e.FullName);
            }
            total += e.Length;
            if (total > limits.MaxTotalBytes)
            {
                throw new UpdateException("Tổng dung lượng giải nén của gói cập nhật vượt giới hạn.");
            }
            // Trùng tên (kể cả khác hoa/thường, như trên Windows) sẽ ghi đè nhau: từ chối.
            if (!names.Add(e.FullName.TrimEnd('/')))
            {
                throw new UpdateException("Gói cập nhật có mục trùng tên: " + e.FullName);
            }
            if (e.FullName == PackageInfoName)
            {
                infoEntry = e;
            }
            else if (!IsDirectory(e))
            {
                files.Add(e.FullName);
            }
        }
        if (infoEntry is null)
        {
            throw new UpdateException("Gói cập nhật thiếu update.json.");
        }

        UpdatePackageInfo? info;
        try
        {
            var json = Encoding.UTF8.GetString(ReadBounded(infoEntry, Updater.MaxManifestBytes)).TrimStart('\uFEFF');
            info = JsonSerializer.Deserialize<UpdatePackageInfo>(json);
        }
        catch (Exception ex) when (ex is JsonException || ex is InvalidDataException || ex is IOException)
        {
            throw new UpdateException("update.json trong gói cập nhật không hợp lệ.", ex);
        }
        if (info is null || info.product != Product)
        {
            throw new UpdateException("Gói cập nhật không dành cho SolvoVel.");
        }
        var version = ParseVersion(info.version);
        if (version <= Normalize(current))
        {
            throw new UpdateException($"Gói cập nhật ({version}) không mới hơn bản đang chạy ({Normalize(current)}).");
        }
        if (!string.IsNullOrEmpty(expectedVersion) && version != ParseVersion(expectedVersion!))
        {
            throw new UpdateException($"Phiên bản trong gói ({version}) khác phiên bản đã công bố ({expectedVersion}).");
        }
        if (string.IsNullOrEmpty(info.entry) || !files.Contains(info.entry))
        {
            throw new UpdateException("Tệp chạy khai trong update.json không có trong gói cập nhật.");
        }
        return info;
    }

    /// <summary>Đường dẫn tương đối '/' nằm trong thư mục ứng dụng: không tuyệt đối, không "..", không
    /// ':' hay '\', không đoạn rỗng; trong MaxPathLength và MaxDepth.</summary>
    private static void CheckPath(string name, UpdateLimits limits)
    {
        void Bad(string why) => throw new UpdateException($"Đường dẫn trong gói cập nhật không hợp lệ ({why}): {name}");
        if (string.IsNullOrEmpty(name)) Bad("trống");
        if (name.Length > limits.MaxPathLength) Bad("quá dài");
        if (name.IndexOfAny(new[] { '\\', ':', '*', '?', '"', '<', '>', '|' }) >= 0) Bad("ký tự cấm");
        foreach (char c in name)
        {
            if (c < ' ') Bad("ký tự điều khiển");
        }
        if (name[0] == '/' || Path.IsPathRooted(name)) Bad("tuyệt đối");
        // Mục thư mục kết thúc bằng '/': bỏ đúng một '/' cuối rồi kiểm như tệp.
        var segments = (name.EndsWith("/") ? name.Substring(0, name.Length - 1) : name).Split('/');
        if (segments.Length > limits.MaxDepth) Bad("quá sâu");
        foreach (var s in segments)
        {
            if (s.Length == 0) Bad("đoạn rỗng");
            // ".", ".." và đoạn kết thúc bằng '.' hay ' ' (Windows cắt đi) đều bị từ chối.
            if (s.EndsWith(".") || s.EndsWith(" ")) Bad("đoạn không hợp lệ");
        }
        if (string.Equals(segments[0], WorkDirName, StringComparison.OrdinalIgnoreCase)) Bad("thư mục làm việc");
    }

    private static bool IsDirectory(ZipArchiveEntry e) => e.FullName.EndsWith("/");

    /// <summary>Liên kết theo thuộc tính ngoài: kiểu Unix S_IFLNK ở 16 bit cao, hoặc reparse point của DOS/Windows.</summary>
    private static bool IsSymlink(ZipArchiveEntry e)
    {
        int attrs = e.ExternalAttributes;
        return ((attrs >> 16) & 0xF000) == 0xA000 || (attrs & (int)FileAttributes.ReparsePoint) != 0;
    }

    /// <summary>Giải nén mọi tệp (trừ update.json) vào staging, đếm byte thực ghi theo MaxEntryBytes,
    /// MaxTotalBytes và độ dài khai; trả đường dẫn tương đối theo thứ tự trong gói.</summary>
    private static List<string> Extract(byte[] package, string staging, UpdateLimits limits)
    {
        var files = new List<string>();
        long total = 0;
        var buf = new byte[81920];
        using var zip = OpenZip(package);
        foreach (var e in zip.Entries)
        {
            if (e.FullName == PackageInfoName || IsDirectory(e))
            {
                continue;
            }
            var dst = FullPath(staging, e.FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            long written = 0;
            using (var src = e.Open())
            using (var output = new FileStream(dst, FileMode.CreateNew, FileAccess.Write))
            {
                int n;
                while ((n = src.Read(buf, 0, buf.Length)) > 0)
                {
                    written += n;
                    total += n;
                    if (written > e.Length || written > limits.MaxEntryBytes || total > limits.MaxTotalBytes)
                    {
                        throw new UpdateException("Dữ liệu giải nén vượt giới hạn: " + e.FullName);
                    }
                    output.Write(buf, 0, n);
                }
            }
            if (written != e.Length)
            {
                throw new UpdateException("Dữ liệu giải nén khác độ dài khai: " + e.FullName);
            }
            files.Add(e.FullName);
        }
        return files;
    }

    private static byte[] ReadBounded(ZipArchiveEntry e, long max)
    {
        using var src = e.Open();
        using var ms = new MemoryStream();
        var buf = new byte[8192];
        int n;
        while ((n = src.Read(buf, 0, buf.Length)) > 0)
        {
            if (ms.Length + n > max)
            {
                throw new InvalidDataException("update.json quá lớn.");
            }
            ms.Write(buf, 0, n);
        }
        return ms.ToArray();
    }

    /// <summary>Ghép đường dẫn tương đối '/' vào root và bảo đảm kết quả vẫn nằm trong root.</summary>
    private static string FullPath(string root, string rel)
    {
        var full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new UpdateException("Đường dẫn ra ngoài thư mục ứng dụng: " + rel);
        }
        return full;
    }

    private static Journal? ReadJournal(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<Journal>(File.ReadAllText(path));
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static void WriteAtomic(string path, byte[] data)
    {
        var part = path + ".part";
        File.WriteAllBytes(part, data);
        Compat.MoveOverwrite(part, path);
    }

    private static void DeleteDir(string dir)
    {
        try
        {
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
        }
        catch { }
    }
}
