/*
 * Turns a CompareResult into plain text: a header naming both sides, a line counting matching and
 * differing items, then one line per row that shows the A and B values and marks whether they
 * match.
 */
using System.Text;
using MediaInfoViewer.Models;

namespace MediaInfoViewer.Formatting
{
    /// <summary>
    /// 把对比结果摘成纯文本。和 <see cref="SummaryBuilder"/> 一样无副作用。
    /// </summary>
    public static class CompareSummaryBuilder
    {
        public static string Build(CompareResult result, string nameA, string nameB)
        {
            if (result == null) return "";

            var sb = new StringBuilder();
            // A null or empty name is shown as a dash, so neither side of the header is ever
            // blank.
            var a = string.IsNullOrEmpty(nameA) ? "—" : nameA;
            var b = string.IsNullOrEmpty(nameB) ? "—" : nameB;
            sb.Append("对比：").Append(a).Append(" ｜ ").Append(b).Append('\n');
            sb.Append(result.SameCount).Append(" 项一致 ｜ ").Append(result.DiffCount).Append(" 项不同");

            foreach (var row in result.Rows)
            {
                sb.Append('\n').Append(row.Label).Append("：")
                  .Append("A ").Append(row.ValueA).Append(" ｜ ")
                  .Append("B ").Append(row.ValueB)
                  .Append(row.Equal ? "（相同）" : "（不同）");
            }
            return sb.ToString();
        }
    }
}
