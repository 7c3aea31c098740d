/*
 * Hands file paths from a newly started process to an already running one of the same process
 * name. Paths are joined with newlines and sent as UTF-8 bytes to the other process's main window
 * with a bounded timeout. That window is then restored and brought to the front. Forward keeps
 * polling while the other process may still be creating its window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace MediaInfoViewer.Services
{
    public static class SingleInstanceService
    {
        public const string Id = "MediaInfoViewer.SingleInstance.v1";
        public const uint OpenFileMessage = 0x4A;
        private const uint SMTO_ABORTIFHUNG = 0x0002;

        [StructLayout(LayoutKind.Sequential)] internal struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessageTimeout(
            IntPtr hWnd, uint msg, IntPtr wParam, ref COPYDATASTRUCT lParam, uint flags, uint timeout, out IntPtr result);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int cmdShow);
        private const int SW_RESTORE = 9;

        public static string EncodePaths(IEnumerable<string> paths)
        {
            if (paths == null) return "";
            // For example, ["a.mkv", "b.mp4"] becomes "a.mkv\nb.mp4"; a null list becomes "",
            // which DecodePaths turns back into an empty list.
            return string.Join("\n", paths);
        }

        public static IReadOnlyList<string> DecodePaths(string payload)
        {
            if (string.IsNullOrEmpty(payload)) return new List<string>();
            // Splitting keeps empty entries, so a payload ending in '\n' yields a trailing empty
            // path.
            return payload.Split('\n').ToList();
        }

        private const int CheckIntervalMs = 80;
        private const int WaitForWindowMs = 2500;

        public static bool Forward(string payload)
        {
            var currentPid = Process.GetCurrentProcess().Id;
            var processName = Process.GetCurrentProcess().ProcessName;
            // Makes 2500 / 80 = 31 attempts (integer division), sleeping 80 ms after each, so
            // about 2.5 seconds in all before giving up.
            for (int attempt = 0; attempt < WaitForWindowMs / CheckIntervalMs; attempt++)
            {
                var processes = Process.GetProcessesByName(processName);
                foreach (var p in processes)
                {
                    if (p.Id != currentPid)
                    {
                        // MainWindowHandle is zero while the other process has no window yet;
                        // TrySend then fails and the loop retries on the next pass.
                        if (TrySend(p.MainWindowHandle, payload ?? ""))
                        {
                            try { ShowWindow(p.MainWindowHandle, SW_RESTORE); } catch { }
                            try { SetForegroundWindow(p.MainWindowHandle); } catch { }
                            // On success, every Process in this pass is disposed before returning;
                            // otherwise each is disposed as the loop moves past it.
                            foreach (var q in processes) { try { q.Dispose(); } catch { } }
                            return true;
                        }
                    }
                    try { p.Dispose(); } catch { }
                }
                Thread.Sleep(CheckIntervalMs);
            }
            return false;
        }

        private static bool TrySend(IntPtr handle, string payload)
        {
            if (handle == IntPtr.Zero) return false;
            var data = System.Text.Encoding.UTF8.GetBytes(payload ?? "");
            // Allocates at least one byte, so an empty payload still has a valid buffer pointer
            // while cbData reports the true length of 0.
            var ptr = Marshal.AllocHGlobal(data.Length == 0 ? 1 : data.Length);
            try
            {
                if (data.Length > 0) Marshal.Copy(data, 0, ptr, data.Length);
                var cds = new COPYDATASTRUCT
                {
                    dwData = IntPtr.Zero,
                    cbData = data.Length,
                    lpData = ptr,
                };
                IntPtr result;
                // The call is synchronous: it returns only after the receiver has handled the
                // message, after 1500 ms, or at once if the window is hung. That is why the buffer
                // can be freed in finally right after it returns.
                var r = SendMessageTimeout(
                    handle, OpenFileMessage, IntPtr.Zero, ref cds,
                    SMTO_ABORTIFHUNG, 1500, out result);
                // A non-zero return means the message was delivered; the receiver's reply in
                // result is ignored.
                return r != IntPtr.Zero;
            }
            finally { Marshal.FreeHGlobal(ptr); }
        }
    }
}
