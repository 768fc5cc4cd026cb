using System.Security.Cryptography;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>One judged observation on the learning curve.</summary>
internal sealed record TrainingPoint(int Step, long Candidates, int Train, int Validation, int Best);

/// <summary>
/// Where a field search had got to when it stopped, so a later run picks up where this one left off.
/// </summary>
internal sealed record FieldSearchState
{
    /// <summary>The state-file version this code writes and the only one it reads.</summary>
    internal const int CurrentVersion = 1;

    /// <summary>
    /// A missing Version property in a saved file keeps this initializer, so that file reads as the
    /// current version rather than zero.
    /// </summary>
    public int Version { get; init; } = CurrentVersion;

    /// <summary>The store kind this search is over.</summary>
    public string Kind { get; init; } = "";

    /// <summary>The algorithm the search ran under at save time.</summary>
    public int Algorithm { get; init; }

    /// <summary>Best-first steps completed, counting across resumptions.</summary>
    public int Step { get; init; }

    /// <summary>Candidates judged against the data, counting across resumptions.</summary>
    public long CandidatesTried { get; init; }

    /// <summary>Containers already handled, so a resumed search never seeds or extends them again.</summary>
    public IReadOnlyList<string> UsedSeeds { get; init; } = [];

    /// <summary>Extraction paths already used as a branch's parent, so they are never generated again.</summary>
    public IReadOnlyList<string> MutatedParents { get; init; } = [];

    /// <summary>The candidate pool.</summary>
    public IReadOnlyList<SearchedRule> Pool { get; init; } = [];

    /// <summary>The best-first frontier.</summary>
    public IReadOnlyList<SearchedRule> Frontier { get; init; } = [];

    /// <summary>The best rules found so far.</summary>
    public IReadOnlyList<SearchedRule> Best { get; init; } = [];

    /// <summary>
    /// These four counters have no initializer, so a new state, or a file that leaves them out,
    /// starts each at zero.
    /// </summary>
    public int BestValidation { get; init; }
    public int BestTrain { get; init; }
    public int Anchor { get; init; }
    public int StepsSinceProgress { get; init; }

    /// <summary>The learning curve, one point per snapshot.</summary>
    public IReadOnlyList<TrainingPoint> Curve { get; init; } = [];

    /// <summary>Why the search stopped, for the run summary on a later resume.</summary>
    public string Stopped { get; init; }

    /// <summary>The evidence behind <see cref="Best"/>, or "" when there is nothing to add.</summary>
    public string Evidence { get; init; } = "";

    /// <summary>Whether the winning rule is held rather than adopted.</summary>
    public bool Held { get; init; }

    /// <summary>The outputs of every candidate the search has judged, keyed by rule and per page.</summary>
    public IReadOnlyList<JudgedCandidate> Judged { get; init; } = [];

    /// <summary>The corpus the judgement was made on.</summary>
    public string JudgedOn { get; init; } = "";

    /// <summary>
    /// This flag defaults to false, so a file without it is read as a search that has already
    /// started.
    /// </summary>
    public bool Unstarted { get; init; }

    /// <summary>
    /// JSON deserialization can build the state through this parameterless constructor, and the
    /// property initializers then supply the defaults for anything absent from the file.
    /// </summary>
    public FieldSearchState() { }
}

/// <summary>One candidate's outputs on every judged page, as it was judged in an earlier pass.</summary>
internal sealed record JudgedCandidate(
    string Key, string Verdicts,
    IReadOnlyList<string> Values, IReadOnlyList<string> Raw);
