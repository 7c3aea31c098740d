/*
 * Turns MediaInfo's JSON for a file into a MediaReport wrapped in a ReportResult, or into a
 * failure that carries an error kind and a message. Parse checks the file and the JSON root, then
 * ReadTracks walks the track list. Flatten turns each track's nested objects and arrays into flat
 * string fields, and the tracks are then split by their type. A report is marked as media when it
 * has a General track with a Format, or any video, audio or text track, and the chapter count
 * comes from the first Menu track.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using MediaInfoViewer.Models;

namespace MediaInfoViewer.Services
{
    /// <summary>
    /// Turns MediaInfo's JSON into the typed report this app shows.
    ///
    /// Shape: {"media":{"@ref":"...","track":[General, Video, Audio...]}}. Every value
    /// arrives as a string, every track is an object, and the track list can come back
    /// as a bare object when there is only one.
    ///
    /// It spawns no process, so it can be tested against any sample without
    /// running MediaInfo.exe.
    /// </summary>
    public static class JsonReportParser
    {
        public static ReportResult Parse(string filePath, string json)
        {
            // The file must still exist at parse time; otherwise the result is FileNotFound even
            // when valid JSON was supplied.
            if (!System.IO.File.Exists(filePath))
            {
                return ReportResult.Fail(ReportError.FileNotFound, "文件不存在：" + filePath);
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                return ReportResult.Fail(ReportError.ReadFailed, "MediaInfo 没有返回任何内容");
            }

            try
            {
                // MaxJsonLength is raised to int.MaxValue so that large reports are not rejected
                // by the serializer's default length limit.
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var root = serializer.DeserializeObject(json) as Dictionary<string, object>;

                if (root == null)
                {
                    return ReportResult.Fail(ReportError.ParseError, "JSON 根节点不是对象");
                }

                object mediaObject;
                // A root without a "media" value is reported as ReadFailed, meaning MediaInfo
                // answered but could not read the file, not as ParseError.
                if (!root.TryGetValue("media", out mediaObject) || mediaObject == null)
                {
                    return ReportResult.Fail(ReportError.ReadFailed, "MediaInfo 无法读取该文件");
                }

                var media = mediaObject as Dictionary<string, object>;
                if (media == null)
                {
                    return ReportResult.Fail(ReportError.ParseError, "media 节点不是对象");
                }

                List<StreamInfo> all = ReadTracks(media);
                // Kinds are matched exactly as written, so tracks of any other type are left out
                // of the report.
                var general = all.Where(t => t.Kind == "General").ToList();
                var video = all.Where(t => t.Kind == "Video").ToList();
                var audio = all.Where(t => t.Kind == "Audio").ToList();
                var text = all.Where(t => t.Kind == "Text").ToList();
                var menu = all.Where(t => t.Kind == "Menu").ToList();

                // A recognized container General alone still counts as media.
                bool isMedia = (general.Count > 0 && general[0].Has("Format")) ||
                               video.Count > 0 || audio.Count > 0 || text.Count > 0;

                int chapters = ReadChapterCount(menu);

                return ReportResult.Success(
                    new MediaReport(filePath, general, video, audio, text, menu, isMedia, chapters));
            }
            catch (Exception ex)
            {
                // Any exception during deserialization or flattening, such as malformed JSON,
                // becomes a ParseError that carries the exception message.
                return ReportResult.Fail(ReportError.ParseError, ex.Message);
            }
        }

        private static List<StreamInfo> ReadTracks(Dictionary<string, object> media)
        {
            var result = new List<StreamInfo>();

            object trackObject;
            if (!media.TryGetValue("track", out trackObject) || trackObject == null)
            {
                return result;
            }

            // A lone track decodes as a dictionary rather than a one-element array.
            object[] tracks = trackObject as object[];
            // A track value that is neither an array nor an object yields no tracks at all.
            if (tracks == null)
            {
                var single = trackObject as Dictionary<string, object>;
                tracks = single != null ? new object[] { single } : new object[0];
            }

            var ordinals = new Dictionary<string, int>();

            foreach (object raw in tracks)
            {
                var track = raw as Dictionary<string, object>;
                if (track == null) continue;

                // A track without "@type" is counted as General.
                string kind = GetString(track, "@type") ?? "General";

                int ordinal;
                // Ordinals are counted per kind starting at 1, so tracks General, Video, Audio,
                // Audio get 1, 1, 1 and 2; TryGetValue leaves 0 for a kind not seen before.
                ordinals.TryGetValue(kind, out ordinal);
                ordinal++;
                ordinals[kind] = ordinal;

                var fields = new Dictionary<string, string>();
                Flatten(track, null, fields);

                result.Add(new StreamInfo(kind, ordinal, fields));
            }

            return result;
        }

        private static void Flatten(Dictionary<string, object> source, string prefix, Dictionary<string, string> target)
        {
            foreach (var entry in source)
            {
                // "@type" is skipped at every nesting level because the kind is stored separately
                // on StreamInfo.
                if (entry.Key == "@type") continue;

                // Nested keys are joined with an underscore, so {"extra":{"Foo":"x"}} becomes the
                // field "extra_Foo" with value "x".
                string key = prefix == null ? entry.Key : prefix + "_" + entry.Key;

                var nested = entry.Value as Dictionary<string, object>;
                if (nested != null)
                {
                    Flatten(nested, key, target);
                    continue;
                }

                var list = entry.Value as IEnumerable;
                // Strings are IEnumerable too, so they are excluded here to keep text from being
                // split into characters.
                if (list != null && !(entry.Value is string))
                {
                    var items = new List<string>();
                    foreach (object item in list)
                    {
                        if (item == null) continue;
                        var map = item as Dictionary<string, object>;
                        // An object item contributes its values joined with ", ", and any other
                        // item contributes its invariant text; the items are then joined with " /
                        // ", and an array with no non-null items adds no field.
                        items.Add(map != null
                            ? string.Join(", ", map.Values.Select(v => v == null ? "" : v.ToString()))
                            : Convert.ToString(item, CultureInfo.InvariantCulture));
                    }
                    if (items.Count > 0)
                    {
                        target[key] = string.Join(" / ", items);
                    }
                    continue;
                }

                var value = Convert.ToString(entry.Value, CultureInfo.InvariantCulture);
                // Empty values are left out, so such a field is absent from the map rather than
                // stored as an empty string.
                if (!string.IsNullOrEmpty(value))
                {
                    target[key] = value;
                }
            }
        }

        private static string GetString(Dictionary<string, object> map, string key)
        {
            object value;
            return map.TryGetValue(key, out value) && value != null
                ? Convert.ToString(value, CultureInfo.InvariantCulture)
                : null;
        }

        private static int ReadChapterCount(IReadOnlyList<StreamInfo> menu)
        {
            var first = menu.FirstOrDefault();
            if (first == null) return 0;

            int begin;
            int end;
            // The chapter count is End minus Begin from the first Menu track, so Begin "10" and
            // End "15" give 5; missing, unparsable or non-increasing values give 0.
            if (int.TryParse(first.Get("Chapters_Pos_Begin"), out begin) &&
                int.TryParse(first.Get("Chapters_Pos_End"), out end) && end > begin)
            {
                return end - begin;
            }
            return 0;
        }
    }
}
