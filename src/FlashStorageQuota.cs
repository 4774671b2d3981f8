/*
 * Makes sure each game host's Flash Player settings file grants enough local storage. Ensure
 * normalizes the hosts and calls EnsureOne once per distinct host. EnsureOne either builds a fresh
 * field list or reads the existing file through Parse and swaps out a too-small klimit. It then
 * saves through Write, which serializes with Serialize into a temp file and moves it into place.
 * Parse accepts only the layout Serialize produces for the same name, so files the launcher wrote
 * are read back, and any other layout is left untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BrilaTroCompat;

namespace SolvoVel
{
    /// <summary>
    /// Flash Player keeps a settings.sol per SWF origin under macromedia.com\support\flashplayer\sys\#host,
    /// recording how much local storage (klimit, in KB) that origin may use without prompting. The launcher
    /// writes one such file per game host so the game's own data fits without a prompt.
    /// </summary>
    public static class FlashStorageQuota
    {
        /// <summary>The klimit written for each host.</summary>
        public const double GrantedKLimit = -2;

        /// <summary>20 MB, in KB.</summary>
        public const double RequiredKb = 20480;

        /// <summary>
        /// AMF0 type markers for number, boolean and string values; Parse rejects every other tag.
        /// </summary>
        public const byte AmfNumber = 0, AmfBool = 1, AmfString = 2;

        public enum Outcome { Created, Raised, AlreadyEnough, Skipped }

        /// <summary>
        /// One shared-object property; only the member that matches Type is written, and Str is
        /// read and written only for AmfString.
        /// </summary>
        public sealed class Field
        {
            public string Name = "";
            public byte Type;
            public double Number;
            public bool Bool;
            public string Str = "";
            public static Field Num(string n, double v) => new Field { Name = n, Type = AmfNumber, Number = v };
            public static Field Flag(string n, bool v) => new Field { Name = n, Type = AmfBool, Bool = v };
        }

        public static string SysDir(string flashRoot) => Path.Combine(flashRoot, "macromedia.com", "support", "flashplayer", "sys");

        public static string SettingsPath(string flashRoot, string host) => Path.Combine(SysDir(flashRoot), "#" + host, "settings.sol");

        /// <summary>
        /// Makes sure each host's settings file grants at least RequiredKb: creates the file when missing,
        /// raises a smaller klimit, and leaves a foreign or oversized file alone. Returns per host what it did.
        /// </summary>
        public static Dictionary<string, Outcome> Ensure(IEnumerable<string> hosts, string flashRoot = null)
        {
            string root = flashRoot ?? CacheCleaner.DefaultFlashRoot;
            var result = new Dictionary<string, Outcome>(StringComparer.Ordinal);
            foreach (string raw in hosts)
            {
                // A null from NormalizeHost skips the entry, and a host already in result is not
                // handled twice, so raw entries that normalize alike yield one outcome.
                string h = CacheCleaner.NormalizeHost(raw);
                if (h == null || result.ContainsKey(h)) continue;
                // Only IO and access failures become Skipped; any other exception leaves Ensure
                // and drops the outcomes gathered so far.
                try { result[h] = EnsureOne(root, h); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // A locked or policied directory leaves that host on the built-in default; a later run retries.
                    result[h] = Outcome.Skipped;
                    LauncherLog.Error("cấp hạn mức lưu trữ Flash cho " + h, ex);
                }
            }
            return result;
        }

        /// <summary>
        /// Null for a relative or malformed URL; otherwise the host goes through the same
        /// normalization Ensure uses, so the result can be passed to Ensure as is.
        /// </summary>
        public static string HostOf(string url) =>
            Uri.TryCreate(url, UriKind.Absolute, out Uri u) ? CacheCleaner.NormalizeHost(u.Host) : null;

        private static Outcome EnsureOne(string root, string host)
        {
            string path = SettingsPath(root, host);
            List<Field> fields;
            if (File.Exists(path))
            {
                var fi = new FileInfo(path);
                // A file that is a reparse point or larger than 64 KB is never read or rewritten.
                if (fi.Attributes.HasFlag(FileAttributes.ReparsePoint) || fi.Length > 64 * 1024) return Outcome.Skipped;
                fields = Parse(File.ReadAllBytes(path), host + "/settings");
                if (fields == null) return Outcome.Skipped;               // foreign shape; repair would be a guess
                Field k = fields.Find(x => x.Name == "klimit");
                // A negative (unlimited) grant or one already at the bar is kept.
                if (k != null && k.Type == AmfNumber && (k.Number < 0 || k.Number >= RequiredKb)) return Outcome.AlreadyEnough;
                // A klimit stored as a non-number, or below RequiredKb, is removed and a new
                // number appended at the end, so the other fields keep their order and values; for
                // example, klimit 100 is replaced by -2 and the outcome is Raised.
                if (k != null) fields.Remove(k);
                fields.Add(Field.Num("klimit", GrantedKLimit));
                Write(path, host + "/settings", fields);
                return Outcome.Raised;
            }
            // A new file sets the four flags false and klimit to GrantedKLimit, which the next run
            // reads as AlreadyEnough because it is negative.
            fields = new List<Field>
            {
                Field.Flag("allow", false), Field.Flag("always", false),
                Field.Flag("allowsecure", false), Field.Flag("alwayssecure", false),
                Field.Num("klimit", GrantedKLimit),
            };
            string dir = Path.GetDirectoryName(path);
            // An existing host directory that is a reparse point is skipped rather than written
            // through.
            if (Directory.Exists(dir) && new DirectoryInfo(dir).Attributes.HasFlag(FileAttributes.ReparsePoint))
                return Outcome.Skipped;
            Directory.CreateDirectory(dir);
            Write(path, host + "/settings", fields);
            return Outcome.Created;
        }

        /// <summary>
        /// Shared-object bytes → ordered fields, or null for anything but the shape Serialize writes:
        /// unknown type tags, a wrong name or length, or a truncated property give null.
        /// Fields are kept in file order.
        /// </summary>
        public static List<Field> Parse(byte[] b, string expectName)
        {
            try
            {
                // 22 bytes is the smallest accepted file: 6 header bytes, the 10-byte tag block, a
                // 2-byte length for an empty name and the 4-byte version.
                if (b.Length < 6 + 10 + 6 || b[0] != 0x00 || b[1] != 0xBF) return null;
                if (ReadU32(b, 2) != (uint)(b.Length - 6)) return null;       // body length == rest of file
                if (Encoding.ASCII.GetString(b, 6, 4) != "TCSO") return null; // 'TCSO' + 00 04 00 00 00 00
                // Offset 16 is the 6 header bytes plus the 10-byte tag block.
                int p = 16;
                int nl = ReadU16(b, p); p += 2;
                if (Encoding.UTF8.GetString(b, p, nl) != expectName) return null;
                p += nl;
                if (ReadU32(b, p) != 0) return null;                          // version
                p += 4;
                var fields = new List<Field>();
                // The loop has to land exactly on the file's end; a property cut short throws
                // inside and comes back as null.
                while (p < b.Length)
                {
                    int n = ReadU16(b, p); p += 2;
                    var f = new Field { Name = Encoding.UTF8.GetString(b, p, n) };
                    p += n;
                    f.Type = b[p++];
                    switch (f.Type)
                    {
                        case AmfNumber:
                            // Two big-endian 32-bit halves, high half first, are rebuilt into the
                            // double's bit pattern, the mirror of the byte loop in Serialize.
                            f.Number = BitConverter.Int64BitsToDouble((long)((ulong)ReadU32(b, p) << 32 | ReadU32(b, p + 4)));
                            p += 8;
                            break;
                        case AmfBool:
                            f.Bool = b[p++] != 0;
                            break;
                        case AmfString:
                            int sl = ReadU16(b, p); p += 2;
                            f.Str = Encoding.UTF8.GetString(b, p, sl);
                            p += sl;
                            break;
                        default:
                            return null;
                    }
                    if (b[p++] != 0) return null;                             // property terminator
                    fields.Add(f);
                }
                return fields;
            }
            catch (ArgumentException) { return null; }                        // count past the end
            catch (IndexOutOfRangeException) { return null; }                 // truncated property
        }

        /// <summary>
        /// The body is built first because the header's length field needs its size; that length
        /// leaves out the 6 header bytes, which matches the check in Parse. For example, a klimit
        /// field takes 2+6 name bytes, 1 type byte, 8 number bytes and 1 terminator byte, 18 in
        /// all.
        /// </summary>
        public static byte[] Serialize(string name, IEnumerable<Field> fields)
        {
            var body = new MemoryStream();
            body.Write(Encoding.ASCII.GetBytes("TCSO"));                      // tag
            body.Write(new byte[] { 0x00, 0x04, 0x00, 0x00, 0x00, 0x00 });    // version, padding
            WriteName(body, name);                                            // root name
            body.Write(new byte[4]);                                          // root version: always 0
            foreach (var f in fields)
            {
                WriteName(body, f.Name);
                body.WriteByte(f.Type);
                switch (f.Type)
                {
                    case AmfNumber:
                        // Big-endian IEEE 754 double.
                        ulong bits = (ulong)BitConverter.DoubleToInt64Bits(f.Number);
                        // k runs from 7 down to 0, so the most significant byte is written first.
                        for (int k = 7; k >= 0; k--) body.WriteByte((byte)(bits >> (k * 8)));
                        break;
                    case AmfBool:
                        body.WriteByte(f.Bool ? (byte)1 : (byte)0);
                        break;
                    case AmfString:
                        WriteName(body, f.Str);
                        break;
                }
                body.WriteByte(0x00);                                         // end of this property
            }
            byte[] bytes = body.ToArray();
            var o = new byte[2 + 4 + bytes.Length];
            o[0] = 0x00;
            o[1] = 0xBF;
            o[2] = (byte)(bytes.Length >> 24);
            o[3] = (byte)(bytes.Length >> 16);
            o[4] = (byte)(bytes.Length >> 8);
            o[5] = (byte)bytes.Length;
            Buffer.BlockCopy(bytes, 0, o, 6, bytes.Length);
            return o;
        }

        /// <summary>
        /// The complete serialized bytes go to a sibling temp file before MoveOverwrite puts them
        /// at path, so the target is replaced only after the write has finished.
        /// </summary>
        private static void Write(string path, string name, List<Field> fields)
        {
            string tmp = path + ".brilatro.tmp";
            File.WriteAllBytes(tmp, Serialize(name, fields));
            BrilaTroCompat.Compat.MoveOverwrite(tmp, path);
        }

        /// <summary>
        /// The length prefix is two big-endian bytes and counts UTF-8 bytes, not characters;
        /// ReadU16 reads it back.
        /// </summary>
        private static void WriteName(Stream s, string v)
        {
            var b = Encoding.UTF8.GetBytes(v);
            s.WriteByte((byte)(b.Length >> 8));
            s.WriteByte((byte)b.Length);
            s.Write(b);
        }

        /// <summary>
        /// Both readers are big-endian; an index past the end throws IndexOutOfRangeException,
        /// which Parse turns into null.
        /// </summary>
        private static int ReadU16(byte[] b, int p) => (b[p] << 8) | b[p + 1];

        private static uint ReadU32(byte[] b, int p) =>
            (uint)b[p] << 24 | (uint)b[p + 1] << 16 | (uint)b[p + 2] << 8 | b[p + 3];
    }
}
