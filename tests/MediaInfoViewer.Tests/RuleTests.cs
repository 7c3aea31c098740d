/*
 * Checks the rules under the window's jobs without running MediaInfo. JSON text goes straight to
 * JsonReportParser, and hand-built MediaReports go to CompareService, the two summary builders and
 * the formatters. Fields and Report build the small reports. ComparedPair gives one fixed pair
 * that both the compare test and the compare-summary test read, so their row indexes and counts
 * must agree.
 */
using System.Collections.Generic;
using System.IO;
using MediaInfoViewer.Formatting;
using MediaInfoViewer.Models;
using MediaInfoViewer.Services;
using Xunit;

namespace MediaInfoViewer.Tests
{
    /// <summary>
    /// The rules that the jobs rest on: parsing, comparing, formatting, summaries and versions.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Parse checks that the path exists, so the JSON tests need a real file. Adding ".none" is
        /// what produces FileNotFound.
        /// </summary>
        private static readonly string Existing = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Media", "video.mkv");
        /// <summary>
        /// A shared empty array stands for a stream kind the report lacks.
        /// </summary>
        private static readonly StreamInfo[] None = new StreamInfo[0];

        private static Dictionary<string, string> Fields(params string[] pairs)
        {
            var fields = new Dictionary<string, string>();
            // Takes keys and values alternately, so it needs an even argument count. A repeated
            // key keeps its last value.
            for (int i = 0; i < pairs.Length; i += 2) fields[pairs[i]] = pairs[i + 1];
            return fields;
        }

        private static MediaReport Report(string path, Dictionary<string, string> general, Dictionary<string, string> video,
            Dictionary<string, string> audio = null, Dictionary<string, string> text = null)
        {
            // Every stream is given number 1, and each kind has at most one stream.
            return new MediaReport(path,
                new[] { new StreamInfo("General", 1, general) },
                video == null ? None : new[] { new StreamInfo("Video", 1, video) },
                audio == null ? None : new[] { new StreamInfo("Audio", 1, audio) },
                text == null ? None : new[] { new StreamInfo("Text", 1, text) },
                None, true, 0);
        }

        [Fact]
        public void ParserFlattensTracksAndNamesEachFault()
        {
            // A single track object instead of an array is read as General. Nested objects are
            // flattened with an underscore (extra.A becomes extra_A), lists are joined with " / "
            // and objects inside them with ", ", and an empty Title is dropped.
            var lone = JsonReportParser.Parse(Existing,
                "{\"media\":{\"track\":{\"Format\":\"AVI\",\"Title\":\"\",\"extra\":{\"A\":\"x\"},\"List\":[\"a\",{\"k\":\"1\",\"l\":\"2\"}]}}}");
            Assert.True(lone.Ok);
            var general = lone.Report.Primary;
            Assert.Equal("General", general.Kind);
            Assert.Equal("AVI", general.Get("Format"));
            Assert.Equal("x", general.Get("extra_A"));
            Assert.Equal("a / 1, 2", general.Get("List"));
            Assert.False(general.Fields.ContainsKey("Title"));
            Assert.True(lone.Report.IsMedia);

            var chapters = JsonReportParser.Parse(Existing,
                "{\"media\":{\"track\":[{\"@type\":\"General\"},{\"@type\":\"Audio\"},{\"@type\":\"Audio\"}," +
                "{\"@type\":\"Menu\",\"Chapters_Pos_Begin\":\"2\",\"Chapters_Pos_End\":\"9\"},{\"@type\":\"Menu\",\"Chapters_Pos_End\":\"30\"}]}}");
            // 7 is 9 − 2 from the first menu's begin and end. The menu with only an end adds
            // nothing.
            Assert.Equal(7, chapters.Report.ChapterCount);
            // Streams of one kind are numbered from 1 in order, so the second audio track has
            // Index 2.
            Assert.Equal(2, chapters.Report.Audio[1].Index);

            var noStreams = JsonReportParser.Parse(Existing, "{\"media\":{\"track\":[{\"@type\":\"General\",\"FileSize\":\"3\"}]}}");
            // A General track alone, even with a file size, does not count as media.
            Assert.False(noStreams.Report.IsMedia);

            Assert.Equal(ReportError.FileNotFound, JsonReportParser.Parse(Existing + ".none", "{}").Error);
            // Blank output, or JSON with no media key, is reported as ReadFailed. A wrong shape or
            // broken syntax is reported as ParseError with detail text.
            Assert.Equal(ReportError.ReadFailed, JsonReportParser.Parse(Existing, " ").Error);
            Assert.Equal(ReportError.ReadFailed, JsonReportParser.Parse(Existing, "{\"creatingLibrary\":{}}").Error);
            Assert.Equal(ReportError.ParseError, JsonReportParser.Parse(Existing, "[1]").Error);
            Assert.Equal(ReportError.ParseError, JsonReportParser.Parse(Existing, "{\"media\":\"x\"}").Error);
            var broken = JsonReportParser.Parse(Existing, "{\"media\" 1}");
            Assert.Equal(ReportError.ParseError, broken.Error);
            Assert.NotEmpty(broken.ErrorDetail);
        }

        private static CompareResult ComparedPair()
        {
            // A and B spell the same facts differently, for example Duration 12 vs 12.0,
            // FrameRate_Num/Den vs FrameRate, YCbCr vs yuv, BT.709 vs 709, and MPEG-4 vs MP4.
            var a = Report("a.mp4",
                Fields("Format", "MPEG-4", "Duration", "12"),
                Fields("Width", "1920", "Height", "1080", "FrameRate_Num", "30000", "FrameRate_Den", "1001",
                    "ColorSpace", "YCbCr", "ChromaSubsampling", "4:2:0", "colour_primaries", "BT.709", "BitDepth", "8"));
            var b = Report("b.mp4",
                Fields("Format", "MP4", "Duration", "12.0"),
                Fields("Width", "1920", "Height", "1080", "FrameRate", "30",
                    "ColorSpace", "yuv", "ChromaSubsampling", "4:2:0", "colour_primaries", "709", "BitDepth", "8"));
            return CompareService.Compare(a, b);
        }

        [Fact]
        public void CompareFoldsSpellingsAndNeverMatchesTwoMissingSides()
        {
            var result = ComparedPair();
            var rows = result.Rows;
            Assert.True(rows[0].Equal);
            // 30000 / 1001 = 29.97002…, shown to three places as 29.970, so it does not equal
            // 30.000.
            Assert.Equal("29.970 fps", rows[2].ValueA);
            Assert.Equal("30.000 fps", rows[2].ValueB);
            Assert.False(rows[2].Equal);
            Assert.True(rows[3].MissingA && rows[3].MissingB);
            Assert.Equal("—", rows[3].ValueA);
            Assert.False(rows[3].Equal);
            // A's value joins colour space and subsampling. It equals B's because "yuv" is folded
            // to the same colour space.
            Assert.Equal("YCbCr · 4:2:0", rows[4].ValueA);
            Assert.True(rows[4].Equal);
            Assert.True(rows[6].Equal);
            Assert.Equal("否", rows[7].ValueA);
            Assert.True(rows[7].Equal);
            Assert.True(rows[8].Equal);
            // Only the frame-rate row and the row missing on both sides differ. The other seven
            // match.
            Assert.Equal(7, result.SameCount);
            Assert.Equal(2, result.DiffCount);

            // Matroska and MKV count as one container. AVI does not.
            var mkv = CompareService.Compare(Report("a", Fields("Format", "Matroska"), null), Report("b", Fields("Format", "MKV"), null));
            Assert.True(mkv.Rows[8].Equal);
            var avi = CompareService.Compare(Report("a", Fields("Format", "AVI"), null), Report("b", Fields("Format", "MKV"), null));
            Assert.False(avi.Rows[8].Equal);
        }

        [Fact]
        public void FormatterUnitBoundaries()
        {
            // Bit rates step by 1000 and sizes by 1024. Precision grows with the unit: 1 kb/s, 1.0
            // Mb/s, 1.00 Gb/s. Zero, unparsable and negative inputs give an empty string.
            Assert.Equal("999 b/s", ValueFormatter.BitRate("999"));
            Assert.Equal("1 kb/s", ValueFormatter.BitRate("1000"));
            Assert.Equal("1.0 Mb/s", ValueFormatter.BitRate("1000000"));
            Assert.Equal("1.00 Gb/s", ValueFormatter.BitRate("1e9"));
            Assert.Equal("", ValueFormatter.BitRate("0"));
            Assert.Equal("1023 B", ValueFormatter.FileSize("1023"));
            Assert.Equal("1.0 KiB", ValueFormatter.FileSize("1024"));
            Assert.Equal("1.00 MiB", ValueFormatter.FileSize("1048576"));
            Assert.Equal("1.00 GiB", ValueFormatter.FileSize("1073741824"));
            Assert.Equal("", ValueFormatter.FileSize("x"));
            Assert.Equal("00:00:00.000", ValueFormatter.Duration("0"));
            // 90061.5 s = 25 h 1 min 1.5 s. Hours are not wrapped at 24.
            Assert.Equal("25:01:01.500", ValueFormatter.Duration("90061.5"));
            Assert.Equal("", ValueFormatter.Duration("-1"));
            Assert.Equal("999 Hz", ValueFormatter.SampleRate("999"));
            Assert.Equal("1.0 kHz", ValueFormatter.SampleRate("1000"));
        }

        [Fact]
        public void FormatterBadgesLanguagesAndAliases()
        {
            // Dolby Vision outranks HDR10+, which outranks HDR10. Plain HLG earns no badge unless
            // "HDR" appears.
            Assert.Equal("Dolby Vision", ValueFormatter.HdrBadge("Dolby Vision / SMPTE ST 2086, HDR10 compatible"));
            Assert.Equal("HDR10+", ValueFormatter.HdrBadge("SMPTE ST 2094 App 4, HDR10+ Profile A compatible"));
            Assert.Equal("HDR10", ValueFormatter.HdrBadge("SMPTE ST 2086"));
            Assert.Equal("HDR", ValueFormatter.HdrBadge("HLG HDR"));
            Assert.Equal("", ValueFormatter.HdrBadge("HLG"));

            // The cases sit on each side of the width steps 3400, 2400, 1800 and 1200. A height of
            // 1440 gives 1440p at width 3399, but a height of 720 does not lift 1199 × 720 above
            // SD.
            Assert.Equal("4K", ValueFormatter.ResolutionBadge("3400", "1440"));
            Assert.Equal("1440p", ValueFormatter.ResolutionBadge("3399", "1440"));
            Assert.Equal("1080p", ValueFormatter.ResolutionBadge("2399", "800"));
            Assert.Equal("720p", ValueFormatter.ResolutionBadge("1799", "720"));
            Assert.Equal("SD", ValueFormatter.ResolutionBadge("1199", "720"));
            Assert.Equal("", ValueFormatter.ResolutionBadge("", "720"));

            // A known code gets a name added with its original case kept. A region-tagged code is
            // returned unchanged.
            Assert.Equal("英语 · EN", ValueFormatter.Language("EN"));
            Assert.Equal("en-US", ValueFormatter.Language("en-US"));
            // The alias is appended only when the text does not already contain it.
            Assert.Equal("HEVC Main / H.265", ValueFormatter.CodecWithAlias("HEVC Main", "HEVC", null));
            Assert.Equal("H.264 High", ValueFormatter.CodecWithAlias("H.264 High", "H.264", null));
            // With empty format text, the XVID codec ID decides the name.
            Assert.Equal("XviD", ValueFormatter.CodecWithAlias("", "MPEG-4 Visual", "XVID"));
            Assert.Equal("", ValueFormatter.CodecAlias("Unknown", null));
        }

        [Fact]
        public void CodecNotesPreferDivXAndXviDCodecIds()
        {
            // A DivX or XviD codec ID outranks the format name. The format is trimmed before it is
            // matched.
            Assert.StartsWith("DivX：", FieldNotes.CodecNote("AVC", "divx3"));
            Assert.StartsWith("XviD：", FieldNotes.CodecNote("MPEG-4 Visual", "XVID"));
            Assert.StartsWith("H.264：", FieldNotes.CodecNote(" AVC ", "avc1"));
            Assert.Equal("", FieldNotes.CodecNote("Unknown", null));
        }

        [Fact]
        public void SummaryLayouts()
        {
            var report = Report(Path.Combine("x", "movie.mp4"),
                Fields("FileSize", "1572864", "Duration", "90061.5", "Format", "MPEG-4", "Format_Profile", "Base Media", "OverallBitRate", "1500000"),
                Fields("Format", "AVC", "Format_Profile", "High", "Format_Level", "4.1", "Width", "1920", "Height", "1080",
                    "FrameRate", "23.976", "BitRate", "1000000", "BitDepth", "10", "ChromaSubsampling", "4:2:0",
                    "ScanType", "Progressive", "Language", "en"),
                Fields("Format", "AAC", "Format_AdditionalFeatures", "LC", "Channels", "6", "SamplingRate", "48000",
                    "BitRate", "128000", "Language", "ja"),
                Fields("Language", "en"));
            // Line endings are normalized first, so the expected text holds whether the builder
            // uses \r\n or \n.
            Assert.Equal(
                "movie.mp4\n" +
                "大小：1.50 MiB ｜ 时长：25:01:01.500\n" +
                "整体：MPEG-4 Base Media, 1.5 Mb/s\n" +
                "视频 #1：AVC High@L4.1, 1920x1080, 23.976 fps, 1.0 Mb/s, 10-bit 4:2:0, Progressive [en]\n" +
                "音频 #1：AAC LC, 6ch, 48.0 kHz, 128 kb/s [ja]",
                SummaryBuilder.Build(report).Replace("\r\n", "\n"));

            // A null name for B is shown as "—".
            var lines = CompareSummaryBuilder.Build(ComparedPair(), "a.mp4", null).Split('\n');
            Assert.Equal("对比：a.mp4 ｜ —", lines[0]);
            Assert.Equal("7 项一致 ｜ 2 项不同", lines[1]);
            Assert.Equal("帧率：A 29.970 fps ｜ B 30.000 fps（不同）", lines[4]);
            Assert.Equal("是否包含音频：A 否 ｜ B 否（相同）", lines[9]);
            // Header, counts, then one line per compare row: 2 + 9 = 11.
            Assert.Equal(11, lines.Length);
        }

        [Fact]
        public void VersionDropsBuildMetadataAndFallsBack()
        {
            // The test project sets its own informational version to 2.5.1+build7.
            Assert.Equal("2.5.1", VersionInfo.LoadFrom(typeof(RuleTests).Assembly).Version);
            // A null assembly falls back to "0.0".
            Assert.Equal("0.0", VersionInfo.LoadFrom(null).Version);
        }
    }
}
