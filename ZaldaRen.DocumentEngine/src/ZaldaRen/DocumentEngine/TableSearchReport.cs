/*
 * Holds the counts, scores, timing and flags from one table search as a sealed record whose
 * properties can be set only in object initializers, so a finished report cannot change.
 */
namespace ZaldaRen.DocumentEngine;

internal sealed record TableSearchReport
{
    public int Examples { get; init; }

    public int SearchExamples { get; init; }

    public int HeldBackExamples { get; init; }

    public int Unconfirmed { get; init; }

    public int Rounds { get; init; }

    public int CandidatesTried { get; init; }

    public int FreshProposals { get; init; }

    public int Mutations { get; init; }

    public int ErrorTargeted { get; init; }

    /// <summary>
    /// Defaults to an empty dictionary, not null, so it can be enumerated unset; record equality
    /// compares it by reference.
    /// </summary>
    public IReadOnlyDictionary<string, int> ErrorClasses { get; init; } = new Dictionary<string, int>();

    public TableScore Chosen { get; init; }

    public TableScore ChosenHeldBack { get; init; }

    public TableScore Incumbent { get; init; }

    public TableScore IncumbentHeldBack { get; init; }

    public TableScore ModelOnAnswered { get; init; }

    public TableScore ChosenOnModelRead { get; init; }

    public int Disagreements { get; init; }

    public int CheckRefusals { get; init; }

    /// <summary>
    /// Starts as an empty string, not null, when no initializer sets it.
    /// </summary>
    public string Outcome { get; init; } = "";

    public double Seconds { get; init; }

    public int Unresolved { get; init; }

    public bool Interrupted { get; init; }

    public bool Carried { get; init; }

    public int Located { get; init; }

    /// <summary>
    /// Both lists default to empty arrays; record equality compares them by reference.
    /// </summary>
    public IReadOnlyList<string> Best { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> BestDetail { get; init; } = Array.Empty<string>();
}
