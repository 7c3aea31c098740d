/*
 * Drives MainViewModel the way the window does, against media files copied next to the test
 * binaries and a real MediaInfo.exe found from the output folder. Each test builds a fresh view
 * model and checks what the user would see: the loaded details, error titles, comparison rows, the
 * raw report, copy events, section state and the timed notice. Commands that start async work are
 * not awaitable, so those tests poll with WaitFor. Parallel runs are turned off for the whole
 * assembly, so the tests that change PATH never overlap these.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediaInfoViewer.Services;
using MediaInfoViewer.ViewModels;
using Xunit;

// The locator tests change PATH, which the other tests' MediaInfoLocator.Find reads.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MediaInfoViewer.Tests
{
    /// <summary>
    /// The jobs of the window, through MainViewModel built as App builds it, on the committed media.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// The media files are expected in a Media folder beside the test binaries.
        /// </summary>
        private static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string Media = Path.Combine(BaseDir, "Media");
        private static readonly string Video = Path.Combine(Media, "video.mkv");
        private static readonly string Video2 = Path.Combine(Media, "video2.mp4");
        private static readonly string Audio = Path.Combine(Media, "audio.mp3");

        private static MainViewModel NewViewModel(string startDirectory = null)
        {
            // The service gets whatever path the locator finds. A null result comes from an empty
            // start folder, and that is what the missing-tool test depends on.
            return new MainViewModel(new MediaInfoService(MediaInfoLocator.Find(startDirectory ?? BaseDir)));
        }

        internal static string TempDir()
        {
            // A GUID in "N" form makes the folder name unique per call. The same helper gives
            // ServiceTests its scratch folders.
            var dir = Path.Combine(Path.GetTempPath(), "miv-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Commands run async void, as the window runs them: wait for what they lead to.
        /// </summary>
        private static async Task WaitFor(Func<bool> condition)
        {
            // Polls up to 200 times at 50 ms, about ten seconds. The final assertion turns a
            // timeout into a failure instead of a silent pass.
            for (int i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
            Assert.True(condition());
        }

        private static async Task<MainViewModel> Pair(string pathA, string pathB)
        {
            var vm = NewViewModel();
            await vm.LoadPairAsync(pathA, pathB, CancellationToken.None);
            return vm;
        }

        [Fact]
        public async Task OpenFileShowsItsDetails()
        {
            var vm = NewViewModel();
            var raised = new List<string>();
            // Records every property name raised, so the test can check which notifications fired.
            vm.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
            await vm.LoadFileAsync(Video, CancellationToken.None);

            // On failure, the assertion message shows the view model's error text.
            Assert.True(vm.IsLoaded, vm.ErrorTitle + " " + vm.ErrorDetail);
            // The folder's tooltip follows CurrentPath.
            Assert.Contains(nameof(vm.CurrentPath), raised);
            Assert.Equal("video.mkv", vm.FileName);
            Assert.Equal(Media, vm.FolderPath);
            Assert.Equal(Video, vm.CurrentPath);
            Assert.Equal("Matroska", vm.OverviewFormat);
            // Only the first ten characters are compared, so any trailing digits of the formatted
            // duration are accepted.
            Assert.Equal("00:00:01.0", vm.OverviewDuration.Substring(0, 10));
            Assert.EndsWith(" KiB", vm.OverviewSize);
            Assert.EndsWith(" kb/s", vm.OverviewBitRate);
            Assert.Equal("160 × 120", vm.HeroValue);
            Assert.Equal("AVC · High@L1.1 / H.264", vm.HeroCaption);
            Assert.True(vm.HasHeroCaptionNote);
            // The badges run in order: resolution class, codec ID, then an audio marker.
            Assert.Equal(new[] { "SD", "V_MPEG4/ISO/AVC", "含音频" }, vm.HeroBadges);
            Assert.Contains(vm.HeroParams, r => r.Label == "帧率" && r.Value == "25.000 fps");
            Assert.True(vm.HasVideoCard && vm.HasAudioCard && vm.HasTextCard);
            Assert.Equal("日语 · ja", vm.AudioHeaderExtra);
            Assert.Equal("英语 · en · 默认", vm.TextHeaderExtra);
            Assert.Contains(vm.VideoRows, r => r.Label == "编码" && r.IsKey && !r.HasNote);
            Assert.Contains(vm.AudioRows, r => r.Label == "采样率" && r.Value == "44.1 kHz" && r.IsKey);
            Assert.Contains(vm.AudioRows, r => r.Label == "编码" && r.HasNote);
            Assert.Contains(vm.TextRows, r => r.Label == "语言" && r.Value == "英语 · en" && !r.IsKey);
            Assert.Contains(vm.ContainerRows, r => r.Label == "封装" && r.HasNote);
            Assert.Contains(vm.ContainerRows, r => r.Label == "章节" && r.Value == "2 个");
            Assert.Equal(2, vm.ChapterCount);
            var summary = vm.SummaryText.Split('\n');
            Assert.Equal("video.mkv", summary[0]);
            Assert.StartsWith("视频 #1：AVC High@L1.1, 160x120, 25.000 fps", summary[3]);
            Assert.Equal("字幕 #1：UTF-8, S_TEXT/UTF8 [en]", summary.Last());
        }

        [Fact]
        public async Task AudioOnlyFileShowsSampleRateAndChannelsWithoutThePreviousVideo()
        {
            var vm = NewViewModel();
            await vm.LoadFileAsync(Video, CancellationToken.None);
            // Loading a second file into the same view model must clear the first file's video and
            // subtitle cards and its chapter count.
            await vm.LoadFileAsync(Audio, CancellationToken.None);

            Assert.True(vm.IsLoaded);
            Assert.Equal("44.1 kHz · 1ch", vm.HeroValue);
            Assert.Equal("MPEG Audio · Layer 3", vm.HeroCaption);
            Assert.Equal(new[] { "Lossy" }, vm.HeroBadges);
            Assert.False(vm.HasHeroParams);
            Assert.False(vm.HasHeroCaptionNote);
            Assert.False(vm.HasVideoCard || vm.HasTextCard);
            Assert.Equal(0, vm.ChapterCount);
        }

        [Fact]
        public async Task FileThatCannotBeShownShowsErrorAndRetryKeepsItsPath()
        {
            var vm = NewViewModel();
            var dir = TempDir();
            var path = Path.Combine(dir, "clip.mkv");

            // The file does not exist yet, so this is a file error and not a missing-MediaInfo
            // error.
            await vm.LoadFileAsync(path, CancellationToken.None);
            Assert.True(vm.IsError);
            Assert.Equal("文件不存在", vm.ErrorTitle);
            Assert.False(vm.IsMediaInfoMissing);

            // The file now exists but holds text, so MediaInfo reads it and finds no streams.
            File.WriteAllText(path, "not a media file");
            // RetryAsync reloads the stored path, which is why the same clip.mkv is picked up
            // again each time.
            await vm.RetryAsync();
            Assert.True(vm.IsError);
            Assert.Equal("没有识别到媒体流", vm.ErrorTitle);
            Assert.NotEmpty(vm.ErrorDetail);

            File.Copy(Video, path, true);
            await vm.RetryAsync();
            Assert.True(vm.IsLoaded);
            Assert.Equal("clip.mkv", vm.FileName);
        }

        [Fact]
        public async Task MissingMediaInfoIsLocatedThenRetried()
        {
            // The locator starts from an empty temp folder, so unless PATH leads to MediaInfo.exe
            // the first load reports it missing.
            var vm = NewViewModel(TempDir());
            await vm.LoadFileAsync(Video, CancellationToken.None);
            Assert.True(vm.IsError);
            Assert.True(vm.IsMediaInfoMissing);
            Assert.Equal("找不到 MediaInfo.exe", vm.ErrorTitle);

            var raised = new List<string>();
            vm.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
            // Points at the copy in the test output folder. The setter must raise MediaInfoExePath
            // so the view can update.
            vm.SetMediaInfoPath(Path.Combine(BaseDir, "MediaInfo.exe"));
            Assert.Contains(nameof(vm.MediaInfoExePath), raised);
            await vm.RetryAsync();
            Assert.True(vm.IsLoaded);
            Assert.Equal("160 × 120", vm.HeroValue);
        }

        [Fact]
        public async Task PairIsCompared()
        {
            var vm = await Pair(Video, Video2);
            Assert.True(vm.IsCompare);
            Assert.Equal("video.mkv", vm.CompareNameA);
            Assert.Equal("video2.mp4", vm.CompareNameB);
            Assert.Equal(Video2, vm.ComparePathB);
            // The nine rows are fixed by position: index 1 is resolution and index 6 is the row
            // both files lack.
            Assert.Equal(9, vm.CompareRows.Count);
            // Colour space and bit depth agree; the other seven differ, or, like the colour
            // primaries that neither file has, are missing on both sides.
            Assert.Equal(2, vm.SameCount);
            Assert.Equal(7, vm.DiffCount);
            var resolution = vm.CompareRows[1];
            Assert.Equal("160 × 120", resolution.ValueA);
            Assert.Equal("320 × 240", resolution.ValueB);
            Assert.False(resolution.Equal);
            // Two missing sides do not count as equal, which is why row 6 adds to DiffCount.
            Assert.True(vm.CompareRows[6].MissingA && vm.CompareRows[6].MissingB);
            Assert.StartsWith("对比：video.mkv ｜ video2.mp4\n2 项一致 ｜ 7 项不同\n时长：", vm.CompareSummaryText);

            string copied = null;
            vm.CopyRequested += text => copied = text;
            vm.CopyCompareCommand.Execute(null);
            Assert.Equal(vm.CompareSummaryText, copied);
        }

        [Fact]
        public async Task PairWhoseSecondFileIsMissingShowsErrorForB()
        {
            var vm = await Pair(Video, Path.Combine(Media, "none.mkv"));
            Assert.True(vm.IsError);
            Assert.Equal("文件不存在（B）", vm.ErrorTitle);
        }

        [Fact]
        public async Task OneFileOpenedWhileComparingReplacesB()
        {
            var vm = await Pair(Video, Video2);
            // A is kept. The audio file has no video, so B's resolution shows the missing marker.
            await vm.ReplaceCompareAsync(Audio, CancellationToken.None);

            Assert.True(vm.IsCompare);
            Assert.Equal("video.mkv", vm.CompareNameA);
            Assert.Equal("audio.mp3", vm.CompareNameB);
            Assert.Equal("—", vm.CompareRows[1].ValueB);

            // A missing replacement B ends compare mode with the B-specific error title.
            await vm.ReplaceCompareAsync(Path.Combine(Media, "none.mkv"), CancellationToken.None);
            Assert.True(vm.IsError);
            Assert.Equal("文件不存在（B）", vm.ErrorTitle);
        }

        [Fact]
        public async Task ExitCompareReturnsToTheFirstFile()
        {
            var vm = await Pair(Video, Video2);
            vm.ExitCompare();

            Assert.True(vm.IsLoaded);
            Assert.Equal("video.mkv", vm.FileName);
            Assert.Equal("160 × 120", vm.HeroValue);
            Assert.Empty(vm.CompareRows);
            // After leaving compare mode, B's path is reset to an empty string rather than null.
            Assert.Equal("", vm.ComparePathB);
        }

        [Fact]
        public async Task RawReportIsReadOnceAndCopied()
        {
            var vm = NewViewModel();
            await vm.LoadFileAsync(Video, CancellationToken.None);
            // Expanding starts the raw read in the background, so the text is awaited by polling.
            vm.ToggleRawCommand.Execute(null);
            Assert.True(vm.IsRawExpanded);
            await WaitFor(() => vm.RawText.Contains("StreamKind"));
            var raw = vm.RawText;
            Assert.Contains("Matroska", raw);

            vm.ToggleRawCommand.Execute(null);
            Assert.False(vm.IsRawExpanded);
            vm.ToggleRawCommand.Execute(null);
            Assert.True(vm.IsRawExpanded);
            // The same string instance shows that collapsing and expanding again does not re-read
            // the report.
            Assert.Same(raw, vm.RawText);

            string copied = null;
            vm.CopyRequested += text => copied = text;
            vm.CopyRawCommand.Execute(null);
            Assert.Equal(raw, copied);

            // A read still pending when another file opens must not stand in for the new file's.
            await vm.LoadFileAsync(Video2, CancellationToken.None);
            // Expanding starts a raw read for Video2. Audio is opened while that read is pending,
            // and the pause lets the stale read finish before the raw view is toggled again.
            vm.ToggleRawCommand.Execute(null);
            await vm.LoadFileAsync(Audio, CancellationToken.None);
            await Task.Delay(1000);
            vm.ToggleRawCommand.Execute(null);
            await WaitFor(() => vm.RawText.Contains("StreamKind"));
            // The text must name audio.mp3, proving the late Video2 result was not kept.
            Assert.Contains("audio.mp3", vm.RawText);
        }

        [Fact]
        public async Task CopySummaryHandsTheSummaryOn()
        {
            var vm = NewViewModel();
            var copied = new List<string>();
            vm.CopyRequested += copied.Add;
            vm.CopySummaryCommand.Execute(null);
            // With nothing loaded, copying the summary raises no event at all.
            Assert.Empty(copied);

            await vm.LoadFileAsync(Video, CancellationToken.None);
            vm.CopySummaryCommand.Execute(null);
            Assert.Equal(new[] { vm.SummaryText }, copied);
        }

        [Fact]
        public async Task RefreshReloadsTheFileOrThePair()
        {
            var dir = TempDir();
            var path = Path.Combine(dir, "clip.mkv");
            File.Copy(Video, path);
            var vm = NewViewModel();
            await vm.LoadFileAsync(path, CancellationToken.None);

            // The file is overwritten in place. Refresh runs async, so the test polls until the
            // new resolution appears.
            File.Copy(Video2, path, true);
            vm.RefreshCommand.Execute(null);
            await WaitFor(() => vm.IsLoaded && vm.HeroValue == "320 × 240");

            // The pair uses the temp file as B, so refreshing the pair must re-read B and keep A.
            await vm.LoadPairAsync(Video, path, CancellationToken.None);
            Assert.Equal("320 × 240", vm.CompareRows[1].ValueB);
            File.Copy(Audio, path, true);
            vm.RefreshCommand.Execute(null);
            await WaitFor(() => vm.IsCompare && vm.CompareRows[1].ValueB == "—");
            Assert.Equal("video.mkv", vm.CompareNameA);
        }

        [Fact]
        public async Task ClearReturnsToEmpty()
        {
            var vm = await Pair(Video, Video2);
            vm.ClearCommand.Execute(null);

            Assert.True(vm.IsEmpty);
            Assert.Equal("", vm.FileName);
            // Clearing sets CurrentPath to null, while FileName becomes an empty string and the
            // overview shows "—".
            Assert.Null(vm.CurrentPath);
            Assert.Empty(vm.VideoRows);
            Assert.Empty(vm.CompareRows);
            Assert.False(vm.HasVideoCard);
            Assert.Equal("—", vm.OverviewFormat);
        }

        [Fact]
        public async Task SectionsExpandAndCollapseAndANewFileCollapsesThem()
        {
            var vm = NewViewModel();
            await vm.LoadFileAsync(Video, CancellationToken.None);
            // "other" is toggled too, but no property for it is checked here.
            foreach (var section in new[] { "video", "audio", "text", "container", "other" })
                vm.ToggleSectionCommand.Execute(section);
            Assert.True(vm.IsVideoExpanded && vm.IsAudioExpanded && vm.IsTextExpanded && vm.IsContainerExpanded);

            vm.ToggleSectionCommand.Execute("audio");
            Assert.False(vm.IsAudioExpanded);
            Assert.True(vm.IsVideoExpanded);

            // Opening another file collapses every section again.
            await vm.LoadFileAsync(Audio, CancellationToken.None);
            Assert.False(vm.IsVideoExpanded || vm.IsTextExpanded || vm.IsContainerExpanded);
        }

        [Fact]
        public async Task IgnoredFilesNoticeLastsFiveSecondsFromTheLatestCall()
        {
            var vm = NewViewModel();
            vm.ShowIgnoredNotice(3);
            Assert.Equal("已忽略另外 3 个文件", vm.Notice);
            Assert.True(vm.HasNotice);

            // Timeline: the first call is at 0 s and the second at 1.5 s. The check at 5.5 s is
            // past the first call's five seconds but only 4 s into the second's. WaitFor then
            // waits for it to clear near 6.5 s.
            await Task.Delay(1500);
            vm.ShowIgnoredNotice(1);
            await Task.Delay(4000);
            // The first call's five seconds are over; the second's are not.
            Assert.Equal("已忽略另外 1 个文件", vm.Notice);
            await WaitFor(() => !vm.HasNotice);

            // A count of zero shows no notice.
            vm.ShowIgnoredNotice(0);
            Assert.False(vm.HasNotice);
        }
    }
}
