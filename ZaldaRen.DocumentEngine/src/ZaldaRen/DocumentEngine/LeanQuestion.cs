using System.Buffers.Binary;
using System.Text.Json.Nodes;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One lean review question for a document: its pages as PNG data with their labels, the answer
/// format and size the lean schema sets, the field guide the lean prompt writes, and the prompt's
/// estimated tokens (text and page images), from which the read's deadline is taken.
/// </summary>
internal sealed record LeanQuestion(
    IReadOnlyList<LeanQuestion.Page> Pages,
    IReadOnlyList<string> Labels,
    JsonObject Format,
    string Guide,
    int PromptTokens,
    int MaxTokens)
{
    /// <summary>One page image as a PNG data URL, with its size in pixels.</summary>
    internal sealed record Page(string DataUrl, int Width, int Height);

    internal static LeanQuestion For(JobDefinition job, JobDocumentTypeDefinition type, DocumentResult document,
        IReadOnlyDictionary<string, IReadOnlyList<string>> examples, bool tuple)
    {
        var request = AiReview.RequestFor(job, type, document, examples);
        var fields = request.Fields ?? [];
        var pages = document.Pages.Select(page => PageOf(FilingAdvisorClient.TrainingPagePngBytes(page.PreviewPath))).ToList();
        var required = type.Fields.Where(field => field.Required)
            .Select(field => field.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var table = ReviewQuestions.HasTable(fields);
        var rows = LeanReviewSchema.RowBound(document.LineItems?.Count ?? 0, pages.Count);
        var guide = LeanReviewPrompt.Guide(request, required, tuple);
        var labels = LeanReviewPrompt.PageLabels(request);
        var promptTokens = LearningRuleReasoning.EstimateTokens(LeanReviewPrompt.System + "\n\n" + guide + "\n\n"
                + string.Join("\n", labels) + "\n" + LeanReviewPrompt.Task)
            + pages.Sum(page => LeanReview.ImageTokens(page.Width, page.Height));
        return new LeanQuestion(pages, labels, LeanReviewSchema.Format(request, rows, tuple), guide, promptTokens,
            LeanReviewSchema.MaxTokens(ReviewQuestions.Scalars(fields).Count(), table, rows, tuple));
    }

    /// <summary>The page's data URL and its size, read from the PNG header (width and height of IHDR).</summary>
    private static Page PageOf(byte[] png) => new(
        "data:image/png;base64," + Convert.ToBase64String(png),
        BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16, 4)),
        BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20, 4)));
}
