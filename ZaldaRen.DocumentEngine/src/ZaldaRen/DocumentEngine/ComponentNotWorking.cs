using System;
using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A component that produced a result and then produced one that is not a result.
/// </summary>
public sealed record ComponentNotWorking(
    string Component,
    string Cause,
    string? ExitCode,
    string? ExitMeaning,
    DateTimeOffset Since,
    int Documents)
{
    /// <summary>
    /// What the condition was, as the status record names it, or null where the
    /// condition has no name.
    /// </summary>
    public string? Code => ComponentHealth.CodeFor(Component, Cause);

    /// <summary>What does not work, carried while the job for it is not done.</summary>
    public IReadOnlyList<string> Jobs { get; init; }
}
