/*
 * The shell's pieces that Sys and MainWindow call: the COM ShellLink class that Sys.Shortcut casts
 * to IShellLinkW, and the folder dialog behind the "Change" button.
 */
using System;
using System.Runtime.InteropServices;

namespace GarbeTro
{
    public static partial class Sys
    {
        /// <summary>CLSID_ShellLink; new creates the shell's link object through COM.</summary>
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        class ShellLinkCls { }
    }

    public static class FolderPicker
    {
        /// <summary>
        /// Shows the folder dialog over owner, starting at initialDir, and returns the chosen
        /// folder, or null when the user cancels.
        /// </summary>
        public static string Pick(IntPtr owner, string title, string initialDir)
        {
            var w = new System.Windows.Forms.NativeWindow();
            w.AssignHandle(owner);
            try
            {
                using (var d = new System.Windows.Forms.FolderBrowserDialog { Description = title, SelectedPath = initialDir, ShowNewFolderButton = true })
                    return d.ShowDialog(w) == System.Windows.Forms.DialogResult.OK ? d.SelectedPath : null;
            }
            finally { w.ReleaseHandle(); }
        }
    }
}
