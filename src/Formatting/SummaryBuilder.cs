/*
 * Builds a plain-text summary of a MediaReport in this order: the file name, a size and duration
 * line, an overall line from the first General stream, then one line per video, audio and text
 * stream. Each line collects its non-empty pieces through Add. Line drops a section entirely when
 * nothing was collected, so missing fields leave no empty labels behind. Most numeric values pass
 * through ValueFormatter, which returns empty strings for input it cannot parse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MediaInfoViewer.Models;

namespace MediaInfoViewer.Formatting
{
    /// <summary>根据一份 MediaReport 汇总关键参数。纯函数，无副作用，便于测试。</summary>
    public static class SummaryBuilder
    {
        public static string Build(MediaReport report)
        {
            if (report == null) return "";
            var sb = new StringBuilder();
            // Only the first General entry is used. When there is none, the size, duration and
            // overall lines are all skipped.
            var general = report.General.FirstOrDefault();

            sb.AppendLine(System.IO.Path.GetFileName(report.FilePath));

            var meta = new List<string>();
            var fileSize = general != null ? ValueFormatter.FileSize(general.Get("FileSize")) : "";
            var duration = general != null ? ValueFormatter.Duration(general.Get("Duration")) : "";
            if (fileSize.Length > 0) meta.Add("大小：" + fileSize);
            if (duration.Length > 0) meta.Add("时长：" + duration);
            // The meta line is written only when size or duration produced text, and its parts are
            // joined with a full-width bar.
            if (meta.Count > 0) sb.AppendLine(string.Join(" ｜ ", meta));

            if (general != null)
            {
                var overall = new List<string>();
                Add(overall, Join(general.Get("Format"), general.Get("Format_Profile")));
                Add(overall, ValueFormatter.BitRate(general.Get("OverallBitRate")));
                Line(sb, "整体", overall, null);
            }

            foreach (var v in report.Video)
                Line(sb, "视频 #" + v.Index, VideoParts(v), v.Get("Language"));
            foreach (var a in report.Audio)
                Line(sb, "音频 #" + a.Index, AudioParts(a), a.Get("Language"));
            foreach (var t in report.Text)
                Line(sb, "字幕 #" + t.Index, TextParts(t), t.Get("Language"));

            // Line ends every stream line with '\n'; TrimEnd removes the trailing one so the text
            // stops on its last line.
            return sb.ToString().TrimEnd('\n');
        }

        private static List<string> VideoParts(StreamInfo stream)
        {
            var parts = new List<string>();
            Add(parts, Codec(stream));
            Add(parts, CompactResolution(stream.Get("Width"), stream.Get("Height")));
            Add(parts, ValueFormatter.FrameRate(stream.Get("FrameRate")));
            Add(parts, ValueFormatter.BitRate(stream.Get("BitRate")));
            Add(parts, VideoDepthAndChroma(stream));
            Add(parts, stream.Get("ScanType"));
            return parts;
        }

        private static List<string> AudioParts(StreamInfo stream)
        {
            var parts = new List<string>();
            Add(parts, Join(stream.Get("Format"), stream.Get("Format_AdditionalFeatures")));
            // The channel count is shown raw with a "ch" suffix, so "6" becomes "6ch". When the
            // count is empty, null is passed and Add skips it.
            Add(parts, string.IsNullOrEmpty(stream.Get("Channels")) ? null : stream.Get("Channels") + "ch");
            Add(parts, ValueFormatter.SampleRate(stream.Get("SamplingRate")));
            Add(parts, ValueFormatter.BitRate(stream.Get("BitRate")));
            return parts;
        }

        private static List<string> TextParts(StreamInfo stream)
        {
            var parts = new List<string>();
            Add(parts, stream.Get("Format"));
            Add(parts, stream.Get("CodecID"));
            return parts;
        }

        private static string Codec(StreamInfo stream)
        {
            var codec = Join(stream.Get("Format"), stream.Get("Format_Profile"));
            var level = stream.Get("Format_Level");
            return string.IsNullOrEmpty(level) ? codec : codec + "@L" + level;
        }

        private static string VideoDepthAndChroma(StreamInfo stream)
        {
            var depth = ValueFormatter.BitDepthBadge(stream.Get("BitDepth"));
            var chroma = stream.Get("ChromaSubsampling");
            // Produces text such as "10-bit 4:2:0". With neither part present it returns null or
            // an empty chroma string, and Add ignores both.
            if (depth.Length > 0 && chroma != null) return depth + " " + chroma;
            if (depth.Length > 0) return depth;
            return chroma;
        }

        private static string CompactResolution(string width, string height)
        {
            if (string.IsNullOrEmpty(width) || string.IsNullOrEmpty(height)) return null;
            return width + "x" + height;
        }

        private static void Line(StringBuilder sb, string prefix, List<string> parts, string language)
        {
            // A section with no parts writes nothing, not even its prefix.
            if (parts.Count == 0) return;
            sb.Append(prefix).Append("：").Append(string.Join(", ", parts));
            // The language code is appended raw in brackets and is not translated through
            // ValueFormatter.Language.
            if (!string.IsNullOrEmpty(language)) sb.Append(" [").Append(language).Append("]");
            sb.Append('\n');
        }

        private static void Add(List<string> parts, string value)
        {
            if (!string.IsNullOrEmpty(value)) parts.Add(value);
        }

        private static string Join(string first, string second)
        {
            // If one side is missing, the other is returned unchanged; if both are missing, the
            // result is null or empty, which Add skips.
            if (string.IsNullOrEmpty(first)) return second;
            if (string.IsNullOrEmpty(second)) return first;
            return first + " " + second;
        }
    }
}
