/*
 * Immutable records compare each document's value, taken with and without a field instruction,
 * against the truth, and gather those samples into one trial's counts per field.
 */
namespace ZaldaRen.DocumentEngine;

public sealed record FieldInstructionSample(
    string DocumentId,
    string Truth,
    string WithoutInstruction,
    string WithInstruction,
    bool WithoutWasRight,
    bool WithWasRight);

/// <summary>
/// Interrupted defaults to false, so callers may leave it out.
/// </summary>
public sealed record FieldInstructionTrial(
    string Field,
    string Instruction,
    int Judged,
    int Before,
    int After,
    int BeforeContent,
    int AfterContent,
    int ContentRegressions,
    IReadOnlyList<string> Conventions,
    IReadOnlyList<FieldInstructionSample> Samples,
    bool Interrupted = false);
