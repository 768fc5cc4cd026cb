using System.Security.Cryptography;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The retained learning surface's public deletion vocabulary: the reason words, the learning
/// effect words, and the exact reason text the engine wrote automatically.
/// </summary>
public static class DocumentDeletion
{
    /// <summary>Reason word for a person's own deletion.</summary>
    public const string ByPerson = "person";

    /// <summary>Engine reason word: the document recorded as learned junk.</summary>
    public const string ByLearnedJunk = "learned-junk";

    /// <summary>The learning effect of a deletion that taught junk.</summary>
    public const string TeachesJunk = "junk";

    /// <summary>The learning effect of a deletion that taught the document is not for this job.</summary>
    public const string TeachesNotForThisJob = "not-for-this-job";

    /// <summary>The learning effect of a deletion that taught nothing.</summary>
    public const string TeachesNothing = "nothing";

    /// <summary>The exact reason text the engine wrote automatically.</summary>
    public const string AutomaticReasonText = "Deleted automatically: looks like earlier pages that weren't documents.";
}
