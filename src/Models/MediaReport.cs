/*
 * Immutable model of one file's media analysis. StreamInfo wraps a string-keyed field table for a
 * single stream, and MediaReport groups these streams into general, video, audio, text and menu
 * lists. It also carries a media flag and a chapter count.
 */
using System.Collections.Generic;
using System.Linq;

namespace MediaInfoViewer.Models
{
    public sealed class StreamInfo
    {
        private readonly Dictionary<string, string> _fields;

        public StreamInfo(string kind, int index, Dictionary<string, string> fields)
        {
            Kind = kind;
            Index = index;
            // A null table becomes empty. Any other table is kept as passed, not copied, so
            // changes the caller makes to it show through Fields and Get.
            _fields = fields ?? new Dictionary<string, string>();
        }

        public string Kind { get; }
        public int Index { get; }
        public IReadOnlyDictionary<string, string> Fields => _fields;

        /// <summary>
        /// Treats an empty value like a missing key: for fields {"Duration": ""}, Get("Duration")
        /// is null and Has("Duration") is false.
        /// </summary>
        public string Get(string key) =>
            _fields.TryGetValue(key, out var v) && !string.IsNullOrEmpty(v) ? v : null;

        public bool Has(string key) => Get(key) != null;
    }

    public sealed class MediaReport
    {
        public MediaReport(
            string filePath,
            IReadOnlyList<StreamInfo> general,
            IReadOnlyList<StreamInfo> video,
            IReadOnlyList<StreamInfo> audio,
            IReadOnlyList<StreamInfo> text,
            IReadOnlyList<StreamInfo> menu,
            bool isMedia,
            int chapterCount)
        {
            FilePath = filePath;
            General = general;
            Video = video;
            Audio = audio;
            Text = text;
            Menu = menu;
            IsMedia = isMedia;
            ChapterCount = chapterCount;
        }

        public string FilePath { get; }
        public IReadOnlyList<StreamInfo> General { get; }
        public IReadOnlyList<StreamInfo> Video { get; }
        public IReadOnlyList<StreamInfo> Audio { get; }
        public IReadOnlyList<StreamInfo> Text { get; }
        public IReadOnlyList<StreamInfo> Menu { get; }

        public bool IsMedia { get; }
        public int ChapterCount { get; }

        /// <summary>
        /// Each Primary property returns the first stream of its list, or null when the list is
        /// empty; the lists must be non-null, since FirstOrDefault throws on null.
        /// </summary>
        public StreamInfo Primary => General.FirstOrDefault();
        public StreamInfo PrimaryVideo => Video.FirstOrDefault();
        public StreamInfo PrimaryAudio => Audio.FirstOrDefault();
        public StreamInfo PrimaryText => Text.FirstOrDefault();
    }
}
