/*
 * Maps MediaInfo format names to short Chinese notes on what a codec or container is and where it
 * is used. CodecNote checks the codec ID prefix first and then falls back to a case-insensitive
 * lookup in CodecNotes. ContainerNote looks only in ContainerNotes. Both return an empty string
 * when nothing matches, so callers can test the length instead of checking for null.
 */
using System;
using System.Collections.Generic;

namespace MediaInfoViewer.Formatting
{
    /// <summary>
    /// 编码与封装的人话说明：把 MediaInfo 里冷冰冰的格式名翻成「这是什么、用在哪」。
    /// 只读静态数据，不依赖任何 UI 类型。
    /// </summary>
    public static class FieldNotes
    {
        /// <summary>编码说明。优先按 CodecID 识别 DivX / XviD；其余按 Format 查表。查不到返回空串。</summary>
        public static string CodecNote(string format, string codecId)
        {
            // The codec ID takes precedence over the format lookup. A stream with format "MPEG-4
            // Visual" and codec ID "XVID" gets the XviD note, not the table entry for its format.
            if (!string.IsNullOrEmpty(codecId))
            {
                if (codecId.StartsWith("divx", StringComparison.OrdinalIgnoreCase))
                    return "DivX：MPEG-4 Part 2 的实现，AVI 时代常见";
                if (codecId.StartsWith("xvid", StringComparison.OrdinalIgnoreCase))
                    return "XviD：MPEG-4 Part 2 的开源实现，AVI 时代常见";
            }
            // A null or empty format returns early, because a null key would make TryGetValue
            // throw.
            if (string.IsNullOrEmpty(format)) return "";
            string n;
            // The format is trimmed before the lookup, so " HEVC " still finds its entry; any
            // unmatched name yields an empty string.
            return CodecNotes.TryGetValue(format.Trim(), out n) ? n : "";
        }

        /// <summary>封装（容器）说明。通过 General.Format 查表，查不到返回空串。</summary>
        public static string ContainerNote(string format)
        {
            if (string.IsNullOrEmpty(format)) return "";
            string n;
            return ContainerNotes.TryGetValue(format.Trim(), out n) ? n : "";
        }

        /// <summary>
        /// Keys are compared ordinally while ignoring case, so "avc" and "AVC" share one entry.
        /// Alias pairs such as AVC and H.264 are separate keys. Because the collection initializer
        /// calls Add, a duplicate key here would throw when the class is first used.
        /// </summary>
        private static readonly Dictionary<string, string> CodecNotes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "AVC",    "H.264：兼容性天花板，直播、MP4、监控、网页的主力编码" },
            { "H.264",  "最通用的视频编码，几乎任何播放器都能解" },
            { "HEVC",   "H.265：同画质比 H.264 省约一半码率，4K 常用，部分老设备不支持" },
            { "H.265",  "同画质比 H.264 省约一半码率，4K 常用，部分老设备不支持" },
            { "VVC",    "H.266：新一代编码，压缩更强，尚未大规模普及" },
            { "H.266",  "新一代编码，压缩更强，尚未大规模普及" },
            { "AV1",    "开源免专利费，大厂主推（YouTube / B 站），编码速度较慢" },
            { "VP9",    "Google 开源，YouTube 早期 4K 方案，正逐步被 AV1 取代" },
            { "MPEG-4 Visual", "MPEG-4 Part 2，DivX / XviD 时代编码，现在很少用" },
            { "MPEG-4 ASP",    "MPEG-4 Part 2，DivX / XviD 时代编码，现在很少用" },
            { "MPEG-2 Video",  "H.262：DVD 与标清数字电视" },
            { "MPEG-2",        "H.262：DVD 与标清数字电视" },
            { "ProRes",  "Apple 中间码 / 母版编码，剪辑工作流用，不适合分发" },
            { "DNxHR",   "Avid 中间码 / 母版编码，不适合分发" },
            { "DNxHD",   "Avid 中间码 / 母版编码，不适合分发" },
            { "CineForm", "小波压缩中间码，后期工作流用" },
            { "FFV1",    "无损归档编码" },

            { "AAC",     "MP4 / 直播标配音频，H.264 与 H.265 的默认搭配" },
            { "AAC LC",  "MP4 / 直播标配音频，H.264 与 H.265 的默认搭配" },
            { "AAC Main","MP4 / 直播标配音频，H.264 与 H.265 的默认搭配" },
            { "AAC HE-AAC v1", "低码率版本的 AAC，网络直播与电台常用" },
            { "AAC HE-AAC v2", "极低码率版本的 AAC，网络直播与电台常用" },
            { "MPEG-1 Audio Layer 3", "MP3：老牌编码，兼容性极强" },
            { "MP3",     "老牌音频编码，兼容性极强" },
            { "AC-3",    "Dolby Digital：杜比 5.1，MKV 与电影常见" },
            { "E-AC-3",  "Dolby Digital Plus：流媒体与蓝光" },
            { "AC-4",    "Dolby AC-4：新一代对象音频，流媒体与广播" },
            { "DTS",     "影院与蓝光多声道，常见于片源收藏" },
            { "DTS X",   "DTS 沉浸式三维声" },
            { "Opus",    "开源低延迟，直播、语音、WebRTC 首选" },
            { "FLAC",    "无损压缩音频" },
            { "ALAC",    "Apple 无损音频，常见于 .m4a" },
            { "PCM",     "未压缩原始音频，一般由 WAV / AVI 封装" },
            { "TrueHD",  "Dolby 无损音轨，蓝光原盘" },

            { "SubRip",  "SRT 文本字幕，兼容性最好" },
            { "SSA",     "ASS / SSA 富文本字幕，可带样式与定位" },
            { "SSA/RS",  "ASS / SSA 富文本字幕，可带样式与定位" },
            { "PGS",     "蓝光位图字幕，不可改样式" },
            { "VOB",     "DVD 位图字幕" },
            { "DVD Subtitle", "DVD 位图字幕" },
            { "WebVTT",  "网页字幕，VTT 文本" },
            { "EIA-608", "北美电视隐藏字幕（CEA-608）" },
            { "EIA-708", "北美电视隐藏字幕（CEA-708）" },
        };

        /// <summary>
        /// ContainerNote looks this table up with the same trimming and case rules. The keys are
        /// container format names, not file extensions, so ".mp4" finds nothing.
        /// </summary>
        private static readonly Dictionary<string, string> ContainerNotes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "MPEG-4",      "即 .mp4 封装：兼容性最好，网页 / 手机 / 播放器通用，常配 avc1、hvc1 + AAC" },
            { "Matroska",    "即 .mkv：万能封装，多音轨多字幕首选，几乎支持所有编码" },
            { "QuickTime",   "即 .mov：苹果生态与影视后期，常配 AVC / HEVC / ProRes" },
            { "MPEG-TS",     "即 .ts：直播与电视流（HLS、RTSP），抗丢包" },
            { "MPEG-TS/PS",  "传输流 / 节目流封装，抗丢包，广电与采集常见" },
            { "Flash Video", "即 .flv：老直播方案，正在淘汰" },
            { "WebM",        "即 .webm：网页开源封装，VP9 / AV1 + Opus" },
            { "Audio Layer 3", "即 .mp3：纯音频封装" },
            { "MPEG Audio",    "纯音频封装（MP1 / MP2）" },
            { "MPEG-4 Audio",  "即 .m4a：纯音频封装，多为 AAC / ALAC" },
            { "AVI",         "即 .avi：老旧封装，多为 MPEG-4 ASP 等老编码，不推荐交付" },
            { "RIFF",        "即 .wav 一类的 RIFF 容器，多装 PCM 无损音频" },
            { "FLAC",        "无损音频封装" },
            { "Ogg",         "开源容器，多装 Opus / Vorbis" },
            { "Blu-ray",     "蓝光原盘结构（BDMV / MPLS）" },
            { "DV",          "数字视频磁带容器" },
        };
    }
}
