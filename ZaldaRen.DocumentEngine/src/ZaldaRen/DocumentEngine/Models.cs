using System.Text.Json;
using ZaldaRen.CloudSemanticProtocol;

namespace ZaldaRen.DocumentEngine;

// A question about an area the engine could see but not resolve.
internal sealed record BoundaryQuestion(string Prompt, JsonElement ResponseFormat, int MaxOutputTokens, byte[]? PagePng = null);

// A closed choice: names its candidates and where they sit on the page.
internal sealed record ChoiceQuestion(string DocumentType, string Field, IReadOnlyList<ChoiceQuestionOption> Options, OcrBox Region, int PageNumber, string ImagePath);

/// <summary>
/// Box gives where this candidate sits on the page.
/// </summary>
internal sealed record ChoiceQuestionOption(string Caption, OcrBox Box);

// The answer to a closed choice; a null option means unsure.
internal sealed record ChoiceJudgement(string Option)
{
    /// <summary>
    /// Unsure carries a null option behind a non-nullable string, so callers must check for null
    /// before using Option.
    /// </summary>
    public static ChoiceJudgement Unsure { get; } = new((string)null!);
}
