using System;
using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

/// <summary>The result of a layout-reader tuning run: how many confirmed documents went into training and how many were held
/// back for validation, how many answers were located, the device, steps and training time, the verdicts per reader type and
/// a readable summary.</summary>
internal sealed record LayoutReaderTuningReport(
    string Outcome,
    int ConfirmedDocuments,
    int TrainingDocuments,
    int HeldBackDocuments,
    int LocatedAnswers,
    int MissingAnswers,
    string Device,
    int Steps,
    double TrainSeconds,
    string? Version,
    IReadOnlyList<ReaderTypeVerdict> Verdicts,
    string Summary)
{
    /// <summary>
    /// Names the documents kept out of training for validation, one entry per held-back document,
    /// so a reader can see which confirmed documents the validation scores were measured on. It is
    /// separate from the positional count and is not set by the constructor.
    /// </summary>
    public IReadOnlyList<string> HeldBackSources { get; init; }

    /// <summary>
    /// Details of how training ended and scored. It is not set by the constructor, so it stays null
    /// unless an initializer assigns it.
    /// </summary>
    public LayoutReaderTrainingSummary Training { get; init; }
}

/// <summary>How the training run itself went: why it stopped, the best step, how often validation was measured, the epochs,
/// the starting and best validation scores, the size of the validation set and the time budget. Carried in the report's
/// <see cref="LayoutReaderTuningReport.Training"/> property.</summary>
public sealed record LayoutReaderTrainingSummary(
    string StoppedBy,
    int? BestStep,
    int Evaluations,
    double Epochs,
    double? StartScore,
    double? BestScore,
    int ValidationDocuments,
    int ValidationAnswers,
    double BudgetMinutes,
    string? Note);
