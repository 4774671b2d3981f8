/*
 * Checks for, downloads and verifies a signed launcher update, then installs it and restarts.
 * CheckAndDownloadAsync reads a size-capped manifest over HTTPS and stops unless the manifest
 * names this product and a newer version. It then downloads the package with the declared size as
 * an exact byte budget, checks its SHA-256 and signature, and stores the package and its .sig side
 * by side. Apply later re-reads that pair from disk, preloads assemblies and hands both to
 * UpdateApply.Apply. ApplyAndRestart starts the new build, rolls back if starting throws, and
 * exits. All HTTP goes through clients that do not follow redirects.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BrilaTroCompat;

namespace SolvoVel;

/// <summary>
/// Kiểm tra + áp dụng bản cập nhật của launcher: đọc manifest qua HTTPS, tải gói, kiểm SHA-256 và
/// chữ ký RSA, ghi gói + .sig cạnh nhau, rồi áp dụng, mở bản mới và thoát (hoàn tác nếu mở thất bại).
/// </summary>
public sealed class Updater
{
    /// <summary>Giới hạn byte cho version.json (64 KB).</summary>
    public const long MaxManifestBytes = 64 * 1024;

    /// <summary>
    /// Supplies the manifest URL and the public key XML used both when checking and when applying.
    /// </summary>
    private readonly LauncherConfig _cfg;
    private readonly HttpClient _http;
    private readonly string _appDir;

    public Updater(LauncherConfig cfg) : this(cfg, handler: null, appDir: null) { }

    /// <summary>handler/appDir tùy chọn (dùng cho kiểm thử). handler null = HttpClient dùng chung:
    /// không tự chuyển hướng, trần 5 phút. appDir null = thư mục chạy của ứng dụng.</summary>
    public Updater(LauncherConfig cfg, HttpMessageHandler? handler, string? appDir)
    {
        _cfg = cfg;
        // Without an injected handler, every Updater shares one lazily created client that nothing
        // here disposes. An injected handler gets its own client, which leaves that handler
        // undisposed.
        _http = handler is null ? _sharedHttp.Value : CreateClient(handler);
        // Normalized to a full path once, so the work directory and log location come from the
        // same absolute root.
        _appDir = Path.GetFullPath(appDir ?? AppContext.BaseDirectory);
    }

    /// <summary>
    /// Cấu hình chung cho mọi HttpClient của launcher: AllowAutoRedirect BỊ ÉP TẮT nếu handler là
    /// HttpClientHandler; trần 5 phút cho mỗi yêu cầu.</summary>
    private static HttpClient CreateClient(HttpMessageHandler handler)
    {
        // The shared client passes null here, which builds a fresh handler with redirects off.
        if (handler is null)
        {
            handler = new HttpClientHandler { AllowAutoRedirect = false };
        }
        // An injected HttpClientHandler has redirects forced off as well. Other handler types are
        // used as given, and GetLimitedAsync still refuses any 3xx status.
        if (handler is HttpClientHandler httpHandler)
        {
            httpHandler.AllowAutoRedirect = false;
        }
        return new HttpClient(handler, disposeHandler: false) // huỷ không bịt handler tiêm vào
        {
            Timeout = TimeSpan.FromMinutes(5),
        };
    }

    /// <summary>Phiên bản hiện tại ở dạng chuẩn hóa.</summary>
    public static Version CurrentVersion => UpdateApply.Normalize(typeof(Updater).Assembly.GetName().Version);

    /// <summary>URL tuyệt đối, scheme https, có host.</summary>
    public static bool IsHttps(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) &&
        u.Scheme == Uri.UriSchemeHttps &&
        !string.IsNullOrEmpty(u.Host);

    /// <summary>HttpClient chung.</summary>
    private static readonly Lazy<HttpClient> _sharedHttp = new Lazy<HttpClient>(() => CreateClient(null));

    /// <summary>Kiểm tra manifest; nếu có bản mới hơn thì kiểm lời khai (URL, thuật toán chữ ký, kích thước,
    /// SHA-256), tải gói, kiểm SHA-256 + chữ ký rồi trả đường dẫn gói đã kiểm; không có bản mới -> null.</summary>
    public async Task<string?> CheckAndDownloadAsync(Version current, CancellationToken ct = default)
    {
        // An empty manifest URL means updates are off, so the method reports no update rather than
        // failing.
        if (string.IsNullOrWhiteSpace(_cfg.UpdateManifestUrl))
        {
            return null;
        }
        if (!UpdateApply.IsAllowedUpdateUrl(_cfg.UpdateManifestUrl))
        {
            throw new UpdateException("Tệp mô tả bản cập nhật (version.json) phải qua HTTPS.");
        }
        // The loaded key is only a probe and is disposed at once, so a malformed key throws here
        // before any network traffic.
        UpdateApply.LoadPublicKey(_cfg.UpdatePublicKeyXml).Dispose(); // khóa hỏng: lỗi ngay trước khi tải

        // The manifest is capped at MaxManifestBytes; a larger Content-Length or body throws.
        var body = await GetLimitedAsync(_cfg.UpdateManifestUrl, MaxManifestBytes, ct: ct);
        Manifest? man;
        try
        {
            man = JsonSerializer.Deserialize<Manifest>(body);
        }
        catch (JsonException)
        {
            throw new UpdateException("version.json không hợp lệ.");
        }
        // A manifest without a version is treated as no update, not as an error.
        if (man is null || string.IsNullOrEmpty(man.version))
        {
            return null;
        }
        // Manifest phải dành cho đúng sản phẩm này.
        if (man.product != "SolvoVel")
        {
            throw new UpdateException("version.json không dành cho SolvoVel.");
        }
        var remote = UpdateApply.ParseVersion(man.version);
        // An equal or older remote version returns null; only a strictly newer one goes on to the
        // download checks.
        if (remote <= UpdateApply.Normalize(current))
        {
            return null; // không mới hơn
        }
        if (!UpdateApply.IsAllowedUpdateUrl(man.url))
        {
            throw new UpdateException("Địa chỉ gói cập nhật phải qua HTTPS.");
        }
        if (man.sigAlg != "RSA-SHA256-PKCS1")
        {
            throw new UpdateException("Thuật toán chữ ký gói không được hỗ trợ.");
        }
        // The declared size must lie in 1..MaxPackageBytes because it becomes the exact download
        // budget below. A missing size deserializes as 0 and fails here.
        if (man.size <= 0 || man.size > UpdateLimits.Default.MaxPackageBytes)
        {
            throw new UpdateException("Kích thước gói khai báo không hợp lệ.");
        }
        // Only the length is checked here. A 64-character value that is not hex simply fails the
        // comparison after download.
        if (man.sha256 is null || man.sha256.Length != 64)
        {
            throw new UpdateException("SHA-256 trong manifest không hợp lệ.");
        }
        byte[] sig;
        try
        {
            // Only malformed Base64 is rejected here; whether the decoded bytes form a valid
            // signature is decided by Validate.
            sig = Convert.FromBase64String(man.signature ?? "");
        }
        catch (FormatException)
        {
            throw new UpdateException("Chữ ký trong manifest không hợp lệ.");
        }
        // The declared size is passed as both max and expectExact, so the download fails if the
        // server sends even one byte more or fewer than the manifest claims.
        var data = await GetLimitedAsync(man.url, man.size, expectExact: man.size, ct: ct); // size khai = ngân sách
        var digest = UpdateApply.Sha256Hex(data);
        // Compares the two hex strings byte for byte through Compat.FixedTimeEquals, with the
        // manifest value lowercased first.
        if (!Compat.FixedTimeEquals(
                Encoding.ASCII.GetBytes(digest),
                Encoding.ASCII.GetBytes(man.sha256.ToLowerInvariant())))
        {
            throw new UpdateException("SHA-256 gói cập nhật KHÔNG khớp — hủy (nghi bị giả mạo).");
        }
        // Kiểm chữ ký trong Validate.
        UpdateApply.Validate(data, sig, _cfg.UpdatePublicKeyXml, current, man.version, null);

        // Downloads go under UpdateApply.WorkDir of the app directory, in a download subfolder
        // that is created on demand.
        var download = Path.Combine(UpdateApply.WorkDir(_appDir), "download");
        Directory.CreateDirectory(download);
        // The file name carries the remote version, so a later download of the same version
        // overwrites the same files.
        var file = Path.Combine(download, $"SolvoVel-{remote}.zip");
        // The .sig is written before the package. Both are written only after the hash and
        // signature checks pass, and Apply refuses a package whose .sig is missing.
        WriteAtomic(file + ".sig", sig); // chỉ ghi sau khi gói đã được kiểm
        WriteAtomic(file, data);
        UpdateApply.Log(_appDir, $"Đã tải và kiểm gói {remote} ({data.Length} byte, sha256 {digest}).");
        return file;
    }

    /// <summary>Áp dụng gói rồi mở bản mới và thoát; mở thất bại thì hoàn tác về bản cũ.</summary>
    public void ApplyAndRestart(string packagePath)
    {
        // Apply throws UpdateException for any rejected package, so nothing is started unless the
        // files were applied.
        var result = Apply(packagePath);
        try
        {
            UpdateApply.StartNewAndConfirm(result, null);
        }
        catch (Exception ex) when (!(ex is UpdateException))
        {
            // Only failures other than UpdateException roll back here; an UpdateException from
            // StartNewAndConfirm propagates unchanged and without a rollback.
            UpdateApply.Log(_appDir, "Khởi động bản mới thất bại, hoàn tác: " + ex.GetType().Name + ": " + ex.Message);
            UpdateApply.Rollback(_appDir);
            throw new UpdateException("Khởi động bản mới thất bại, đã giữ bản cũ.", ex);
        }
        // Reached only when the new build started without throwing; the current process then
        // exits.
        Environment.Exit(0);
    }

    /// <summary>Nạp trước mọi assembly được tham chiếu (đệ quy) và chuẩn bị JIT các phương thức
    /// StartNewAndConfirm/Rollback/Commit, để bước áp dụng không phụ thuộc vào tệp sắp bị thay.
    /// Trả về số tên assembly đã gom.</summary>
    internal static int PreloadReferencedAssemblies()
    {
        // Assemblies are keyed by simple name, ignoring case, so each name is visited once even
        // when many assemblies reference it.
        var names = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        var queue = new System.Collections.Generic.Queue<System.Reflection.Assembly>();
        foreach (var loaded in System.AppDomain.CurrentDomain.GetAssemblies())
        {
            // The assemblies already loaded seed a breadth-first walk over their reference lists.
            if (names.Add(loaded.GetName().Name ?? "")) { queue.Enqueue(loaded); }
        }
        while (queue.Count > 0)
        {
            foreach (var reference in queue.Dequeue().GetReferencedAssemblies())
            {
                // A name is recorded before loading is tried, so a reference that fails to load is
                // not retried and still counts in the returned total.
                if (!names.Add(reference.Name ?? "")) { continue; }
                try { queue.Enqueue(System.Reflection.Assembly.Load(reference)); }
                catch (System.Exception) { } // không nạp được: bỏ qua
            }
        }
        // Reading TypeHandle makes the runtime load these Process types now, while the current
        // files are still in place.
        _ = typeof(System.Diagnostics.Process).TypeHandle;
        _ = typeof(System.Diagnostics.ProcessStartInfo).TypeHandle;
        // One call into Compat.RandomBytes likewise runs that code once before any files change.
        Compat.RandomBytes(1);
        foreach (var name in new[] { "StartNewAndConfirm", "Rollback", "Commit" })
        {
            // GetMethods() without binding flags lists only public methods, so every public
            // overload with the name is prepared. A failure for one name does not stop the others.
            try { foreach (var method in typeof(UpdateApply).GetMethods()) { if (method.Name == name) { System.Runtime.CompilerServices.RuntimeHelpers.PrepareMethod(method.MethodHandle); } } }
            catch (System.Exception) { } // chuẩn bị JIT thất bại: bỏ qua
        }
        return names.Count;
    }

    /// <summary>
    /// Re-checks the package and .sig stored by CheckAndDownloadAsync on disk, then applies them
    /// against the current version.
    /// </summary>
    public UpdateApply.ApplyResult Apply(string packagePath, UpdateLimits? limits = null)
    {
        // Without explicit limits, the same UpdateLimits.Default that bounded the declared size at
        // download is used.
        limits ??= UpdateLimits.Default;
        if (string.IsNullOrWhiteSpace(packagePath))
        {
            throw new UpdateException("Thiếu đường dẫn gói.");
        }
        var pkgInfo = new FileInfo(packagePath);
        if (!pkgInfo.Exists)
        {
            throw new UpdateException("Không thấy gói cập nhật.");
        }
        // A package that is a reparse point, such as a symbolic link, is refused rather than
        // followed.
        if ((pkgInfo.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new UpdateException("Gói cập nhật là liên kết, từ chối.");
        }
        if (pkgInfo.Length > limits.MaxPackageBytes)
        {
            throw new UpdateException("Gói cập nhật vượt giới hạn dung lượng.");
        }
        var sigPath = packagePath + ".sig";
        var sigInfo = new FileInfo(sigPath);
        if (!sigInfo.Exists)
        {
            throw new UpdateException("Thiếu tệp chữ ký .sig cạnh gói, từ chối.");
        }
        // The .sig must be at most 4096 bytes and must not be a reparse point.
        if (sigInfo.Length > 4096 || (sigInfo.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new UpdateException("Tệp chữ ký không hợp lệ.");
        }
        // Both files are read fully into memory; the size check above bounds the package to
        // MaxPackageBytes.
        var data = File.ReadAllBytes(packagePath);
        var sig = File.ReadAllBytes(sigPath);
        // Preloading runs after the files are read and before the apply step, so the start and
        // rollback code that runs afterwards does not depend on files the apply step replaces.
        PreloadReferencedAssemblies();
        return UpdateApply.Apply(data, sig, _cfg.UpdatePublicKeyXml, CurrentVersion, _appDir, null, limits);
    }

    /// <summary>GET không chuyển hướng; độ dài khai ≤ max (+ đúng exact nếu có); đọc có trần.</summary>
    private async Task<byte[]> GetLimitedAsync(string url, long max, long? expectExact = null,
        CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // ResponseHeadersRead lets the status and length checks reject a response before its body
        // is buffered.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        // Redirects are not followed automatically, so a 3xx arrives here and is refused instead
        // of being read as a body.
        if ((int)resp.StatusCode is >= 300 and < 400)
        {
            throw new UpdateException("Máy chủ cập nhật trả chuyển hướng, từ chối.");
        }
        if (!resp.IsSuccessStatusCode)
        {
            throw new UpdateException($"Máy chủ cập nhật trả mã {(int)resp.StatusCode}.");
        }
        // URL của phản hồi cũng phải hợp lệ (HTTPS).
        if (resp.RequestMessage?.RequestUri is { } finalUri && !UpdateApply.IsAllowedUpdateUrl(finalUri.AbsoluteUri))
        {
            throw new UpdateException("Phản hồi cập nhật không qua HTTPS, từ chối.");
        }
        // A declared Content-Length is checked before reading. For example, with max 65536 a
        // header of 70000 throws without downloading the body. A missing header leaves the check
        // to the read loop.
        if (resp.Content.Headers.ContentLength is { } len)
        {
            if (len > max || (expectExact is { } exact && len != exact))
            {
                throw new UpdateException("Kích thước tải về khác khai báo.");
            }
        }
        using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var ms = new MemoryStream();
        var buf = new byte[81920];
        int n;
        while ((n = await stream.ReadAsync(buf, ct)) > 0)
        {
            // Checked before each chunk is stored. For example, with 61440 bytes buffered, a chunk
            // of 8192 makes 69632, which exceeds a 65536 cap, so the read stops and that chunk is
            // not kept.
            if (ms.Length + n > max) // body quá trần → dừng
            {
                throw new UpdateException("Dữ liệu tải về vượt giới hạn.");
            }
            ms.Write(buf, 0, n);
        }
        // With expectExact set, a stream that ended early, or a body without Content-Length whose
        // length differs, also fails here.
        if (expectExact is { } expected && ms.Length != expected) // kết thúc giữa chừng / thừa byte
        {
            throw new UpdateException("Kích thước tải về khác khai báo.");
        }
        return ms.ToArray();
    }

    private static void WriteAtomic(string path, byte[] data)
    {
        // The data goes to a .part sibling first and is then moved over the target with
        // Compat.MoveOverwrite, so a failed write leaves the target untouched.
        var part = path + ".part";
        File.WriteAllBytes(part, data);
        Compat.MoveOverwrite(part, path);
    }

    /// <summary>
    /// Property names are lowercase to match the JSON keys, because System.Text.Json matches names
    /// case-sensitively by default. Missing keys keep the empty defaults and size 0, which the
    /// checks in CheckAndDownloadAsync reject.
    /// </summary>
    public sealed class Manifest
    {
        public string product { get; set; } = "";
        public string version { get; set; } = "";
        public string url { get; set; } = "";
        public string sha256 { get; set; } = "";
        public string sigAlg { get; set; } = "";
        public string signature { get; set; } = "";
        public long size { get; set; }
    }
}
