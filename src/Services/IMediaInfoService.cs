/*
 * Contract for a service that reads media details for a file through a configurable executable.
 */
using System.Threading;
using System.Threading.Tasks;
using MediaInfoViewer.Models;

namespace MediaInfoViewer.Services
{
    public interface IMediaInfoService
    {
        string ExePath { get; }
        string EngineVersion { get; }
        void SetExePath(string exePath);
        Task<ReportResult> LoadAsync(string filePath, CancellationToken cancellationToken);
        Task<string> LoadRawTextAsync(string filePath, CancellationToken cancellationToken);
    }
}
