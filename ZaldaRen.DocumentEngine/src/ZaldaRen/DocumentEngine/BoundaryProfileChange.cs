/*
 * Derives the one lesson a profile experiment adds or strengthens between a champion and a winning
 * replay configuration, and rejects every other kind of difference. From flattens both
 * configurations through Lessons into tuples keyed by opening flag and Id. It requires the winner
 * to keep every prior key and finds exactly one tuple that differs. That tuple either takes the
 * copy-key path for an already closed opening or passes the general term, support and pairing
 * checks before it becomes a record. The record's derived properties then pick its lesson id and
 * whether it stores terms, a pair or a shared identifier.
 */
namespace ZaldaRen.DocumentEngine;
internal sealed record BoundaryProfileChange(bool IsOpening, string Id, IReadOnlyList<string> Terms, int Support, BoundaryContinuationPair? Pair = null, bool SharesNumber = false, bool ClosesOpenings = false, string? CopyKeyLabel = null, bool KeysCopies = false)
{
    /// <summary>
    /// KeysCopies takes precedence over ClosesOpenings: Id "a" with label "b" gives "copies:a:b",
    /// and a closed "a" without KeysCopies gives "only-openings:a". From only sets KeysCopies
    /// together with a non-blank label.
    /// </summary>
    internal string LessonId => KeysCopies ? CopyKeyLessonId(Id, CopyKeyLabel!) : ClosesOpenings ? ClosedLessonId(Id) : Id;
    internal static string ClosedLessonId(string openingId) => $"only-openings:{openingId}";
    internal static string CopyKeyLessonId(string openingId, string label) => $"copies:{openingId}:{label}";
    /// <summary>
    /// A paired lesson stores no terms of its own, which fits From rejecting paired continuations
    /// that carry continuation terms.
    /// </summary>
    internal IReadOnlyList<string> StoredTerms => Pair is null ? Terms : [];
    /// <summary>
    /// The pair lands in exactly one of StoredPair or SharedIdentifier, chosen by SharesNumber.
    /// </summary>
    internal BoundaryContinuationPair? StoredPair => SharesNumber ? null : Pair;
    internal BoundaryContinuationPair? SharedIdentifier => SharesNumber ? Pair : null;
    internal static BoundaryProfileChange From(BoundaryReplayConfiguration champion, BoundaryReplayConfiguration winner)
    {
        if (champion.SeparationMode != winner.SeparationMode || champion.BarcodePrefix != winner.BarcodePrefix || champion.Tuning != winner.Tuning) throw new InvalidDataException("A profile experiment cannot change separation settings or tuning.");
        if (winner.Continuations.Any(profile => profile.Preceding() is not null && profile.ContinuationTerms.Count > 0)) throw new InvalidDataException("A paired continuation keeps its terms out of reach of engines that would read them alone.");
        if (winner.Continuations.Any(profile => profile.Pair is not null && profile.SharedIdentifier is not null)) throw new InvalidDataException("A packet lesson keeps its pair out of reach of engines that cannot check the number.");
        var before = Lessons(champion);
        var after = Lessons(winner);
        // Identity is the opening flag plus Id. Duplicates on either side, or a champion key
        // missing from the winner, are rejected, so lessons can only be added or altered.
        if (before.Select(item => (item.IsOpening, item.Id)).Distinct().Count() != before.Length || after.Select(item => (item.IsOpening, item.Id)).Distinct().Count() != after.Length || before.Any(item => !after.Any(next => next.IsOpening == item.IsOpening && next.Id == item.Id))) throw new InvalidDataException("A profile experiment cannot remove lessons or use ambiguous identities.");
        // JSON serialization compares term lists and pairs by content rather than by reference.
        // The term list keeps its order in this comparison.
        var changed = after.Where(item => !before.Any(prior => prior.IsOpening == item.IsOpening && prior.Id == item.Id && prior.Support == item.Support && Serialized(prior.Terms) == Serialized(item.Terms) && Serialized(prior.Pair) == Serialized(item.Pair) && prior.SharesNumber == item.SharesNumber && prior.ClosesOpenings == item.ClosesOpenings && prior.CopyKeyLabel == item.CopyKeyLabel)).ToArray();
        if (changed.Length != 1) throw new InvalidDataException("A profile experiment must publish exactly one measured lesson.");
        var change = changed[0];
        // These are the prior lessons with the same key. The uniqueness check leaves at most one,
        // and none when the lesson is new.
        var closingChanges = before.Where(item => item.IsOpening == change.IsOpening && item.Id == change.Id).ToArray();
        // Valid needs at least 12 terms, none blank and all distinct under ordinal comparison.
        static bool Valid(IReadOnlyList<string> terms) => terms.Count >= 12 && !terms.Any(string.IsNullOrWhiteSpace) && terms.Distinct(StringComparer.Ordinal).Count() == terms.Count;
        if (change.CopyKeyLabel is not null && (!change.ClosesOpenings || string.IsNullOrWhiteSpace(change.CopyKeyLabel))) throw new InvalidDataException("Only a closed opening keeps copies of itself together.");
        // This is the copy-key path. The prior lesson was closed, its label changes to a new one,
        // and support and ordered terms stay the same. Only openings can be closed, because
        // Lessons gives continuations ClosesOpenings false.
        if (closingChanges.Length == 1 && closingChanges[0].ClosesOpenings && change.CopyKeyLabel is not null && change.CopyKeyLabel != closingChanges[0].CopyKeyLabel && change.ClosesOpenings && change.Support == closingChanges[0].Support && Serialized(change.Terms) == Serialized(closingChanges[0].Terms)) return new(IsOpening: true, change.Id, Array.AsReadOnly(change.Terms.ToArray()), change.Support, ClosesOpenings: true, CopyKeyLabel: change.CopyKeyLabel, KeysCopies: true);
        if (closingChanges.Any(item => item.ClosesOpenings)) throw new InvalidDataException("A profile experiment cannot change a closed opening.");
        var closing = change.ClosesOpenings;
        // A lesson needs support of at least 3 and valid terms. A paired lesson needs valid
        // preceding terms and page terms with the same set as Terms, and SharesNumber requires a
        // pair. An existing lesson must keep its term set and pairing shape, and its support must
        // rise. When the change closes the lesson, equal support is also accepted: 5 to 5 passes
        // when closing but fails otherwise.
        if (string.IsNullOrWhiteSpace(change.Id) || change.Support < 3 || !Valid(change.Terms) || change.Pair is not null && (!Valid(change.Pair.PrecededByTerms) || !SameTerms(change.Pair.PageTerms, change.Terms)) || change.SharesNumber && change.Pair is null || closingChanges.Any(item => !SameTerms(item.Terms, change.Terms) || (item.Pair is null) != (change.Pair is null) || item.SharesNumber != change.SharesNumber || item.Pair is not null && !SameTerms(item.Pair.PrecededByTerms, change.Pair!.PrecededByTerms) || (closing ? change.Support < item.Support : change.Support <= item.Support))) throw new InvalidDataException("A profile experiment may add a lesson or strengthen its independently measured support.");
        if (change.CopyKeyLabel is not null && !closing) throw new InvalidDataException("A key is learned with the closing of an opening or on a closed one.");
        // ToArray copies the terms, so later changes to the winner's list do not reach the record.
        return new(change.IsOpening, change.Id, Array.AsReadOnly(change.Terms.ToArray()), change.Support, change.Pair, change.SharesNumber, closing, change.CopyKeyLabel);
    }
    internal static string Serialized<T>(T value) => System.Text.Json.JsonSerializer.Serialize(value);
    /// <summary>
    /// Continuations take their terms from PageTerms() and their pair from Preceding(). They count
    /// as sharing a number when SharedIdentifier is set.
    /// </summary>
    internal static (bool IsOpening, string Id, IReadOnlyList<string> Terms, int Support, BoundaryContinuationPair? Pair, bool SharesNumber, bool ClosesOpenings, string? CopyKeyLabel)[] Lessons(BoundaryReplayConfiguration configuration) => [.. configuration.Openings.Select(profile => (IsOpening: true, profile.Id, profile.OpeningTerms, profile.SupportCount, Pair: (BoundaryContinuationPair?)null, SharesNumber: false, profile.StartsOnlyOnOpenings, CopyKeyLabel: profile.CopyKeyLabel)), .. configuration.Continuations.Select(profile => (IsOpening: false, profile.Id, Terms: profile.PageTerms(), profile.SupportCount, Pair: profile.Preceding(), SharesNumber: profile.SharedIdentifier is not null, ClosesOpenings: false, CopyKeyLabel: (string?)null))];
    /// <summary>
    /// Order, duplicates and case differences under ordinal comparison matter as follows: order and
    /// duplicates are ignored, and a null right side gives false.
    /// </summary>
    internal static bool SameTerms(IReadOnlyList<string> left, IReadOnlyList<string>? right) => right is not null && left.ToHashSet(StringComparer.Ordinal).SetEquals(right);
}
