/*
 * Grades read values against expected ones, counting right, wrong and blank answers and keeping a
 * few misses as text.
 */
namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    private sealed class FreshTally
    {
        internal int Of;
        internal readonly FreshGrade Delivered = new();
        internal readonly FreshGrade First = new();
    }
    private sealed class FreshGrade
    {
        internal int Right;
        internal int Wrong;
        internal int Blank;

        internal void Add(string value, string expected, string kind, bool list, string where)
        {
            // A blank expected value is right only when the read value is also blank; otherwise
            // AnswerComparison.SameValue decides. Only the first eight misses keep their location.
            if (expected.Trim().Length == 0 ? value.Trim().Length == 0 : AnswerComparison.SameValue(value, expected, kind, list)) { Right++; return; }
            if (value.Trim().Length == 0) { Blank++; } else { Wrong++; }
            if (Misses.Count < 8) { Misses.Add(where + ": read \"" + value + "\", truth \"" + expected + "\""); }
        }

        internal readonly List<string> Misses = [];
    }
}
