/*
 * Converts raw MediaInfo values, mostly numeric strings, into display text. Most numeric methods
 * parse through TryNumber with the invariant culture. They return an empty string for blank,
 * unparseable or out-of-range input, so callers test for empty instead of catching errors.
 * Language names and codec aliases come from case-insensitive tables, and CodecWithAlias builds on
 * CodecAlias so it does not repeat an alias already present in a label.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MediaInfoViewer.Formatting
{
    /// <summary>
    /// 把 MediaInfo --Output=JSON 的原始值换算成人类可读的形式。
    /// 纯函数，无副作用，便于单元测试。数字统一用 InvariantCulture（小数点为 '.'）。
    /// </summary>
    public static class ValueFormatter
    {
        /// <summary>
        /// Every parse and ToString here uses this culture, so "23.976" reads and prints with a '.'
        /// decimal point whatever the machine's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // 语言代码 → 中文名；查不到时原样显示代码。
        private static readonly Dictionary<string, string> Languages =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "zh", "中文" }, { "en", "英语" }, { "ja", "日语" }, { "ko", "韩语" },
            { "fr", "法语" }, { "de", "德语" }, { "es", "西班牙语" }, { "ru", "俄语" },
            { "it", "意大利语" }, { "pt", "葡萄牙语" }, { "th", "泰语" }, { "vi", "越南语" },
            { "ar", "阿拉伯语" }, { "hi", "印地语" }, { "und", "未定" },
            { "nl", "荷兰语" }, { "pl", "波兰语" }, { "sv", "瑞典语" }, { "no", "挪威语" },
            { "da", "丹麦语" }, { "fi", "芬兰语" }, { "cs", "捷克语" }, { "el", "希腊语" },
            { "he", "希伯来语" }, { "tr", "土耳其语" }, { "hu", "匈牙利语" }, { "ro", "罗马尼亚语" },
            { "uk", "乌克兰语" }, { "id", "印尼语" }, { "ms", "马来语" }, { "fa", "波斯语" },
            { "bn", "孟加拉语" }, { "ta", "泰米尔语" }, { "te", "泰卢固语" }, { "ca", "加泰罗尼亚语" },
            { "sr", "塞尔维亚语" }, { "hr", "克罗地亚语" }, { "sk", "斯洛伐克语" }, { "sl", "斯洛文尼亚语" },
            { "bg", "保加利亚语" }, { "lt", "立陶宛语" }, { "lv", "拉脱维亚语" }, { "et", "爱沙尼亚语" },
            { "is", "冰岛语" }, { "ga", "爱尔兰语" }, { "cy", "威尔士语" }, { "eu", "巴斯克语" },
            { "gl", "加利西亚语" }, { "af", "南非荷兰语" }, { "sw", "斯瓦希里语" }, { "fil", "菲律宾语" },
            { "km", "高棉语" }, { "lo", "老挝语" }, { "my", "缅甸语" }, { "ne", "尼泊尔语" },
            { "si", "僧伽罗语" }, { "ur", "乌尔都语" }, { "az", "阿塞拜疆语" }, { "kk", "哈萨克语" },
            { "uz", "乌兹别克语" }, { "hy", "亚美尼亚语" }, { "ka", "格鲁吉亚语" }, { "mn", "蒙古语" },
        };

        // 编码常用别名：AVC 是 H.264，HEVC 是 H.265。
        private static readonly Dictionary<string, string> CodecAliases =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "AVC", "H.264" }, { "H.264", "H.264" },
            { "HEVC", "H.265" }, { "H.265", "H.265" },
            { "VVC", "H.266" }, { "H.266", "H.266" },
            { "MPEG-2 Video", "H.262" }, { "MPEG-2", "H.262" },
            { "MPEG-4 Visual", "MPEG-4 Part 2" }, { "MPEG-4 ASP", "MPEG-4 Part 2" },
            { "AC-3", "Dolby Digital" }, { "E-AC-3", "Dolby Digital Plus" },
        };

        // ---------- 码率 ----------
        public static string BitRate(string bps)
        {
            double v;
            // Zero, negative and unparseable rates give an empty string. The steps are decimal
            // (base 1000), so 4500000 becomes "4.5 Mb/s" and 128000 becomes "128 kb/s".
            if (!TryNumber(bps, out v) || v <= 0) return "";
            if (v >= 1e9) return (v / 1e9).ToString("0.00", Inv) + " Gb/s";
            if (v >= 1e6) return (v / 1e6).ToString("0.0", Inv) + " Mb/s";
            if (v >= 1e3) return (v / 1e3).ToString("0", Inv) + " kb/s";
            return v.ToString("0", Inv) + " b/s";
        }

        // ---------- 文件大小（二进制前缀，与 Windows 文件「大小」列一致）----------
        public static string FileSize(string bytes)
        {
            double v;
            if (!TryNumber(bytes, out v) || v <= 0) return "";
            // The steps are binary (base 1024), so 1572864 bytes prints "1.50 MiB". Below 1024 the
            // raw byte count is shown.
            if (v >= 1073741824d) return (v / 1073741824d).ToString("0.00", Inv) + " GiB";
            if (v >= 1048576d) return (v / 1048576d).ToString("0.00", Inv) + " MiB";
            if (v >= 1024d) return (v / 1024d).ToString("0.0", Inv) + " KiB";
            return v.ToString("0", Inv) + " B";
        }

        // ---------- 时长 ----------
        public static string Duration(string seconds)
        {
            double v;
            // Unlike the other formatters, zero is accepted here and gives "00:00:00.000".
            if (!TryNumber(seconds, out v) || v < 0) return "";
            var ts = TimeSpan.FromSeconds(v);
            // Hours come from TotalHours so they keep counting past a day; 90061.5 seconds prints
            // "25:01:01.500".
            var hh = (int)ts.TotalHours;
            return string.Format(Inv, "{0:00}:{1:00}:{2:00}.{3:000}", hh, ts.Minutes, ts.Seconds, ts.Milliseconds);
        }

        // ---------- 采样率 ----------
        public static string SampleRate(string hz)
        {
            double v;
            if (!TryNumber(hz, out v) || v <= 0) return "";
            // 48000 prints "48.0 kHz" and 44100 prints "44.1 kHz"; values under 1000 stay in Hz.
            if (v >= 1000) return (v / 1000d).ToString("0.0", Inv) + " kHz";
            return v.ToString("0", Inv) + " Hz";
        }

        // ---------- 声道 ----------
        public static string Channels(string count, string layout)
        {
            // With no count, the layout alone is returned, or empty if it is null. With both, "6"
            // and "L R C" give "6ch · L R C".
            if (string.IsNullOrEmpty(count)) return layout ?? "";
            return string.IsNullOrEmpty(layout)
                ? count + "ch"
                : count + "ch · " + layout;
        }

        // ---------- 帧率 ----------
        public static string FrameRate(string fps)
        {
            double v;
            if (!TryNumber(fps, out v) || v <= 0) return "";
            // The output always has three decimals, so 25 prints "25.000 fps".
            return v.ToString("0.000", Inv) + " fps";
        }

        // ---------- 语言 ----------
        public static string Language(string code)
        {
            if (string.IsNullOrEmpty(code)) return "";
            string name;
            // A known code shows as name plus code, so "ja" becomes "日语 · ja"; unknown codes come
            // back unchanged. The lookup ignores case but does not trim or strip a region, so
            // "en-US" is returned as is.
            return Languages.TryGetValue(code, out name) ? name + " · " + code : code;
        }

        // ---------- 分辨率 ----------
        public static string Resolution(string width, string height)
        {
            if (string.IsNullOrEmpty(width) || string.IsNullOrEmpty(height)) return "";
            return width + " × " + height;
        }

        public static string ResolutionBadge(string width, string height)
        {
            double w;
            // Only the width is used, so a 1920x800 frame still counts as "1080p", 3840 gives "4K"
            // and 1280 gives "720p".
            if (!TryNumber(width, out w) || w <= 0) return "";
            if (w >= 3400) return "4K";
            if (w >= 2400) return "1440p";
            if (w >= 1800) return "1080p";
            if (w >= 1200) return "720p";
            return "SD";
        }

        public static string HdrBadge(string hdrFormat)
        {
            if (string.IsNullOrEmpty(hdrFormat)) return "";
            // 杜比视界常伴 HDR10 兜底层，先判双格式，别被 HDR10 抢走。
            if (hdrFormat.IndexOf("Dolby Vision", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Dolby Vision";
            // HDR10+ must be tested before HDR10, because any text containing "HDR10+" also
            // contains "HDR10".
            if (hdrFormat.IndexOf("HDR10+", StringComparison.OrdinalIgnoreCase) >= 0)
                return "HDR10+";
            if (hdrFormat.IndexOf("HDR10", StringComparison.OrdinalIgnoreCase) >= 0)
                return "HDR10";
            // MediaInfo 可能只给 ST 2086（静态 HDR10 元数据）而没写 "HDR10" 字样——仍是 HDR10
            if (hdrFormat.IndexOf("SMPTE ST 2086", StringComparison.OrdinalIgnoreCase) >= 0)
                return "HDR10";
            if (hdrFormat.IndexOf("HDR", StringComparison.OrdinalIgnoreCase) >= 0)
                return "HDR";
            return "";
        }

        // ---------- 位深 ----------
        public static string BitDepthBadge(string bits)
        {
            int n;
            // Only whole numbers parse: "10" gives "10-bit", while "10.0" or zero give an empty
            // string.
            if (!int.TryParse(bits, NumberStyles.Integer, Inv, out n) || n <= 0) return "";
            return n + "-bit";
        }

        // ---------- 编码别名 ----------
        public static string CodecAlias(string format, string codecId)
        {
            // DivX and XviD are detected from the codec ID prefix before the alias table is
            // consulted, so they win over any alias of the format.
            if (!string.IsNullOrEmpty(codecId))
            {
                if (codecId.StartsWith("divx", StringComparison.OrdinalIgnoreCase))
                    return "DivX";
                if (codecId.StartsWith("xvid", StringComparison.OrdinalIgnoreCase))
                    return "XviD";
            }
            if (string.IsNullOrEmpty(format)) return "";
            string alias;
            // The lookup trims and ignores case. Formats without an alias, such as AV1, return
            // empty.
            return CodecAliases.TryGetValue(format.Trim(), out alias) ? alias : "";
        }

        public static string CodecWithAlias(string codecLabel, string format, string codecId)
        {
            var alias = CodecAlias(format, codecId);
            if (string.IsNullOrEmpty(alias)) return codecLabel;
            // The alias is skipped if the label already contains it (ignoring case). "HEVC
            // (H.265)" stays as is, while "HEVC" becomes "HEVC / H.265".
            if (!string.IsNullOrEmpty(codecLabel) &&
                codecLabel.IndexOf(alias, StringComparison.OrdinalIgnoreCase) >= 0)
                return codecLabel;
            return string.IsNullOrEmpty(codecLabel) ? alias : codecLabel + " / " + alias;
        }

        private static bool TryNumber(string text, out double value)
        {
            value = 0;
            // Blank text is rejected before parsing. NumberStyles.Float accepts signs, decimals
            // and exponents such as "1.5e6", but not thousands separators.
            if (string.IsNullOrWhiteSpace(text)) return false;
            return double.TryParse(text, NumberStyles.Float, Inv, out value);
        }

    }
}
