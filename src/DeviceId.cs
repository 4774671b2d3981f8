/*
 * Gives the device id that login and sign-up send. It is made once from 16 random bytes as 32
 * lowercase hex characters, kept in device_id.txt in the launcher's data folder and read back on
 * later runs. When the file cannot be written the id still holds for the rest of this run.
 */
using System;
using System.IO;
using System.Linq;
using BrilaTroCompat;

namespace SolvoVel
{
    /// <summary>Mã thiết bị: cố định cho máy này, gửi kèm khi đăng nhập và đăng ký.</summary>
    public static class DeviceId
    {
        public const string FileName = "device_id.txt";

        private static readonly object _lock = new object();
        private static string? _id;

        /// <summary>The same value on every call and, once saved, on every run of this device.</summary>
        public static string Get()
        {
            lock (_lock)
            {
                return _id ??= LoadOrCreate();
            }
        }

        private static string LoadOrCreate()
        {
            string path = Path.Combine(AccountStore.DefaultDataDir, FileName);
            try
            {
                // A file that does not hold 32 lowercase hex characters is replaced by a new id.
                if (File.Exists(path))
                {
                    string saved = File.ReadAllText(path).Trim();
                    if (saved.Length == 32 && saved.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f')) return saved;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                LauncherLog.Error("đọc " + FileName, ex);
            }

            string id = Compat.ToHexLower(Compat.RandomBytes(16));
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                string tmp = path + ".part";
                File.WriteAllText(tmp, id);
                Compat.MoveOverwrite(tmp, path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Không ghi được: mã vẫn dùng được cho lần chạy này.
                LauncherLog.Error("lưu " + FileName, ex);
            }
            return id;
        }
    }
}
