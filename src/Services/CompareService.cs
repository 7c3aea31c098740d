/*
 * Compares two media reports property by property and produces one display row per property, plus
 * counts of matching and differing rows. Compare builds a fixed list of rows, and each row method
 * reads raw strings from the general or primary video stream of both reports. Most of these
 * methods hand the raw strings to Build, which shows a dash for a missing side and calls the
 * equality delegate only when both sides have a value. Equality goes through normalizers such as
 * Number, Integer, Fold, PrimariesKey and FormatKey, so different spellings of the same value
 * still compare equal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MediaInfoViewer.Formatting;
using MediaInfoViewer.Models;

namespace MediaInfoViewer.Services
{
    public static class CompareService
    {
        /// <summary>
        /// Invariant culture makes text such as "29.970" parse the same way on machines whose
        /// locale uses a comma as the decimal separator.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Keys are already in folded form, upper-cased with spaces removed, because FormatKey
        /// looks them up after Fold, so ordinal comparison is enough.
        /// </summary>
        private static readonly Dictionary<string, string> FormatAliases =
            new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "MPEG-4", "MP4" },
            { "MP4", "MP4" },
            { "MATROSKA", "MKV" },
            { "MKV", "MKV" }
        };

        // "—" is rendered for both a missing side and a missing value.
        private const string EmptyValue = "—";

        /// <summary>
        /// The rows are returned in the order listed here, and the different count is rows.Count
        /// minus the matches.
        /// </summary>
        public static CompareResult Compare(MediaReport a, MediaReport b)
        {
            if (a == null) throw new ArgumentNullException("a");
            if (b == null) throw new ArgumentNullException("b");

            var rows = new List<CompareRow>
            {
                Duration(a, b),
                Resolution(a, b),
                FrameRate(a, b),
                BitRate(a, b),
                ColorSpace(a, b),
                BitDepth(a, b),
                ColorPrimaries(a, b),
                HasAudio(a, b),
                ContainerFormat(a, b)
            };

            // A row with a missing side is never Equal, so it lands in the different count; for
            // example, nine rows with seven matches give 7 and 2.
            int same = 0;
            foreach (CompareRow row in rows)
            {
                if (row.Equal) same++;
            }

            return new CompareResult(rows, same, rows.Count - same);
        }

        /// <summary>
        /// Durations are compared as numbers, so "5000" and "5000.0" match even though their text
        /// differs.
        /// </summary>
        private static CompareRow Duration(MediaReport a, MediaReport b)
        {
            return Build(
                "时长",
                GeneralField(a, "Duration"),
                GeneralField(b, "Duration"),
                v => OrDash(ValueFormatter.Duration(v)),
                (x, y) => Number(x) == Number(y));
        }

        private static CompareRow Resolution(MediaReport a, MediaReport b)
        {
            string aw = VideoField(a, "Width");
            string ah = VideoField(a, "Height");
            string bw = VideoField(b, "Width");
            string bh = VideoField(b, "Height");

            // A side missing either width or height is shown as a dash and can never match, for
            // example a width of "1920" with no height.
            bool missingA = Missing(aw) || Missing(ah);
            bool missingB = Missing(bw) || Missing(bh);

            string displayA = missingA ? EmptyValue : ValueFormatter.Resolution(aw, ah);
            string displayB = missingB ? EmptyValue : ValueFormatter.Resolution(bw, bh);

            // Width and height must both agree, so 1920x1080 against 1920x800 is a difference.
            bool equal = !missingA && !missingB &&
                Integer(aw) == Integer(bw) && Integer(ah) == Integer(bh);

            return new CompareRow("分辨率", displayA, displayB, equal, missingA, missingB);
        }

        private static CompareRow FrameRate(MediaReport a, MediaReport b)
        {
            // The FrameRate text is preferred, and only when it is missing is the Num/Den pair
            // turned into a fraction such as "30000/1001".
            string fpsA = FpsRaw(VideoField(a, "FrameRate"),
                Fraction(a, "FrameRate_Num", "FrameRate_Den"));
            string fpsB = FpsRaw(VideoField(b, "FrameRate"),
                Fraction(b, "FrameRate_Num", "FrameRate_Den"));

            bool missingA = Missing(fpsA);
            bool missingB = Missing(fpsB);

            string displayA = missingA ? EmptyValue : FpsDisplay(fpsA);
            string displayB = missingB ? EmptyValue : FpsDisplay(fpsB);

            // Values are compared exactly after parsing: "30000/1001" becomes 29.97002997…, which
            // does not equal a side whose text is "29.970", even though both display as "29.970
            // fps".
            bool equal = !missingA && !missingB && Number(fpsA) == Number(fpsB);
            return new CompareRow("帧率", displayA, displayB, equal, missingA, missingB);
        }

        private static CompareRow BitRate(MediaReport a, MediaReport b)
        {
            return Build(
                "码率",
                VideoField(a, "BitRate"),
                VideoField(b, "BitRate"),
                v => OrDash(ValueFormatter.BitRate(v)),
                (x, y) => Integer(x) == Integer(y));
        }

        private static CompareRow ColorSpace(MediaReport a, MediaReport b)
        {
            // Colour space and chroma subsampling are joined into one value, for example "YUV ·
            // 4:2:0", and that joined value is compared after Fold.
            string rawA = Join(VideoField(a, "ColorSpace"), VideoField(a, "ChromaSubsampling"));
            string rawB = Join(VideoField(b, "ColorSpace"), VideoField(b, "ChromaSubsampling"));
            return Build(
                "色彩空间",
                rawA,
                rawB,
                v => OrDash(v),
                (x, y) => Fold(x) == Fold(y));
        }

        private static CompareRow BitDepth(MediaReport a, MediaReport b)
        {
            return Build(
                "色深",
                VideoField(a, "BitDepth"),
                VideoField(b, "BitDepth"),
                v => OrDash(v + " bits"),
                (x, y) => Integer(x) == Integer(y));
        }

        private static CompareRow ColorPrimaries(MediaReport a, MediaReport b)
        {
            string rawA = VideoField(a, "colour_primaries");
            string rawB = VideoField(b, "colour_primaries");
            // Primaries are matched through PrimariesKey, so "BT.709" on one side and "709" on the
            // other count as identical.
            return Build(
                "色域",
                rawA,
                rawB,
                v => OrDash(v),
                (x, y) => PrimariesKey(x) == PrimariesKey(y));
        }

        private static CompareRow HasAudio(MediaReport a, MediaReport b)
        {
            // The audio row always has a value on both sides, so it is never marked missing, and
            // two files without audio count as identical.
            bool hasA = a.Audio.Count > 0;
            bool hasB = b.Audio.Count > 0;
            string displayA = hasA ? "是" : "否";
            string displayB = hasB ? "是" : "否";
            return new CompareRow("是否包含音频", displayA, displayB, hasA == hasB, false, false);
        }

        private static CompareRow ContainerFormat(MediaReport a, MediaReport b)
        {
            // Container formats are matched through FormatKey, so "MPEG-4" and "MP4" are treated
            // as the same format.
            return Build(
                "整体格式",
                GeneralField(a, "Format"),
                GeneralField(b, "Format"),
                v => OrDash(v),
                (x, y) => FormatKey(x) == FormatKey(y));
        }

        // A row is only "identical" when both sides carry a value and those values agree.
        // Two missing values must not be counted as a match.
        private static CompareRow Build(
            string label,
            string rawA,
            string rawB,
            Func<string, string> display,
            Func<string, string, bool> equal)
        {
            bool missingA = Missing(rawA);
            bool missingB = Missing(rawB);
            string displayA = missingA ? EmptyValue : display(rawA);
            string displayB = missingB ? EmptyValue : display(rawB);
            // The equality delegate only ever receives non-empty strings, so normalizers such as
            // Fold can call string methods without null checks.
            bool same = !missingA && !missingB && equal(rawA, rawB);
            return new CompareRow(label, displayA, displayB, same, missingA, missingB);
        }

        private static string GeneralField(MediaReport report, string key)
        {
            // A report without a general stream yields null, which Build treats as a missing
            // value.
            StreamInfo general = report.Primary;
            return general == null ? null : general.Get(key);
        }

        private static string VideoField(MediaReport report, string key)
        {
            // Video rows read from PrimaryVideo only; when it is null, every video-based row is
            // missing on that side.
            StreamInfo video = report.PrimaryVideo;
            return video == null ? null : video.Get(key);
        }

        // Builds a "num/den" frame rate, used only when FrameRate itself is missing.
        private static string Fraction(MediaReport report, string numKey, string denKey)
        {
            string num = VideoField(report, numKey);
            string den = VideoField(report, denKey);
            if (Missing(num) || Missing(den)) return null;

            long n;
            long d;
            // Both parts must parse as whole numbers and the denominator must not be zero: "30000"
            // and "1001" give "30000/1001", while "25" and "0" give null.
            if (!long.TryParse(num, NumberStyles.Integer, Inv, out n)) return null;
            if (!long.TryParse(den, NumberStyles.Integer, Inv, out d)) return null;
            if (d == 0) return null;
            return n + "/" + d;
        }

        private static string FpsRaw(string fps, string fraction)
        {
            return Missing(fps) ? fraction : fps;
        }

        private static string FpsDisplay(string raw)
        {
            // Raw values reaching here are non-empty, but one that fails to parse is shown as
            // "0.000 fps" instead of a dash.
            double value = Number(raw) ?? 0;
            return value.ToString("0.000", Inv) + " fps";
        }

        // Parses either a plain number or a "num/den" fraction into one comparable value.
        private static double? Number(string text)
        {
            if (Missing(text)) return null;

            // A slash means "num/den", so "30000/1001" gives about 29.97; more than one slash, a
            // part that does not parse, or a zero denominator gives null.
            if (text.IndexOf('/') >= 0)
            {
                var parts = text.Split('/');
                if (parts.Length != 2) return null;
                double n;
                double d;
                if (!double.TryParse(parts[0], NumberStyles.Float, Inv, out n)) return null;
                if (!double.TryParse(parts[1], NumberStyles.Float, Inv, out d)) return null;
                if (d == 0) return null;
                return n / d;
            }

            double value;
            return double.TryParse(text, NumberStyles.Float, Inv, out value) ? (double?)value : null;
        }

        private static long? Integer(string text)
        {
            if (Missing(text)) return null;
            long value;
            // Only whole-number text parses: "1920" gives 1920, while "8.5" gives null.
            return long.TryParse(text, NumberStyles.Integer, Inv, out value) ? (long?)value : null;
        }

        // Upper-cases, drops spaces and maps YCbCr to YUV so "Yuv 4:2:0" and "YUV4:2:0" match.
        private static string Fold(string value)
        {
            // Upper-casing runs before the replacement, so any casing of YCbCr is mapped to YUV.
            return value.Trim().ToUpperInvariant().Replace(" ", "").Replace("YCBCR", "YUV");
        }

        // Trims the BT. prefix so "BT.709" and "709" match.
        private static string PrimariesKey(string value)
        {
            string folded = Fold(value);
            // "BT." is checked before "BT" so that "BT.2020" becomes "2020" and not ".2020".
            if (folded.StartsWith("BT.")) return folded.Substring(3);
            if (folded.StartsWith("BT")) return folded.Substring(2);
            return folded;
        }

        // Files tend to record the same family under several names, and a fairer diff
        // has them group together — MP4 and MPEG-4 are the canonical example.
        private static string FormatKey(string value)
        {
            string folded = Fold(value);
            string alias;
            // A format with no alias falls back to its folded text, so "AVI" still matches "avi".
            return FormatAliases.TryGetValue(folded, out alias) ? alias : folded;
        }

        private static string OrDash(string value)
        {
            // Display delegates pass formatter output through here, so a formatter that returns
            // null or empty still shows the dash.
            return Missing(value) ? EmptyValue : value;
        }

        private static string Join(string first, string second)
        {
            // With one part missing the other is returned on its own; with both missing the result
            // is null, so Build marks that side missing.
            if (Missing(first)) return second;
            if (Missing(second)) return first;
            return first + " · " + second;
        }

        private static bool Missing(string value)
        {
            // Null and empty both count as missing, but text made only of whitespace counts as
            // present.
            return string.IsNullOrEmpty(value);
        }
    }
}
