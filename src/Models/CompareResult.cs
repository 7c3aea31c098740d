/*
 * Immutable models for comparing two items field by field. Each CompareRow holds a label, both
 * values, and equality and missing flags. CompareResult bundles the rows with same and different
 * counts.
 */
using System.Collections.Generic;

namespace MediaInfoViewer.Models
{
    public sealed class CompareRow
    {
        /// <summary>
        /// Stores the flags as given; nothing here checks that Equal agrees with ValueA and ValueB.
        /// </summary>
        public CompareRow(string label, string valueA, string valueB, bool equal, bool missingA, bool missingB)
        {
            Label = label;
            ValueA = valueA;
            ValueB = valueB;
            Equal = equal;
            MissingA = missingA;
            MissingB = missingB;
        }

        public string Label { get; }
        public string ValueA { get; }
        public string ValueB { get; }
        public bool Equal { get; }
        public bool MissingA { get; }
        public bool MissingB { get; }
    }

    public sealed class CompareResult
    {
        /// <summary>
        /// The counts are taken from the caller, not computed from Rows, so keeping them consistent
        /// is the caller's job.
        /// </summary>
        public CompareResult(IReadOnlyList<CompareRow> rows, int sameCount, int diffCount)
        {
            Rows = rows;
            SameCount = sameCount;
            DiffCount = diffCount;
        }

        public IReadOnlyList<CompareRow> Rows { get; }
        public int SameCount { get; }
        public int DiffCount { get; }
    }
}
