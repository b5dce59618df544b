/*
 * Starts the WPF application. It enables TLS 1.2, raises the client connection limit and picks a
 * language, then dispatches on command-line switches. /uninstall, /finishtest and /extract each do
 * their work and shut down without showing a window. /shot renders a screenshot, and with no
 * switch the main window is shown. Also holds a crash handler and a part source that serves parts
 * straight from a folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace GarbeTro
{
    public partial class App : System.Windows.Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            try
            {
                // The |= keeps protocols already enabled. Failures in these settings are ignored.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                // Raised above the .NET Framework client default of 2 connections per host.
                System.Net.ServicePointManager.DefaultConnectionLimit = 16;
                System.Net.ServicePointManager.Expect100Continue = false;
            }
            catch { }
            L.PickDefault();

            // /uninstall: удалить только установленное этим установщиком (рестартовавший из %TEMP% экземпляр)
            if (e.Args.Any(a => a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)))
            {
                RunUninstall();
                Shutdown();
                return;
            }

            // /finishtest <dir>: провод Finish в обычном процессе (снимок реестра/ярлыков в txt)
            int finishIdx = Array.FindIndex(e.Args, a => a.Equals("/finishtest", StringComparison.OrdinalIgnoreCase));
            // The switch is honoured only when a directory argument follows it; otherwise startup
            // falls through.
            if (finishIdx >= 0 && finishIdx + 1 < e.Args.Length)
            {
                string exeDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                Sys.Finish(e.Args[finishIdx + 1], PackIndex.LoadEmbedded(), true, true);
                File.WriteAllText(Path.Combine(exeDir, "garbetro_test.txt"),
                    "errors=" + Sys.FinishErrors.Count + "\r\n" + string.Join("\r\n", Sys.FinishErrors) +
                    "\r\ndesktop=" + File.Exists(Sys.DesktopLnk()) + "\r\n");
                Shutdown();
                return;
            }

            // /extract <to>: тихая распаковка для тестов (из той же папки, где лежит установщик)
            int extractIdx = Array.FindIndex(e.Args, a => a.Equals("/extract", StringComparison.OrdinalIgnoreCase));
            if (extractIdx >= 0 && extractIdx + 1 < e.Args.Length)
            {
                string exeDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                var sw = Stopwatch.StartNew();
                string res;
                try
                {
                    var ix = PackIndex.LoadEmbedded();
                    var miss = ix.CheckParts(exeDir);
                    string to = e.Args[extractIdx + 1];
                    // Some parts are absent, so they are downloaded into a temp folder inside the
                    // target. Done-log resume and the extractor's run event, used as the pause
                    // gate, are wired in, and Start runs before extraction.
                    if (miss.Count > 0)
                    {
                        var tmp = Path.Combine(to, "_garbetro");
                        var ext = new Extractor();
                        var skip = WebParts.LoadDone(ix, tmp);
                        var src = new WebParts(ix, exeDir, tmp, Cfg.Mirrors, ext.RunEvent, skip);
                        src.Start(CancellationToken.None);
                        ext.Run(ix, src, to, CancellationToken.None, skip);
                        try { Directory.Delete(tmp, true); } catch { }
                        // downloaded reports the planned TotalBytes, not a live byte count.
                        res = "OK(web) files=" + ix.Files.Count + " bytes=" + ix.TotalRaw
                            + " downloaded=" + src.TotalBytes;
                    }
                    else
                    {
                        // Every part lies beside the executable, so extraction reads that folder
                        // directly.
                        new Extractor().Run(ix, exeDir, to, CancellationToken.None);
                        res = "OK files=" + ix.Files.Count + " bytes=" + ix.TotalRaw;
                    }
                }
                catch (Exception ex) { res = "ERROR " + ex; }
                // Elapsed seconds are truncated to whole seconds.
                File.WriteAllText(Path.Combine(exeDir, "garbetro_test.txt"),
                    res + " seconds=" + (int)sw.Elapsed.TotalSeconds + "\r\n");
                Shutdown();
                return;
            }

            var wnd = new MainWindow();
            MainWindow = wnd;

            // для скриншотов: /shot <name> <N> [язык]
            int shotIdx = Array.FindIndex(e.Args, a => a.Equals("/shot", StringComparison.OrdinalIgnoreCase));
            if (shotIdx >= 0 && shotIdx + 2 < e.Args.Length)
            {
                // The optional fourth argument is a language index; int.Parse throws on a
                // non-number.
                if (shotIdx + 3 < e.Args.Length) L.Cur = int.Parse(e.Args[shotIdx + 3]);
                wnd.DevShot(e.Args[shotIdx + 1], int.Parse(e.Args[shotIdx + 2]));
                Shutdown();
                return;
            }
            wnd.Show();
        }

        public App()
        {
            // An unhandled UI exception is written to a temp file and shown. Setting Handled
            // prevents the default crash, and Shutdown(1) then exits with code 1.
            DispatcherUnhandledException += (s, ev) =>
            {
                try
                {
                    File.WriteAllText(Path.Combine(Path.GetTempPath(), "LC-HARD-EP2-Setup-error.txt"), ev.Exception.ToString());
                }
                catch { }
                MessageBox.Show(ev.Exception.Message, "LC HARD EP2 Setup", MessageBoxButton.OK, MessageBoxImage.Error);
                ev.Handled = true;
                Shutdown(1);
            };
        }

        /// <summary>
        /// The language comes from the saved registry code. The game folder is the executable's
        /// folder, or failing that the registered InstallLocation. If neither holds the game, only
        /// the registry key is removed.
        /// </summary>
        static void RunUninstall()
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(Cfg.UninstKey))
                {
                    string lg = k?.GetValue("Language") as string;
                    int il = Array.IndexOf(L.Codes, lg);
                    if (il >= 0) L.Cur = il;
                }
            }
            catch { }
            var dir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            if (!Sys.HasGame(dir))
            {
                try
                {
                    using (var k = Registry.CurrentUser.OpenSubKey(Cfg.UninstKey))
                        dir = k?.GetValue("InstallLocation") as string;
                }
                catch { dir = null; }
            }
            if (string.IsNullOrEmpty(dir) || !Sys.HasGame(dir))
            {
                try { Registry.CurrentUser.DeleteSubKeyTree(Cfg.UninstKey, false); } catch { }
                MessageBox.Show(L.S("uDone"), L.S("uTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (MessageBox.Show(L.F("uConfirm", dir), L.S("uTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // Keeps asking while the game is running; Cancel aborts without uninstalling.
            while (true)
            {
                if (Sys.GameRunning(dir))
                {
                    if (MessageBox.Show(L.S("mRunning"), L.S("uTitle"),
                        MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                        return;
                    continue;
                }
                Sys.Uninstall(dir, PackIndex.LoadEmbedded());
                break;
            }
            MessageBox.Show(L.S("uDone"), L.S("uTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Returns part paths immediately without checking that they exist. Read and extract callbacks
    /// do nothing, since no temp copies need deleting.
    /// </summary>
    public sealed class LocalParts : IPartSource
    {
        readonly PackIndex _ix;
        readonly string _dir;
        public LocalParts(PackIndex ix, string dir) { _ix = ix; _dir = dir; }
        public string WaitPart(int p, CancellationToken ct)
        {
            return Path.Combine(_dir, _ix.PartNames[p - 1]);
        }
        public void PartRead(int p) { }
        public void PartExtracted(int p) { }
    }
}
