/*
 * Checks the language table L and the Sys helpers that depend on it. The tests cover per-language
 * strings, choosing a default language from the thread's cultures, and number formatting that
 * ignores the culture. They also cover how a picked install folder is adjusted, and a
 * Finish-then-Uninstall round trip over files and the registry. InCulture swaps the thread's UI
 * and formatting cultures around one action and restores them even if it throws.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using GarbeTro;
using Microsoft.Win32;
using Xunit;

namespace GarbeTro.Tests
{
    // L.Cur is shared by every lookup and by Finish, so these tests never run side by side.
    [Collection("L")]
    public class TextTests
    {
        static void InCulture(string ui, string region, Action a)
        {
            var t = Thread.CurrentThread; CultureInfo u = t.CurrentUICulture, c = t.CurrentCulture;
            t.CurrentUICulture = new CultureInfo(ui); t.CurrentCulture = new CultureInfo(region);
            try { a(); } finally { t.CurrentUICulture = u; t.CurrentCulture = c; }
        }

        [Fact]
        public void EachLanguageHasItsOwnText()
        {
            // Indexed like L.Codes: 0 Thai, 1 English, 2 Russian, 3 Portuguese (pt-PT picks it
            // below), 4 German.
            var want = new[] { "ติดตั้งเกม", "Install", "Установить", "Instalar", "Installieren" };
            for (int i = 0; i < L.Codes.Length; i++) { L.Cur = i; Assert.Equal(want[i], L.S("install")); }
            // An unknown key comes back as the key itself instead of throwing.
            Assert.Equal("noSuchKey", L.S("noSuchKey"));
        }

        /// <summary>
        /// A Thai region wins over an English UI (0), and a Russian UI gives 2 even with an English
        /// region. A Russian region alone leaves English (1), and French, with no entry, falls back
        /// to English (1).
        /// </summary>
        [Theory]
        [InlineData("en-US", "th-TH", 0)]
        [InlineData("ru-RU", "en-US", 2)]
        [InlineData("en-US", "ru-RU", 1)]
        [InlineData("pt-PT", "pt-PT", 3)]
        [InlineData("de-DE", "de-DE", 4)]
        [InlineData("fr-FR", "fr-FR", 1)]
        public void PickDefaultFollowsTheSystemLanguage(string ui, string region, int cur)
        {
            InCulture(ui, region, L.PickDefault);
            Assert.Equal(cur, L.Cur);
        }

        [Fact]
        public void NumbersUseDotsInEveryCulture()
        {
            // Under de-DE, 1.5 would be written 1,5 and 1,234 would be 1.234, yet the expected
            // strings keep dots for decimals and commas for thousands. 1610612736 is 1.5 ×
            // 1073741824, hence "1.5 GB", and seconds are padded to two digits.
            L.Cur = 1;
            InCulture("de-DE", "de-DE", () =>
            {
                Assert.Equal("1.5 GB", Sys.Gb(1610612736));
                Assert.Equal("1,234 / 50,000 files", L.F("files", 1234, 50000));
                Assert.Equal("3 min 07 s", L.F("etaFmt", 3, 7));
            });
        }

        [Fact]
        public void PickedFolderRules()
        {
            string d = Pack.NewDir();
            Assert.False(Sys.IsSystemPath(d));
            Assert.Equal(d, Sys.Normalize(d));                       // empty
            File.WriteAllText(Path.Combine(d, "other.txt"), "x");
            // A non-empty folder without the launcher gets Cfg.FolderName appended.
            Assert.Equal(Path.Combine(d, Cfg.FolderName), Sys.Normalize(d));
            string named = Path.Combine(d, Cfg.FolderName);
            Directory.CreateDirectory(named); File.WriteAllText(Path.Combine(named, "x.txt"), "x");
            // A folder already named Cfg.FolderName is kept even when it has files in it.
            Assert.Equal(named, Sys.Normalize(named));
            File.WriteAllText(Path.Combine(d, Cfg.LauncherExe), "");
            Assert.Equal(d, Sys.Normalize(d));                       // holds a game
            // A folder that does not exist yet is kept as given.
            Assert.Equal(Path.Combine(d, "new"), Sys.Normalize(Path.Combine(d, "new")));
        }

        // Finish runs on after a step fails (the COM shortcut does not exist here), then Uninstall takes back what both wrote.
        [Fact]
        public void FinishThenUninstall()
        {
            string dir = Pack.NewDir();
            var ix = PackIndex.LoadEmbedded();
            new Extractor().Run(ix, Path.GetDirectoryName(typeof(PackIndex).Assembly.Location), dir, CancellationToken.None);
            L.Cur = 2;
            // With Russian selected, Finish writes lang=ru to ZBLang.ini and Language=ru to the
            // uninstall key.
            Sys.Finish(dir, ix, true, false);
            // Assert.All also passes on an empty list, so this only requires that any error
            // recorded comes from the shortcut step.
            Assert.All(Sys.FinishErrors, e => Assert.StartsWith("desktop shortcut: ", e));
            Assert.True(File.Exists(Path.Combine(dir, Cfg.UninstallExe)));
            Assert.Contains("lang=ru", File.ReadAllText(Path.Combine(dir, "ZBLang.ini")));
            using (var k = Registry.CurrentUser.OpenSubKey(Cfg.UninstKey))
            {
                Assert.Equal(dir, k.GetValue("InstallLocation"));
                // EstimatedSize is in KiB, stored as an int: 2,048,000 raw bytes would give 2000.
                Assert.Equal((int)(ix.TotalRaw / 1024), k.GetValue("EstimatedSize"));
                Assert.Equal("ru", k.GetValue("Language"));
            }
            File.WriteAllText(Path.Combine(dir, "crash.dmp"), "");
            File.WriteAllText(Path.Combine(dir, "save.txt"), "mine");

            Sys.Uninstall(dir, ix);
            // Only save.txt is left: the installed files, crash.dmp, ZBLang.ini and the
            // uninstaller are all gone.
            Assert.Equal(new[] { Path.Combine(dir, "save.txt") }, Directory.GetFileSystemEntries(dir));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Cfg.UninstKey));
        }
    }
}
