using System.Collections.Concurrent;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Which signals to compute. <see cref="MaxPages"/> limits how many of the
/// first pages are read.
/// </summary>
public sealed record CaseSignalOptions(
    bool Place = true,
    bool Shapes = true,
    bool PageRelations = true,
    int MaxPages = int.MaxValue,
    bool GeneralFacts = true)
{
    /// <summary>Every signal, on every page.</summary>
    public static readonly CaseSignalOptions All = new();
}
