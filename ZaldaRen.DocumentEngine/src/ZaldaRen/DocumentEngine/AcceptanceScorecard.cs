namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The numbers-first self-assessment behind the opt-in acceptance report: HOW WELL each
/// field matters (its share of attention across the training documents) and HOW STABLE it is
/// (how consistently this mailroom's documents carry it), the document types, and the page-
/// break boundaries. Separate from the training summary so existing summary/report
/// deserialisation keeps working unchanged.
/// </summary>
internal sealed record AcceptanceScorecard(
    string JobId,
    string Measure,                      // "train" | "cloud"
    int TestDocuments,
    int TrainDocuments,
    int ValidationDocuments,
    IReadOnlyList<AcceptanceField> Fields,
    AcceptanceTypes Types,
    AcceptanceBreaks PageBreaks,
    IReadOnlyList<string> Notes,
    AcceptanceLearnedToday? LearnedToday = null);

/// <summary>
/// The STANDING account of boundary-lesson work an operator still owes across the lane's
/// OPEN batches: corrections captured when a batch was finished (locally or by the cloud),
/// set aside in the local work surface and ready for their minute of the invariant pass.
/// Distinct from today's <see cref="BoundaryLessonRegrouping"/>, which reports only the most
/// recent apply's own move and excuses leftovers of EARLIER batches: a report is a
/// re-derivable snapshot, and a batch everyone abandoned must never start filing itself
/// under the next batch's morning.
/// </summary>
public sealed record BoundaryLessonOpenWork(
    int Joined,
    int Split,
    int Restored,
    int LeftAlone,
    string? Summary)
{
    /// <summary>
    /// Shared empty value with every count at zero and no summary, for a lane with no open batches
    /// owing boundary corrections. Records compare by value, so a freshly built all-zero instance
    /// with a null summary equals this one. Because it is a single static instance, callers can
    /// return it without allocating and test for it by reference or by equality.
    /// </summary>
    public static readonly BoundaryLessonOpenWork None = new(0, 0, 0, 0, null);
}
