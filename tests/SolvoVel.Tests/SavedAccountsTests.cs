/*
 * Drives saved-account handling through a real MainForm, whose private controls are reached by
 * reflection, and through AccountStore instances that reopen the same temporary folder to prove
 * what reached disk. It also checks how CacheCleaner normalizes hosts and clears per-host Flash
 * shared objects and player settings. That includes a file held open so it cannot be deleted,
 * which must be counted and left in place. Finally, a play URL's host is remembered, given storage
 * by FlashStorageQuota, and found and cleared later with no configured hosts.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace SolvoVel.Tests
{
    /// <summary>Saved accounts through MainForm's own handlers, AccountStore's password rules, and the game cache.</summary>
    public class SavedAccountsTests
    {
        /// <summary>One of MainForm's private control fields.</summary>
        private static T Field<T>(MainForm f, string name) =>
            (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);

        [Fact]
        public void PickingFillsEditingTheNameDropsThePasswordAndClearEmptiesTheList()
        {
            string dir = TestDirs.New();
            var store = new AccountStore(dir);
            // The arguments are username, password, server id and whether to keep the password, as
            // the later test shows when the last one is false.
            store.Save("alice", "pa55", "1", true);
            store.Save("bob", "b0b", "2", true);

            using var f = new MainForm(true, 1f, dir);
            f.PrepareDemo(false);                                  // LoadAccounts, then the demo's typed text
            var cbo = Field<ComboBox>(f, "_cboAccount");
            var user = Field<TextBox>(f, "_txtUser");
            var pass = Field<TextBox>(f, "_txtPass");
            // The two saved accounts plus one extra entry make three items, and that extra entry
            // at index 0 is where the selection returns when the typed name stops matching.
            Assert.Equal(3, cbo.Items.Count);

            // Selecting an item fills both boxes from the store through the combo box's own
            // selection handling.
            cbo.SelectedIndex = cbo.Items.IndexOf("alice");
            Assert.Equal(("alice", "pa55"), (user.Text, pass.Text));
            // The same name in other case and spacing keeps the filled password.
            user.Text = " ALICE ";
            Assert.Equal("pa55", pass.Text);
            // A different name clears the password and resets the selection to index 0, so a
            // password filled for one account does not stay beside another name.
            user.Text = "alice2";
            Assert.Equal("", pass.Text);
            Assert.Equal(0, cbo.SelectedIndex);

            cbo.SelectedIndex = cbo.Items.IndexOf("bob");
            Assert.Equal(("bob", "b0b"), (user.Text, pass.Text));
            // Clearing leaves only the extra entry, empties both boxes and deletes the stored
            // accounts, as a fresh store on the same folder shows.
            f.ClearSavedAccountsConfirmed();
            Assert.Equal(1, cbo.Items.Count);
            Assert.Equal(("", ""), (user.Text, pass.Text));
            Assert.Empty(new AccountStore(dir).Accounts);
        }

        [Fact]
        public void SavingWithoutRememberKeepsNameAndServerButNotThePassword()
        {
            string dir = TestDirs.New();
            var store = new AccountStore(dir);
            store.Save("Meo", "bí mật", "3", true);
            // PasswordFor matches trimmed names without case, so " meo " finds the account saved
            // as Meo.
            Assert.Equal("bí mật", new AccountStore(dir).PasswordFor(" meo "));

            // Saving the same name in another case with the last argument false replaces the
            // entry. One account remains, with the new spelling and server id, and its stored
            // password is dropped.
            store.Save("MEO", "bí mật", "5", false);
            var again = new AccountStore(dir);
            var acc = Assert.Single(again.Accounts);
            Assert.Equal(("MEO", "5"), (acc.Username, acc.ServerId));
            Assert.Null(acc.EncPassword);
            Assert.Equal("", again.PasswordFor("meo"));
        }

        [Fact]
        public void AnUnreadableFileOrPasswordReadsAsNothing()
        {
            string dir = TestDirs.New();
            string path = Path.Combine(dir, AccountStore.FileName);
            // Three entries: a password that is not Base64, a Base64 password the store cannot
            // read back, and a blank username.
            File.WriteAllText(path,
                "[{\"Username\":\"a\",\"ServerId\":\"1\",\"EncPassword\":\"%%không phải base64\"}," +
                "{\"Username\":\"b\",\"ServerId\":\"1\",\"EncPassword\":\"AAECAwQFBgcICQoLDA0ODw==\"},{\"Username\":\" \"}]");
            var store = new AccountStore(dir);
            // The blank-name entry is dropped on load, leaving two, while the unreadable passwords
            // do not cost their accounts.
            Assert.Equal(2, store.Accounts.Count);
            // A password that cannot be read back gives an empty string, as does a name that is
            // not stored.
            Assert.Equal("", store.PasswordFor("a"));
            Assert.Equal("", store.PasswordFor("b"));
            Assert.Equal("", store.PasswordFor("nobody"));

            // A file that is not valid JSON gives an empty list instead of an exception.
            File.WriteAllText(path, "{ hỏng");
            Assert.Empty(new AccountStore(dir).Accounts);
        }

        [Fact]
        public void NormalizeHostKeepsUsableHostsOnly()
        {
            // Hosts are trimmed, lower-cased and lose a trailing dot, and an IPv4 address passes
            // unchanged.
            Assert.Equal("game.example.com", CacheCleaner.NormalizeHost(" Game.Example.COM. "));
            Assert.Equal("127.0.0.1", CacheCleaner.NormalizeHost("127.0.0.1"));
            // Null, blank, dot-only, leading-dot, path-like, drive-like, IPv6, spaced and wildcard
            // values all give null.
            foreach (string bad in new[] { null, "", "  ", ".", "..", "..evil.com", "a/b", "a\\b", "c:", "::1", "[::1]", "bad host", "ex*mple.com" })
                Assert.Null(CacheCleaner.NormalizeHost(bad));
        }

        private static void Put(string root, string rel)
        {
            // The content is a single character, since only a file's presence matters to the
            // cleaner.
            string p = Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, "x");
        }

        /// <summary>
        /// Makes the file undeletable and gives back the undo, or null when that is not possible here:
        /// Windows holds it open unshared; elsewhere a read-only file does not stop root, so the file is
        /// made immutable with chattr (ext file systems with CAP_LINUX_IMMUTABLE).
        /// </summary>
        private static Action? Lock(string file)
        {
            // On Windows the open stream with FileShare.None blocks deletion, and its Dispose is
            // handed back as the undo.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                return new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None).Dispose;
            // Elsewhere the undo clears the immutable flag again, and if setting the flag fails,
            // null tells the caller to skip.
            return Chattr("+i", file) ? () => Chattr("-i", file) : null;
        }

        private static bool Chattr(string flag, string file)
        {
            // If chattr cannot be started, Process.Start throws Win32Exception, which counts as
            // failure.
            try
            {
                using var p = Process.Start(new ProcessStartInfo("chattr", flag + " \"" + file + "\"") { UseShellExecute = false, RedirectStandardError = true });
                p.WaitForExit();
                // Success is judged by a zero exit code alone.
                return p.ExitCode == 0;
            }
            catch (Win32Exception) { return false; }
        }

        [Fact]
        public void ClearDeletesTheGameHostsFlashDataAndCountsWhatStays()
        {
            string root = TestDirs.New(), data = TestDirs.New();
            // Only the first host survives NormalizeHost, as game.test, and the path-like one is
            // skipped without failing the clear.
            var cfg = new LauncherConfig { GameCacheHosts = new[] { " Game.Test ", "bad/host" } };
            // With nothing on disk, both counts are zero.
            Assert.Equal((0, 0), Counts(new CacheCleaner(root, data).Clear(cfg)));   // nothing there

            Put(root, "#SharedObjects/R4ND/game.test/a.sol");
            Put(root, "#SharedObjects/R4ND/game.test/sub/b.sol");
            Put(root, "#SharedObjects/R4ND/other.test/keep.sol");
            Put(root, "macromedia.com/support/flashplayer/sys/#game.test/settings.sol");
            Put(root, "macromedia.com/support/flashplayer/sys/#other.test/settings.sol");
            // Three files belong to game.test: two shared objects, one of them in a subfolder, and
            // the player's settings.sol under #game.test in the sys folder. The counts are of
            // files, not folders.
            Assert.Equal((3, 0), Counts(new CacheCleaner(root, data).Clear(cfg)));
            // The emptied host folders go along with their files, and the other.test files are
            // untouched.
            Assert.False(Directory.Exists(Path.Combine(root, "#SharedObjects", "R4ND", "game.test")));
            Assert.False(Directory.Exists(Path.Combine(FlashStorageQuota.SysDir(root), "#game.test")));
            Assert.True(File.Exists(Path.Combine(root, "#SharedObjects", "R4ND", "other.test", "keep.sol")));
            Assert.True(File.Exists(FlashStorageQuota.SettingsPath(root, "other.test")));

            // A file the game still holds is counted as failed and stays with its folder.
            Put(root, "#SharedObjects/R4ND/game.test/a.sol");
            Put(root, "#SharedObjects/R4ND/game.test/held.sol");
            string held = Path.Combine(root, "#SharedObjects", "R4ND", "game.test", "held.sol");
            var unlock = Lock(held);
            if (unlock == null) return;                            // no way to hold a file on this file system
            try
            {
                // a.sol is deleted and held.sol fails, so the failure is counted instead of thrown
                // and the host folder stays.
                Assert.Equal((1, 1), Counts(new CacheCleaner(root, data).Clear(cfg)));
                Assert.True(File.Exists(held));
            }
            finally { unlock(); }
        }

        /// <summary>
        /// Turns a ClearResult into a (deleted, failed) pair for tuple equality.
        /// </summary>
        private static (int, int) Counts(CacheCleaner.ClearResult r) => (r.Deleted, r.Failed);

        [Fact]
        public void ARememberedHostGetsItsQuotaAndIsClearedWithTheCache()
        {
            string root = TestDirs.New(), data = TestDirs.New();
            // A mixed-case host with a port and a query string, which both HostOf and the cleaner
            // reduce to play.example.test.
            const string playUrl = "https://Play.Example.TEST:8443/game?t=1";
            // The remembered host is kept in the data folder, which is how a later cleaner with no
            // configured hosts finds it.
            new CacheCleaner(root, data).RememberHostOf(playUrl);
            var outcome = FlashStorageQuota.Ensure(new[] { FlashStorageQuota.HostOf(playUrl) }, root);
            // The first Ensure for a host creates its settings file and reports Created.
            Assert.Equal(FlashStorageQuota.Outcome.Created, outcome["play.example.test"]);
            string settings = FlashStorageQuota.SettingsPath(root, "play.example.test");
            Assert.True(File.Exists(settings));
            // A second Ensure finds the existing setting sufficient and reports AlreadyEnough.
            Assert.Equal(FlashStorageQuota.Outcome.AlreadyEnough, FlashStorageQuota.Ensure(new[] { "play.example.test" }, root)["play.example.test"]);

            // No configured hosts: the cleaner (a new one, reading the data folder) finds the remembered one.
            Assert.Equal((1, 0), Counts(new CacheCleaner(root, data).Clear(new LauncherConfig())));
            // The one deleted item is the settings file that Ensure wrote.
            Assert.False(File.Exists(settings));
        }
    }
}
