/*
 * Holds the results of a replay as two immutable records: a report for one tuning, and the
 * tranches that make up its curve. Each record takes every value through one constructor whose
 * parameters share the property names. Init-only setters let a caller derive a changed copy with a
 * with expression instead of mutating the record. The report carries its tranches in Curve beside
 * the Kinds and Steps lists, so totals and the per-slab breakdown come from one object.
 */
using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

/// <summary>A contiguous slab of the replay.</summary>
public sealed record TeachingReplayTranche
{
    /// <summary>
    /// Parameters share the property names, so each assignment needs this. to reach the property;
    /// without it the parameter would be assigned to itself and the property would stay zero.
    /// </summary>
    public TeachingReplayTranche(int FromStep, int ToStep, int LearnerRight, int LearnerWrong, int LearnerDeclined, int LearnerNoTerms, int ModelRight, int ModelWrong, int ModelDeclined)
    {
        this.FromStep = FromStep;
        this.ToStep = ToStep;
        this.LearnerRight = LearnerRight;
        this.LearnerWrong = LearnerWrong;
        this.LearnerDeclined = LearnerDeclined;
        this.LearnerNoTerms = LearnerNoTerms;
        this.ModelRight = ModelRight;
        this.ModelWrong = ModelWrong;
        this.ModelDeclined = ModelDeclined;
    }

    public int FromStep { get; init; }
    public int ToStep { get; init; }
    public int LearnerRight { get; init; }
    public int LearnerWrong { get; init; }
    public int LearnerDeclined { get; init; }
    /// <summary>
    /// The learner side carries a fourth count, LearnerNoTerms, that has no model counterpart.
    /// </summary>
    public int LearnerNoTerms { get; init; }
    public int ModelRight { get; init; }
    public int ModelWrong { get; init; }
    public int ModelDeclined { get; init; }
}

/// <summary>The whole race for one tuning.</summary>
public sealed record TeachingReplayReport
{
    /// <summary>
    /// Callers must pass all twenty-four arguments in this order. Neighbouring int parameters share
    /// a type, so a swapped pair still compiles.
    /// </summary>
    public TeachingReplayReport(string JobId, int TotalAnswers, int ReplayedSteps, int BeyondWindow, int Undated, int SkippedNoTerms, int BackgroundDocuments, string Tuning, int LearnerRight, int LearnerWrong, int LearnerDeclined, int ModelRight, int ModelWrong, int ModelDeclined, int AnswersBelowQuorum, int BelowQuorumOnSharedShape, int BelowQuorumSingleton, int BelowQuorumShapeUnattributed, int AnswersPastQuorum, double LearnerFitness, IReadOnlyList<TeachingReplayTranche> Curve, IReadOnlyList<TeachingReplayKind> Kinds, IReadOnlyList<TeachingReplayStep> Steps, string Note)
    {
        this.JobId = JobId;
        this.TotalAnswers = TotalAnswers;
        this.ReplayedSteps = ReplayedSteps;
        this.BeyondWindow = BeyondWindow;
        this.Undated = Undated;
        this.SkippedNoTerms = SkippedNoTerms;
        this.BackgroundDocuments = BackgroundDocuments;
        this.Tuning = Tuning;
        this.LearnerRight = LearnerRight;
        this.LearnerWrong = LearnerWrong;
        this.LearnerDeclined = LearnerDeclined;
        this.ModelRight = ModelRight;
        this.ModelWrong = ModelWrong;
        this.ModelDeclined = ModelDeclined;
        this.AnswersBelowQuorum = AnswersBelowQuorum;
        this.BelowQuorumOnSharedShape = BelowQuorumOnSharedShape;
        this.BelowQuorumSingleton = BelowQuorumSingleton;
        this.BelowQuorumShapeUnattributed = BelowQuorumShapeUnattributed;
        this.AnswersPastQuorum = AnswersPastQuorum;
        this.LearnerFitness = LearnerFitness;
        // The lists are stored as passed, with no copy made here, so the report shares each
        // collection with whoever built it.
        this.Curve = Curve;
        this.Kinds = Kinds;
        this.Steps = Steps;
        this.Note = Note;
    }

    public string JobId { get; init; }
    public int TotalAnswers { get; init; }
    public int ReplayedSteps { get; init; }
    public int BeyondWindow { get; init; }
    public int Undated { get; init; }
    public int SkippedNoTerms { get; init; }
    public int BackgroundDocuments { get; init; }
    public string Tuning { get; init; }
    public int LearnerRight { get; init; }
    public int LearnerWrong { get; init; }
    public int LearnerDeclined { get; init; }
    public int ModelRight { get; init; }
    public int ModelWrong { get; init; }
    public int ModelDeclined { get; init; }

    /// <summary>The answers below the quorum, broken down by what the quorum was waiting
    /// for: a term shared with another field, a term not yet shared, or no attributable
    /// term. AnswersPastQuorum is the count of answers past the quorum.</summary>
    public int AnswersBelowQuorum { get; init; }
    public int BelowQuorumOnSharedShape { get; init; }
    public int BelowQuorumSingleton { get; init; }
    public int BelowQuorumShapeUnattributed { get; init; }
    public int AnswersPastQuorum { get; init; }
    public double LearnerFitness { get; init; }
    public IReadOnlyList<TeachingReplayTranche> Curve { get; init; }
    public IReadOnlyList<TeachingReplayKind> Kinds { get; init; }
    public IReadOnlyList<TeachingReplayStep> Steps { get; init; }
    public string Note { get; init; }
}
