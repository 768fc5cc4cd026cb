namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Plans the graphics-card lanes the layout field reader (Selmetec Extract) reads on, the way
/// <see cref="TableCardLanes"/> plans the table lanes, and judges a lane's read by its outcome.
/// </summary>
internal static class SelmetecCardLanes
{
    /// One lane per card.
    internal const int LanesPerCard = 1;

    /// <summary>The outcome a reader whose card ran out of memory reports; the lane rests, it is not at fault.</summary>
    internal const string CardFull = "card-full";

    /// <summary>True when the placement allows some card, so lanes are worth planning.</summary>
    internal static bool AnyLanes(GraphicsPlacement? placement) =>
        placement is not null && !placement.NoCardAllowed && placement.Inventory.Count > 0;

    /// <summary>The lanes for the placement, one per selected card.</summary>
    internal static IReadOnlyList<TableCardLane> Plan(GraphicsPlacement placement,
        string? engineVisibleDevices = null, string? deviceOrder = null) =>
        TableCardLanes.Plan(placement, engineVisibleDevices, deviceOrder, LanesPerCard);

    /// <summary>
    /// Whether a read answered, and whether its lane is at fault: a full card is neither, any
    /// other outcome but an answer is a fault.
    /// </summary>
    internal static (bool Answered, bool Faulted) Judge(string? outcome) => outcome switch
    {
        null or "answered" => (true, false),
        CardFull => (false, false),
        _ => (false, true),
    };
}
