/*
 * Caches the per-page work that line-item grounding repeats: it narrows grounding to pages around
 * an anchor, derives layout rows and headers for each page, and indexes rows and lines by the
 * numbers printed on them. GroundingPage builds a chain of lazy values: the levelled page feeds
 * the source-index map, positioned lines, banded rows, detected headers and finally the
 * value-keyed row dictionaries. Reading a later property computes only what it depends on, once.
 * EvidencePage keeps one instance per PageResult object and exposes its text lines, parsed
 * numbers, normalized text and token counts. NumericValuesKey lets a list of decimals serve as a
 * dictionary key for these lookups.
 */
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine
{
    internal sealed partial class DocumentPipeline : IDisposable
    {
        private sealed partial class LineItemGrounding
        {
            /// <summary>
            /// Keeps pages whose number is within one of the anchor, so anchor 5 yields pages 4, 5
            /// and 6 where present. The new grounding shares this one's cancellation token.
            /// </summary>
            internal LineItemGrounding Window(int anchorPage) => new(Pages.Where(page => Math.Abs(page.Number - anchorPage) <= 1).ToList(), CancellationToken);
        }

        /// <summary>
        /// Per-page cache for one grounding. Each Lazy below runs its factory on the first read of
        /// the matching property and reuses the result afterwards.
        /// </summary>
        private sealed class GroundingPage
        {
            internal GroundingPage(PageResult source)
            {
                Source = source;
                page = new Lazy<PageResult>(() => PageReadingOrder.Levelled(source));
                sourceIndexes = new Lazy<IReadOnlyList<int>>(() => PageReadingOrder.LevelledLineSourceIndexes(source));
                // The levelled lines must be a permutation of the source lines: one index per
                // levelled line, each in range, and no repeats. With three source lines, [2, 0, 1]
                // passes, while [0, 0, 1] fails the distinct count. Both row builders return empty
                // dictionaries when this check fails.
                sourceIndexesValid = new Lazy<bool>(() => SourceIndexes.Count == Page.Lines.Count && !SourceIndexes.Any(index => index < 0 || index >= source.Lines.Count) && SourceIndexes.Distinct().Count() == source.Lines.Count);
                // True when some line has text but no polygon, meaning the text has no position on
                // the page.
                hasUnplacedText = new Lazy<bool>(() => source.Lines.Any(line => !string.IsNullOrWhiteSpace(line.Text) && line.Polygon.Count == 0));
                positioned = new Lazy<IReadOnlyList<PositionedOcrLine>>(() => PositionOcrLines(Page.Lines, SourceIndexes));
                rows = new Lazy<IReadOnlyList<IReadOnlyList<PositionedOcrLine>>>(() => BandIntoPrintedRows(Positioned));
                // Records the row index of each row recognised as a printed line-item header.
                // Other rows are dropped and order is kept, so the indexes ascend.
                printedHeaders = new Lazy<IReadOnlyList<(int Index, PrintedLineItemHeader Layout)>>(() => Rows
                    .Select((row, index) => (Index: index, Layout: FindPrintedLineItemHeader(row)))
                    .Where(entry => entry.Layout is not null).Select(entry => (entry.Index, entry.Layout!)).ToList());
                amountOnlyHeaders = new Lazy<IReadOnlyList<(int Index, AmountOnlyExpenseHeader Layout)>>(() => Rows
                    .Select((row, index) => (Index: index, Layout: FindAmountOnlyExpenseHeader(row))).Where(entry => entry.Layout is not null)
                    .Select(entry => (entry.Index, entry.Layout!)).ToList());
                headerProvedRows = new Lazy<Dictionary<NumericValuesKey, List<PrintedLineItemCandidate>>>(BuildHeaderProvedRows);
                numericRows = new Lazy<Dictionary<NumericValuesKey, List<(IReadOnlyList<PositionedOcrLine> Row, string Description)>>>(BuildNumericRows);
                // Null when the description bands cannot be normalized, which keeps failure
                // distinct from an empty result.
                normalizedBands = new Lazy<IReadOnlyList<IReadOnlyList<NormalizedDescriptionFragment>>?>(() => TryNormalizeDescriptionBands(Rows, out var bands) ? bands : null);
            }

            internal PageResult Source { get; }
            internal PageResult Page => page.Value;
            internal IReadOnlyList<int> SourceIndexes => sourceIndexes.Value;
            internal bool SourceIndexesValid => sourceIndexesValid.Value;
            internal bool HasUnplacedText => hasUnplacedText.Value;
            /// <summary>
            /// Memo slot per header kind: null means not yet decided, otherwise it holds the stored
            /// answer. The backing array has two slots, so only kinds 0 and 1 fit.
            /// </summary>
            internal bool? PossibleHeader(PossibleHeaderKind kind) => possibleHeaders[(int)kind];
            /// <summary>
            /// Stores the answer and returns it, so a caller can compute and memoize in one
            /// expression.
            /// </summary>
            internal bool RememberPossibleHeader(PossibleHeaderKind kind, bool possible) { possibleHeaders[(int)kind] = possible; return possible; }
            internal IReadOnlyList<PositionedOcrLine> Positioned => positioned.Value;
            internal IReadOnlyList<IReadOnlyList<PositionedOcrLine>> Rows => rows.Value;
            internal IReadOnlyList<(int Index, PrintedLineItemHeader Layout)> PrintedHeaders => printedHeaders.Value;
            internal IReadOnlyList<(int Index, AmountOnlyExpenseHeader Layout)> AmountOnlyHeaders => amountOnlyHeaders.Value;
            internal IReadOnlyList<IReadOnlyList<NormalizedDescriptionFragment>>? NormalizedBands => normalizedBands.Value;
            /// <summary>
            /// Values with no matching rows yield an empty list rather than null.
            /// </summary>
            internal IReadOnlyList<PrintedLineItemCandidate> HeaderProvedRows(NumericValuesKey values) => headerProvedRows.Value.TryGetValue(values, out var rows) ? rows : [];
            internal IReadOnlyList<(IReadOnlyList<PositionedOcrLine> Row, string Description)> NumericRows(NumericValuesKey values) => numericRows.Value.TryGetValue(values, out var rows) ? rows : [];

            private Dictionary<NumericValuesKey, List<PrintedLineItemCandidate>> BuildHeaderProvedRows()
            {
                var rowsByValue = new Dictionary<NumericValuesKey, List<PrintedLineItemCandidate>>();
                // Without a valid line mapping or any positioned lines, no row is attributed to a
                // header, and every lookup returns empty.
                if (!SourceIndexesValid || Positioned.Count == 0) return rowsByValue;
                var rows = Rows;
                var headers = PrintedHeaders;
                for (var headerIndex = 0; headerIndex < headers.Count; headerIndex++)
                {
                    var (rowIndex, layout) = headers[headerIndex];
                    // A header owns the rows up to the next header's row, or up to the page end
                    // for the last header. With headers at rows 2 and 7 on a ten-row page, the
                    // first header reads rows 3 to 6 and the second reads rows 8 and 9.
                    var end = headerIndex + 1 < headers.Count ? headers[headerIndex + 1].Index : rows.Count;
                    for (var dataIndex = rowIndex + 1; dataIndex < end; dataIndex++)
                    {
                        var item = ReadPrintedLineItem(rows[dataIndex], layout);
                        if (item is null) continue;
                        // Items are grouped by quantity, unit price and amount, so several rows
                        // printing the same figures share one bucket.
                        var key = new NumericValuesKey(LineItemValues(item.Quantity, item.UnitPrice, item.Amount));
                        if (!rowsByValue.TryGetValue(key, out var candidates)) rowsByValue[key] = candidates = new List<PrintedLineItemCandidate>();
                        candidates.Add(item);
                    }
                }
                return rowsByValue;
            }

            // Read-alone field placement can split an amount-only total from a
            // wrapped description. Precompute those rows once per grounding
            // window so repeated total grounding cannot rescan the same page.
            private Dictionary<NumericValuesKey, List<(IReadOnlyList<PositionedOcrLine> Row, string Description)>> BuildNumericRows()
            {
                var rowsByValue = new Dictionary<NumericValuesKey, List<(IReadOnlyList<PositionedOcrLine>, string)>>();
                if (!SourceIndexesValid) return rowsByValue;
                foreach (var row in Rows)
                {
                    // Amounts are sorted ascending so the key does not depend on column order: a
                    // row printing 12.50 before 2 keys as [2, 12.50]. All rows with no amount fall
                    // under the empty key.
                    var values = row.Select(fragment => LayoutTableMapper.AsAmount(fragment.Text)).Where(value => value.HasValue).Select(value => value!.Value).OrderBy(value => value).ToList();
                    // The description keeps only the non-amount fragments, ordered left to right.
                    var description = string.Join(' ', row.Where(fragment => LayoutTableMapper.AsAmount(fragment.Text) is null).OrderBy(fragment => fragment.Left).Select(fragment => fragment.Text));
                    var key = new NumericValuesKey(values);
                    if (!rowsByValue.TryGetValue(key, out var pairs)) rowsByValue[key] = pairs = new List<(IReadOnlyList<PositionedOcrLine>, string)>();
                    pairs.Add((row, description));
                }
                return rowsByValue;
            }

            private readonly Lazy<PageResult> page;
            private readonly Lazy<IReadOnlyList<int>> sourceIndexes;
            private readonly Lazy<bool> sourceIndexesValid;
            private readonly Lazy<bool> hasUnplacedText;
            private readonly bool?[] possibleHeaders = new bool?[2];
            private readonly Lazy<IReadOnlyList<PositionedOcrLine>> positioned;
            private readonly Lazy<IReadOnlyList<IReadOnlyList<PositionedOcrLine>>> rows;
            private readonly Lazy<IReadOnlyList<(int Index, PrintedLineItemHeader Layout)>> printedHeaders;
            private readonly Lazy<IReadOnlyList<(int Index, AmountOnlyExpenseHeader Layout)>> amountOnlyHeaders;
            private readonly Lazy<Dictionary<NumericValuesKey, List<PrintedLineItemCandidate>>> headerProvedRows;
            private readonly Lazy<Dictionary<NumericValuesKey, List<(IReadOnlyList<PositionedOcrLine> Row, string Description)>>> numericRows;
            private readonly Lazy<IReadOnlyList<IReadOnlyList<NormalizedDescriptionFragment>>?> normalizedBands;
        }
        private sealed class EvidencePage
        {
            /// <summary>
            /// Weak table keyed by the PageResult instance. An entry lives as long as that page
            /// object, and two distinct objects with equal content get separate entries.
            /// </summary>
            private static readonly ConditionalWeakTable<PageResult, EvidencePage> Cache = new();
            /// <summary>
            /// Matches a number with optional accounting parentheses, a leading or trailing minus,
            /// a currency symbol and a sign. The lookarounds reject digits that touch letters or
            /// other digits, so text like A12 yields no match.
            /// </summary>
            private static readonly Regex PrintedNumber = new(
                @"(?:(?<open>\()\s*|(?<![\p{L}\p{N}]))(?<lead>-)?[$€£¥]?(?<sign>[-+])?(?<number>\d[\d,]*(?:\.\d+)?)(?<trail>-)?(?:\s*(?<close>\)))?(?![\p{L}\p{N}])",
                RegexOptions.Compiled);

            private static IEnumerable<decimal> PrintedValues(Match match)
            {
                var numberGroup = match.Groups["number"];
                if (!decimal.TryParse(numberGroup.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
                    yield break;
                // Parentheses count only when both the opening and the closing one matched.
                var accountingNegative = match.Groups["open"].Success && match.Groups["close"].Success;
                // True when the character right before the digits is a minus, as in -12 or $-12.
                // That case is read as a definite negative sign.
                var attachedMarker = numberGroup.Index > match.Index && match.Value[numberGroup.Index - match.Index - 1] == '-';
                var explicitNegative = (match.Groups["lead"].Success && !attachedMarker) || match.Groups["trail"].Success;
                // A minus separated from the digits by a currency symbol, a trailing minus, or
                // parentheses is treated as ambiguous, so both signs are offered. For example,
                // -$12 and 12- each yield -12 then 12, and (1,234.50) yields -1234.50 then
                // 1234.50. A plain +5 or 5 yields only 5.
                if (accountingNegative || explicitNegative)
                {
                    yield return -value;
                    yield return value;
                }
                else
                {
                    yield return attachedMarker ? -value : value;
                }
            }

            private EvidencePage(PageResult page)
            {
                // Prefers recognised lines. When there are none, it rebuilds lines from the words:
                // grouped by line index, ordered by that index, with each line's words joined left
                // to right by box X.
                Lines = page.Lines.Count > 0
                    ? page.Lines.Select((line, index) => new EvidenceLine(index, line.Text)).ToList()
                    : page.Words.GroupBy(word => word.LineIndex).OrderBy(group => group.Key).Select(group => new EvidenceLine(
                        group.Key,
                        string.Join(" ", group.OrderBy(word => word.Box.X).Select(word => word.Text)))).ToList();
                // Each line's list holds every value from every number match on that line,
                // including both signs for ambiguous matches.
                numericLines = new(() => (page.Lines.Count > 0
                        ? Lines
                        : page.Words.GroupBy(word => word.LineIndex).Select(group => new EvidenceLine(group.Key, string.Join(" ", group.OrderBy(word => word.Box.X).Select(word => word.Text)))))
                    .Select(line => (line.Index, (IReadOnlyList<decimal>)PrintedNumber.Matches(line.Text).SelectMany(PrintedValues).ToList())).ToList());
                normalized = new(() => Lines.Select(line => NormalizeEvidence(line.Text)).ToList());
                tokenCounts = new(() => Lines.Select(line => DocumentPipeline.TokenCounts(line.Text)).ToList());
                // Sums the per-line counts into one page total. The comparer ignores case, so
                // counts for Total and TOTAL merge.
                pageTokenCounts = new(() =>
                {
                    var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    foreach (var lineCounts in TokenCounts)
                        foreach (var (token, count) in lineCounts) counts[token] = counts.GetValueOrDefault(token) + count;
                    return counts;
                });
            }

            internal Dictionary<string, int> PageTokenCounts => pageTokenCounts.Value;

            /// <summary>
            /// Repeated calls for the same page object return the same instance, so its lazy values
            /// are computed once per page.
            /// </summary>
            internal static EvidencePage Of(PageResult page) => Cache.GetValue(page, source => new EvidencePage(source));

            internal IReadOnlyList<EvidenceLine> Lines { get; }
            internal IReadOnlyList<(int Index, IReadOnlyList<decimal> Values)> NumericLines => numericLines.Value;
            internal IReadOnlyList<string> Normalized => normalized.Value;
            internal IReadOnlyList<Dictionary<string, int>> TokenCounts => tokenCounts.Value;
            private readonly Lazy<IReadOnlyList<(int Index, IReadOnlyList<decimal> Values)>> numericLines;
            private readonly Lazy<IReadOnlyList<string>> normalized;
            private readonly Lazy<IReadOnlyList<Dictionary<string, int>>> tokenCounts;
            private readonly Lazy<Dictionary<string, int>> pageTokenCounts;
        }

        /// <summary>
        /// Dictionary key over an ordered list of decimals. Equality compares elements in order, so
        /// callers must sort the list when order should not matter.
        /// </summary>
        private readonly struct NumericValuesKey : IEquatable<NumericValuesKey>
        {
            private readonly IReadOnlyList<decimal> values;
            private readonly int hash;
            /// <summary>
            /// The hash is computed once here, so the list must not change while the key is in use.
            /// Decimal equality ignores trailing zeros, so 12.5 and 12.50 match.
            /// </summary>
            internal NumericValuesKey(IReadOnlyList<decimal> values) { this.values = values; var h = new HashCode(); foreach (var value in values) h.Add(value); hash = h.ToHashCode(); }
            public bool Equals(NumericValuesKey other) => values.SequenceEqual(other.values);
            public override bool Equals(object? obj) => obj is NumericValuesKey key && Equals(key);
            public override int GetHashCode() => hash;
        }

    }
}
