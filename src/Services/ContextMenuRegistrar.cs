using System;
using System.Linq;
using Microsoft.Win32;

namespace MediaInfoViewer.Services
{
    /// <summary>
    /// Adds "MediaInfo Viewer" to the Explorer right-click menu for every common media
    /// extension.
    ///
    /// It writes to <c>HKEY_CURRENT_USER\Software\Classes</c>, so nothing needs to run
    /// elevated and nothing is added to HKLM. The trade-off is that the entry only
    /// appears for the user who registered it.
    ///
    /// Entries live under <c>SystemFileAssociations\&lt;extension&gt;\Shell</c>, with the
    /// executable as the menu icon.
    /// This module only removes what it added — see
    /// <see cref="SetRegistration(string, string, bool)"/>.
    /// </summary>
    public static class ContextMenuRegistrar
    {
        // The fixed "Shell\<MenuKeyName>\Command" path is the whole registration; it is
        // also what RegisteredCount checks.
        public const string MenuKeyName = "MediaInfo Viewer";

        /// <summary>
        /// Registration, counting and removal all walk this list. An extension dropped from it
        /// keeps any entry it already has, because Unregister no longer visits it.
        /// </summary>
        public static readonly string[] MediaExtensions = new string[]
        {
            ".mp4", ".m4v", ".mkv", ".avi", ".mov", ".wmv", ".flv", ".webm",
            ".ts", ".m2ts", ".mts", ".mpg", ".mpeg", ".rmvb", ".rm", ".3gp", ".ogv",
            ".mp3", ".wav", ".flac", ".aac", ".ogg", ".oga", ".wma", ".m4a", ".m4b",
            ".opus", ".ape", ".alac"
        };

        private const string RootPath = @"Software\Classes\SystemFileAssociations\";

        [System.Runtime.InteropServices.DllImport("shell32.dll")]
        private static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        /// <summary>
        /// True when at least one media extension points at <paramref name="exePath"/>.
        /// </summary>
        public static bool IsRegistered(string exePath)
        {
            return RegisteredCount(exePath) > 0;
        }

        public static int RegisteredCount(string exePath)
        {
            if (string.IsNullOrEmpty(exePath)) return 0;

            int count = 0;
            foreach (string ext in MediaExtensions)
            {
                // A missing key means that extension is not registered; it is not an error.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RootPath + ext + @"\Shell\" + MenuKeyName + @"\Command"))
                {
                    if (key == null) continue;
                    // The default value is the command line. Only its quoted exe prefix is
                    // compared, ignoring case, so a differently cased path still counts.
                    if (Matches(key.GetValue(null) as string, exePath)) count++;
                }
            }
            return count;
        }

        public static void Register(string exePath)
        {
            SetRegistration(exePath, MenuKeyName, true);
            NotifyShell();
        }

        public static void Unregister(string exePath)
        {
            SetRegistration(exePath, MenuKeyName, false);
            NotifyShell();
        }

        /// <summary>
        /// Registration only touches keys this module created, so it is safe to run
        /// against extensions MediaInfoViewer does not own.
        /// </summary>
        internal static void SetRegistration(string exePath, string menuKeyName, bool register)
        {
            // A null or empty path does nothing at all, including no removal.
            if (string.IsNullOrEmpty(exePath)) return;

            foreach (string ext in MediaExtensions)
            {
                string shellPath = RootPath + ext + @"\Shell";
                // Registering creates the Shell key when it is absent; removal only opens it, so an
                // extension that was never registered gets no empty key.
                using (RegistryKey shell = register ? Registry.CurrentUser.CreateSubKey(shellPath) : Registry.CurrentUser.OpenSubKey(shellPath, true))
                {
                    if (shell == null) continue;

                    if (register)
                    {
                        using (RegistryKey menu = shell.CreateSubKey(menuKeyName))
                        {
                            // Continuing inside the using blocks still disposes the keys and moves
                            // on to the next extension.
                            if (menu == null) continue;
                            menu.SetValue("Icon", exePath);
                            using (RegistryKey command = menu.CreateSubKey("Command"))
                            {
                                if (command == null) continue;
                                // Quoted, because the directory may contain spaces.
                                command.SetValue(null, "\"" + exePath + "\" \"%1\"");
                            }
                        }
                    }
                    else
                    {
                        // Checked first because DeleteSubKeyTree throws when the subkey is absent.
                        if (shell.GetSubKeyNames().Contains(menuKeyName))
                        {
                            shell.DeleteSubKeyTree(menuKeyName);
                        }
                    }
                }
            }
        }

        private static bool Matches(string registeredCommand, string exePath)
        {
            if (string.IsNullOrEmpty(registeredCommand) || string.IsNullOrEmpty(exePath)) return false;
            string expectedPrefix = "\"" + exePath + "\"";
            return registeredCommand.Trim().StartsWith(expectedPrefix, StringComparison.OrdinalIgnoreCase);
        }

        private static void NotifyShell()
        {
            // Tells Explorer that associations changed, so the menu updates without signing out. A
            // failure here is ignored.
            const uint SHCNE_ASSOCCHANGED = 0x08000000;
            const uint SHCNF_IDLIST = 0x0000;
            try { SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero); }
            catch { /* refreshing the icon cache is best-effort */ }
        }
    }
}
