namespace ZaldaRen.DocumentEngine;

/// <summary>What a learner thought.</summary>
/// <param name="Weights">Each known type with its total weight (positive - with, negative against).</param>
/// <param name="Why">The clues that separated the winning type from the next best.</param>
public sealed record CaseAnswer(string Type, double Confidence, IReadOnlyDictionary<string, double> Weights, IReadOnlyList<string> Why);
