/*
 * Keeps the accounts that logged in on this machine in accounts.json in the launcher's data folder:
 * user name, server and last login, plus the password when the user chose to remember it. The
 * password is encrypted with DPAPI for the current Windows user, so only that user can read it back.
 * Saves go to a .part file that Compat.MoveOverwrite moves into place, so a failed write keeps the
 * old file; a missing or broken file reads as an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrilaTroCompat;

namespace SolvoVel
{
    /// <summary>Một tài khoản đã đăng nhập trên máy này.</summary>
    public sealed class SavedAccount
    {
        public string Username { get; set; } = "";
        public string ServerId { get; set; } = "";
        public DateTime LastLogin { get; set; }
        /// <summary>Base64 của mật khẩu đã mã hoá DPAPI; null khi không ghi nhớ mật khẩu.</summary>
        public string? EncPassword { get; set; }
    }

    /// <summary>accounts.json: danh sách tài khoản đã lưu, mật khẩu mã hoá theo người dùng Windows.</summary>
    public sealed class AccountStore
    {
        public const string FileName = "accounts.json";

        /// <summary>Extra entropy for DPAPI, so other programs of the same user cannot unprotect the blob by chance.</summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BrilaTro.AccountStore.v1");

        private readonly string _path;
        private List<SavedAccount> _accounts;

        /// <summary>Thư mục dữ liệu của launcher: %LocalAppData%\BrilaTro.</summary>
        public static string DefaultDataDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrilaTro");

        /// <summary>A null dataDir falls back to DefaultDataDir. The file is read once, here.</summary>
        public AccountStore(string? dataDir)
        {
            _path = Path.Combine(dataDir ?? DefaultDataDir, FileName);
            _accounts = Load(_path);
        }

        public IReadOnlyList<SavedAccount> Accounts => _accounts;

        /// <summary>
        /// Adds or updates the account (names match as SavedPasswordGuard.SameUser does) with this
        /// server and LastLogin now. With remember the password is kept encrypted; without it only
        /// the name and server are kept and a stored password is dropped. Throws on I/O failure.
        /// </summary>
        public void Save(string username, string password, string serverId, bool remember)
        {
            var entry = new SavedAccount
            {
                Username = username,
                ServerId = serverId,
                LastLogin = DateTime.UtcNow,
                EncPassword = remember
                    ? Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), Entropy, DataProtectionScope.CurrentUser))
                    : null,
            };
            // The new list replaces the old one only after it is on disk, so a failed write
            // leaves both the file and the list in memory as they were.
            var list = new List<SavedAccount>(_accounts);
            int i = list.FindIndex(a => SavedPasswordGuard.SameUser(a.Username, username));
            if (i >= 0) list[i] = entry;
            else list.Add(entry);
            Write(list);
            _accounts = list;
        }

        /// <summary>The saved account of this name, or null.</summary>
        public SavedAccount? Find(string username) =>
            _accounts.Find(a => SavedPasswordGuard.SameUser(a.Username, username));

        /// <summary>
        /// The decrypted password, or "" when none is stored or the blob cannot be read (corrupt,
        /// or protected by another Windows user or machine).
        /// </summary>
        public string PasswordFor(string username)
        {
            var enc = Find(username)?.EncPassword;
            if (string.IsNullOrEmpty(enc)) return "";
            try
            {
                return Encoding.UTF8.GetString(
                    ProtectedData.Unprotect(Convert.FromBase64String(enc), Entropy, DataProtectionScope.CurrentUser));
            }
            catch (Exception)
            {
                return "";                                   // không giải mã được: coi như không có
            }
        }

        /// <summary>Xoá hết tài khoản đã lưu trên máy này. Throws on I/O failure.</summary>
        public void Clear()
        {
            var empty = new List<SavedAccount>();
            Write(empty);
            _accounts = empty;
        }

        private static List<SavedAccount> Load(string path)
        {
            try
            {
                if (!File.Exists(path)) return new List<SavedAccount>();
                // A JSON null, a null entry or an entry without a name is dropped.
                var list = JsonSerializer.Deserialize<List<SavedAccount>>(File.ReadAllText(path)) ?? new List<SavedAccount>();
                list.RemoveAll(a => a is null || string.IsNullOrWhiteSpace(a.Username));
                return list;
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException || ex is UnauthorizedAccessException)
            {
                LauncherLog.Error("đọc " + FileName, ex);   // tệp hỏng/bị khóa: danh sách rỗng
                return new List<SavedAccount>();
            }
        }

        private void Write(List<SavedAccount> list)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".part";
            File.WriteAllText(tmp, JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true }));
            Compat.MoveOverwrite(tmp, _path);
        }
    }
}
