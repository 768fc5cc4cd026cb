namespace ZaldaRen.DocumentEngine;

/// <summary>One instruction tried on the search partition, with the table plan it read under.</summary>
internal sealed record ProductionInstructionTrial(string Instruction, BarcodeReplayMeasurement Measurement)
{
    public TableReadingPlan? TableReadingPlan { get; init; }

    /// <summary>Fields the instruction reads as inputs to its answer.</summary>
    public IReadOnlyList<string> InputFieldIds { get; init; } = [];

    /// <summary>Whether the instruction was measured on any answer.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Answer => Measurement.Answers.Count > 0;

    /// <summary>Fields whose value the instruction made right where the baseline read it wrong.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<string> NewlyCorrectedFieldIds =>
        [.. Measurement.Answers.Where(answer => answer.AfterRight && !answer.BeforeRight).Select(answer => answer.FieldId).Distinct()];
}

/// <summary>
/// How an instruction experiment ended: the outcome, the winning instruction (if any), every search
/// trial, the one validation measurement on the final partition (if it was taken) and the number of
/// reader calls spent.
/// </summary>
internal sealed record ProductionInstructionResult(
    string Outcome,
    string? Winner,
    IReadOnlyList<ProductionInstructionTrial> Search,
    BarcodeReplayMeasurement? Validation = null,
    int ReaderCalls = 0)
{
    /// <summary>The configured field the instruction was tried on.</summary>
    public string? TargetFieldId { get; init; }

    /// <summary>The winner's table reading plan, for a table target.</summary>
    public TableReadingPlan? WinnerPlan { get; init; }

    /// <summary>The reader and evidence the search was measured against, so a held search is
    /// reused only on the same evidence.</summary>
    public string? SearchContextKey { get; init; }

    /// <summary>The reasoning that proposed the candidates, when it ran.</summary>
    public LearningRuleProposals? Reasoning { get; init; }

    /// <summary>The baseline reads of the training examples, and what they read.</summary>
    public int TrainingBaselineReads { get; init; }
    public IReadOnlyList<LearningRuleReading> TrainingBaseline { get; init; } = [];

    /// <summary>For a table target, what each final reading did to the document's other fields.</summary>
    public IReadOnlyList<TableRepairReplay.ScalarCollateralScore>? ScalarCollateral { get; init; }

    /// <summary>The validated winning instruction; null for every other outcome.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? Candidate => Outcome == "validated" ? Winner : null;
}
