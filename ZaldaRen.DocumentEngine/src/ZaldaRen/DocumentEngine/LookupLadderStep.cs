namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One pass up the indexed half of the match ladder: the answer if a rung gave one, otherwise
/// the values the ladder was working from (REQ-LOOKUP-APPLY-MATCH-LADDER).
/// </summary>
/// <remarks>
/// <para>
/// The deterministic rungs and the fuzzy rung are split in the middle rather than the fuzzy rung
/// falling out of the same loop. REQ-LOOKUP-APPLY-MATCH-LADDER scopes the configured thresholds
/// to what the column's Value Kind runs, so a ladder that has not reached its scoring rung must
/// not describe those thresholds as in force — which is why <see cref="Settings"/> travels on
/// every step, answer or not, instead of being read back from the query's ladder.
/// </para>
/// <para>
/// A step with an <see cref="Answer"/> needs nothing else: exact, confusion and unmatched answers
/// are final. A step without one means exactly the two conditions REQ-LOOKUP-APPLY-MATCH-LADDER
/// names — the fuzzy rung enabled on the column's own ladder, and a reading that held a value at
/// all — and <see cref="ExactKey"/> is never empty then.
/// </para>
/// </remarks>
/// <param name="Answer">
/// The indexed rungs' answer, or <c>null</c> when they reached the fuzzy rung without one.
/// </param>
/// <param name="ExactKey">The reading's exact key, or empty when there was nothing to match.</param>
/// <param name="Settings">The ladder as the column's Value Kind can actually use it.</param>
internal readonly record struct LookupLadderStep(LookupMatch Answer, string ExactKey, MatchLadderSettings Settings);
