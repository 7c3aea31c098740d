/*
 * Runs MediaInfo.exe as a child process to produce either a parsed report or a raw text dump for a
 * file. LoadAsync checks the input file and the executable, then runs the tool with JSON output
 * through RunAsync. It maps cancellation, timeout and other failures to ReportError kinds, and
 * passes the JSON to JsonReportParser. RunAsync starts the process on a pool thread, reads both
 * output pipes, and kills the process on cancellation or after 30 seconds. The executable path is
 * the only state and can be replaced through SetExePath.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MediaInfoViewer.Models;

namespace MediaInfoViewer.Services
{
    public sealed class MediaInfoService : IMediaInfoService
    {
        /// <summary>
        /// This limit applies to each MediaInfo run, and the timeout messages state the same 30
        /// seconds.
        /// </summary>
        private const int TimeoutMilliseconds = 30000;

        private string _exePath;

        public MediaInfoService(string exePath)
        {
            _exePath = exePath;
        }

        public string ExePath
        {
            get { return _exePath; }
        }

        /// <summary>
        /// MediaInfo.exe's own ProductVersion string, without any "+build" suffix.
        /// Read from the binary on disk, so it reflects the engine actually in use.
        /// </summary>
        public string EngineVersion
        {
            get
            {
                try
                {
                    if (string.IsNullOrEmpty(_exePath) || !File.Exists(_exePath)) return null;
                    var info = FileVersionInfo.GetVersionInfo(_exePath);
                    string pv = info?.ProductVersion;
                    if (!string.IsNullOrWhiteSpace(pv))
                    {
                        // A ProductVersion of the form "X+Y" is cut at the plus sign to "X", and a
                        // value that trims to empty gives null.
                        int plus = pv.IndexOf('+');
                        string trimmed = (plus >= 0 ? pv.Substring(0, plus) : pv).Trim();
                        if (trimmed.Length > 0) return trimmed;
                    }
                }
                catch
                {
                    // No version is shown when it cannot be read.
                }
                return null;
            }
        }

        /// <summary>
        /// Re-points the service at a freshly located binary.
        /// </summary>
        public void SetExePath(string exePath)
        {
            _exePath = exePath;
        }

        public async Task<ReportResult> LoadAsync(string filePath, CancellationToken cancellationToken)
        {
            // These checks run before anything is spawned, and a missing input file is reported
            // ahead of a missing executable.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return ReportResult.Fail(ReportError.FileNotFound, "文件不存在：" + filePath);
            }

            if (string.IsNullOrEmpty(_exePath) || !File.Exists(_exePath))
            {
                return ReportResult.Fail(ReportError.MediaInfoMissing, "找不到 MediaInfo.exe");
            }

            string json;
            try
            {
                json = await RunAsync("--Output=JSON -f " + Quote(filePath), cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported as a Timeout result with a cancel message, whether the
                // token fired before the task started or after the process was killed.
                return ReportResult.Fail(ReportError.Timeout, "解析已取消");
            }
            catch (TimeoutException)
            {
                return ReportResult.Fail(ReportError.Timeout, "解析超过 30 秒");
            }
            catch (Exception ex)
            {
                // Any other failure, such as the process failing to start, is reported as
                // MediaInfoMissing with the exception message.
                return ReportResult.Fail(ReportError.MediaInfoMissing, ex.Message);
            }

            ReportResult parsed = JsonReportParser.Parse(filePath, json);

            // A successful parse that found no recognizable streams becomes a NotMedia failure,
            // while parse failures pass through unchanged.
            if (parsed.Ok && !parsed.Report.IsMedia)
            {
                return ReportResult.Fail(ReportError.NotMedia,
                    "该文件不是媒体文件，或没有可识别的音视频流。");
            }

            return parsed;
        }

        /// <summary>
        /// The untouched "name=value" dump — the honest fallback for anything the
        /// structured parser does not model yet.
        /// </summary>
        public async Task<string> LoadRawTextAsync(string filePath, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return "";
            }
            if (string.IsNullOrEmpty(_exePath) || !File.Exists(_exePath))
            {
                return "";
            }

            try
            {
                // Every failure here, including cancellation and timeout, yields an empty string,
                // the same as a missing file or executable.
                return await RunAsync("-f --Language=raw " + Quote(filePath), cancellationToken)
                    .ConfigureAwait(false);
            }
            catch
            {
                // Raw text is a nice-to-have; failing it must not fail the report.
                return "";
            }
        }

        private Task<string> RunAsync(string arguments, CancellationToken cancellationToken)
        {
            // The path is copied before the task starts, so calling SetExePath during a run does
            // not change which executable this run uses.
            string exe = _exePath;
            return Task.Run(() =>
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = arguments,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                };

                using (var process = new Process { StartInfo = startInfo })
                {
                    process.Start();

                    // Stdout is read while the process runs, so a large JSON report never has to
                    // fit in the pipe buffer before WaitForExit returns.
                    Task<string> readOut = process.StandardOutput.ReadToEndAsync();
                    // stderr has to be drained or the process can wedge on a full pipe.
                    Task<string> readErr = process.StandardError.ReadToEndAsync();

                    // Cancelling the token kills the process, which ends WaitForExit early; the
                    // registration is disposed as soon as the wait is over.
                    using (cancellationToken.Register(() =>
                    {
                        try { if (!process.HasExited) process.Kill(); } catch { }
                    }))
                    {
                        // On timeout the process is killed and a TimeoutException is thrown, which
                        // LoadAsync maps to a Timeout result.
                        if (!process.WaitForExit(TimeoutMilliseconds))
                        {
                            try { process.Kill(); } catch { }
                            throw new TimeoutException("MediaInfo 没有在 30 秒内完成");
                        }
                    }

                    // Cancellation is checked after the wait because a killed process simply exits
                    // as far as WaitForExit is concerned.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        throw new OperationCanceledException(cancellationToken);
                    }

                    // Result waits until stdout reaches its end; stderr is read but never
                    // returned.
                    return readOut.Result;
                }
            }, cancellationToken);
        }

        private static string Quote(string value)
        {
            // The path is wrapped in double quotes and any embedded quotes are escaped with a
            // backslash, so a path with spaces reaches MediaInfo as one argument.
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }
    }
}
