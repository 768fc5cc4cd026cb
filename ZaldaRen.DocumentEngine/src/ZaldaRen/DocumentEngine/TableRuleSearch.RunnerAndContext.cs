/*
 * Builds the shared inputs for a table rule search, and caches rule executions.
 * SearchContext.Build reads the labelled examples once. It collects the truth roles and locates a
 * SeedMap per document. From those maps it derives each role's number shape, repeated character
 * substitutions, common end-band words, how many documents share each start anchor, and recurring
 * note text; from the truth rows it records whether any value is negative and whether descriptions
 * are words or codes. Runner sits in front of TableRuleExecutor.Execute so that each rule key runs
 * at most once per document id on a given Runner, passing along any hint values for that document.
 */
namespace ZaldaRen.DocumentEngine;

internal static partial class TableRuleSearch
{
    internal sealed partial record Outcome;

    internal sealed class Runner
    {
        /// <summary>
        /// Keyed by rule key and document id only. Pages and layout are not part of the key, so a
        /// later call for the same pair returns the first result whatever pages or layout it
        /// passes.
        /// </summary>
        private readonly Dictionary<(string Key, string DocumentId), TableRuleResult> _results = new();
        private readonly IReadOnlyDictionary<string, IReadOnlyList<decimal>>? _hints;

        public Runner(IReadOnlyDictionary<string, IReadOnlyList<decimal>>? hints = null)
        {
            _hints = hints;
        }

        /// <summary>
        /// Counts cache misses only, that is, actual calls to TableRuleExecutor.Execute; a cached
        /// return leaves it unchanged.
        /// </summary>
        public int Executions { get; private set; }

        public TableRuleResult Run(TableRule rule, string documentId,
            IReadOnlyList<TablePage> pages, string layout)
        {
            if (_results.TryGetValue((rule.Key, documentId), out var result))
                return result;

            Executions++;
            // A document with no entry in the hints, or any document on a runner built without
            // hints, gets null as its hint list.
            result = TableRuleExecutor.Execute(rule, pages, layout,
                _hints != null && _hints.TryGetValue(documentId, out var hint) ? hint : null);
            _results[(rule.Key, documentId)] = result;
            return result;
        }
    }

    internal sealed partial class SearchContext
    {
        public required IReadOnlyList<string> Roles { get; init; }
        public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
        public IReadOnlyList<string> CodeStarts { get; init; } = Array.Empty<string>();
        public required IReadOnlyDictionary<string, string> Shapes { get; init; }
        public required IReadOnlyList<string[]> Replacements { get; init; }
        public required IReadOnlyList<string> CommonEndWords { get; init; }
        /// <summary>
        /// Only documents for which SeedMap.Locate found a map have an entry, so Family returns ""
        /// for every other document.
        /// </summary>
        public required IReadOnlyDictionary<string, SeedMap> Maps { get; init; }
        /// <summary>
        /// Counts the documents whose start bands yield each anchor variant; a variant counts once
        /// per document.
        /// </summary>
        public required IReadOnlyDictionary<string, int> StartFrequency { get; init; }
        public bool Signed { get; init; }
        public bool WordDescriptions { get; init; }

        /// The ordinary line-item table a document speaks in: its most repeated line start, or ""
        /// for a document with no truth to compare a sibling table against. A couple of documents
        /// print two genuine line-item tables — "ASSET NO …" next to "STAFF NO …" beside
        /// "INVENTORY ITEM NAME …" — and scoring them against each other would treat whichever found
        /// text the truth happened not to list as a falsehood.
        internal string Family(TableExample example)
        {
            // Start band keys are trimmed and blanks dropped. The rest are ordered with digit-free
            // keys first, then by the StartFrequency count of the trimmed key (0 when absent),
            // then ordinally. For example, "QTY 12", "ITEM" (count 3) and "CODE" (count 5) give
            // "CODE".
            return Maps.TryGetValue(example.DocumentId, out var map)
                ? map.StartBands.Select(band => band.Key.Trim())
                    .Where(key => key.Length > 0)
                    .OrderBy(key => key.Any(char.IsDigit) ? 1 : 0)    // a print's text before its unit numbers
                    .ThenByDescending(key => StartFrequency.GetValueOrDefault(key))
                    .ThenBy(key => key, StringComparer.Ordinal)
                    .FirstOrDefault() ?? ""
                : "";
        }

        internal static SearchContext Build(IReadOnlyList<TableExample> examples)
        {
            var roles = examples.SelectMany(example => TableRuleExecutor.RolesOf(example.Truth))
                .Distinct()
                .ToList();
            var maps = new Dictionary<string, SeedMap>(StringComparer.Ordinal);
            foreach (var example in examples)
            {
                // An example whose rows cannot be located gets no map and adds nothing to the
                // shapes, substitutions, end words, start frequencies or notes. A repeated
                // document id keeps the last map.
                var map = SeedMap.Locate(example, roles);
                if (map is not null)
                    maps[example.DocumentId] = map;
            }

            var shapes = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var role in roles)
            {
                var printed = maps.Values
                    .SelectMany(map => map.Rows)
                    .Select(row => row.Printed.GetValueOrDefault(role))
                    .Where(text => text is not null)
                    .Select(text => TableNumbers.ShapeOf(TableNumbers.Repair(text!)))
                    .ToList();
                // A role is money or integer only when every printed value has that shape. Mixed
                // shapes, or no printed value at all, give number.
                shapes[role] = printed.Count > 0 && printed.All(shape => shape == "money") ? "money"
                    : printed.Count > 0 && printed.All(shape => shape == "integer") ? "integer"
                    : "number";
            }

            // Every substitution on every located row counts, so a single document with the same
            // slip on two rows already reaches the threshold of two.
            var slips = new Dictionary<(string From, string To), int>();
            foreach (var map in maps.Values)
                foreach (var row in map.Rows)
                    foreach (var slip in row.Substitutions)
                        slips[slip] = slips.GetValueOrDefault(slip) + 1;

            // Pairs are kept most frequent first, capped at MaximumRules, and each becomes a
            // two-element From/To array.
            var replacements = slips.Where(pair => pair.Value >= 2)
                .OrderByDescending(pair => pair.Value)
                .Take(MaximumRules)
                .Select(pair => new[] { pair.Key.From, pair.Key.To })
                .ToList();

            // Each end-band word counts once per document. Only all-letter words of three or more
            // characters that appear in at least two documents are kept, up to the eight most
            // common.
            var commonEnds = maps.Values
                .SelectMany(map => map.EndBands.SelectMany(band => band.Key.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    .Distinct())
                .Where(word => word.Length >= 3 && word.All(char.IsLetter))
                .GroupBy(word => word)
                .Where(group => group.Count() >= 2)
                .OrderByDescending(group => group.Count())
                .Select(group => group.Key)
                .Take(8)
                .ToList();

            var startFrequency = maps.Values
                .SelectMany(map => map.StartBands
                    .SelectMany(band => AnchorVariants(band))
                    .Distinct())
                .GroupBy(anchor => anchor, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);

            // Missing amounts, prices and quantities count as zero, so only an actual negative
            // value marks the set as signed.
            var signed = examples.Any(example => example.Truth.Any(row =>
                (row.Amount ?? 0) < 0 || (row.UnitPrice ?? 0) < 0 || (row.Quantity ?? 0) < 0));

            // All is true on an empty sequence, so a set with no truth rows counts as having word
            // descriptions.
            var wordDescriptions = examples.SelectMany(example => example.Truth)
                .All(row => !TableRuleText.IsBareCode(row.Description));

            // OfType drops descriptions with no code start (null); the remaining codes are
            // deduplicated and sorted ordinally.
            var codeStarts = examples.SelectMany(example => example.Truth)
                .Select(row => TableRuleText.CodeStart(row.Description))
                .OfType<string>()
                .Distinct(StringComparer.Ordinal)
                .OrderBy(code => code, StringComparer.Ordinal)
                .ToArray();

            var notes = NotesOf(examples, maps);

            return new SearchContext
            {
                Roles = roles,
                Shapes = shapes,
                Replacements = replacements,
                CommonEndWords = commonEnds,
                CodeStarts = codeStarts,
                Maps = maps,
                StartFrequency = startFrequency,
                Signed = signed,
                Notes = notes,
                WordDescriptions = wordDescriptions
            };
        }

        private static IReadOnlyList<string> NotesOf(
            IReadOnlyList<TableExample> examples,
            IReadOnlyDictionary<string, SeedMap> maps)
        {
            // Each truth key is padded with spaces so that the Contains test below matches a note
            // key only as whole words. For example, key "TAX" matches " SALES TAX " but not " TAXI
            // ".
            var truthText = examples.SelectMany(example => example.Truth)
                .Select(row => " " + TableRuleText.NoteKey(row.Description) + " ")
                .Where(key => key.Trim().Length > 0)
                .ToHashSet(StringComparer.Ordinal);
            // Text of the bands inside or right beside the located rows that are not rows
            // themselves and that no truth description contains; a note counts once per document.
            var noteCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var map in maps.Values)
            {
                var rowBands = map.Rows.Select(row => row.Band).ToHashSet();
                var documentNotes = new HashSet<string>(StringComparer.Ordinal);
                foreach (var page in map.Example.Pages)
                {
                    var hitIndices = page.Bands.Select((band, index) => (band, index))
                        .Where(item => rowBands.Contains(item.band)).Select(item => item.index).ToList();
                    // A page with no located row contributes no notes.
                    if (hitIndices.Count == 0)
                        continue;
                    // The window runs from the band before the first hit to the band after the
                    // last, clamped to the page. With hits at 4 and 7 it covers 3 to 8 and tests
                    // the non-row bands 3, 5, 6 and 8.
                    for (var index = Math.Max(0, hitIndices.Min() - 1);
                         index <= Math.Min(page.Bands.Count - 1, hitIndices.Max() + 1); index++)
                    {
                        if (rowBands.Contains(page.Bands[index]))
                            continue;
                        var key = TableRuleText.NoteKey(page.Bands[index].Text);
                        // Keys shorter than three characters, and keys that any truth description
                        // already contains as whole words, are not notes.
                        if (key.Length >= 3
                            && !truthText.Any(description => description.Contains(" " + key + " ",
                                StringComparison.Ordinal)))
                            documentNotes.Add(key);
                    }
                }
                foreach (var key in documentNotes)
                    noteCounts[key] = noteCounts.GetValueOrDefault(key) + 1;
            }
            // Only notes found in at least two documents are kept. They are ordered most
            // widespread first, with ties broken ordinally, up to 24.
            return noteCounts.Where(pair => pair.Value >= 2)
                .OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key, StringComparer.Ordinal)
                .Take(24).Select(pair => pair.Key).ToArray();
        }
    }

    internal sealed partial record LocatedRow(
        int Page,
        TableBand Band,
        IReadOnlyDictionary<string, TableWord> Numbers,
        IReadOnlyDictionary<string, string> Printed,
        IReadOnlyList<TableWord> DescriptionWords,
        IReadOnlyList<TableWord> PrefixWords,
        IReadOnlyList<(string From, string To)> Substitutions,
        bool Wrapped);
}
