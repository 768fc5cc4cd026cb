using System.Collections.Concurrent;
using System.Globalization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// When a document reader held off a graphics card for room starts on it, and when a serving one
/// gives its card back. A held reader starts once the card has shown its claim free for
/// <see cref="SustainedRoom"/> and the processor feeds more readers than serve; a serving one gives
/// the card back once free memory has stayed under its floor for <see cref="SustainedShortage"/>.
/// Each card's last state is published for the placement diagnostics, with where the primary
/// reader runs.
/// </summary>
internal static class ReaderCardReclaim
{
    internal enum Step { None, Start, GiveBack }

    /// <summary>One reviewed card as the diagnostics show it: "reading", "held-loaded" or "held".</summary>
    internal sealed record HeldReader(string Card, string State, int FreeMiB, DateTimeOffset? RoomSince, DateTimeOffset At);

    internal static readonly TimeSpan SustainedRoom = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan SustainedShortage = TimeSpan.FromSeconds(5);

    /// <summary>A small card's replica has no display to leave room for.</summary>
    internal static int SmallCardClaimMegabytes => ResourceBudget.ReplicaClaimMegabytesFor(1);

    internal static int SmallCardFloorMegabytes => ResourceBudget.ReaderKeptFreeWhileServingMegabytes;

    internal static int ClaimMegabytes(bool displayActive) =>
        ResourceBudget.ReplicaClaimMegabytesFor(1) + (displayActive ? ResourceBudget.DisplayMarginMegabytes : 0);

    internal static int FloorMegabytes(bool displayActive) =>
        ResourceBudget.ReaderKeptFreeWhileServingMegabytes + (displayActive ? ResourceBudget.DisplayMarginMegabytes : 0);

    private static readonly ConcurrentDictionary<string, HeldReader> Cards = new(StringComparer.OrdinalIgnoreCase);
    private static long _readerOnProcessorSinceTicks;

    /// <summary>Since when the primary reader has read on the processor; null while it holds a card or has not started.</summary>
    internal static DateTimeOffset? ReaderOnProcessorSince =>
        Interlocked.Read(ref _readerOnProcessorSinceTicks) is var ticks and not 0 ? new DateTimeOffset(ticks, TimeSpan.Zero) : null;

    internal static void NoteReaderOnCard() => Interlocked.Exchange(ref _readerOnProcessorSinceTicks, 0);

    /// <summary>The first moment on the processor is kept across restarts there.</summary>
    internal static void NoteReaderOnProcessor(DateTimeOffset now) =>
        Interlocked.CompareExchange(ref _readerOnProcessorSinceTicks, now.UtcTicks, 0);

    /// <summary>When the claim first stood free in the current run of free readings; null once it does not.</summary>
    internal static DateTimeOffset? RoomSince(DateTimeOffset? since, int freeMegabytes, int claimMegabytes, DateTimeOffset now) =>
        freeMegabytes >= claimMegabytes ? since ?? now : null;

    /// <summary>When free memory first fell under the floor in the current run of readings; null once it does not.</summary>
    internal static DateTimeOffset? ShortSince(DateTimeOffset? since, int freeMegabytes, int floorMegabytes, DateTimeOffset now) =>
        freeMegabytes < floorMegabytes ? since ?? now : null;

    internal static Step Decide(
        bool serving, int freeMegabytes, int claimMegabytes, int floorMegabytes,
        DateTimeOffset? roomSince, DateTimeOffset? shortSince, DateTimeOffset now, bool processorFeedsMore)
    {
        if (!serving)
            return processorFeedsMore && freeMegabytes >= claimMegabytes && roomSince is { } room && now - room >= SustainedRoom
                ? Step.Start
                : Step.None;
        return freeMegabytes < floorMegabytes && shortSince is { } shortage && now - shortage >= SustainedShortage
            ? Step.GiveBack
            : Step.None;
    }

    /// <summary>The slots the memory above the floor holds, at least one.</summary>
    internal static int SlotsFor(int freeMegabytes, int floorMegabytes, Func<int, int> slotsFor) =>
        Math.Max(1, slotsFor(Math.Max(0, freeMegabytes - floorMegabytes)));

    internal static void Publish(string card, bool held, bool heldLoaded, int freeMegabytes, DateTimeOffset? roomSince, DateTimeOffset now) =>
        Cards[card] = new HeldReader(card, !held ? "reading" : heldLoaded ? "held-loaded" : "held", freeMegabytes, roomSince, now);

    internal static IReadOnlyList<HeldReader> HeldReaders() =>
        [.. Cards.Values.OrderBy(held => held.Card, StringComparer.OrdinalIgnoreCase)];

    /// <summary>
    /// Why the reader reads on the processor: since when, and for each card what it holds free
    /// against the reader's claim and what already works there.
    /// </summary>
    internal static string ReaderSentence(
        DateTimeOffset? since,
        IReadOnlyList<GraphicsCard> cards,
        IReadOnlyDictionary<string, int>? freeNow,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? topology,
        string? reason)
    {
        if (since is null)
            return ResourceBudget.ReaderOnCard ? "The document reader holds a graphics card." : "The document reader has not started yet.";
        var parts = cards.Select(card =>
        {
            var free = freeNow is not null && freeNow.TryGetValue(card.Uuid, out var measured) ? measured : card.FreeMiB;
            var claim = ClaimMegabytes(card.DisplayActive == true);
            var tenants = topology is not null && topology.TryGetValue(card.Uuid.ToUpperInvariant(), out var kinds) && kinds.Count > 0
                ? $", in use by {string.Join(" and ", kinds)}"
                : string.Empty;
            return $"{card.Name} has {free.ToString(CultureInfo.InvariantCulture)} MiB free of the {claim.ToString(CultureInfo.InvariantCulture)} MiB the reader claims{tenants}";
        }).ToList();
        var sentence = $"The document reader has read on the processor since {since.Value.UtcDateTime.ToString("u", CultureInfo.InvariantCulture)}";
        sentence += reason is not null ? $": {reason}" : parts.Count == 0 ? ": no graphics card is planned for it" : $": {string.Join("; ", parts)}";
        return sentence + ".";
    }
}
