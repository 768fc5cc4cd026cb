using System.Globalization;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Where the two readings disagree, which one is the field written down as?
/// </summary>
internal static class HybridVisionPolicy
{
    /// <summary>How the hybrid reading is used.</summary>
    internal enum Mode { Off, CrossCheck, Partition }

    /// <summary>
    /// Read once at type initialization, so changing the variable needs a restart. Matching is
    /// case-insensitive after trimming, and any unrecognized or unset value means Off.
    /// </summary>
    internal static readonly Mode Configured =
        Environment.GetEnvironmentVariable("ZALDAREN_SEMANTIC_HYBRID")?.Trim().ToLowerInvariant() switch
        {
            "crosscheck" or "cross-check" or "1" or "true" => Mode.CrossCheck,
            "partition" => Mode.Partition,
            _ => Mode.Off
        };

    /// <summary>
    /// The page-image bound used everywhere the details page image is read.
    /// </summary>
    internal const int PageImageLongSidePixels = 1000;

    /// <summary>
    /// The measured token cost of one page image at <see cref="PageImageLongSidePixels"/>.
    /// </summary>
    internal const int MeasuredPageImageTokens = 1075;

    /// <summary>
    /// Only date kinds make the transcription win outright. A null schema is never authoritative,
    /// so unknown fields keep the hybrid value.
    /// </summary>
    internal static bool IsTextAuthoritative(FieldSchema schema) => schema is not null && IsDateKind(schema.Kind);

    internal static bool IsDateKind(string kind)
    {
        // A null kind stays null and matches none of the patterns, so it is neither a date nor an
        // amount.
        string k = kind?.Trim().ToLowerInvariant();
        return k is "date" or "datetime" or "date-time";
    }

    internal static bool IsAmountKind(string kind)
    {
        string k = kind?.Trim().ToLowerInvariant();
        return k is "currency" or "number" or "decimal" or "integer";
    }

    internal static string FieldClass(FieldSchema schema) =>
        schema is null ? "other" : IsDateKind(schema.Kind) ? "date" : IsAmountKind(schema.Kind) ? "amount" : "other";

    /// <summary>
    /// A signed decimal amount recovered from either rendering of one: <c>-1234.50</c>,
    /// <c>(1,234.50)</c>, <c>$-1,234.50</c>, <c>1,234.50-</c>, <c>1,234.50 CR</c>. The
    /// same digits with opposite signs must not agree. Null when no amount can be read.
    /// </summary>
    internal static decimal? ParseSignedAmount(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var text = value.Trim();
        bool negative = false;
        // The symbol is stripped only to see whether parentheses wrap the amount. If they do not,
        // the original text goes on, and the regex skips a leading symbol itself.
        string body = text.TrimStart('$', '€', '£', '¥', ' ', '\t');
        if ((body.StartsWith('(') && body.EndsWith(')')))
        {
            negative = true;
            text = body[1..^1].Trim();
        }
        // A trailing minus is taken off before the CR check, so "1,234.50-" and "1,234.50 CR" both
        // end up as the bare "1,234.50".
        if (text.EndsWith('-')) { negative = true; text = text[..^1].Trim(); }
        // The character before CR must not be a letter, so a word ending in "cr" is not read as a
        // credit. The length check keeps text[^3] in range.
        if (text.EndsWith("CR", StringComparison.OrdinalIgnoreCase) && text.Length > 2 && !char.IsLetter(text[^3]))
        {
            negative = true; text = text[..^2].Trim();
        }
        // The grouped form is tried first, so "1,234.50" is read whole. The ungrouped form alone
        // would stop at "1".
        Match m = Regex.Match(text, @"(?<sign>[+-])?\s*(?:[$€£¥]\s*)?(?<number>\d{1,3}(?:,\d{3})+(?:\.\d+)?|\d+(?:\.\d+)?)",
            RegexOptions.CultureInvariant);
        if (!m.Success) return null;
        if (!decimal.TryParse(m.Groups["number"].Value.Replace(",", ""), NumberStyles.Number,
            CultureInfo.InvariantCulture, out decimal magnitude)) return null;
        // A leading minus joins the other markers instead of flipping the sign, so "(-5)" is still
        // read as -5.
        if (m.Groups["sign"].Value == "-") negative = true;
        return negative ? -magnitude : magnitude;
    }

    /// <summary>
    /// True only when both readings parse as amounts and they are actually opposite
    /// signs. Amounts of the same sign, or with no sign at all, are not a conflict.
    /// </summary>
    internal static bool SignsDisagree(string textReading, string imageReading)
    {
        decimal? text = ParseSignedAmount(textReading);
        decimal? image = ParseSignedAmount(imageReading);
        if (!text.HasValue || !image.HasValue) return false;
        // "0" against "-0.00" would otherwise compare Sign 0 with Sign 0. Any zero is excluded so
        // that only two nonzero values of opposite sign count.
        if (text.Value == 0m || image.Value == 0m) return false; // zero has no sign to disagree about
        return Math.Sign(text.Value) != Math.Sign(image.Value);
    }

    /// <summary>
    /// One field where the transcription reading overrode the hybrid reading, with the
    /// class of the field and the reason kept for audit.
    /// </summary>
    internal sealed record Override(string Field, string Class, string TextValue, string ImageValue, string Reason);

    /// <summary>
    /// Hybrid-path values with the transcription read substituted where transcription is
    /// the better source. Text wins only on date-class fields and on amount-class
    /// disagreements that differ in sign. Amounts that differ only in magnitude are untouched.
    /// </summary>
    internal static (IReadOnlyDictionary<string, string> Values, IReadOnlyList<Override> Overrides) Reconcile(
        IReadOnlyDictionary<string, string> hybrid,
        IReadOnlyDictionary<string, string> textOnly,
        IReadOnlyDictionary<string, FieldSchema> schemas)
    {
        // The result starts as a copy of the hybrid values, so fields missing from textOnly keep
        // their hybrid reading. Keys match ignoring case.
        var values = new Dictionary<string, string>(hybrid, StringComparer.OrdinalIgnoreCase);
        var overrides = new List<Override>();
        foreach ((string field, string imageValue) in hybrid)
        {
            if (!textOnly.TryGetValue(field, out string textValue)) continue;
            FieldSchema schema = schemas.GetValueOrDefault(field);
            // A blank transcription never replaces a hybrid value, even on a date field.
            if (string.IsNullOrWhiteSpace(textValue)) continue; // no transcription answer: nothing to apply
            // Readings that differ only in surrounding whitespace or letter case are the same
            // answer and produce no override.
            if (string.Equals(textValue?.Trim(), imageValue?.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
            string reason = null;
            if (IsTextAuthoritative(schema)) reason = "date read from transcription; vision is measurably weaker on dates";
            else if (IsAmountKind(schema?.Kind) && SignsDisagree(textValue, imageValue))
                reason = "sign disagreement on a signed amount; transcription wins";
            // Amounts that differ only in magnitude, and all other field classes, keep the image
            // reading.
            if (reason is null) continue;
            values[field] = textValue;
            overrides.Add(new(field, FieldClass(schema), textValue, imageValue, reason));
        }
        return (values, overrides);
    }

    /// <summary>
    /// Splits a document's fields for the <c>Partition</c> path: date- and amount-class
    /// fields are read from the transcription; the remainder go through the image reading.
    /// </summary>
    internal static (IReadOnlyList<FieldSchema> ViaImage, IReadOnlyList<FieldSchema> ViaText) Partition(IReadOnlyList<FieldSchema> fields)
    {
        // The two filters are exact complements, so every field lands in exactly one list.
        var keepText = fields.Where(f => IsDateKind(f.Kind) || IsAmountKind(f.Kind)).ToList();
        var viaImage = fields.Where(f => !IsDateKind(f.Kind) && !IsAmountKind(f.Kind)).ToList();
        return (viaImage, keepText);
    }

    /// <summary>
    /// The details page image at <c>imagePath</c> downscaled to
    /// <see cref="PageImageLongSidePixels"/> for the vision model.
    /// </summary>
    internal static byte[] PageImageForModel(string imagePath)
        => EngineHostDefaults.PageRaster.Downscale(imagePath, PageImageLongSidePixels);
}
