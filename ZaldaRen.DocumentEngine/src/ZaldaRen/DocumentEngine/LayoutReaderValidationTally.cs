using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>Right answers out of all answers in a validation pass.</summary>
public sealed record LayoutReaderValidationTally(int Right, int Answers);
