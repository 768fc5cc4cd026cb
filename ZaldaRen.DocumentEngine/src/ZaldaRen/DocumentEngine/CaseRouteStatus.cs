namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One job in the training view: whether it has trained and what it answered with. Answers
/// is zero until the job has trained, and after nothing about the one before has changed.
/// TrainsFrom is the number of human-corrected batches it now needs before it overrules the
/// generic answer; until it has that many the reader has nothing of its own to answer with.
/// Training is what makes Answers change again after the first load of the job view.
/// Earned is the progress toward that: what the job's own answers were worth, weighed the way
/// the Adjust-gap bar weighs them, and held until routing has met the first one. Note says why
/// the job answers the way it does while it has nothing earned, what is asked of the reader
/// when it is unanimous, and what it had right and what it had wrong over the answers it has
/// already offered. Null unless the reader is down in the Reading Pane; RetypeBar is what the
/// reader gives on each wrong-reader batch's hover, one step before the Adjust-gap bar.
/// Note, RetypeBar and Inherited can be absent when the job view was read from a file
/// written before they existed.
/// </summary>
internal sealed record CaseRouteStatus(string JobId, bool Trained, int Answers, bool Training, bool Waiting, CaseRetypeBar? RetypeBar = null, CaseRouteEarned? Earned = null, int TrainsFrom = 6, string? Note = null, bool Inherited = false);
