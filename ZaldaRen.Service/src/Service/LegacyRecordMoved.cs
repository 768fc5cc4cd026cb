namespace ZaldaRen.Service;

/// <summary>
/// N-15: whether a legacy directory's owner/probe records could NOT all be moved
/// into <c>_obsolete</c> — i.e. the re-point left ownership records behind. An
/// informational note is not a failure: the re-pointed service never reads those
/// records again (the record-check builds per-directory paths itself), so even a
/// fully-failed move leaves the re-point fully protective. Hoisted out of the WPF
/// File-Probe tab's logic so the failed-vs-clean decision is unit-testable: the
/// requested assertion "move failure is reported, not silently swallowed" is the
/// <see cref="Failed"/> flag + the literal in <see cref="Message"/> (W-2-003).
/// </summary>
internal sealed record LegacyRecordMoved(string Message, bool Failed);
