/*
 * Outcome of loading a report: either a MediaReport, or a ReportError code with a detail message.
 */
namespace MediaInfoViewer.Models
{
    public enum ReportError
    {
        None,
        FileNotFound,
        NotMedia,
        ReadFailed,
        ParseError,
        Timeout,
        MediaInfoMissing
    }

    public sealed class ReportResult
    {
        /// <summary>
        /// The constructor is private, so results come only from Success or Fail.
        /// </summary>
        private ReportResult(MediaReport report, ReportError error, string detail)
        {
            Report = report;
            Error = error;
            ErrorDetail = detail;
        }

        public MediaReport Report { get; }
        public ReportError Error { get; }
        public string ErrorDetail { get; }
        /// <summary>
        /// Both conditions are needed because Success(null) still produces Error None, yet Ok is
        /// false.
        /// </summary>
        public bool Ok => Error == ReportError.None && Report != null;

        public static ReportResult Success(MediaReport report) => new ReportResult(report, ReportError.None, null);
        public static ReportResult Fail(ReportError error, string detail) => new ReportResult(null, error, detail);
    }
}
