using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediaInfoViewer.Services;
using MediaInfoViewer.ViewModels;
using Xunit;

namespace MediaInfoViewer.Tests
{
    /// <summary>
    /// The jobs of the window, through MainViewModel built as App builds it, on the committed media.
    /// </summary>
    public class JobTests
    {
        private static readonly string Media = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Media");
        private static readonly string Video = Path.Combine(Media, "video.mkv");

        private static MainViewModel NewViewModel()
        {
            return new MainViewModel(new MediaInfoService(MediaInfoLocator.Find(AppDomain.CurrentDomain.BaseDirectory)));
        }

        [Fact]
        public async Task OpenFileShowsItsDetails()
        {
            var vm = NewViewModel();
            await vm.LoadFileAsync(Video, CancellationToken.None);

            Assert.True(vm.IsLoaded, vm.ErrorTitle + " " + vm.ErrorDetail);
            Assert.Equal("video.mkv", vm.FileName);
            Assert.Equal(Media, vm.FolderPath);
            Assert.Equal("Matroska", vm.OverviewFormat);
            Assert.Equal("00:00:01.0", vm.OverviewDuration.Substring(0, 10));
            Assert.EndsWith(" KiB", vm.OverviewSize);
            Assert.EndsWith(" kb/s", vm.OverviewBitRate);
            Assert.Equal("160 × 120", vm.HeroValue);
            Assert.Equal("AVC · High@L1.1 / H.264", vm.HeroCaption);
            Assert.True(vm.HasHeroCaptionNote);
            Assert.Equal(new[] { "SD", "V_MPEG4/ISO/AVC", "含音频" }, vm.HeroBadges);
            Assert.Contains(vm.HeroParams, r => r.Label == "帧率" && r.Value == "25.000 fps");
            Assert.True(vm.HasVideoCard && vm.HasAudioCard && vm.HasTextCard);
            Assert.Equal("日语 · ja", vm.AudioHeaderExtra);
            Assert.Equal("英语 · en · 默认", vm.TextHeaderExtra);
            Assert.Contains(vm.AudioRows, r => r.Label == "采样率" && r.Value == "44.1 kHz" && r.IsKey);
            Assert.Contains(vm.AudioRows, r => r.Label == "编码" && r.HasNote);
            Assert.Contains(vm.TextRows, r => r.Label == "语言" && r.Value == "英语 · en");
            Assert.Contains(vm.ContainerRows, r => r.Label == "章节" && r.Value == "2 个");
            Assert.Equal(2, vm.ChapterCount);
            var summary = vm.SummaryText.Split('\n');
            Assert.Equal("video.mkv", summary[0]);
            Assert.StartsWith("视频 #1：AVC High@L1.1, 160x120, 25.000 fps", summary[3]);
            Assert.Equal("字幕 #1：UTF-8, S_TEXT/UTF8 [en]", summary.Last());
        }
    }
}
