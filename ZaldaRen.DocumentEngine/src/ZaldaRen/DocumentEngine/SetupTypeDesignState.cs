namespace ZaldaRen.DocumentEngine;

/// <summary>One document type in the live design table. Asked and answered
/// are running totals of what the interview sent and got back. What remains is
/// derived when it is read, from the stages the interview still has to reach.</summary>
internal sealed class SetupTypeDesignState
{
    /// <summary>
    /// Index into Stages of the furthest stage reached; -1 means none yet.
    /// </summary>
    private int _furthest = -1;
    /// <summary>
    /// Index into Pages of the picture shown; -1 means none yet, so the first NextPage returns the
    /// first picture.
    /// </summary>
    private int _shown = -1;

    public SetupTypeDesignState(string name)
    {
        // A type whose design has not yet been asked for. Everything below is empty.
        Name = name;
        State = "waiting";
        Fields = Array.Empty<string>();
        Stages = SetupQuestionPlan.Default;
        Pages = Array.Empty<string>();
    }

    public string Name { get; }

    /// <summary>waiting, designed, ready, or failed.</summary>
    public string State { get; set; }

    /// <summary>How many times the interview has put a question up for this type.</summary>
    public int Asked { get; set; }

    /// <summary>Asked but not yet answered. 0 or 1.</summary>
    public int Asking { get; set; }

    /// <summary>How many of this type's questions have been answered.</summary>
    public int Answered { get; set; }

    /// <summary>How many of this type's questions have failed for good.</summary>
    public int Failed { get; set; }

    /// <summary>The question on screen for this type now, or null when nothing of
    /// this type is on screen.</summary>
    public string? Question { get; set; }

    /// <summary>The fields accepted for this type so far.</summary>
    public string[] Fields { get; set; }

    /// <summary>How many columns the table designed for this type has.</summary>
    public int TableColumns { get; set; }

    /// <summary>The stages a run of the interview goes through, in the order the
    /// interview takes them. How much of a type's design remains is derived from
    /// these and from where the interview has got to.</summary>
    public string[] Stages { get; set; }

    /// <summary>Pictures of documents of this type, shown one after another.</summary>
    public string[] Pages { get; set; }

    /// <summary>Advances the furthest stage this type has reached. Only ever
    /// moves forward, and only to a stage that is in the plan.</summary>
    public void Advance(string step)
    {
        // Searching only past the furthest stage keeps it from moving back, and a step not in the
        // plan leaves it unchanged.
        for (var i = _furthest + 1; i < Stages.Length; i++)
        {
            if (string.Equals(Stages[i], step, StringComparison.Ordinal))
            {
                _furthest = i;
                return;
            }
        }
    }

    /// <summary>The next picture of a document of this type, cycling through what
    /// was kept, or null when there is nothing. Starts on the first, since nothing
    /// has been shown.</summary>
    public string? NextPage()
    {
        if (Pages.Length == 0) return null;
        // Starting from -1, the first call lands on 0; with three pages the calls give 0, 1, 2, 0
        // again.
        _shown = (_shown + 1) % Pages.Length;
        return Pages[_shown];
    }

    /// <summary>The picture currently shown, or the first when none has been yet;
    /// null when there are no pictures.</summary>
    public string? CurrentPage => Pages.Length == 0 ? null : Pages[Math.Max(0, _shown)];

    /// <summary>
    /// Any state other than these three counts as open, so Planned is estimated from stages rather
    /// than outcomes.
    /// </summary>
    private bool Finished => State is "designed" or "ready" or "failed";

    /// <summary>How many questions this type takes. While the design is open:
    /// those asked so far plus one for each stage not yet reached. Once it has
    /// finished: exactly those answered or failed.</summary>
    public int Planned => Finished
        ? Answered + Failed
        : Asked + Math.Max(0, Stages.Length - 1 - _furthest);

    public SetupTypeDesign Snapshot() => new()
    {
        Name = Name,
        State = State,
        Answered = Answered,
        Asking = Asking,
        Planned = Planned,
        Question = Question,
        Fields = Fields,
        TableColumns = TableColumns,
    };
}
