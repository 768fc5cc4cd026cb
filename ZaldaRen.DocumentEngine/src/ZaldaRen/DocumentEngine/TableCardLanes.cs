namespace ZaldaRen.DocumentEngine;

/// One lane for table work to queue behind on a graphics card.
internal sealed record TableCardLane(
    string? Uuid, bool ReadersCard, bool DisplayActive, bool StopAfterRead);

/// Plans the graphics-card lanes table work queues behind.
///
/// Site-enforced and default-off: without
/// ZALDAREN_EVIDENCE_CUDA_SITE naming a directory, no site is
/// configured.
internal static class TableCardLanes
{
    /// <summary>
    /// The site comes only from this variable; when it is unset or blank, no site is configured.
    /// </summary>
    internal const string SiteVariable = "ZALDAREN_EVIDENCE_CUDA_SITE";

    /// One lane per card by default.
    internal const int LanesPerCard = 1;

    /// Threads a worker installation gets per card.
    internal const int CardLaneThreads = 2;

    internal const string CardUnusable = "table-card-unusable";
    internal const string NoCardPack = "no-card-pack";
    internal const string CardFull = "table-card-full";

    /// The site directory: a directory that exists right now and is
    /// not a reparse point. Missing, unset or unreadable is "no site".
    internal static string? Site
    {
        get
        {
            var configured = Environment.GetEnvironmentVariable(SiteVariable);
            if (string.IsNullOrWhiteSpace(configured))
            {
                return null;
            }
            try
            {
                var full = Path.GetFullPath(configured);
                var attributes = File.GetAttributes(full);
                // Symlinked or junctioned directories are rejected even when their target is a
                // directory.
                return (attributes & FileAttributes.Directory) != 0 &&
                    (attributes & FileAttributes.ReparsePoint) == 0
                    ? full : null;
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or
                    ArgumentException or NotSupportedException)
            {
                return null;
            }
        }
    }

    /// Lanes for the placement: none when no card is allowed or the
    /// operator card resolves to no card; for a pinned placement,
    /// <paramref name="lanesPerCard"/> lanes per selected card in rank
    /// order; otherwise <paramref name="lanesPerCard"/> unnamed lanes
    /// when any card is allowed.
    internal static IReadOnlyList<TableCardLane> Plan(
        GraphicsPlacement placement, string? engineVisibleDevices = null,
        string? deviceOrder = null, int lanesPerCard = LanesPerCard,
        bool besideReaders = false)
    {
        if (placement is null || placement.NoCardAllowed ||
            placement.Inventory.Count == 0)
        {
            return Array.Empty<TableCardLane>();
        }
        // Even with cards allowed, an operator device setting that resolves to no card yields no
        // lanes.
        if (GraphicsCards.OperatorCard(
                placement.Inventory, engineVisibleDevices,
                deviceOrder).Item1 ==
            GraphicsCards.OperatorCardKind.NoCard)
        {
            return Array.Empty<TableCardLane>();
        }
        if (placement.Pinned)
        {
            // In a separate placement expecting a reasoner, reasoner cards are skipped unless they
            // are the worker. When a worker is named, only the worker's card or only the others
            // are kept, depending on besideReaders.
            return placement.Cards
                .Where(card => !placement.Separate ||
                    !placement.ReasonerExpected || !card.Reasoner ||
                    placement.IsWorker(card.Card.Uuid))
                .Where(card => placement.WorkerUuid is null ||
                    placement.IsWorker(card.Card.Uuid) != besideReaders)
                .OrderBy(card => card.Rank)
                .SelectMany(card => Enumerable.Repeat(
                    new TableCardLane(
                        card.Card.Uuid, card.Reader,
                        card.Card.DisplayActive == true,
                        card.Reasoner && !placement.IsWorker(card.Card.Uuid)),
                    lanesPerCard))
                .ToList();
        }
        var selected = placement.Inventory
            .Where(card => card.Allowed).ToArray();
        // Unpinned lanes name no card and always stop after reading. Display-active is reported
        // only when exactly one allowed card exists.
        return selected.Length == 0
            ? Array.Empty<TableCardLane>()
            : Enumerable.Repeat(
                new TableCardLane(
                    null, true, selected.Length == 1 &&
                        selected[0].DisplayActive == true, true),
                lanesPerCard).ToArray();
    }

    /// The helper's outcome judged by the helper's own status.
    internal static (bool ready, bool permanent) Judge(string outcome)
    {
        // Unknown statuses are treated as permanent failures; only a full card is worth retrying.
        switch (outcome)
        {
            case null:
            case "proposal-returned":
            case "no-proposal":
                return (true, false);
            case CardFull:
                return (false, false);
            default:
                return (false, true);
        }
    }

    /// Retest delays after the Nth consecutive failure: 1, 5, 15, then
    /// 60 minutes for every later failure.
    internal static readonly TimeSpan[] RetestAfter =
    {
        TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(60)
    };

    /// <summary>
    /// Failure counts of zero or below use the first delay, and counts beyond four stay at 60
    /// minutes. Example: the 2nd failure waits 5 minutes, the 9th waits 60.
    /// </summary>
    internal static TimeSpan RetestDelay(int failures) =>
        RetestAfter[Math.Clamp(failures - 1, 0, RetestAfter.Length - 1)];
}
