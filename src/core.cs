/*
 * Holds the fixed settings the installer reads for names, paths, the uninstall registry key and
 * download mirrors, plus the error raised when an archive part's data fails checks.
 */
using System;

namespace GarbeTro
{
    /// <summary>
    /// Raised for a packed file that cannot be read, inflated, verified or placed safely. The
    /// message is "part : file", and PartName keeps the part for the caller.
    /// </summary>
    public sealed class CorruptPartException : Exception
    {
        public readonly string PartName;
        public CorruptPartException(string part, string file) : base(part + " : " + file) { PartName = part; }
    }

    public static class Cfg
    {
        public const string AppName = "LC HARD EP2";
        public const string FolderName = "LastChaos HARD EP2";
        public const string Version = "1.0";
        /// <summary>
        /// Relative to HKEY_CURRENT_USER, because Finish creates it and Uninstall deletes it there.
        /// </summary>
        public const string UninstKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\LCHARDEP2";
        public const string LauncherExe = "HL2.exe";
        public const string UninstallExe = "uninstall.exe";
        /// <summary>
        /// The environment variable GARBETRO_MIRRORS, base URLs split by ';', replaces the shipped
        /// mirrors, so a run can point them at a server on this machine.
        /// </summary>
        public static readonly string[] Mirrors = Environment.GetEnvironmentVariable("GARBETRO_MIRRORS")?.Split(';') ?? new[] {
            "https://cdn.example/",
            "http://203.0.113.10/lc_setup/ep2/",
        };
        public const string UrlWeb = "https://game.example/";
        public const string UrlGroup = "";
        public const string UrlPage = "";
        public const string UrlTerms = "https://game.example/";
        public const long TempBytes = 4404019200L;
    }
}
