/*
 * Matches each truth row of a table example to a band on the document's pages, then records the
 * lettered bands just above and below the matched rows. Truth rows and bands are walked forward
 * together, so matches keep reading order. For each candidate band, the row's numbers are paired
 * with printed words, its description words are gathered, a wrapped continuation band is detected
 * and per-word spelling differences are noted. Returns null when too few truth rows are found.
 */
namespace ZaldaRen.DocumentEngine;

/// <summary>Candidate invoice-table rules and meaning-free filters.</summary>
internal static partial class TableRuleSearch
{
    /// <summary>The row and truth keys being tested.</summary>
    internal sealed partial record LocatedRow;

    /// <summary>The seed map, checked over ALL of the document's pages.</summary>
    internal sealed record SeedMap(
        TableExample Example,
        IReadOnlyList<LocatedRow> Rows,
        IReadOnlyList<TableBand> StartBands,
        IReadOnlyList<(int Page, TableBand Band)> Ends,
        IReadOnlyList<TableBand> EndBands,
        int FirstPage)
    {
        /// <summary>Find every truth row in reading order.</summary>
        internal static SeedMap? Locate(TableExample example, IReadOnlyList<string> roles)
        {
            var located = new List<LocatedRow>();
            // Bands from every page are flattened in page order, so a search can move from one
            // page to the next.
            var bands = example.Pages.SelectMany(page => page.Bands.Select((band, index) => (page.Number, band, index))).ToList();
            // Each search starts just past the previous match, so no band is matched twice. A
            // truth row that is never found leaves the position unchanged.
            var nextBand = 0;
            foreach (var row in example.Truth)
            {
                var table = row.Amount ?? row.UnitPrice ?? row.Quantity;
                // Rows with no amount, unit price or quantity are skipped, but they still count in
                // the total checked at the end.
                if (table is null) continue;
                for (var index = nextBand; index < bands.Count; index++)
                {
                    var band = bands[index].band;
                    var used = new HashSet<TableWord>();
                    var numbers = new Dictionary<string, TableWord>(StringComparer.Ordinal);
                    var printed = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (var (role, value) in new (string Role, decimal? Value)[] { ("amount", row.Amount), ("unitPrice", row.UnitPrice), ("quantity", row.Quantity) })
                        if (value is not null && roles.Contains(role))
                        {
                            // Scans from the right and takes the first unused word whose absolute
                            // value is within 0.005 of the truth value. For example, truth -12.50
                            // matches a printed "12.50".
                            var word = band.Words.Reverse().FirstOrDefault(w => !used.Contains(w) && TableNumbers.Read(w.Text, "number", true) is { } n && Math.Abs(Math.Abs(n) - Math.Abs(value.Value)) < 0.005m);
                            if (word is not null)
                            {
                                used.Add(word);
                                numbers[role] = word;
                                printed[role] = word.Text;
                            }
                        }
                    var numeric = row.Amount is not null ? "amount" : row.UnitPrice is not null ? "unitPrice" : "quantity";
                    // The band is accepted only if the row's leading number was found: amount if
                    // present, else unit price, else quantity. That role must also be listed in
                    // roles.
                    if (!numbers.ContainsKey(numeric)) continue;
                    var wanted = TableRuleText.Key(row.Description).Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
                    var free = band.Words.Where(w => !used.Contains(w)).ToList();
                    // Description words are the free words whose key shares at least one token
                    // with the key of the truth description.
                    var description = free.Where(w => TableRuleText.Key(w.Text) is { Length: > 0 } key && key.Split(' ').Any(wanted.Contains)).ToList();
                    var first = description.Count == 0 ? null : description.MinBy(w => w.Left);
                    var last = description.Count == 0 ? null : description.MaxBy(w => w.Left);
                    // Takes every free word between the leftmost and rightmost description words,
                    // ends included, even words that matched nothing. Free words further left go
                    // into before.
                    var inColumn = first is null ? new List<TableWord>() : free.Where(w => w.Left >= first.Left && w.Left <= last!.Left).ToList();
                    var before = first is null ? new List<TableWord>() : free.Where(w => w.Left < first.Left).ToList();
                    // A close following band on the same page without numbers, carrying
                    // wanted words the row's own description does not repeat, is the
                    // row's wrapped description.
                    var wrapped = false;
                    // Only the next band on the same page is considered, and only if its middle
                    // lies within 0.03 below this band's middle.
                    if (index + 1 < bands.Count && bands[index + 1].Number == bands[index].Number && bands[index + 1].band.Mid - band.Mid < 0.03)
                    {
                        var next = bands[index + 1].band;
                        if (next.Words.All(w => TableNumbers.Read(w.Text, "number", false) is null)
                            && next.Words.Any(w => TableRuleText.Key(w.Text).Split(' ').Any(wanted.Contains))
                            && !inColumn.Any(w => TableRuleText.Key(w.Text).Split(' ').Any(k => next.Key.Contains(" " + k + " ")))) wrapped = true;
                    }
                    var substitutions = new List<(string, string)>();
                    var truthWords = (row.Description ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    var prinWords = inColumn.Select(w => w.Text).ToArray();
                    // Substitutions are recorded only when the word counts are equal, pairing
                    // words by position. A pair is kept when the words differ even after keying,
                    // the printed word has at least two characters and the lengths differ by at
                    // most one, such as "Widgct" for "Widget".
                    if (truthWords.Length == prinWords.Length)
                        for (var i = 0; i < truthWords.Length; i++)
                            if (!prinWords[i].Equals(truthWords[i], StringComparison.Ordinal) && TableRuleText.Key(prinWords[i]) != TableRuleText.Key(truthWords[i])
                                && prinWords[i].Length >= 2 && Math.Abs(prinWords[i].Length - truthWords[i].Length) <= 1)
                                substitutions.Add((prinWords[i], truthWords[i]));
                    located.Add(new LocatedRow(bands[index].Number, band, numbers, printed, inColumn, before, substitutions, wrapped));
                    nextBand = index + 1;
                    break;
                }
            }
            // Needs at least half the truth rows: 4 of 7 gives 8 ≥ 7 and passes, while 3 of 7
            // gives 6 < 7 and returns null.
            if (located.Count == 0 || located.Count * 2 < example.Truth.Count) return null;
            var firstPage = located[0].Page;
            var firstPageBand = example.Pages.First(p => p.Number == firstPage);
            var start = IndexOf(firstPageBand, located[0].Band);
            var startBands = new List<TableBand>();
            // Walks upward from the first matched band and collects up to four bands that contain
            // a letter, nearest first.
            for (var i = start - 1; i >= 0 && startBands.Count < 4; i--) if (firstPageBand.Bands[i].Words.Any(w => w.Text.Any(char.IsLetter))) startBands.Add(firstPageBand.Bands[i]);
            var ends = new List<(int Page, TableBand Band)>();
            foreach (var group in located.GroupBy(row => row.Page))
            {
                var page = example.Pages.First(p => p.Number == group.Key);
                var last = group.Last();
                // On each page, the search starts below the last matched row, stepping past its
                // wrapped band if it has one. The first band below that contains a letter becomes
                // that page's end; a page with no such band adds nothing.
                for (var i = IndexOf(page, last.Band) + (last.Wrapped ? 2 : 1); i < page.Bands.Count; i++)
                    if (page.Bands[i].Words.Any(w => w.Text.Any(char.IsLetter))) { ends.Add((group.Key, page.Bands[i])); break; }
            }
            return new SeedMap(example, located, startBands, ends, ends.Select(end => end.Band).ToList(), firstPage);
        }

        private static int IndexOf(TablePage page, TableBand band)
        {
            // Compares by reference, so only the same band instance counts. Returns -1 when the
            // band is not on the page.
            for (var i = 0; i < page.Bands.Count; i++) if (ReferenceEquals(page.Bands[i], band)) return i;
            return -1;
        }
    }
}
