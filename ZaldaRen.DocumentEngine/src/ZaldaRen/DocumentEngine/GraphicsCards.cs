using System.Globalization;

namespace ZaldaRen.DocumentEngine
{
    /// <summary>
    /// One GPU as it appears in `nvidia-smi`'s inventory: `name`, `memory.total`
    /// (MiB), `memory.free` (MiB), `pci.bus_id`, max PCIe link width, and the
    /// display-active flag. `allowed` marks entries still runnable under the active
    /// allow-list.
    /// </summary>
    internal sealed record GraphicsCard(
        int Index,
        string Uuid,
        string Name,
        int TotalMiB,
        int FreeMiB,
        string? PciBusId,
        int? LinkWidth,
        bool Allowed = true,
        bool? DisplayActive = null);

    /// <summary>
    /// A relative speed for a card, with its unit, its source and when it was measured.
    /// </summary>
    internal sealed record GraphicsCardScore(
        string Uuid,
        string Name,
        double Score,
        string Unit,
        string Source,
        DateTimeOffset MeasuredAt,
        string? RuntimeIdentity = null);

    /// <summary>
    /// GPU inventory and free-memory metering. Every query goes through
    /// ResourceBudget.RunNvidiaSmiQuery, which reports whether the query was answered.
    /// </summary>
    internal static class GraphicsCards
    {
        internal const string AllowListVariable = "ZALDAREN_GRAPHICS_CARDS";

        internal const string InventoryQuery =
            "--query-gpu=index,uuid,name,memory.total,memory.free,pci.bus_id,pcie.link.width.max,display_active";

        internal const string FreeQuery = "--query-gpu=uuid,memory.free";

        /// <summary>Test seam: the inventory the allow-list is checked against.</summary>
        internal static Func<IReadOnlyList<GraphicsCard>?>? InventoryForTesting { get; set; }

        /// <summary>Test seam: current free memory (MiB) by uuid.</summary>
        internal static Func<IReadOnlyDictionary<string, int>?>? FreeForTesting { get; set; }

        /// <summary>ZALDAREN_GRAPHICS_CARDS entries; null when unset or parsing empty.</summary>
        internal static IReadOnlySet<string>? AllowList(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            var entries = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return entries.Length == 0
                ? null
                : new HashSet<string>(entries, StringComparer.OrdinalIgnoreCase);
        }

        internal static IReadOnlySet<string>? AllowList() =>
            AllowList(Environment.GetEnvironmentVariable(AllowListVariable));

        internal static bool AllowListSet => AllowList() is not null;

        /// <summary>
        /// The allow-list names nothing but `none`, so no card is allowed.
        /// </summary>
        internal static bool NoneAllowed =>
            AllowList() is { Count: > 0 } allowList && allowList.All(card =>
                card.Equals("none", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// `inventory` query output into the cards it names. Each row is
        /// `index, uuid, name, memory.total MiB, memory.free MiB, pci.bus_id, link
        /// width[, display_active]`; a display_active value other than Enabled or
        /// Disabled leaves DisplayActive null. `allowed`, when given, marks entries
        /// outside it as not allowed. Null when no row parses.
        /// </summary>
        internal static IReadOnlyList<GraphicsCard>? Parse(string? output, IReadOnlySet<string>? allowed)
        {
            if (output is null)
                return null;
            var cards = new List<GraphicsCard>();
            foreach (var line in output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
            {
                var fields = line.Split(',', StringSplitOptions.TrimEntries);
                // A row of 7 or more fields whose last is Enabled or Disabled carries
                // display_active; any other last value leaves it null.
                var optionals = fields.Length >= 7 ? fields[^1] switch
                {
                    "Enabled" => true,
                    "Disabled" => false,
                    _ => (bool?)null,
                } : null;
                // The trailing field is dropped when it is display_active, or when it starts with
                // '[' in a row of 8 or more, so the remaining tail always ends with bus id and
                // link width.
                if (optionals is not null || (fields.Length >= 8 && fields[^1].StartsWith('[')))
                    fields = fields[..^1];
                // After that trim a row needs index, uuid, at least one name field and the four
                // trailing numeric or text fields.
                if (fields.Length < 7) continue;
                // A name containing commas is split across several fields; everything between the
                // uuid and the last four fields is rejoined with ", ". Example: 9 fields give name
                // from fields 2..4.
                var name = string.Join(", ", fields[2..^4]);
                // NumberStyles.None rejects signs, spaces and unit suffixes, so a value such as
                // "[N/A]" or "24576 MiB" skips the whole row.
                if (!int.TryParse(fields[0], NumberStyles.None, CultureInfo.InvariantCulture, out var index)
                    || !fields[1].StartsWith("GPU-", StringComparison.OrdinalIgnoreCase)
                    || !int.TryParse(fields[^4], NumberStyles.None, CultureInfo.InvariantCulture, out var total)
                    || !int.TryParse(fields[^3], NumberStyles.None, CultureInfo.InvariantCulture, out var free))
                    continue;
                // A link width that does not parse, such as "[N/A]", leaves LinkWidth null instead
                // of dropping the card.
                int? link = int.TryParse(fields[^1], NumberStyles.None, CultureInfo.InvariantCulture, out var width)
                    ? width : null;
                // A bracketed bus id is an unavailable value and is stored as null.
                var bus = fields[^2] is { Length: > 0 } tail && !tail.StartsWith('[') ? tail : null;
                // With no allow-list every card is allowed; the set uses case-insensitive uuid
                // matching.
                cards.Add(new GraphicsCard(index, fields[1], name, total, free, bus, link,
                    allowed is null || allowed.Contains(fields[1]), optionals));
            }
            // An empty list is reported as null, so callers treat "no card parsed" the same as "no
            // answer".
            return cards.Count == 0 ? null : cards;
        }

        /// <summary>`free` query output as uuid→MiB; malformed lines are skipped, null when none parses.</summary>
        internal static IReadOnlyDictionary<string, int>? ParseFree(string? output)
        {
            if (output is null)
                return null;
            var cards = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
            {
                var fields = line.Split(',', StringSplitOptions.TrimEntries);
                // Only exact two-field rows with a GPU- uuid count; a later duplicate uuid
                // overwrites the earlier value.
                if (fields.Length == 2 && fields[0].StartsWith("GPU-", StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out var free))
                    cards[fields[0]] = free;
            }
            return cards.Count == 0 ? null : cards;
        }

        /// <summary>
        /// The machine's inventory, each entry marked for the active allow-list.
        /// Null when the query saw no answer or named no card.
        /// </summary>
        internal static IReadOnlyList<GraphicsCard>? Read(bool atStartup, out bool unanswered)
        {
            unanswered = false;
            // The test inventory bypasses the query, so unanswered stays false, but the allow-list
            // is still applied through Mark.
            if (InventoryForTesting is { } forTesting)
                return Mark(forTesting());
            return Parse(
                ResourceBudget.RunNvidiaSmiQuery(InventoryQuery, atStartup, out unanswered),
                AllowList());
        }

        private static IReadOnlyList<GraphicsCard>? Mark(IReadOnlyList<GraphicsCard>? cards)
        {
            var allowed = AllowList();
            // A null allow-list leaves every card allowed, matching Parse.
            return cards?.Select(card => card with { Allowed = allowed?.Contains(card.Uuid) ?? true }).ToArray();
        }

        /// <summary>Current free memory (MiB) by uuid; null when the query names no answer.</summary>
        internal static IReadOnlyDictionary<string, int>? FreeByCard(bool atStartup, out bool unanswered)
        {
            unanswered = false;
            if (FreeForTesting is { } forTesting)
                return forTesting();
            return ParseFree(ResourceBudget.RunNvidiaSmiQuery(FreeQuery, atStartup, out unanswered));
        }

        internal enum OperatorCardKind { NotSet, NoCard, Card, Unresolved }

        /// <summary>
        /// The operator's CUDA-visible value in card-identifier terms. A uuid prefix
        /// must match exactly one card; ordinals are trusted only when the device
        /// order is PCI_BUS_ID, the machine has a single card, or all cards share
        /// name and memory size.
        /// </summary>
        internal static (OperatorCardKind Kind, string? Uuid) OperatorCard(
            IReadOnlyList<GraphicsCard> inventory, string? visible, string? deviceOrder)
        {
            if (visible is null || visible.Trim().Length == 0)
                return (OperatorCardKind.NotSet, null);
            // Only the first entry of the visible list decides the card; later entries are
            // ignored.
            var first = visible.Split(',')[0].Trim();
            if (first.StartsWith("GPU-", StringComparison.OrdinalIgnoreCase))
            {
                // Take(2) is enough to tell a unique prefix match from an ambiguous one without
                // scanning the rest.
                var matches = inventory.Where(card =>
                    card.Uuid.StartsWith(first, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
                return matches is [var card] ? (OperatorCardKind.Card, card.Uuid) : (OperatorCardKind.Unresolved, null);
            }
            // An empty first entry, as in ",1", selects no card; other non-numeric text cannot be
            // resolved.
            if (!int.TryParse(first, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var ordinal))
                return first.Length == 0 ? (OperatorCardKind.NoCard, null) : (OperatorCardKind.Unresolved, null);
            // A negative ordinal hides every card.
            if (ordinal < 0)
                return (OperatorCardKind.NoCard, null);
            // Ordinals count in the CUDA runtime's order, which matches the query's index order
            // only under PCI_BUS_ID; otherwise the mapping holds only when cards are one or
            // interchangeable by name and memory.
            var orderTrusted = string.Equals(deviceOrder?.Trim(), "PCI_BUS_ID", StringComparison.OrdinalIgnoreCase)
                || inventory.Count == 1
                || inventory.Select(card => (card.Name, card.TotalMiB)).Distinct().Count() == 1;
            if (!orderTrusted)
                return (OperatorCardKind.Unresolved, null);
            // Ordering by Index lets the ordinal address the query's numbering; an ordinal past
            // the last card selects no card.
            var named = inventory.OrderBy(card => card.Index).ElementAtOrDefault(ordinal);
            return named is null ? (OperatorCardKind.NoCard, null) : (OperatorCardKind.Card, named.Uuid);
        }

        /// <summary>Free memory (MiB) on `uuid` right now; answered is false when the query names no answer.</summary>
        internal static (int FreeMiB, bool Answered) FreeOn(string uuid)
        {
            // A failed query is reported through Answered being false, not through the discarded
            // unanswered flag.
            var free = FreeByCard(false, out _);
            // A uuid absent from the answer yields (0, false), so zero MiB with Answered false
            // never means an empty card.
            return free is not null && free.TryGetValue(uuid, out var mib) ? (mib, true) : (0, false);
        }
    }
}
