namespace ZaldaRen.DocumentEngine;

/// <summary>What a learner learned this time: how many cases it was trained on, how it split them by
/// type, how it handled page breaks, the cases it got wrong with its reasons, and how long it took.</summary>
internal sealed record AcceptanceLearnedToday(string Learner, int TrainedOn,
    AcceptanceTypes Types, int GapsTrainedOn, AcceptanceBreaks PageBreaks,
    IReadOnlyList<CaseDisagreement> Disagreements, IReadOnlyList<CaseDisagreement> Reasons,
    long Milliseconds, CaseWaiting? Waiting = null,
    IReadOnlyList<CaseFieldToday>? Fields = null, IReadOnlyList<CaseJudgeToday>? FieldJudges = null);
