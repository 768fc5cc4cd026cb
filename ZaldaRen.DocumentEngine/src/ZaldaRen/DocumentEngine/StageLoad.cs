/*
 * Carries a stage name with six integer counters as one value.
 */
namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Being a record, equality compares all seven positional values.
/// </summary>
internal sealed record StageLoad(string Stage, int Min, int Start, int Max,
                                 int Allowed, int Active, int Waiting);
