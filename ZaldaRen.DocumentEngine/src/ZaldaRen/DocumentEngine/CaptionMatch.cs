using System.Globalization;
using System.Text;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Matches an analyst's answer to a field's question against the captions a
/// form prints beside its boxes.
/// </summary>
internal static partial class CaptionMatch
{
    /// <summary>
    /// The overlap a caption must reach against the answer to be considered.
    /// </summary>
    internal const double Bar = 0.6;

    /// <summary>Words in a caption, lower-cased, accents removed and punctuation dropped.</summary>
    public static string[] Words(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var buffer = new StringBuilder(text.Length);
        // Compatibility decomposition splits accented letters into base letter plus mark, so the
        // marks can be dropped below.
        var normalized = text.Normalize(NormalizationForm.FormKD);
        for (var index = 0; index < normalized.Length; index++)
        {
            var character = normalized[index];
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            // Every other character becomes a space, so punctuation splits words instead of
            // joining them.
            _ = buffer.Append(char.IsLetterOrDigit(character) ? char.ToLowerInvariant(character) : ' ');
        }

        return buffer.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>The caption's words, joined by single spaces.</summary>
    public static string Key(string text) => string.Join(' ', Words(text));

    /// <summary>
    /// How much an answer and a caption overlap, from 0 to 1: twice the words they share over the
    /// words of both (each word counted once), so an answer that repeats the caption scores 1.
    /// </summary>
    public static double Score(string answer, string caption)
    {
        var answerWords = Words(answer ?? string.Empty).ToHashSet(StringComparer.Ordinal);
        var captionWords = Words(caption ?? string.Empty).ToHashSet(StringComparer.Ordinal);
        if (answerWords.Count == 0 || captionWords.Count == 0)
        {
            return 0;
        }
        int shared = captionWords.Count(answerWords.Contains);
        return 2.0 * shared / (answerWords.Count + captionWords.Count);
    }

    /// <summary>
    /// The index, within <paramref name="captions"/>, of the caption that
    /// answers the question; or <see langword="null"/> if no single caption
    /// clearly does.
    /// </summary>
    /// <remarks>
    /// A clear winner is one at or above <see cref="Bar"/> that scores strictly
    /// higher than every other caption.
    /// </remarks>
    public static int? Best(string answer, IReadOnlyList<string> captions)
    {
        ArgumentNullException.ThrowIfNull(captions);
        // Captions under the bar are dropped before ranking, so a weak runner-up never blocks a
        // strong winner.
        var scored = captions
            .Select((caption, index) => (score: Score(answer, caption), index))
            .Where(item => item.score >= Bar)
            .OrderByDescending(item => item.score)
            .ToArray();
        // A tie at the top gives no answer; for example scores 0.8 and 0.8 give null, while 0.8
        // and 0.7 give the first.
        return scored.Length is 0 || scored.Length > 1 && scored[1].score >= scored[0].score ? null : scored[0].index;
    }
}
