/*
 * Holds the records for one field's dedicated learning: a plan with its data splits, a trial
 * scored on answers right before and after, a completion, and the delegates that read plans, run
 * them and complete them.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed record FieldTrialMeasurement(
	string Instruction,
	IReadOnlyList<FieldTrialAnswer> Answers)
{
	public int Judged => Answers.Count;
	public int BeforeRight => Answers.Count(answer => answer.BeforeRight);
	public int AfterRight => Answers.Count(answer => answer.AfterRight);
	public int Regressions => Answers.Count(answer => answer.BeforeRight && !answer.AfterRight);
	public int PutRight => Answers.Count(answer => !answer.BeforeRight && answer.AfterRight);
	/// <summary>
	/// Passing needs at least four judged answers, two right before, strict improvement, and fixes
	/// at least four times the regressions; with two right before, four after and one regression,
	/// PutRight is three, under four, so it fails.
	/// </summary>
	public bool Passes => Judged >= 4 && BeforeRight >= 2 && AfterRight > BeforeRight && PutRight >= 4 * Regressions;
}

internal sealed record DedicatedFieldPlan(
	string EvidenceKey,
	string Field,
	string Kind,
	string DocumentType,
	string BaselineInstruction,
	IReadOnlyList<FieldValueExample> Training,
	IReadOnlyList<FieldValueExample> Search,
	IReadOnlyList<FieldValueExample> Validation,
	string SchemaKey = "",
	IReadOnlyList<FieldValueExample>? Observations = null);

internal sealed class DedicatedLearningYieldException : Exception;

internal sealed record DedicatedFieldCompletion(bool Applied, string Summary);

/// <summary>
/// Run gets a string callback and a cancellation token.
/// </summary>
internal sealed record DedicatedFieldArea(
	Func<IReadOnlyList<DedicatedFieldPlan>> ReadPlans,
	Func<DedicatedFieldPlan, Action<string>, CancellationToken, Task<DedicatedFieldResult>> Run,
	Func<DedicatedFieldPlan, DedicatedFieldResult, DedicatedFieldCompletion> Complete);
