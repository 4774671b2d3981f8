/*
 * `pack` mode of the update-server stand-in: zips a launcher build folder with its update.json,
 * signs the zip with the stand-in's test update key (update-key.xml) and writes version.json,
 * in the package format the launcher's Updater and UpdateApply read.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace AccountServer;

internal static class Pack
{
    private const string Product = "SolvoVel";
    private const string Entry = "SolvoVel.exe";

    /// <summary>pack --from BUILD_DIR --version V --out UPDATES_DIR --base-url URL</summary>
    public static int Run(string[] args)
    {
        string from = Path.GetFullPath(Program.Opt(args, "--from") ?? throw new ArgumentException("pack needs --from"));
        string version = Program.Opt(args, "--version") ?? throw new ArgumentException("pack needs --version");
        string outDir = Path.GetFullPath(Program.Opt(args, "--out") ?? throw new ArgumentException("pack needs --out"));
        string baseUrl = Program.Opt(args, "--base-url") ?? throw new ArgumentException("pack needs --base-url");
        Version.Parse(version);
        if (!File.Exists(Path.Combine(from, Entry))) throw new ArgumentException($"{Entry} is not in {from}");

        var files = Directory.GetFiles(from, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(from, f).Replace('\\', '/'))
            .Where(Included)
            .OrderBy(f => f, StringComparer.Ordinal)
            .ToList();

        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            using (var s = archive.CreateEntry("update.json").Open())
                s.Write(JsonSerializer.SerializeToUtf8Bytes(new { product = Product, version, entry = Entry }));
            foreach (var rel in files)
                archive.CreateEntryFromFile(Path.Combine(from, rel), rel, CompressionLevel.Optimal);
        }
        byte[] package = zip.ToArray();

        using var key = RSA.Create();
        key.FromXmlString(File.ReadAllText(Program.Beside("update-key.xml")));
        byte[] signature = key.SignData(package, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        string name = $"{Product}-{version}.zip";
        var manifest = new
        {
            product = Product,
            version,
            url = baseUrl.TrimEnd('/') + "/" + name,
            sha256 = Convert.ToHexStringLower(SHA256.HashData(package)),
            sigAlg = "RSA-SHA256-PKCS1",
            signature = Convert.ToBase64String(signature),
            size = package.LongLength
        };
        Directory.CreateDirectory(outDir);
        // The package lands before its manifest, so a running server never names a missing zip.
        WriteAtomic(Path.Combine(outDir, name), package);
        WriteAtomic(Path.Combine(outDir, "version.json"), JsonSerializer.SerializeToUtf8Bytes(manifest, new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        Console.WriteLine($"Packed {files.Count} files into {Path.Combine(outDir, name)} ({package.Length} bytes), manifest {Path.Combine(outDir, "version.json")}");
        return 0;
    }

    /// <summary>Leaves out symbols, logs, the launcher's .update work folder and the local config.</summary>
    private static bool Included(string rel) =>
        !rel.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase)
        && !rel.EndsWith(".log", StringComparison.OrdinalIgnoreCase)
        && !rel.StartsWith(".update/", StringComparison.Ordinal)
        && !rel.Equals("launcher.config.json", StringComparison.OrdinalIgnoreCase);

    private static void WriteAtomic(string path, byte[] data)
    {
        File.WriteAllBytes(path + ".part", data);
        File.Move(path + ".part", path, overwrite: true);
    }
}
