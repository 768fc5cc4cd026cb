using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The heavy reader (the Gemma 4 vision quarantine) and the Selmetec Extract 3.1 reader are
/// separate processes, so a single log line cannot say which of them is right or wrong on a given document.
/// This keeps the per-field record so the LayoutLM reader is chosen only where it genuinely wins, and the direct
/// choice pass can say "this is another reader's reading, confirm it" instead of presenting it as the drafter's.
/// Everything here is deterministic over the summaries the panel already holds; nothing is learned or invented.
/// </summary>
internal sealed class ReaderComparison
{
    /// <summary>The only reader whose evidence is read here; avoids depending on the enclosing type's layout.</summary>
    internal const string HeavySource = "Local document evidence";

    /// <summary>All fields, keyed by canonical document type then field, trimmed and upper-cased.</summary>
    private readonly Dictionary<(string DocumentType, string Field), Count> _fields;

    /// <summary>True when a source string is the heavy reader's, under its original or any sharded name.</summary>
    internal static bool IsHeavySource(string source)
        => source is not null && source.StartsWith(HeavySource, StringComparison.Ordinal);

    /// <summary>True when a source string is a LayoutLM reading, under either of its two names.</summary>
    internal static bool IsLayoutSource(string source)
        => string.Equals(source, "Selmetec Extract 3.1 · confirm this initial reading", StringComparison.Ordinal)
        || string.Equals(source, "LayoutLM document reader · confirm this initial reading", StringComparison.Ordinal);

    /// <summary>
    /// This shares one empty dictionary and is never added to after construction.
    /// </summary>
    internal static readonly ReaderComparison Empty = new(new Dictionary<(string, string), Count>());

    private ReaderComparison(Dictionary<(string, string), Count> fields) => _fields = fields;

    /// <summary>
    /// Declined is only possible when the reading is empty and an answer exists.
    /// </summary>
    private enum Grade { Right, Wrong, Declined }

    /// <summary>A reading grades Right against an answer it can equal, Wrong against one it cannot, and is only ever
    /// declined when it is empty while an answer exists.</summary>
    private static Grade GradeOf(string value, string answer, string kind)
        => !string.IsNullOrWhiteSpace(value)
            ? (AnswerComparison.SameAnswer(value, answer, kind) ? Grade.Right : Grade.Wrong)
            : (!string.IsNullOrWhiteSpace(answer) ? Grade.Declined : Grade.Right);

    /// <summary>The disagreement set one document contributes: heavy and layout readings, the stored answer, and the
    /// field's kind.</summary>
    internal sealed record Pair(string DocumentType, string Field, string HeavyValue, string LayoutValue,
        string Answer, string Kind);

    internal sealed record Count(string DocumentType, string Field, int Documents, int HeavyRight, int HeavyWrong,
        int LayoutRight, int LayoutWrong, int LayoutOnlyRight, int HeavyOnlyRight)
    {
        /// <summary>
        /// Documents that were neither right nor wrong were declined, so declines are derived here
        /// rather than stored.
        /// </summary>
        internal RuleTally Heavy => new(HeavyRight, HeavyWrong, Documents - HeavyRight - HeavyWrong);
        internal RuleTally Layout => new(LayoutRight, LayoutWrong, Documents - LayoutRight - LayoutWrong);

        /// <summary>
        /// Valid holds exactly for counts CountOf could have summed: every tally is non-negative
        /// and within Documents, and both readers share the same both-right count. Inherited counts
        /// that fail this are dropped by Build.
        /// </summary>
        internal bool Valid => Documents > 0 && HeavyRight >= 0 && HeavyWrong >= 0 && LayoutRight >= 0
            && LayoutWrong >= 0 && HeavyRight + HeavyWrong <= Documents && LayoutRight + LayoutWrong <= Documents
            && LayoutOnlyRight >= 0 && HeavyOnlyRight >= 0 && LayoutOnlyRight <= LayoutRight
            && HeavyOnlyRight <= HeavyRight && LayoutRight - LayoutOnlyRight == HeavyRight - HeavyOnlyRight
            && LayoutOnlyRight + HeavyRight <= Documents;

        /// <summary>
        /// The record's with-expression keeps the left operand's DocumentType and Field, so only
        /// counts sharing a key should be added together.
        /// </summary>
        public static Count operator +(Count a, Count b) => a with
        {
            Documents = a.Documents + b.Documents,
            HeavyRight = a.HeavyRight + b.HeavyRight,
            HeavyWrong = a.HeavyWrong + b.HeavyWrong,
            LayoutRight = a.LayoutRight + b.LayoutRight,
            LayoutWrong = a.LayoutWrong + b.LayoutWrong,
            LayoutOnlyRight = a.LayoutOnlyRight + b.LayoutOnlyRight,
            HeavyOnlyRight = a.HeavyOnlyRight + b.HeavyOnlyRight,
        };
    }

    internal static Count CountOf(Pair pair)
    {
        var heavy = GradeOf(pair.HeavyValue, pair.Answer, pair.Kind);
        var layout = GradeOf(pair.LayoutValue, pair.Answer, pair.Kind);
        // The last two tallies count documents where only one reader was right. A document where
        // both are right adds 1 to both right tallies and nothing to the only-right ones.
        return new Count(pair.DocumentType, pair.Field, 1,
            heavy == Grade.Right ? 1 : 0, heavy == Grade.Wrong ? 1 : 0,
            layout == Grade.Right ? 1 : 0, layout == Grade.Wrong ? 1 : 0,
            layout == Grade.Right && heavy != Grade.Right ? 1 : 0,
            heavy == Grade.Right && layout != Grade.Right ? 1 : 0);
    }

    internal static ReaderComparison Build(IEnumerable<Pair> pairs, IEnumerable<Count> inherited = null)
    {
        var fields = new Dictionary<(string, string), Count>();
        void Add(Count count)
        {
            var key = Key(count.DocumentType, count.Field);
            // Pair counts and inherited counts under the same normalized key are summed into one
            // record, so repeats accumulate instead of replacing each other.
            fields[key] = fields.TryGetValue(key, out var existing) ? existing + count : count;
        }

        foreach (var pair in pairs) Add(CountOf(pair));
        // A null inherited argument is treated as empty, so callers may omit it.
        foreach (var count in inherited ?? [])
            if (count.Valid) Add(count);
        return new ReaderComparison(fields);
    }

    /// <summary>
    /// An unknown type or field gives null, not a zeroed count.
    /// </summary>
    internal Count RecordFor(string documentType, string field)
        => _fields.GetValueOrDefault(Key(documentType, field));

    /// <summary>
    /// A field with no record never chooses the layout reader.
    /// </summary>
    internal bool LayoutReaderWins(string documentType, string field)
        => RecordFor(documentType, field) is { } record && LayoutBeats(record);

    /// <summary>Layout must strictly win more documents, and the documents it can win at all must be judged well
    /// enough that "more" is not luck, and it must carry a higher rule score than the heavy reader.</summary>
    internal static bool LayoutBeats(Count record)
    {
        // Only documents where exactly one reader was right are comparable. For example, 7
        // layout-only and 2 heavy-only gives 9, and the bound is taken on 2 heavy wins out of
        // those 9.
        var comparable = record.LayoutOnlyRight + record.HeavyOnlyRight;
        return record.LayoutOnlyRight > record.HeavyOnlyRight
            && RuleSearch.ErrorBound(record.HeavyOnlyRight, comparable) < 0.5
            && record.Layout.Score > record.Heavy.Score;
    }

    /// <summary>Every field of one document type the LayoutLM reader is chosen for, for actual document work.</summary>
    internal IReadOnlySet<string> LayoutReaderFields(string documentType)
    {
        // Stored DocumentType keeps its original casing, so both sides are normalized the same way
        // Key does.
        var type = documentType.Trim().ToUpperInvariant();
        return _fields.Values.Where(item => item.DocumentType.Trim().ToUpperInvariant() == type && LayoutBeats(item))
            .Select(item => item.Field).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Ordinal order makes the output stable across runs regardless of dictionary order.
    /// </summary>
    internal IReadOnlyList<Count> ToCounts()
        => [.. _fields.Values.OrderBy(item => item.DocumentType, StringComparer.Ordinal)
            .ThenBy(item => item.Field, StringComparer.Ordinal)];

    /// <summary>
    /// Trimming and upper-casing make " invoice" and "INVOICE" the same key. A null type or field
    /// throws here.
    /// </summary>
    private static (string, string) Key(string documentType, string field)
        => (documentType.Trim().ToUpperInvariant(), field.Trim().ToUpperInvariant());
}
