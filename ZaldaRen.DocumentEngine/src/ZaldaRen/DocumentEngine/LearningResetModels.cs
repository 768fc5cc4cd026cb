/*
 * Positional records with value equality: a learning reset request and the result returned for it.
 */
namespace ZaldaRen.DocumentEngine;

public sealed record LearningResetRequest(string TypeId, string Scope, string FieldId, int ExpectedSchemaVersion, bool Confirmed);

internal sealed record LearningResetResult(string ResetId, int RetiredAnswers, JobDefinition Job);
