/*
 * The launcher's self-update: Validate's refusals, Updater.Apply undone by Rollback or kept by Commit,
 * and CheckAndDownloadAsync against an in-process update server. Packages are built here as in-memory
 * zips signed with a fresh RSA key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SolvoVel.Tests
{
    /// <summary>Checking, downloading, applying, undoing and confirming a signed launcher update.</summary>
    public class UpdateTests
    {
        /// <summary>
        /// One 2048-bit key signs every package in the class, and only its public half, as XML,
        /// reaches the updater.
        /// </summary>
        private static readonly RSA Key = CreateKey();
        private static readonly string KeyXml = Key.ToXmlString(false);
        private static readonly Version Current = Updater.CurrentVersion;
        /// <summary>
        /// The running version with its build number raised by one, e.g. 1.4.7 gives 1.4.8, so
        /// packages built with it are newer than the running build.
        /// </summary>
        private static readonly string Next = new Version(Current.Major, Current.Minor, Current.Build + 1).ToString();
        private const string Base = "http://127.0.0.1/updates/";

        private static RSA CreateKey()
        {
            var rsa = RSA.Create();
            // The key size is set right after Create, before any signing needs a key.
            rsa.KeySize = 2048;
            return rsa;
        }

        /// <summary>
        /// Points the updater at the in-process manifest and the test key, and other settings keep
        /// their defaults.
        /// </summary>
        private static LauncherConfig Config() =>
            new LauncherConfig { UpdateManifestUrl = Base + "version.json", UpdatePublicKeyXml = KeyXml };

        /// <summary>
        /// The update.json text naming product, version and entry file, and the defaults describe a
        /// valid package for this launcher.
        /// </summary>
        private static string Info(string version, string product = "SolvoVel", string entry = "SolvoVel.exe") =>
            $"{{\"product\":\"{product}\",\"version\":\"{version}\",\"entry\":\"{entry}\"}}";

        /// <summary>A package: update.json at the root, then the given files.</summary>
        private static byte[] Zip(string info, params (string Name, string Text)[] files)
        {
            var ms = new MemoryStream();
            // With leaveOpen true the MemoryStream outlives the archive, whose disposal finishes
            // the zip, so ToArray must come after the using block.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                foreach (var (name, text) in new[] { ("update.json", info) }.Concat(files))
                {
                    using var w = new StreamWriter(zip.CreateEntry(name).Open());
                    w.Write(text);
                }
            }
            return ms.ToArray();
        }

        /// <summary>
        /// SHA-256 with PKCS#1 v1.5 padding, matching the RSA-SHA256-PKCS1 that Serve puts in the
        /// manifest as sigAlg.
        /// </summary>
        private static byte[] Sign(byte[] data, RSA key = null) =>
            (key ?? Key).SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        /// <summary>Serves version.json and the package; PackageStatus lets the package answer otherwise.</summary>
        private sealed class Server : HttpMessageHandler
        {
            public string Manifest = "";
            public byte[] Package = new byte[0];
            public HttpStatusCode PackageStatus = HttpStatusCode.OK;

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
            {
                // Any path ending in .zip is the package, and every other request gets the
                // manifest.
                bool pkg = req.RequestUri.AbsolutePath.EndsWith(".zip");
                var resp = new HttpResponseMessage(pkg ? PackageStatus : HttpStatusCode.OK)
                {
                    RequestMessage = req,
                    Content = pkg ? new ByteArrayContent(Package) : new StringContent(Manifest, Encoding.UTF8, "application/json"),
                };
                // A 3xx status gets a Location on another host, as a real redirect would.
                if ((int)resp.StatusCode / 100 == 3)
                {
                    resp.Headers.Location = new Uri("https://mirror.test/SolvoVel.zip");
                }
                return Task.FromResult(resp);
            }
        }

        /// <summary>
        /// The manifest's hash, signature and size all match the given zip unless overridden, so
        /// size: zip.Length + 1 makes the declared size disagree with the bytes served.
        /// </summary>
        private static Server Serve(byte[] zip, string version = null, long? size = null) => new Server
        {
            Package = zip,
            Manifest = $"{{\"product\":\"SolvoVel\",\"version\":\"{version ?? Next}\",\"url\":\"{Base}SolvoVel-{version ?? Next}.zip\"," +
                       $"\"sha256\":\"{UpdateApply.Sha256Hex(zip)}\",\"sigAlg\":\"RSA-SHA256-PKCS1\"," +
                       $"\"signature\":\"{Convert.ToBase64String(Sign(zip))}\",\"size\":{size ?? zip.Length}}}",
        };

        /// <summary>Every file (bytes as Base64) and folder of the application, outside the update work folder.</summary>
        private static SortedDictionary<string, string> Snapshot(string app)
        {
            var all = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (var path in Directory.GetFileSystemEntries(app, "*", SearchOption.AllDirectories))
            {
                // Forward slashes make snapshots compare the same on every platform.
                string rel = path.Substring(app.Length + 1).Replace('\\', '/');
                if (rel == ".update" || rel.StartsWith(".update/")) continue;
                // Folders are recorded too, so a folder added by the update and left behind after
                // rollback would show as a difference.
                all[rel] = Directory.Exists(path) ? "<dir>" : Convert.ToBase64String(File.ReadAllBytes(path));
            }
            return all;
        }

        /// <summary>An installed old build, and a new one that replaces two files and adds two (one in a new folder).</summary>
        private static (string App, byte[] Zip) OldAndNewBuild()
        {
            string app = TestDirs.New();
            Directory.CreateDirectory(Path.Combine(app, "lib"));
            File.WriteAllBytes(Path.Combine(app, "SolvoVel.exe"), Guid.NewGuid().ToByteArray());
            File.WriteAllBytes(Path.Combine(app, "lib", "a.dll"), Guid.NewGuid().ToByteArray());
            File.WriteAllText(Path.Combine(app, "keep.txt"), "dữ liệu người dùng");
            // keep.txt is not in the package and must come through both commit and rollback
            // unchanged.
            var zip = Zip(Info(Next), ("SolvoVel.exe", "new exe"), ("lib/a.dll", "new a"), ("lib/b.dll", "new b"), ("plug/c.dll", "new c"));
            return (app, zip);
        }

        [Fact]
        public void ValidateRefusesBadSignaturesOtherProductsOldVersionsLimitsAndEscapingPaths()
        {
            var cur = new Version(1, 0); // "1.0.0" in a package must count as equal, not newer
            // By default the signature is correct for the same bytes, so only the one property
            // under test is wrong, and each case must throw UpdateException.
            void Refused(byte[] zip, byte[] sig = null, UpdateLimits limits = null, string expected = null) =>
                Assert.Throws<UpdateException>(() => UpdateApply.Validate(zip, sig ?? Sign(zip), KeyXml, cur, expected, limits));

            var good = Zip(Info("1.0.1"), ("SolvoVel.exe", "exe"), ("sub/a.dll", "a"));
            // Uncompressed sizes are the update.json text plus 3 bytes of exe and 1 of a.dll, so
            // total is infoBytes + 4, and update.json is the largest entry.
            int infoBytes = Info("1.0.1").Length, total = infoBytes + 4;
            // With a valid signature, the right product, a newer version and a matching expected
            // version, Validate returns the entry named in update.json.
            Assert.Equal("SolvoVel.exe", UpdateApply.Validate(good, Sign(good), KeyXml, cur, "1.0.1", null).entry);
            // Limits equal to the package itself still pass.
            UpdateApply.Validate(good, Sign(good), KeyXml, cur, null, new UpdateLimits
            {
                MaxPackageBytes = good.Length, MaxEntries = 3, MaxEntryBytes = infoBytes, MaxTotalBytes = total, MaxDepth = 2, MaxPathLength = 12,
            });

            // Signature: another key, or a changed byte under the good signature.
            using (var other = CreateKey()) Refused(good, Sign(good, other));
            var tampered = (byte[])good.Clone();
            tampered[tampered.Length / 2] ^= 1;
            // Flipping one bit in the middle breaks the signature made over the original bytes.
            Refused(tampered, Sign(good));

            // Product, version, entry.
            Refused(Zip(Info("1.0.1", product: "Other"), ("SolvoVel.exe", "exe")));
            // 1.0.0 equals the running 1.0, so it is not newer and is refused.
            Refused(Zip(Info("1.0.0"), ("SolvoVel.exe", "exe")));
            // A version other than the expected one is refused even though it is newer.
            Refused(good, expected: "1.0.2");
            // The entry named in update.json must be present in the package.
            Refused(Zip(Info("1.0.1", entry: "Missing.exe"), ("SolvoVel.exe", "exe")));

            // Limits.
            Refused(good, limits: new UpdateLimits { MaxPackageBytes = good.Length - 1 });
            Refused(good, limits: new UpdateLimits { MaxEntries = 2 });
            Refused(good, limits: new UpdateLimits { MaxEntryBytes = infoBytes - 1 });
            Refused(good, limits: new UpdateLimits { MaxTotalBytes = total - 1 });
            Refused(good, limits: new UpdateLimits { MaxDepth = 1 });
            Refused(good, limits: new UpdateLimits { MaxPathLength = 11 });

            // Paths that leave the application folder, reach the work folder or collide.
            foreach (var bad in new[] { "../evil.dll", "sub/../../evil.dll", "/evil.dll", "C:/evil.dll", "sub\\..\\..\\evil.dll", ".update/journal.json", "sub//a.dll", "evil.dll." })
            {
                // These paths climb out with .., are rooted, name a drive, enter .update, hold an
                // empty segment or end with a dot, and any one of them refuses the whole package.
                Refused(Zip(Info("1.0.1"), ("SolvoVel.exe", "exe"), (bad, "x")));
            }
            // A name differing from SolvoVel.exe only in case collides with it.
            Refused(Zip(Info("1.0.1"), ("SolvoVel.exe", "exe"), ("solvovel.EXE", "x")));
        }

        [Fact]
        public async Task ApplyThenRollbackRestoresEveryFileByteForByte()
        {
            var (app, zip) = OldAndNewBuild();
            var before = Snapshot(app);
            var up = new Updater(Config(), Serve(zip), app);
            // The download returns the stored package's path when the manifest offers a newer,
            // correctly signed package.
            string pkg = await up.CheckAndDownloadAsync(Current);

            var result = up.Apply(pkg);
            // Apply has already written the new files in place and reports the entry's full path
            // in the application folder.
            Assert.Equal(Path.Combine(app, "SolvoVel.exe"), result.EntryPath);
            Assert.Equal("new exe", File.ReadAllText(result.EntryPath));
            Assert.Equal("new c", File.ReadAllText(Path.Combine(app, "plug", "c.dll")));
            // A second package cannot be applied over one not yet confirmed or undone.
            Assert.Throws<UpdateException>(() => up.Apply(pkg));

            // Rollback needs only the application folder: replaced files return byte for byte, and
            // added files and folders go.
            UpdateApply.Rollback(app);
            Assert.Equal(before, Snapshot(app));
        }

        [Fact]
        public async Task ApplyThenCommitLeavesOnlyTheNewFiles()
        {
            var (app, zip) = OldAndNewBuild();
            var up = new Updater(Config(), Serve(zip), app);
            up.Apply(await up.CheckAndDownloadAsync(Current));

            // Commit keeps the applied files, so a later Rollback changes nothing.
            UpdateApply.Commit(app);
            string B(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
            var expected = new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                ["SolvoVel.exe"] = B("new exe"), ["keep.txt"] = B("dữ liệu người dùng"), ["lib"] = "<dir>",
                ["lib/a.dll"] = B("new a"), ["lib/b.dll"] = B("new b"), ["plug"] = "<dir>", ["plug/c.dll"] = B("new c"),
            };
            Assert.Equal(expected, Snapshot(app));
            // Once confirmed there is nothing left to undo.
            UpdateApply.Rollback(app);
            Assert.Equal(expected, Snapshot(app));
        }

        [Fact]
        public async Task CheckAndDownloadStoresANewerPackageAndRefusesRedirectsAndWrongSizes()
        {
            string app = TestDirs.New();
            var zip = Zip(Info(Next), ("SolvoVel.exe", "new exe"));

            string pkg = await new Updater(Config(), Serve(zip), app).CheckAndDownloadAsync(Current);
            // The package is stored under the update work folder with a .zip name, and its
            // signature sits beside it with .sig appended.
            Assert.StartsWith(UpdateApply.WorkDir(app) + Path.DirectorySeparatorChar, pkg);
            Assert.EndsWith(".zip", pkg);
            Assert.Equal(zip, File.ReadAllBytes(pkg));
            Assert.Equal(Sign(zip), File.ReadAllBytes(pkg + ".sig"));

            // A manifest offering the running version gives null, as there is nothing newer.
            Assert.Null(await new Updater(Config(), Serve(zip, version: Current.ToString()), TestDirs.New()).CheckAndDownloadAsync(Current));

            string bad = TestDirs.New();
            var redirect = Serve(zip);
            // A Found status on the package makes the download fail instead of following the
            // mirror.
            redirect.PackageStatus = HttpStatusCode.Found;
            await Assert.ThrowsAsync<UpdateException>(() => new Updater(Config(), redirect, bad).CheckAndDownloadAsync(Current));
            // A declared size one byte above the served bytes is refused.
            await Assert.ThrowsAsync<UpdateException>(() => new Updater(Config(), Serve(zip, size: zip.Length + 1), bad).CheckAndDownloadAsync(Current));
            // Neither failure leaves a package or signature file anywhere under the folder.
            Assert.Empty(Directory.GetFiles(bad, "*.zip*", SearchOption.AllDirectories));
        }
    }
}
