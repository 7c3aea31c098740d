/*
 * Holds the display state for one media file, or for a pair of files being compared. Each load
 * goes through IMediaInfoService.LoadAsync, and a successful report flows through ApplyReport into
 * overview strings, per-stream row lists, hero values and badges, after which State becomes
 * Loaded. A pair load then runs CompareService on both reports and switches State to Compare.
 * LoadFileAsync, LoadPairAsync, ReplaceCompareAsync and Clear each cancel and replace the shared
 * _cts, and each load checks its token after awaiting, so a superseded load writes nothing. The
 * copy commands do not touch the clipboard themselves; they pass the text out through
 * CopyRequested.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using MediaInfoViewer.Formatting;
using MediaInfoViewer.Models;
using MediaInfoViewer.Services;

namespace MediaInfoViewer.ViewModels
{
    /// <summary>
    /// Every property setter is private and raises PropertyChanged on each assignment, even when
    /// the value is unchanged; State is the only setter that skips equal values.
    /// </summary>
    public sealed class MainViewModel : INotifyPropertyChanged
    {
        private readonly IMediaInfoService _service;
        /// <summary>
        /// Token source of the newest load. Each load or compare replacement cancels, disposes and
        /// replaces it, and Clear cancels it and sets it to null. ToggleRawAsync compares this
        /// reference to tell whether a newer load or Clear has happened since its read began.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Path of the file in the single-file view, which in compare mode is side A. Refresh,
        /// Retry and the raw-text read use it. It is null after Clear.
        /// </summary>
        private string _currentPath;
        private string _fileName = "";
        private string _folderPath = "";
        private string _errorTitle = "";
        private string _errorDetail = "";
        private string _notice = "";
        private string _summaryText = "";
        private string _rawText = "";
        private ViewState _state;
        private MediaReport _report;
        private bool _isRawExpanded;
        /// <summary>
        /// The dash is the placeholder for a missing value; Dash produces the same string for empty
        /// formatter output.
        /// </summary>
        private string _overviewDuration = "—";
        private string _overviewBitRate = "—";
        private string _overviewSize = "—";
        private string _overviewFormat = "—";
        private IReadOnlyList<RowItem> _videoRows = new List<RowItem>();
        private IReadOnlyList<RowItem> _audioRows = new List<RowItem>();
        private IReadOnlyList<RowItem> _textRows = new List<RowItem>();
        private IReadOnlyList<RowItem> _containerRows = new List<RowItem>();
        private IReadOnlyList<string> _heroBadges = new List<string>();
        private IReadOnlyList<RowItem> _heroParams = new List<RowItem>();
        private string _heroValue = "";
        private string _heroCaption = "";
        private string _heroCaptionNote = "";
        private string _videoHeaderExtra = "";
        private string _audioHeaderExtra = "";
        private string _textHeaderExtra = "";
        private bool _hasVideoCard;
        private bool _hasAudioCard;
        private bool _hasTextCard;
        private bool _isVideoExpanded;
        private bool _isAudioExpanded;
        private bool _isTextExpanded;
        private bool _isContainerExpanded;
        private bool _isMediaInfoMissing;
        private int _chapterCount;
        /// <summary>
        /// ShowIgnoredNotice increments this counter on each call, so only the most recent call may
        /// clear the notice when its delay ends.
        /// </summary>
        private int _noticeVersion;

        // 对比模式
        private string _comparePathA;
        /// <summary>
        /// The compare paths are null outside compare mode; the public getters turn that into an
        /// empty string.
        /// </summary>
        private string _comparePathB;
        private string _compareNameA = "";
        private string _compareNameB = "";
        /// <summary>
        /// Both parsed reports are kept so that ReplaceCompareAsync can compare again against a new
        /// B without reloading A.
        /// </summary>
        private MediaReport _compareReportA;
        private MediaReport _compareReportB;
        private IReadOnlyList<CompareRow> _compareRows = new List<CompareRow>();
        private string _compareSummaryText = "";
        private int _sameCount;
        private int _diffCount;

        public MainViewModel(IMediaInfoService service)
        {
            // The service is required because the constructor reads EngineVersion from it straight
            // away.
            _service = service ?? throw new ArgumentNullException(nameof(service));
            // Each copy command does nothing when its text is empty; otherwise it hands the text
            // to CopyRequested subscribers.
            CopySummaryCommand = new RelayCommand(() => { if (!string.IsNullOrEmpty(SummaryText)) CopyRequested?.Invoke(SummaryText); });
            CopyCompareCommand = new RelayCommand(() => { if (!string.IsNullOrEmpty(CompareSummaryText)) CopyRequested?.Invoke(CompareSummaryText); });
            ClearCommand = new RelayCommand(Clear);
            CopyRawCommand = new RelayCommand(() => { if (!string.IsNullOrEmpty(RawText)) CopyRequested?.Invoke(RawText); });
            // In compare mode both files are read again; otherwise only _currentPath is. After a
            // failed pair load the State is Error, so IsCompare is false and the refresh reloads
            // only _currentPath, which is path A. CancellationToken.None means only a newer load
            // or Clear can cancel the refresh.
            RefreshCommand = new RelayCommand(async () =>
            {
                if (IsCompare && !string.IsNullOrEmpty(_comparePathA) && !string.IsNullOrEmpty(_comparePathB))
                    await LoadPairAsync(_comparePathA, _comparePathB, CancellationToken.None);
                else if (!string.IsNullOrEmpty(_currentPath))
                    await LoadFileAsync(_currentPath, CancellationToken.None);
            });
            ToggleRawCommand = new RelayCommand(async () => await ToggleRawAsync());
            // The command parameter is cast with "as", so a non-string parameter arrives as null
            // and, like an unknown name, changes nothing in ToggleSection.
            ToggleSectionCommand = new RelayCommand(p => ToggleSection(p as string));
            // AppVersion is fixed at construction. EngineVersion is read again in
            // SetMediaInfoPath.
            AppVersion = VersionInfo.Current.Version;
            EngineVersion = _service.EngineVersion;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event Action<string> CopyRequested;

        public ICommand CopySummaryCommand { get; }
        public ICommand CopyCompareCommand { get; }
        public ICommand CopyRawCommand { get; }
        public ICommand ClearCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand ToggleRawCommand { get; }
        public ICommand ToggleSectionCommand { get; }

        public string MediaInfoExePath => _service.ExePath;
        public string AppVersion { get; }
        public string EngineVersion { get; private set; }
        public string CurrentPath => _currentPath;

        /// <summary>
        /// The five Is* flags are computed from State, so each is raised here whenever State
        /// actually changes.
        /// </summary>
        public ViewState State { get => _state; private set { if (_state == value) return; _state = value; Raise(); Raise(nameof(IsEmpty)); Raise(nameof(IsLoading)); Raise(nameof(IsLoaded)); Raise(nameof(IsError)); Raise(nameof(IsCompare)); } }
        public bool IsEmpty => State == ViewState.Empty;
        public bool IsLoading => State == ViewState.Loading;
        public bool IsLoaded => State == ViewState.Loaded;
        public bool IsError => State == ViewState.Error;
        public bool IsCompare => State == ViewState.Compare;

        public string CompareNameA { get => _compareNameA; private set { _compareNameA = value ?? ""; Raise(); } }
        public string CompareNameB { get => _compareNameB; private set { _compareNameB = value ?? ""; Raise(); } }
        /// <summary>
        /// The getter maps a null path to an empty string, so ClearCompareFields can store null
        /// without a binding ever receiving null.
        /// </summary>
        public string ComparePathA { get => _comparePathA ?? ""; private set { _comparePathA = value; Raise(); } }
        public string ComparePathB { get => _comparePathB ?? ""; private set { _comparePathB = value; Raise(); } }
        public IReadOnlyList<CompareRow> CompareRows { get => _compareRows; private set { _compareRows = value; Raise(); } }
        public string CompareSummaryText { get => _compareSummaryText; private set { _compareSummaryText = value; Raise(); } }
        public int SameCount { get => _sameCount; private set { _sameCount = value; Raise(); } }
        public int DiffCount { get => _diffCount; private set { _diffCount = value; Raise(); } }
        public bool IsMediaInfoMissing { get => _isMediaInfoMissing; private set { _isMediaInfoMissing = value; Raise(); } }
        public MediaReport Report { get => _report; private set { _report = value; Raise(); } }

        public string FileName { get => _fileName; private set { _fileName = value ?? ""; Raise(); } }
        public string FolderPath { get => _folderPath; private set { _folderPath = value ?? ""; Raise(); } }
        public string ErrorTitle { get => _errorTitle; private set { _errorTitle = value ?? ""; Raise(); } }
        public string ErrorDetail { get => _errorDetail; private set { _errorDetail = value ?? ""; Raise(); } }
        /// <summary>
        /// HasNotice is computed from Notice, so it is raised together with it.
        /// </summary>
        public string Notice { get => _notice; private set { _notice = value ?? ""; Raise(); Raise(nameof(HasNotice)); } }
        public bool HasNotice => !string.IsNullOrEmpty(Notice);
        public string SummaryText { get => _summaryText; private set { _summaryText = value ?? ""; Raise(); } }
        public string RawText { get => _rawText; private set { _rawText = value ?? ""; Raise(); } }
        public bool IsRawExpanded { get => _isRawExpanded; private set { _isRawExpanded = value; Raise(); } }
        public string OverviewDuration { get => _overviewDuration; private set { _overviewDuration = value; Raise(); } }
        public string OverviewBitRate { get => _overviewBitRate; private set { _overviewBitRate = value; Raise(); } }
        public string OverviewSize { get => _overviewSize; private set { _overviewSize = value; Raise(); } }
        public string OverviewFormat { get => _overviewFormat; private set { _overviewFormat = value; Raise(); } }
        public IReadOnlyList<RowItem> VideoRows { get => _videoRows; private set { _videoRows = value; Raise(); } }
        public IReadOnlyList<RowItem> AudioRows { get => _audioRows; private set { _audioRows = value; Raise(); } }
        public IReadOnlyList<RowItem> TextRows { get => _textRows; private set { _textRows = value; Raise(); } }
        public IReadOnlyList<RowItem> ContainerRows { get => _containerRows; private set { _containerRows = value; Raise(); } }
        public IReadOnlyList<string> HeroBadges { get => _heroBadges; private set { _heroBadges = value; Raise(); } }
        /// <summary>
        /// HasHeroParams is computed from the list count, so it is raised together with HeroParams.
        /// </summary>
        public IReadOnlyList<RowItem> HeroParams { get => _heroParams; private set { _heroParams = value; Raise(); Raise(nameof(HasHeroParams)); } }
        public bool HasHeroParams => _heroParams.Count > 0;
        public string HeroValue { get => _heroValue; private set { _heroValue = value ?? ""; Raise(); } }
        public string HeroCaption { get => _heroCaption; private set { _heroCaption = value ?? ""; Raise(); } }
        public string HeroCaptionNote { get => _heroCaptionNote; private set { _heroCaptionNote = value ?? ""; Raise(); Raise(nameof(HasHeroCaptionNote)); } }
        public bool HasHeroCaptionNote => !string.IsNullOrEmpty(_heroCaptionNote);
        public string VideoHeaderExtra { get => _videoHeaderExtra; private set { _videoHeaderExtra = value ?? ""; Raise(); } }
        public string AudioHeaderExtra { get => _audioHeaderExtra; private set { _audioHeaderExtra = value ?? ""; Raise(); } }
        public string TextHeaderExtra { get => _textHeaderExtra; private set { _textHeaderExtra = value ?? ""; Raise(); } }
        public bool HasVideoCard { get => _hasVideoCard; private set { _hasVideoCard = value; Raise(); } }
        public bool HasAudioCard { get => _hasAudioCard; private set { _hasAudioCard = value; Raise(); } }
        public bool HasTextCard { get => _hasTextCard; private set { _hasTextCard = value; Raise(); } }
        public bool IsVideoExpanded { get => _isVideoExpanded; private set { _isVideoExpanded = value; Raise(); } }
        public bool IsAudioExpanded { get => _isAudioExpanded; private set { _isAudioExpanded = value; Raise(); } }
        public bool IsTextExpanded { get => _isTextExpanded; private set { _isTextExpanded = value; Raise(); } }
        public bool IsContainerExpanded { get => _isContainerExpanded; private set { _isContainerExpanded = value; Raise(); } }
        public int ChapterCount { get => _chapterCount; private set { _chapterCount = value; Raise(); } }

        /// <summary>
        /// Loads one file into the single-file view. An empty path returns with nothing changed.
        /// The compare fields are cleared first, so a single load always leaves compare mode.
        /// </summary>
        public async Task LoadFileAsync(string path, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(path)) return;
            ClearCompareFields();

            // Cancelling the previous source makes any earlier load still awaiting return at its
            // next token check instead of overwriting this one. The linked source also lets the
            // caller's token cancel this load.
            if (_cts != null) { _cts.Cancel(); _cts.Dispose(); }
            _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var token = _cts.Token;

            // The header, raw text, notices, errors, summary and overview are reset before the
            // read. Row lists, hero fields and card flags are left as they are here; ApplyReport
            // replaces them on success.
            _currentPath = path;
            Raise(nameof(CurrentPath));
            FileName = Path.GetFileName(path);
            FolderPath = Path.GetDirectoryName(path) ?? "";
            Report = null;
            RawText = "";
            IsRawExpanded = false;
            CollapseSections();
            Notice = ""; ErrorTitle = ""; ErrorDetail = ""; IsMediaInfoMissing = false;
            SummaryText = "";
            OverviewDuration = OverviewBitRate = OverviewSize = OverviewFormat = "—";
            State = ViewState.Loading;

            ReportResult result;
            // A cancelled read returns without touching State, because the load that cancelled it
            // now owns the view.
            try { result = await _service.LoadAsync(path, token); }
            catch (OperationCanceledException) { return; }

            // This check also discards a result that arrived without throwing after the token was
            // cancelled.
            if (token.IsCancellationRequested) return;
            // On success, ApplyReport sets State to Loaded. On failure, the error kind is mapped
            // to a title by TitleFor, and the missing-engine flag is set only for
            // ReportError.MediaInfoMissing.
            if (result.Ok) ApplyReport(result.Report);
            else
            {
                ErrorTitle = TitleFor(result.Error);
                ErrorDetail = result.ErrorDetail ?? "";
                IsMediaInfoMissing = result.Error == ReportError.MediaInfoMissing;
                State = ViewState.Error;
            }
        }

        /// <summary>
        /// With no current path this returns an already completed task; otherwise it reloads that
        /// path with no external token.
        /// </summary>
        public Task RetryAsync() => string.IsNullOrEmpty(_currentPath)
            ? Task.FromResult(0)
            : LoadFileAsync(_currentPath, CancellationToken.None);

        /// <summary>
        /// 同时解析两个文件并进入对比模式。
        /// </summary>
        public async Task LoadPairAsync(string pathA, string pathB, CancellationToken cancellationToken)
        {
            // Both paths are required; if either is empty, nothing changes and the previous load
            // is not cancelled.
            if (string.IsNullOrEmpty(pathA) || string.IsNullOrEmpty(pathB)) return;

            if (_cts != null) { _cts.Cancel(); _cts.Dispose(); }
            _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var token = _cts.Token;

            // The header fields describe side A, which is also the file ExitCompare returns to.
            _currentPath = pathA;
            Raise(nameof(CurrentPath));
            FileName = Path.GetFileName(pathA);
            FolderPath = Path.GetDirectoryName(pathA) ?? "";
            RawText = "";
            IsRawExpanded = false;
            CollapseSections();
            Notice = ""; ErrorTitle = ""; ErrorDetail = ""; IsMediaInfoMissing = false;
            State = ViewState.Loading;

            ReportResult first;
            // The two files are read one after the other with the same token. If A fails, B is
            // never read, and the error title names the failing side.
            try { first = await _service.LoadAsync(pathA, token); }
            catch (OperationCanceledException) { return; }
            if (token.IsCancellationRequested) return;
            if (!first.Ok) { FailWithSide(first, "A"); return; }

            ReportResult second;
            try { second = await _service.LoadAsync(pathB, token); }
            catch (OperationCanceledException) { return; }
            if (token.IsCancellationRequested) return;
            if (!second.Ok) { FailWithSide(second, "B"); return; }

            // ApplyReport fills the single-file view from A and sets State to Loaded, so
            // ExitCompare can return to it without reloading. The final line then switches State
            // to Compare.
            ApplyReport(first.Report);
            ComparePathA = pathA;
            ComparePathB = pathB;
            // FileName was set from pathA above, so it serves as side A's display name.
            CompareNameA = FileName;
            CompareNameB = Path.GetFileName(pathB);
            // The names and both reports must be in place before ApplyComparison, because it reads
            // all four.
            _compareReportA = first.Report;
            _compareReportB = second.Report;
            ApplyComparison();
            State = ViewState.Compare;
        }

        /// <summary>
        /// 对比模式下只替换 B 文件，保留对侧。
        /// </summary>
        public async Task ReplaceCompareAsync(string newPath, CancellationToken cancellationToken)
        {
            // Runs only while State is Compare. Because State becomes Loading below, a second
            // replace call made during this read is ignored.
            if (!IsCompare || string.IsNullOrEmpty(newPath)) return;

            if (_cts != null) { _cts.Cancel(); _cts.Dispose(); }
            _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var token = _cts.Token;

            // Side A's fields and the single-file view stay untouched. Only the loading state and
            // the error fields are reset.
            Notice = ""; ErrorTitle = ""; ErrorDetail = ""; IsMediaInfoMissing = false;
            State = ViewState.Loading;

            ReportResult result;
            try { result = await _service.LoadAsync(newPath, token); }
            catch (OperationCanceledException) { return; }
            if (token.IsCancellationRequested) return;
            // A failed read goes to the Error state with side "B". The kept A report and compare
            // fields stay as they were.
            if (!result.Ok) { FailWithSide(result, "B"); return; }

            // Only the B fields change. ApplyComparison then reruns against the retained
            // _compareReportA.
            ComparePathB = newPath;
            CompareNameB = Path.GetFileName(newPath);
            _compareReportB = result.Report;
            ApplyComparison();
            State = ViewState.Compare;
        }

        /// <summary>
        /// 退出对比，回到 A 文件的单文件视图。
        /// </summary>
        public void ExitCompare()
        {
            // The single-file view that LoadPairAsync built from A is still in place, so only the
            // compare fields need clearing. The current token source is left alone.
            if (!IsCompare) return;
            ClearCompareFields();
            Notice = "";
            State = ViewState.Loaded;
        }

        private void ApplyComparison()
        {
            // The rows and both counts come from the same comparison result. The copyable summary
            // is built with the current display names.
            var r = CompareService.Compare(_compareReportA, _compareReportB);
            CompareRows = r.Rows;
            SameCount = r.SameCount;
            DiffCount = r.DiffCount;
            CompareSummaryText = CompareSummaryBuilder.Build(r, CompareNameA, CompareNameB);
        }

        private void FailWithSide(ReportResult result, string side)
        {
            // The side is appended in full-width parentheses. For example, a timeout on B gives
            // "解析超时（B）".
            ErrorTitle = TitleFor(result.Error) + "（" + side + "）";
            ErrorDetail = result.ErrorDetail ?? "";
            IsMediaInfoMissing = result.Error == ReportError.MediaInfoMissing;
            State = ViewState.Error;
        }

        /// <summary>
        /// The paths become null, which the getters show as empty strings. The lists become new
        /// empty lists rather than null, so bindings still receive a list.
        /// </summary>
        private void ClearCompareFields()
        {
            ComparePathA = null; ComparePathB = null;
            CompareNameA = ""; CompareNameB = "";
            _compareReportA = null; _compareReportB = null;
            CompareRows = new List<CompareRow>();
            SameCount = 0; DiffCount = 0;
            CompareSummaryText = "";
        }

        /// <summary>
        /// This is async void, so callers fire it without awaiting. For example, with count 3 the
        /// notice shows and version becomes 1. If a second call arrives a second later, version
        /// becomes 2. When the first call's delay ends, 1 no longer matches 2, so the notice stays
        /// until the second call's five seconds have passed. A count of 0 or less clears the notice
        /// at once without changing the version.
        /// </summary>
        public async void ShowIgnoredNotice(int count)
        {
            if (count <= 0) { Notice = ""; return; }
            var version = ++_noticeVersion;
            Notice = "已忽略另外 " + count + " 个文件";
            await Task.Delay(5000);
            if (version == _noticeVersion) Notice = "";
        }

        public void Clear()
        {
            // Nulling _cts after cancelling it makes any pending load return at its next check. A
            // pending raw read also sees a different reference and discards its result.
            if (_cts != null) { _cts.Cancel(); _cts.Dispose(); _cts = null; }
            _currentPath = null;
            Raise(nameof(CurrentPath));
            Report = null;

            FileName = ""; FolderPath = "";
            ErrorTitle = ""; ErrorDetail = ""; IsMediaInfoMissing = false;
            Notice = ""; SummaryText = ""; RawText = "";
            IsRawExpanded = false;
            CollapseSections();
            OverviewDuration = OverviewBitRate = OverviewSize = OverviewFormat = "—";
            // Unlike a load, Clear resets every display field, including rows, hero, badges, cards
            // and chapter count, before the compare fields.
            VideoRows = new List<RowItem>(); AudioRows = new List<RowItem>(); TextRows = new List<RowItem>(); ContainerRows = new List<RowItem>();
            HeroBadges = new List<string>(); HeroParams = new List<RowItem>(); HeroValue = HeroCaption = HeroCaptionNote = "";
            VideoHeaderExtra = AudioHeaderExtra = TextHeaderExtra = "";
            HasVideoCard = HasAudioCard = HasTextCard = false;
            ChapterCount = 0;
            ClearCompareFields();

            State = ViewState.Empty;
        }

        /// <summary>
        /// An empty path is ignored. After the service switches executables, the engine version is
        /// read again. The current file is not reloaded.
        /// </summary>
        public void SetMediaInfoPath(string exePath)
        {
            if (string.IsNullOrEmpty(exePath)) return;
            _service.SetExePath(exePath);
            EngineVersion = _service.EngineVersion;
            // The EngineVersion setter does not raise, so the change is raised here, with the path
            // that the footer shows.
            Raise(nameof(EngineVersion));
            Raise(nameof(MediaInfoExePath));
        }

        /// <summary>
        /// The names come from the command parameter and match exactly, since a string switch is
        /// case-sensitive; null or other names fall through all cases.
        /// </summary>
        private void ToggleSection(string section)
        {
            switch (section)
            {
                case "video": IsVideoExpanded = !IsVideoExpanded; break;
                case "audio": IsAudioExpanded = !IsAudioExpanded; break;
                case "text": IsTextExpanded = !IsTextExpanded; break;
                case "container": IsContainerExpanded = !IsContainerExpanded; break;
            }
        }

        private async Task ToggleRawAsync()
        {
            IsRawExpanded = !IsRawExpanded;
            // The raw report is read lazily, on the first expand only. Every load resets RawText,
            // so a new file is read again. The placeholder also makes RawText non-empty, so
            // toggling again while a read is pending does not start a second read. If the read
            // fails, RawText goes back to empty so the next expand tries again. A load or Clear
            // replaces _cts, so a read that finishes after it writes nothing over the newer view.
            if (!IsRawExpanded || !string.IsNullOrEmpty(RawText) || string.IsNullOrEmpty(_currentPath)) return;
            var cts = _cts;
            RawText = "正在读取…";
            // The read is given CancellationToken.None, so it runs to completion even after a
            // newer load; only its result is dropped.
            try { var raw = await _service.LoadRawTextAsync(_currentPath, CancellationToken.None); if (cts == _cts) RawText = raw; }
            catch { if (cts == _cts) RawText = ""; }
        }

        /// <summary>
        /// Only the four stream sections collapse; the raw-text panel is reset separately by its
        /// callers.
        /// </summary>
        private void CollapseSections()
        {
            IsVideoExpanded = IsAudioExpanded = IsTextExpanded = IsContainerExpanded = false;
        }

        /// <summary>
        /// Fills every display field from a parsed report and sets State to Loaded. When
        /// report.Primary is null, the four overview strings are not changed.
        /// </summary>
        private void ApplyReport(MediaReport report)
        {
            Report = report;
            SummaryText = SummaryBuilder.Build(report);

            var primary = report.Primary;
            if (primary != null)
            {
                // Each formatted value goes through Dash, so an absent or unformattable field
                // shows the placeholder instead of an empty string.
                OverviewDuration = Dash(ValueFormatter.Duration(primary.Get("Duration")));
                OverviewBitRate = Dash(ValueFormatter.BitRate(primary.Get("OverallBitRate")));
                OverviewSize = Dash(ValueFormatter.FileSize(primary.Get("FileSize")));
                OverviewFormat = Dash(primary.Get("Format"));
            }
            BuildContent(report);
            State = ViewState.Loaded;
        }

        private void BuildContent(MediaReport report)
        {
            // A card is shown for each stream kind with at least one stream, while the detailed
            // rows describe only that kind's primary stream, plus one compact row per further
            // stream.
            ChapterCount = report.ChapterCount;
            HasVideoCard = report.Video.Count > 0; HasAudioCard = report.Audio.Count > 0; HasTextCard = report.Text.Count > 0;

            VideoRows = BuildVideoRows(report);
            AudioRows = BuildAudioRows(report);
            TextRows = BuildTextRows(report);
            ContainerRows = BuildContainerRows(report);

            VideoHeaderExtra = HeaderExtra(report.PrimaryVideo);
            AudioHeaderExtra = HeaderExtra(report.PrimaryAudio);
            TextHeaderExtra = HeaderExtra(report.PrimaryText);

            BuildHero(report);
        }

        /// <summary>
        /// Fills the hero area from the first stream kind present, in this order: video, audio,
        /// text, then the general stream; each branch returns. HeroParams and the caption note are
        /// reset up front, because only the video branch sets params and only the video and audio
        /// branches set a note.
        /// </summary>
        private void BuildHero(MediaReport report)
        {
            var badges = new List<string>();
            HeroParams = new List<RowItem>();
            HeroCaptionNote = "";

            var video = report.PrimaryVideo;
            if (video != null)
            {
                HeroValue = Dash(ValueFormatter.Resolution(video.Get("Width"), video.Get("Height")));
                HeroCaption = CodecLabel(video);
                HeroCaptionNote = FieldNotes.CodecNote(video.Get("Format"), video.Get("CodecID"));
                HeroParams = BuildHeroParams(video);
                AddBadge(badges, ValueFormatter.ResolutionBadge(video.Get("Width"), video.Get("Height")));
                AddBadge(badges, ValueFormatter.HdrBadge(video.Get("HDR_Format")));
                AddBadge(badges, FourCc(video));
                // The video hero always carries an audio-presence badge. With 3 video streams it
                // also adds "+2 条视频".
                badges.Add(report.Audio.Count > 0 ? "含音频" : "无音频");
                if (report.Video.Count > 1) badges.Add("+" + (report.Video.Count - 1) + " 条视频");
                HeroBadges = badges;
                return;
            }
            var audio = report.PrimaryAudio;
            if (audio != null)
            {
                var sample = ValueFormatter.SampleRate(audio.Get("SamplingRate"));
                // Channels "6" becomes "6ch". HeroValue joins the sample rate and channels with "
                // · " and drops empty parts. If both are empty, HeroValue is an empty string
                // rather than the dash.
                var ch = string.IsNullOrEmpty(audio.Get("Channels")) ? "" : audio.Get("Channels") + "ch";
                HeroValue = string.Join(" · ", new[] { sample, ch }.Where(p => !string.IsNullOrEmpty(p)));
                HeroCaption = CodecLabel(audio);
                HeroCaptionNote = FieldNotes.CodecNote(audio.Get("Format"), audio.Get("CodecID"));
                AddBadge(badges, ValueFormatter.BitDepthBadge(audio.Get("BitDepth")));
                AddBadge(badges, audio.Get("Compression_Mode"));
                if (report.Audio.Count > 1) badges.Add("+" + (report.Audio.Count - 1) + " 条音轨");
                HeroBadges = badges;
                return;
            }
            var text = report.PrimaryText;
            if (text != null)
            {
                // A text-only report shows the subtitle format with a fixed caption and no badges.
                HeroValue = Dash(text.Get("Format"));
                HeroCaption = "字幕轨";
                HeroBadges = badges;
                return;
            }
            var primary = report.Primary;
            // With no stream of any of those kinds, the general stream's format and profile are
            // used; with no general stream either, the hero shows the dash and an empty caption.
            HeroValue = primary != null ? Dash(primary.Get("Format")) : "—";
            HeroCaption = primary != null ? primary.Get("Format_Profile") ?? "" : "";
            HeroBadges = badges;
        }

        /// <summary>
        /// Rows keep this fixed order; AddRow skips each one whose value is empty.
        /// </summary>
        private static IReadOnlyList<RowItem> BuildHeroParams(StreamInfo video)
        {
            var rows = new List<RowItem>();
            AddRow(rows, "色彩空间", Join(video.Get("ColorSpace"), video.Get("ChromaSubsampling")));
            // For example, a BitDepth of "10" becomes "10 bits"; an empty depth gives null, and
            // the row is skipped.
            AddRow(rows, "色深", Suffix(video.Get("BitDepth"), " bits"));
            AddRow(rows, "色域", video.Get("colour_primaries"));
            AddRow(rows, "帧率", ValueFormatter.FrameRate(video.Get("FrameRate")));
            AddRow(rows, "码率", ValueFormatter.BitRate(video.Get("BitRate")));
            AddRow(rows, "B 帧数量", video.Get("BFrames"));
            return rows;
        }

        /// <summary>
        /// The codec row here carries no note, because whenever a video stream exists the hero
        /// shows that stream's codec note.
        /// </summary>
        private static IReadOnlyList<RowItem> BuildVideoRows(MediaReport report)
        {
            var rows = new List<RowItem>();
            var v = report.PrimaryVideo;
            if (v == null) return rows;
            AddCodecRow(rows, v, withNote: false);
            AddRow(rows, "色彩范围", v.Get("colour_range"));
            AddRow(rows, "扫描方式", v.Get("ScanType"));
            AddRow(rows, "宽高比", v.Get("DisplayAspectRatio"));
            AddRow(rows, "参考帧", Suffix(v.Get("Format_Settings_RefFrames"), " frames"));
            AddRow(rows, "流大小", ValueFormatter.FileSize(v.Get("StreamSize")));
            AddRow(rows, "语言", ValueFormatter.Language(v.Get("Language")));
            AddRow(rows, "标题", v.Get("Title"));
            // Every stream after the first in report.Video gets one compact row labelled with its
            // Index; an extra stream with Index 2 is labelled "#2".
            foreach (var extra in report.Video.Skip(1)) AddRow(rows, "#" + extra.Index, CompactVideo(extra));
            return rows;
        }

        private static IReadOnlyList<RowItem> BuildAudioRows(MediaReport report)
        {
            var rows = new List<RowItem>();
            var a = report.PrimaryAudio;
            if (a == null) return rows;
            // The audio note appears once: in the hero when audio is the hero stream, because
            // there is no video, and in this row otherwise.
            AddCodecRow(rows, a, withNote: report.PrimaryVideo != null);
            AddRow(rows, "FourCC / CodecID", FourCc(a));
            // The ?? falls back to ChannelPositions only when ChannelLayout is null; an empty
            // layout string is passed on as is.
            AddRow(rows, "声道", ValueFormatter.Channels(a.Get("Channels"), a.Get("ChannelLayout") ?? a.Get("ChannelPositions")), isKey: true);
            AddRow(rows, "采样率", ValueFormatter.SampleRate(a.Get("SamplingRate")), isKey: true);
            AddRow(rows, "码率", ValueFormatter.BitRate(a.Get("BitRate")), isKey: true);
            AddRow(rows, "位深", Suffix(a.Get("BitDepth"), " bits"));
            AddRow(rows, "压缩模式", a.Get("Compression_Mode"));
            AddRow(rows, "流大小", ValueFormatter.FileSize(a.Get("StreamSize")));
            AddRow(rows, "语言", ValueFormatter.Language(a.Get("Language")));
            AddRow(rows, "标题", a.Get("Title"));
            foreach (var extra in report.Audio.Skip(1)) AddRow(rows, "#" + extra.Index, CompactAudio(extra));
            return rows;
        }

        private static IReadOnlyList<RowItem> BuildTextRows(MediaReport report)
        {
            var rows = new List<RowItem>();
            var t = report.PrimaryText;
            if (t == null) return rows;
            // Text codec rows use the default withNote of true, because the hero never shows a
            // text codec note.
            AddCodecRow(rows, t);
            AddRow(rows, "FourCC / CodecID", FourCc(t));
            AddRow(rows, "语言", ValueFormatter.Language(t.Get("Language")));
            AddRow(rows, "标题", t.Get("Title"));
            // Each further subtitle stream is summarised as format and codec ID, with an empty
            // part dropped.
            foreach (var extra in report.Text.Skip(1)) AddRow(rows, "#" + extra.Index, Join(extra.Get("Format"), extra.Get("CodecID")));
            return rows;
        }

        /// <summary>
        /// The container rows come from report.Primary, starting with the format row and its note.
        /// The chapter row appears only for a positive count; 12 chapters show as "12 个".
        /// </summary>
        private static IReadOnlyList<RowItem> BuildContainerRows(MediaReport report)
        {
            var rows = new List<RowItem>();
            var general = report.Primary;
            if (general == null) return rows;
            AddContainerRow(rows, general);
            AddRow(rows, "Profile", general.Get("Format_Profile"));
            AddRow(rows, "Codec ID", general.Get("CodecID"));
            AddRow(rows, "总码率模式", general.Get("OverallBitRate_Mode"));
            AddRow(rows, "总码率", ValueFormatter.BitRate(general.Get("OverallBitRate")));
            AddRow(rows, "封装程序", general.Get("Encoded_Application"));
            AddRow(rows, "编码日期", general.Get("Encoded_Date"));
            AddRow(rows, "可流式播放", general.Get("IsStreamable"));
            if (report.ChapterCount > 0) AddRow(rows, "章节", report.ChapterCount + " 个");
            return rows;
        }

        /// <summary>
        /// Produces codec, resolution and frame rate joined by " · ", with any empty part dropped
        /// by the nested Join calls.
        /// </summary>
        private static string CompactVideo(StreamInfo video)
            => Join(CodecLabel(video), Join(ValueFormatter.Resolution(video.Get("Width"), video.Get("Height")), ValueFormatter.FrameRate(video.Get("FrameRate"))));

        private static string CompactAudio(StreamInfo audio)
        {
            // Channels become null when absent, so Join drops them rather than producing a bare
            // "ch".
            var channels = string.IsNullOrEmpty(audio.Get("Channels")) ? null : audio.Get("Channels") + "ch";
            return Join(Join(CodecLabel(audio), channels), Join(ValueFormatter.SampleRate(audio.Get("SamplingRate")), ValueFormatter.BitRate(audio.Get("BitRate"))));
        }

        private static string CodecLabel(StreamInfo stream)
        {
            var core = Join(stream.Get("Format"), stream.Get("Format_Profile"));
            var extra = stream.Get("Format_AdditionalFeatures");
            if (!string.IsNullOrEmpty(extra)) core = Join(core, extra);
            var level = stream.Get("Format_Level");
            if (!string.IsNullOrEmpty(level)) core = core + "@L" + level;
            return ValueFormatter.CodecWithAlias(core, stream.Get("Format"), stream.Get("CodecID"));
        }

        /// <summary>
        /// Takes the first non-empty of Fourcc, CodecID_Original and CodecID, and appends the
        /// compatible ID in parentheses only when it is present and differs. For example, "hvc1"
        /// with a compatible "hev1" gives "hvc1 (hev1)". It returns null when all three are empty,
        /// so AddRow and AddBadge skip it.
        /// </summary>
        private static string FourCc(StreamInfo stream)
        {
            var best = FirstNonEmpty(stream.Get("Fourcc"), stream.Get("CodecID_Original"), stream.Get("CodecID"));
            var compat = stream.Get("CodecID_Compatible");
            if (string.IsNullOrEmpty(best) || string.IsNullOrEmpty(compat) || compat == best) return best;
            return best + " (" + compat + ")";
        }

        /// <summary>
        /// Joins language, default and forced markers with " · ". The flags match only the exact
        /// string "Yes". A null stream gives an empty string.
        /// </summary>
        private static string HeaderExtra(StreamInfo stream)
        {
            if (stream == null) return "";
            var parts = new List<string>();
            var lang = ValueFormatter.Language(stream.Get("Language"));
            if (!string.IsNullOrEmpty(lang)) parts.Add(lang);
            if (stream.Get("Default") == "Yes") parts.Add("默认");
            if (stream.Get("Forced") == "Yes") parts.Add("强制");
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// This is the central skip rule: the helpers return null or empty for missing data, and no
        /// row is added for such a value.
        /// </summary>
        private static void AddRow(List<RowItem> rows, string label, string value, bool isKey = false)
        {
            if (string.IsNullOrEmpty(value)) return;
            rows.Add(new RowItem(label, value, isKey));
        }

        /// <summary>
        /// Returns without adding anything when no codec label can be built, so a stream lacking
        /// format data has no codec row.
        /// </summary>
        private static void AddCodecRow(List<RowItem> rows, StreamInfo stream, bool withNote = true)
        {
            var codec = CodecLabel(stream);
            if (string.IsNullOrEmpty(codec)) return;
            var note = withNote ? FieldNotes.CodecNote(stream.Get("Format"), stream.Get("CodecID")) : "";
            rows.Add(new RowItem("编码", codec, note, isKey: true));
        }

        /// <summary>
        /// The container row is added only when the general stream has a Format value, and it
        /// always carries the container note.
        /// </summary>
        private static void AddContainerRow(List<RowItem> rows, StreamInfo general)
        {
            var format = general.Get("Format");
            if (string.IsNullOrEmpty(format)) return;
            rows.Add(new RowItem("封装", format, FieldNotes.ContainerNote(format), isKey: true));
        }

        private static void AddBadge(List<string> badges, string value)
        {
            if (!string.IsNullOrEmpty(value)) badges.Add(value);
        }

        /// <summary>
        /// Returns null rather than an empty string when every value is empty.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (var v in values) if (!string.IsNullOrEmpty(v)) return v;
            return null;
        }

        private static string Suffix(string value, string suffix) => string.IsNullOrEmpty(value) ? null : value + suffix;
        /// <summary>
        /// Join("", "B") gives "B" and Join("A", "B") gives "A · B". When both are empty it returns
        /// the second argument, which may be null or empty.
        /// </summary>
        private static string Join(string first, string second)
        {
            if (string.IsNullOrEmpty(first)) return second;
            if (string.IsNullOrEmpty(second)) return first;
            return first + " · " + second;
        }
        private static string Dash(string value) => string.IsNullOrEmpty(value) ? "—" : value;

        /// <summary>
        /// Any error value not listed here, including future enum members, gets the generic
        /// unknown-error title.
        /// </summary>
        private static string TitleFor(ReportError error)
        {
            switch (error)
            {
                case ReportError.FileNotFound: return "文件不存在";
                case ReportError.NotMedia: return "没有识别到媒体流";
                case ReportError.ReadFailed: return "无法读取该文件";
                case ReportError.Timeout: return "解析超时";
                case ReportError.MediaInfoMissing: return "找不到 MediaInfo.exe";
                case ReportError.ParseError: return "报告解析失败";
                default: return "未知错误";
            }
        }

        /// <summary>
        /// CallerMemberName supplies the property name when this is called from a setter. Copying
        /// the handler to a local keeps an unsubscribe between the check and the call from leaving
        /// a null delegate.
        /// </summary>
        private void Raise([CallerMemberName] string name = null)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }
    }
}
