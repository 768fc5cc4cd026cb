using System.Globalization;

namespace ZaldaRen.DocumentEngine;

/// <summary>Weighs whether a second reading of a field is another witness or only the same
/// witness said again: the first reading's own words, the document's printed letters, the
/// document's arithmetic and the operator's own form. Two agreeing witnesses of those kinds
/// are not reviewed into existence; two readings that cannot witness one another still are.</summary>
internal static partial class ReviewWitness
{
    internal sealed record Evidence(
        ReviewOcrWitness.Page Ocr,
        IReadOnlyDictionary<string, decimal> Money,
        decimal? RowSum,
        bool OcrUsable,
        bool MoneyFields = true);

    internal const string Agreed = "agreed";
    internal const string Ocr = "ocr";
    internal const string Arithmetic = "arithmetic";
    internal const string Form = "form";
    internal const string Unwitnessed = "unwitnessed";
    internal const string OverDoubt = "over a doubted reading";
    internal const string ReviewerUnchecked = "reviewer, unchecked";

    private const int MinimumFormAnswers = 3;

    /// <summary>Rounding a sum to cents is not a second witness: arithmetic has to come out right.</summary>
    internal static readonly decimal Tolerance = 0.01m;

    /// <summary>The second reader goes to the printed letters only when its rival is blank or
    /// letters a reviewer could have read at all - a reading the document never printed says
    /// nothing, and is not objected to.</summary>
    internal static string? Corroborates(
        string field,
        string kind,
        string? value,
        string? rival,
        Evidence evidence,
        IReadOnlyList<string> examples,
        bool allowOcr)
    {
        if (allowOcr && evidence.OcrUsable)
        {
            // A rival that is neither blank nor checkable letters blocks the printed-text witness,
            // because its absence from the page proves nothing.
            var letters = string.IsNullOrWhiteSpace(rival) || ReviewOcrWitness.Checkable(rival);

            if (letters && ReviewOcrWitness.OnPage(kind, value, evidence.Ocr)
                && !ReviewOcrWitness.OnPage(kind, rival, evidence.Ocr))
            {
                return Ocr;
            }
        }

        // A money reading witnesses itself through the sums only when the rival does not; if both
        // add up, neither is preferred here.
        if (Adds(field, kind, value, evidence) && !Adds(field, kind, rival, evidence))
        {
            return Arithmetic;
        }

        if (InForm(value, examples) && !InForm(rival, examples))
        {
            return Form;
        }

        return null;
    }

    /// <summary>The document has a printed body to be blind to, it holds both readings as clean
    /// letters, and it does not print either one of them.</summary>
    internal static bool OcrBlind(string kind, string? reader, string? reviewer, Evidence evidence)
        => evidence.OcrUsable
        && evidence.Ocr.Lines.Count > 0
        && ReviewOcrWitness.Checkable(reader)
        && ReviewOcrWitness.Checkable(reviewer)
        && !ReviewOcrWitness.OnPage(kind, reader, evidence.Ocr)
        && !ReviewOcrWitness.OnPage(kind, reviewer, evidence.Ocr);

    /// <summary>This reading is what the document sums to.</summary>
    internal static bool Adds(string field, string kind, string? value, Evidence evidence)
    {
        // A zero amount would match any pair that cancels, so it never counts as adding up.
        if (!IsCurrency(kind) || Amount(kind, value) is not { } amount || amount == 0)
        {
            return false;
        }

        var others = evidence.Money
            .Where(pair => !pair.Key.Equals(field, StringComparison.OrdinalIgnoreCase))
            .Select(pair => pair.Value)
            .ToArray();

        // An amount that merely reappears among the document's other amounts says nothing
        // about whether it is a total or one of its parts.
        if (others.Any(other => Near(other, amount)))
        {
            return false;
        }

        // The row sum is checked after the reappearance test, so a total equal to a single printed
        // line still does not count.
        if (evidence.RowSum is { } sum && Near(sum, amount))
        {
            return true;
        }

        // Two terms at least, so an amount equal to one other amount alone is not an addition.
        return Identity(amount, others, minimumTerms: 2);
    }

    /// <summary>The amount really does print in the document's own pattern of money.</summary>
    internal static bool InForm(string? value, IReadOnlyList<string> examples)
    {
        // Fewer than three examples, or examples that disagree among themselves, give no pattern
        // to compare against.
        if (string.IsNullOrWhiteSpace(value) || examples.Count < MinimumFormAnswers || !ConfirmedForm.Agrees(examples))
        {
            return false;
        }

        // Only the shape is compared, so any amount printed in the same pattern as one example
        // agrees.
        var shape = AnswerComparison.Shape(value);

        return examples.Any(example => AnswerComparison.Shape(example) == shape);
    }

    private static readonly decimal[] Signs = [1m, -1m];

    /// <summary>A subtotal must be made of parts you can see: one term is an identity with itself,
    /// and an identity is not an addition.</summary>
    internal static bool Identity(decimal target, IReadOnlyList<decimal> values, int minimumTerms = 1)
    {
        // Terms are tried with plus or minus signs, so discounts and credits can take part; k
        // starts after j so each pair of extra terms is tried once.
        for (var i = 0; i < values.Count; i++)
        {
            if (minimumTerms <= 1 && Near(values[i], target))
            {
                return true;
            }

            for (var j = 0; j < values.Count; j++)
            {
                if (j == i)
                {
                    continue;
                }

                foreach (var signJ in Signs)
                {
                    var two = values[i] + (signJ * values[j]);
                    if (Near(two, target))
                    {
                        return true;
                    }

                    // Up to three terms only: for example 100.00 - 15.00 + 2.50 matches 87.50, but
                    // no sum of four terms is ever tried.
                    for (var k = j + 1; k < values.Count; k++)
                    {
                        if (k != i && Signs.Any(signK => Near(two + (signK * values[k]), target)))
                        {
                            return true;
                        }
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// The bound is inclusive: a difference of exactly 0.01 still counts as equal.
    /// </summary>
    private static bool Near(decimal left, decimal right) => Math.Abs(left - right) <= Tolerance;

    internal static bool IsCurrency(string kind)
        => kind.Trim().Equals("currency", StringComparison.OrdinalIgnoreCase);

    internal static decimal? Amount(string kind, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // The canonical value is parsed with the invariant culture, so the interpreter's output
        // sets the decimal separator, not the machine's locale.
        return decimal.TryParse(
            FieldValueInterpreter.Interpret(kind, value).CanonicalValue,
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out var amount)
            ? amount
            : null;
    }

    /// <summary>The value with everything that is not a letter or a digit taken away, so a space
    /// or a dot the printed form left out does not stop it being found.</summary>
    internal static string Squash(string? value)
        => SquashPattern().Replace(value?.ToUpperInvariant() ?? "", "");

    [System.Text.RegularExpressions.GeneratedRegex("[^A-Z0-9]")]
    private static partial System.Text.RegularExpressions.Regex SquashPattern();
}
