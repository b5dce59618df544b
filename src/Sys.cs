/*
 * Handles the Windows side of installing: finding folders, vetting a chosen install folder, making
 * shortcuts through COM, and writing or removing the installed state. Finish runs after extraction
 * and runs each step independently, collecting failures in FinishErrors instead of stopping.
 * Uninstall deletes indexed files, a fixed runtime list, pattern matches and then empty folders,
 * shortcuts and the registry key. It hands deletion of its own executable to a delayed cmd.exe
 * process, because a running executable cannot delete itself. Prefix checks compare full paths
 * ending in a backslash, so only whole folder names match.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace GarbeTro
{
    public static partial class Sys
    {
        /// <summary>
        /// These are COM interfaces in vtable order: calls are dispatched by slot position, so
        /// methods must not be reordered or removed.
        /// </summary>
        [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellLinkW
        {
            void GetPath([Out,MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder f, int cch, IntPtr fd, uint fl);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([Out,MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder n, int cch);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string n);
            void GetWorkingDirectory([Out,MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder d, int cch);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string d);
            void GetArguments([Out,MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder a, int cch);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string a);
            void GetHotkey(out short k);
            void SetHotkey(short k);
            void GetShowCmd(out int c);
            void SetShowCmd(int c);
            void GetIconLocation([Out,MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder p, int cch, out int i);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string p, int i);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string p, uint r);
            void Resolve(IntPtr hwnd, uint fl);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string f);
        }
        [ComImport, Guid("0000010b-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IPersistFile
        {
            void GetClassID(out Guid c);
            [PreserveSig] int IsDirty();
            void Load([MarshalAs(UnmanagedType.LPWStr)] string f, uint mode);
            void Save([MarshalAs(UnmanagedType.LPWStr)] string f, [MarshalAs(UnmanagedType.Bool)] bool remember);
            void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string f);
            void GetCurFile([MarshalAs(UnmanagedType.LPWStr)] out string f);
        }

        [DllImport("shell32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "SHGetKnownFolderPath")]
        static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint flags, IntPtr token, out IntPtr path);

        /// <summary>
        /// The shell allocates the returned string, so it must be freed with FreeCoTaskMem. Any
        /// failure or an empty result falls back to Downloads under the user profile.
        /// </summary>
        public static string DownloadsDir()
        {
            try
            {
                IntPtr p;
                Guid g = new Guid("374DE290-123F-4565-9164-39C4925E467B");
                if (SHGetKnownFolderPath(g, 0, IntPtr.Zero, out p) == 0)
                {
                    string s = Marshal.PtrToStringUni(p); Marshal.FreeCoTaskMem(p);
                    if (!string.IsNullOrEmpty(s)) return s;
                }
            }
            catch { }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }
        public static string DefaultInstallDir() { return Path.Combine(DownloadsDir(), Cfg.FolderName); }

        /// <summary>
        /// Converts to gibibytes with one decimal and a dot in every culture, e.g. 1610612736 →
        /// "1.5 GB".
        /// </summary>
        public static string Gb(long bytes) { return (bytes / 1024.0 / 1024.0 / 1024.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " GB"; }
        public static long FreeBytes(string dir)
        {
            // Measures the drive at the folder's root, so the folder itself need not exist. A
            // result of -1 means unknown, not zero free space.
            try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))).AvailableFreeSpace; } catch { return -1; }
        }
        public static bool IsSystemPath(string dir)
        {
            // Adding a trailing backslash on both sides stops "C:\Program Files Games" from
            // matching "C:\Program Files". A drive root is also rejected: "C:\" trims to "C:",
            // returns to "C:\" and equals its root.
            string p = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
            var sf = new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.Windows };
            foreach (var e in sf)
            {
                string s = Environment.GetFolderPath(e);
                if (string.IsNullOrEmpty(s)) continue;
                if (p.StartsWith(s.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) return true;
            }
            string root = Path.GetPathRoot(p);
            return string.Equals(p, root, StringComparison.OrdinalIgnoreCase);
        }
        public static bool HasGame(string dir) { return File.Exists(Path.Combine(dir, "Bin", "Nksp.exe")) || File.Exists(Path.Combine(dir, Cfg.LauncherExe)); }
        // A picked non-empty folder without a game that isn't named <Cfg.FolderName> → install into <dir>\<Cfg.FolderName>.
        public static string Normalize(string picked)
        {
            // Examples: "D:\Games" holding other files becomes "D:\Games\" plus Cfg.FolderName. A
            // folder already so named, one with a game, an empty folder or a missing one is kept.
            // Trimming first lets GetFileName see the last folder name.
            string p = Path.GetFullPath(picked).TrimEnd('\\');
            if (string.Equals(Path.GetFileName(p), Cfg.FolderName, StringComparison.OrdinalIgnoreCase)) return p;
            if (HasGame(p)) return p;
            if (Directory.Exists(p) && Directory.EnumerateFileSystemEntries(p).Any())
                return Path.Combine(p, Cfg.FolderName);
            return p;
        }
        public static bool CanWrite(string dir)
        {
            // The folder is created as a side effect and stays even if the probe file then fails.
            // Any exception means not writable.
            try { Directory.CreateDirectory(dir); string f = Path.Combine(dir, ".garbetro_write_test"); File.WriteAllText(f, "x"); File.Delete(f); return true; }
            catch { return false; }
        }
        public static bool GameRunning(string dir)
        {
            // Process names are matched without ".exe". Reading MainModule can throw for processes
            // this one may not inspect, so those are skipped one by one instead of ending the
            // scan.
            string d = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
            foreach (string n in new[] { "Nksp", "HL2" })
                foreach (var p in Process.GetProcessesByName(n))
                    try { if (p.MainModule.FileName.StartsWith(d, StringComparison.OrdinalIgnoreCase)) return true; } catch { }
            return false;
        }

        public static void Open(string url) { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { } }

        /// <summary>
        /// Builds a shell link, sets target, arguments, working folder, icon index 0 and
        /// description, then saves through its IPersistFile side. The parent folder is created
        /// first, and the COM object is released even when a setter throws.
        /// </summary>
        public static void Shortcut(string lnk, string target, string workDir, string icon, string desc, string args = "")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(lnk));
            var l = (IShellLinkW)new ShellLinkCls();
            try
            {
                l.SetPath(target); l.SetArguments(args ?? ""); l.SetWorkingDirectory(workDir); l.SetIconLocation(icon, 0); l.SetDescription(desc);
                ((IPersistFile)l).Save(lnk, true);
            }
            finally { Marshal.FinalReleaseComObject(l); }
        }

        public static string DesktopLnk() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Cfg.AppName + ".lnk"); }
        public static string StartDir() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Cfg.AppName); }

        /// <summary>
        /// Finish clears this list first, so afterwards it holds only that run's failures, one
        /// "step: type: message" entry each.
        /// </summary>
        public static readonly List<string> FinishErrors = new List<string>();

        /// <summary>
        /// Turns an exception into a FinishErrors entry and a line in a temp-folder log, so later
        /// steps still run. TargetInvocationException is unwrapped to report the real cause, and
        /// log write failures are ignored.
        /// </summary>
        static void Step(string name, Action a)
        {
            try { a(); }
            catch (Exception ex)
            {
                var inner = ex is System.Reflection.TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                FinishErrors.Add(name + ": " + inner.GetType().Name + ": " + inner.Message);
                try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "LC-HARD-EP2-Setup-error.txt"), DateTime.Now + " " + name + " " + inner + "\r\n"); } catch { }
            }
        }

        public static void Finish(string dir, PackIndex ix, bool desktop, bool start)
        {
            FinishErrors.Clear();
            string launcher = Path.Combine(dir, Cfg.LauncherExe), uninst = Path.Combine(dir, Cfg.UninstallExe);
            // The running executable is copied in as the uninstaller that the registry entry and
            // the Start menu link call with /uninstall.
            Step("uninstall.exe", () => { File.Copy(Process.GetCurrentProcess().MainModule.FileName, uninst, true); });
            if (desktop) Step("desktop shortcut", () => Shortcut(DesktopLnk(), launcher, dir, launcher, Cfg.AppName));
            if (start)
            {
                Step("start menu shortcut", () => Shortcut(Path.Combine(StartDir(), Cfg.AppName + ".lnk"), launcher, dir, launcher, Cfg.AppName));
                Step("start menu uninstall", () => Shortcut(Path.Combine(StartDir(), L.S("uninstallLnk") + ".lnk"), uninst, dir, uninst, L.S("uninstallLnk"), "/uninstall"));
            }
            string ini = Path.Combine(dir, "ZBLang.ini");
            // Written only when missing, so a reinstall leaves an existing file untouched.
            Step("ZBLang.ini", () => { if (!File.Exists(ini)) File.WriteAllText(ini, "[lang]\r\nlang=" + L.Codes[L.Cur] + "\r\n[chattr]\r\nauto=0\r\n"); });
            Step("registry", () => {
                using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Cfg.UninstKey))
                {
                    k.SetValue("DisplayName", Cfg.AppName); k.SetValue("DisplayIcon", launcher + ",0"); k.SetValue("DisplayVersion", Cfg.Version);
                    k.SetValue("Publisher", Cfg.AppName); k.SetValue("InstallLocation", dir);
                    k.SetValue("UninstallString", "\"" + uninst + "\" /uninstall");
                    k.SetValue("URLInfoAbout", Cfg.UrlWeb);
                    // EstimatedSize is in kilobytes: a TotalRaw of 2147483648 bytes is stored as
                    // 2097152.
                    k.SetValue("EstimatedSize", (int)(ix.TotalRaw / 1024), Microsoft.Win32.RegistryValueKind.DWord);
                    k.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    k.SetValue("Language", L.Codes[L.Cur]);
                }
            });
        }

        public static void Uninstall(string dir, PackIndex ix)
        {
            // Index paths go through Under, so an entry that resolves outside the folder is
            // skipped, not deleted.
            foreach (var f in ix.Files) { string p = Under(dir, f.Path); if (p != null) TryDel(p); }
            foreach (string s in RuntimeFiles) TryDel(Path.Combine(dir, s));
            foreach (string f in SafeFiles(dir, "ZBWikiFav_*.txt")) TryDel(f);
            foreach (string f in SafeFiles(Path.Combine(dir, "ChatLog"), "*.zch")) TryDel(f);
            foreach (string f in SafeFiles(Path.Combine(dir, "Data\\Etc"), "ZBWikiFav_*.txt")) TryDel(f);
            foreach (string f in SafeFiles(Path.Combine(dir, "Data\\Etc"), "ZBInvLock_*.txt")) TryDel(f);
            foreach (string f in SafeFiles(Path.Combine(dir, "Data\\Etc\\ChatLog"), "*.zch")) TryDel(f);
            foreach (string f in SafeFiles(Path.Combine(dir, "Data\\Etc\\ZBMapWalk"), "cache*")) TryDel(f);
            foreach (string f in SafeFiles(dir, "*.dmp")) TryDel(f);
            // Longest paths come first, so children are removed before their parents are tested.
            // Only folders that are already empty are deleted, so any other files the user left
            // keep their folders.
            foreach (string d in Directory.Exists(dir) ? Directory.GetDirectories(dir, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length).ToList() : new List<string>())
                try { if (!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); } catch { }
            TryDel(DesktopLnk());
            try { if (Directory.Exists(StartDir())) Directory.Delete(StartDir(), true); } catch { }
            try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(Cfg.UninstKey, false); } catch { }
            string self = Process.GetCurrentProcess().MainModule.FileName;
            // The ping pauses about two seconds so this process can exit. Then the executable is
            // deleted, and rmdir without /s removes the folder only if it is empty.
            string cmd = "/c ping 127.0.0.1 -n 3 > nul & del /f /q \"" + self + "\" & rmdir \"" + dir.TrimEnd('\\') + "\"";
            try { Process.Start(new ProcessStartInfo("cmd.exe", cmd) { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() }); } catch { }
        }
        /// <summary>
        /// A missing folder or listing error yields nothing, so the cleanup loops never throw.
        /// </summary>
        static IEnumerable<string> SafeFiles(string dir, string pat) { try { return Directory.Exists(dir) ? Directory.GetFiles(dir, pat) : new string[0]; } catch { return new string[0]; } }
        /// <summary>
        /// Returns null when rel escapes baseDir, e.g. "..\x" or an absolute path on another root,
        /// and also on any path error.
        /// </summary>
        static string Under(string baseDir, string rel)
        {
            try
            {
                string b = Path.GetFullPath(baseDir).TrimEnd('\\') + "\\";
                string p = Path.GetFullPath(Path.Combine(b, rel));
                return p.StartsWith(b, StringComparison.OrdinalIgnoreCase) ? p : null;
            }
            catch { return null; }
        }
        /// <summary>
        /// These paths are relative to the install folder. The list includes uninstall.exe, which
        /// TryDel skips while it is the running program, leaving it to the delayed cmd step.
        /// </summary>
        static readonly string[] RuntimeFiles = {
            "ZBGfx.log","zbvoice.log","zbrec.log","ErrorLog.txt","nksp.loc","ZBLang.ini","ZBBossBar.ini","imgui.ini","ZBNameColorFav.txt",
            "zbvoice.ini","zbrec.ini","ZBAttend.txt","ZBDebugLog.txt","uninstall.exe",
            @"Bin\qldata.dat",@"Bin\imgui.ini",
            @"Data\Etc\ZBNet.log",@"Data\ZBInvenEP1.log",@"Data\nksp.gms",
            @"Data\Etc\ZBLang.ini",@"Data\Etc\ZBBossBar.ini",@"Data\Etc\ZBNameColorFav.txt",
            @"Data\Etc\zbvoice.ini",@"Data\Etc\zbrec.ini",@"Data\Etc\ZBAttend.txt",
            @"Data\Etc\ZBBotShortcuts.ini",@"Data\Etc\ZBKeyBind.ini",@"Data\Etc\ZBHudPos.ini",
            @"Data\Etc\ZBMapList.ini",@"Data\Etc\ZBUIFront.ini",@"Data\Etc\ZBGfxOpt.ini",
            @"Data\Etc\ZBVulkan.try",@"Data\Etc\Nksp.dxvk-cache",@"Data\Etc\ZBDrop.ini",
            @"Data\Etc\ZBInven.ini",@"Data\Etc\ZBMapWalk\dbg_path.txt",
        };
        /// <summary>
        /// The read-only flag is cleared because File.Delete rejects read-only files. Errors are
        /// ignored so the uninstall goes on.
        /// </summary>
        static void TryDel(string p) { try { if (File.Exists(p)) { var a = File.GetAttributes(p); if ((a & FileAttributes.ReadOnly) != 0) File.SetAttributes(p, a & ~FileAttributes.ReadOnly); if (!string.Equals(Path.GetFullPath(p), Process.GetCurrentProcess().MainModule.FileName, StringComparison.OrdinalIgnoreCase)) File.Delete(p); } } catch { } }
    }
}
