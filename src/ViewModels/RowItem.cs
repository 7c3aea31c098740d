/*
 * Holds one label/value row for the details view, with an optional note and a key-field flag, all
 * set once in the constructor. The note is normalized to an empty string so HasNote can simply
 * test its length.
 */
namespace MediaInfoViewer.ViewModels
{
    /// <summary>详情区的一行「标签 : 值」（可选附加说明）。</summary>
    public sealed class RowItem
    {
        public RowItem(string label, string value, bool isKey) : this(label, value, null, isKey) { }

        public RowItem(string label, string value, string note, bool isKey)
        {
            Label = label;
            Value = value;
            Note = note ?? "";
            IsKey = isKey;
        }

        public string Label { get; private set; }
        public string Value { get; private set; }
        /// <summary>附加说明；未提供时为空串。</summary>
        public string Note { get; private set; }
        public bool HasNote { get { return Note.Length > 0; } }
        /// <summary>是否为关键字段。</summary>
        public bool IsKey { get; private set; }
    }
}
