/*
 * Runs the launcher's startup code against real files in fresh temporary folders from
 * TestDirs.New. It covers LauncherConfig.Load reading a folder's config, falling back to defaults,
 * and throwing LauncherConfigException on a malformed file. It covers ErrorText turning exceptions
 * and login messages into user-facing text from one shared Strings table. A scan of the source
 * proves every dotted text key has an entry in the embedded strings.vi.json. Last, it checks which
 * leftovers of an older build LegacyCleanup.Run deletes and which user files it keeps.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Net.Sockets;
using Xunit;

namespace SolvoVel.Tests
{
    /// <summary>The launcher's start: its config, the text a user sees on failure, and the clean-up of older builds.</summary>
    public class LaunchTests
    {
        /// <summary>
        /// Loaded once for the whole class, and every expected text is looked up in this same
        /// table, so the assertions compare against real entries rather than hard-coded wording.
        /// </summary>
        private static readonly Strings Texts = Strings.Load(Brand.Load());

        [Fact]
        public void ConfigComesFromTheFileOrTheEmbeddedCopyAndABrokenFileGivesTheUserText()
        {
            string dir = TestDirs.New();
            // The file writes apiBaseUrl in camel case and ClientExe in Pascal case, and the
            // assertions below show both are read.
            File.WriteAllText(Path.Combine(dir, LauncherConfig.FileName), "{\"apiBaseUrl\":\"https://api.test\",\"ClientExe\":\"Game.exe\"}");
            var fromFile = LauncherConfig.Load(dir);
            Assert.Equal("https://api.test", fromFile.ApiBaseUrl);
            Assert.Equal("Game.exe", fromFile.ClientExe);
            Assert.Equal("https://api.test/dang-ky", fromFile.RegisterLink);

            // The application's own folder has no file: the embedded copy holds the defaults.
            string embedded = EmbeddedFiles.ReadText(LauncherConfig.FileName);
            Assert.NotNull(embedded);
            // EffectiveKey of the embedded copy must equal that of a new LauncherConfig, so the
            // embedded file and the class's built-in defaults agree on whatever that key covers.
            Assert.Equal(LegacyCleanup.EffectiveKey(new LauncherConfig()), LegacyCleanup.EffectiveKey(LauncherConfig.Load()));
            // Another folder without a file gets the built-in defaults, not the embedded copy.
            Assert.Equal(new LauncherConfig().ApiBaseUrl, LauncherConfig.Load(TestDirs.New()).ApiBaseUrl);

            // A truncated JSON object makes Load throw instead of quietly returning defaults.
            File.WriteAllText(Path.Combine(dir, LauncherConfig.FileName), "{ hỏng");
            var ex = Assert.Throws<LauncherConfigException>(() => LauncherConfig.Load(dir));
            // StartupReason maps the config exception to error.configFile, and the NotEqual check
            // makes sure the looked-up text is not just the bare key.
            string shown = ErrorText.StartupReason(Texts, ex);
            Assert.Equal(Texts.Get("error.configFile"), shown);
            Assert.NotEqual("error.configFile", shown);
        }

        [Fact]
        public void ErrorTextShowsOwnMessagesAndSortsTheRest()
        {
            // Own gives the message of the launcher's own exception types such as UpdateException,
            // and null for library exceptions.
            Assert.Equal("gói hỏng", ErrorText.Own(new UpdateException("gói hỏng")));
            Assert.Null(ErrorText.Own(new InvalidOperationException("library text")));
            // IsNetwork looks through inner exceptions, so a SocketException two levels down marks
            // the whole chain as a network fault, while a bare IOException does not.
            Assert.True(ErrorText.IsNetwork(new Exception("x", new IOException("y", new SocketException()))));
            Assert.True(ErrorText.IsNetwork(new HttpRequestException()));
            Assert.False(ErrorText.IsNetwork(new IOException("disk")));
            Assert.Equal(Texts.Get("update.reasonNetwork"), ErrorText.UpdateReason(Texts, new HttpRequestException()));
            // A LauncherApiException's own message is not shown here: the server-list failure maps
            // to the server.loadFailed text.
            Assert.Equal(Texts.Get("server.loadFailed"), ErrorText.ServerListFailed(Texts, new LauncherApiException("serverlist")));

            // LoginFailed trims the message. The longer message here is shown trimmed and on its
            // own, sai is put into the status.loginFailed template as its message parameter, and
            // blank text falls back to status.loginFailedDefault.
            Assert.Equal("Tài khoản bị khoá", ErrorText.LoginFailed(Texts, "  Tài khoản bị khoá "));
            Assert.Equal(Texts.Get("status.loginFailed", ("message", "sai")), ErrorText.LoginFailed(Texts, "sai"));
            Assert.Equal(Texts.Get("status.loginFailedDefault"), ErrorText.LoginFailed(Texts, " "));
            // An exception type with no mapping of its own gets error.unexpected.
            Assert.Equal(Texts.Get("error.unexpected"), ErrorText.StartupReason(Texts, new NullReferenceException()));
        }

        [Fact]
        public void EveryKeyTheSourceAsksForHasAText()
        {
            // Five parent steps assume an output folder such as
            // tests/SolvoVel.Tests/bin/<config>/<framework>/, which reaches the repository root
            // beside src.
            string src = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "src"));
            var table = JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(EmbeddedFiles.ReadText("strings.vi.json"));
            // Keys are dotted literals: passed to Get, Tip, Lbl or Link, picked by a ternary, or mapped in a switch.
            var key = new Regex("\"([a-z]+(?:\\.[a-zA-Z0-9]+)+)\"");
            // Only lines that call a text lookup, hold a ternary branch string, or map with => to
            // a dotted literal are scanned. Within them every quoted lowercase dotted literal
            // counts as a key, and names ending in a file extension, such as launcher.config.json,
            // are filtered out afterwards.
            var asked = Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories)
                .SelectMany(f => File.ReadAllLines(f))
                .Where(l => Regex.IsMatch(l, "(Get|Tip|Lbl|Link|Header|Hint)\\(|\\? \"|=> \"[a-z]+\\."))
                .SelectMany(l => key.Matches(l).Cast<Match>().Select(m => m.Groups[1].Value))
                .Where(k => !Regex.IsMatch(k, "\\.(json|exe|dll|config|md|png|log|sol)$"))
                .Distinct().ToList();
            // Checking two known keys stops a scan that finds nothing from passing the final
            // assertion vacuously.
            Assert.Contains("button.shotTableHide", asked);
            Assert.Contains("server.status.maintenance", asked);
            // Any key the code asks for that is missing from strings.vi.json is listed in the
            // failure.
            Assert.Empty(asked.Where(k => !table.ContainsKey(k)));
        }

        private static void Put(string dir, string rel, string text = "x")
        {
            // Relative paths use forward slashes and are converted to the platform separator, and
            // missing parent folders are created first.
            string p = Path.Combine(dir, rel.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, text);
        }

        [Fact]
        public void LegacyCleanupRemovesOnlyWhatAnOlderBuildLeft()
        {
            // No marker of the net48 layout: only the runtime leftovers go, the user's files stay.
            string plain = TestDirs.New();
            Put(plain, "wpfgfx_cor3.dll");
            Put(plain, "Branding/background.png");
            Put(plain, "cong_thuc_ban.json");
            Put(plain, "System.Memory.dll");
            // Without the marker, Run returns the removed paths relative to the folder, with
            // forward slashes and in this order, and it also deletes the Branding folder once it
            // is empty.
            var removed = LegacyCleanup.Run(plain, false);
            Assert.Equal(new[] { "wpfgfx_cor3.dll", "Branding/background.png" }, removed);
            Assert.True(File.Exists(Path.Combine(plain, "cong_thuc_ban.json")));
            Assert.True(File.Exists(Path.Combine(plain, "System.Memory.dll")));
            Assert.False(Directory.Exists(Path.Combine(plain, "Branding")));

            // The old layout's marker: its DLLs and data files go, an unedited config and README too,
            // while a config the user edited stays.
            string old = TestDirs.New();
            // SolvoVel.exe.config marks the old layout and is itself among the removed files.
            Put(old, "SolvoVel.exe.config");
            Put(old, "System.Memory.dll");
            Put(old, "Branding/brand.json");
            // A README starting with ReadmeSignature counts as unedited and is removed.
            Put(old, "README.md", LegacyCleanup.ReadmeSignature + "\nnội dung cũ");
            // This config's text differs from the embedded copy, so it counts as edited and
            // survives.
            Put(old, "launcher.config.json", "{\"ApiBaseUrl\":\"https://khac.example\"}");
            removed = LegacyCleanup.Run(old, false);
            Assert.Contains("System.Memory.dll", removed);
            Assert.Contains("SolvoVel.exe.config", removed);
            Assert.Contains(LegacyCleanup.ReadmeFile, removed);
            Assert.False(Directory.Exists(Path.Combine(old, "Branding")));
            Assert.True(File.Exists(Path.Combine(old, "launcher.config.json")));

            // Once the config holds the embedded copy's exact text and the marker is restored, the
            // next run removes the config too.
            File.WriteAllText(Path.Combine(old, "launcher.config.json"), EmbeddedFiles.ReadText("launcher.config.json"));
            Put(old, "SolvoVel.exe.config");
            Assert.Contains("launcher.config.json", LegacyCleanup.Run(old, false));
        }
    }
}
