using System;
using System.IO;

namespace MediaInfoViewer.Services
{
    /// <summary>
    /// Finds MediaInfo.exe.
    ///
    /// This looks at call time rather than caching a result; cheap file probes are
    /// the whole cost.
    /// </summary>
    public static class MediaInfoLocator
    {
        /// <summary>
        /// Walks upward from the start directory, then falls back to PATH.
        /// </summary>
        public static string Find(string startDirectory)
        {
            // A null or empty start directory skips straight to PATH.
            if (!string.IsNullOrEmpty(startDirectory))
            {
                DirectoryInfo current;
                // An invalid start path ends the upward walk instead of failing the whole lookup.
                try { current = new DirectoryInfo(startDirectory); }
                catch { current = null; }

                // Five levels covers dev layouts like bin\x64\Debug\net48\
                // without turning this into a filesystem sweep.
                for (int i = 0; i < 5 && current != null; i++, current = current.Parent)
                {
                    // The start directory itself is checked first (i = 0), then up to four
                    // parents.
                    string candidate = Path.Combine(current.FullName, "MediaInfo.exe");
                    if (File.Exists(candidate)) return candidate;
                }
            }

            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (string entry in path.Split(';'))
            {
                if (string.IsNullOrWhiteSpace(entry)) continue;
                try
                {
                    // PATH entries may be quoted. Path.Combine throws on illegal characters, and
                    // the catch absorbs that.
                    string candidate = Path.Combine(entry.Trim().Trim('"'), "MediaInfo.exe");
                    if (File.Exists(candidate)) return candidate;
                }
                catch
                {
                    // A bad PATH entry is not fatal — keep looking.
                }
            }

            // Null means not found, and callers have to handle it.
            return null;
        }
    }
}
