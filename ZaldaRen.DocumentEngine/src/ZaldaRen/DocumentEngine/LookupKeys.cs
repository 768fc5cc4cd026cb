using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Key generation for a lookup value. A lookup table is small, so the key is much cruder
/// than a record identity. There is no field tuple and no normalized date here: one table,
/// one value, compare case- and whitespace-insensitively.
/// </summary>
internal static class LookupKeys
{
    /// <summary>RN, which is read in place of an M whose shape was broken.</summary>
    public const string LongConfusion = "RN";

    /// <summary>What <see cref="LongConfusion"/> reads as. Kept apart so the folded key can be collision-checked.</summary>
    public const string ShortConfusion = "M";

    /// <summary>The separator written between the segments of a multi-segment code.</summary>
    public const char SegmentBoundary = '-';

    /// <summary>
    /// Versions the match keys a sync computes. It is hashed into the match artifact version, so
    /// a key generation the artifact was not built with refuses the artifact instead of matching
    /// values to rows that were never indexed. Bump it with every change to what a key contains.
    /// </summary>
    public const long KeyGeneration = 3;

    /// <summary>
    /// Normalizes a caller-declared value kind onto the two the match contract defines. A lookup
    /// declares whether a value is an identifier or a name; anything else is read as a name,
    /// because a caller that cannot say cannot say "code".
    /// </summary>
    public static string NormalizeValueKind(string? valueKind)
        => string.Equals(valueKind?.Trim(), "code", StringComparison.OrdinalIgnoreCase) ? "code" : "name";

    /// <summary>The exact key for a value of the declared kind.</summary>
    public static string ExactKey(string value, string valueKind)
        => NormalizeValueKind(valueKind) == "code" ? NormalizeCode(value) : NormalizeName(value);

    /// <summary>The exact key under the ladder's spelling switches.</summary>
    /// <remarks>
    /// With its switch off a code no longer drops leading zeros and a name keeps its legal
    /// suffix, so "005" and "05" stay apart exactly where the ladder says they must.
    /// </remarks>
    public static string ExactKey(string value, string valueKind, MatchLadderSettings? ladder)
        => Strict(valueKind, ladder) ? StrictKey(value, valueKind) : ExactKey(value, valueKind);

    /// <summary>True when the ladder's switch for this kind is off, so the strict key applies.</summary>
    public static bool Strict(string? valueKind, MatchLadderSettings? ladder)
        => NormalizeValueKind(valueKind) == "code"
            ? !LookupSpellingSwitches.IsOn(ladder, "leading-zeros")
            : !LookupSpellingSwitches.IsOn(ladder, "legal-suffix");

    /// <summary>The persisted column that holds a value's key under the ladder's switches.</summary>
    public static string ExactKeyColumn(string? valueKind, MatchLadderSettings? ladder)
        => NormalizeValueKind(valueKind) == "code"
            ? Strict(valueKind, ladder) ? "code_strict_key" : "code_exact_key"
            : Strict(valueKind, ladder) ? "name_strict_key" : "name_exact_key";

    /// <summary>The persisted column for a value's confusion key.</summary>
    public static string ConfusionKeyColumn(string? valueKind)
        => NormalizeValueKind(valueKind) == "code" ? "code_confusion_key" : "name_confusion_key";

    /// <summary>The key with the ladder's spelling switches off: a code keeps its leading zeros and a name keeps its legal suffix.</summary>
    public static string StrictKey(string value, string valueKind)
        => NormalizeValueKind(valueKind) == "code" ? NormalizeCode(value, stripSegmentPadding: false) : NormalizeName(value, stripLegalSuffixes: false);

    /// <summary>
    /// Canonical form of raw document text before any matching or key generation. The base
    /// letters stay as they were written; the variation disappears. The largest visible change
    /// is the compatibility fold, which makes an OCR'd circled letter match the plain one.
    /// </summary>
    /// <remarks>
    /// Every step is one that Unicode itself defines, so the fold table is the standard's and
    /// not anyone's list of what OCR has been seen to emit. A hand-written table is smaller at
    /// first and then lags the standard on anything it is shown that it had not named. The fold
    /// goes no further than NFKC, because characters below that boundary are alphabets with
    /// their own sounds and their own spellings, and "е" and "e" must not be the same value.
    /// </remarks>
    public static string Canonicalize(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        var cleaned = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            // Format characters such as zero-width joiners are removed before NFKC, so they can
            // neither split a token nor block composition.
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.Format
                || character is '\u200B' or '\u200C' or '\u200D' or '\u2060' or '\uFEFF')
                continue;
            cleaned.Append(character);
        }

        var normalized = cleaned.ToString();
        // String.Normalize throws ArgumentException on invalid code points, such as unpaired
        // surrogates; the cleaned text is then used unnormalized.
        try
        {
            normalized = normalized.Normalize(NormalizationForm.FormKC);
        }
        catch (ArgumentException)
        {
            // Not representable in the normalization tables; keep what the cleanup produced.
        }

        var result = new StringBuilder(normalized.Length);
        foreach (var character in normalized)
        {
            // Decimal digits from any script become ASCII by numeric value, so later char.IsDigit
            // checks and zero trimming see only '0' to '9'.
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.DecimalDigitNumber)
                result.Append((char)('0' + CharUnicodeInfo.GetDecimalDigitValue(character)));
            else
                result.Append(character is '\u0130' or '\u0131' ? 'I' : character); // Turkish dotted capital I and dotless small i
        }

        return result.ToString();
    }

    /// <summary>
    /// Combining marks count as part of a token, so an accent left uncomposed by NFKC does not
    /// split a word.
    /// </summary>
    private static bool IsMatchable(char character)
        => char.IsLetterOrDigit(character)
            || CharUnicodeInfo.GetUnicodeCategory(character) is UnicodeCategory.NonSpacingMark
                or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark;

    /// <summary>
    /// The order differs by kind. A code is folded first and keeps its leading zeros, because
    /// folding can turn O into 0. A name is normalized first, so suffixes are stripped before
    /// letters become digits.
    /// </summary>
    public static string ConfusionKey(string value, string valueKind)
        => NormalizeValueKind(valueKind) == "code" ? NormalizeCode(Fold(value), stripSegmentPadding: false) : Fold(NormalizeName(value));

    public static string NormalizeCode(string? value) => NormalizeCode(value, stripSegmentPadding: true);

    private static string NormalizeCode(string? value, bool stripSegmentPadding)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var canonical = Canonicalize(value).ToUpperInvariant();
        var builder = new StringBuilder(canonical.Length);
        var boundaryPending = false;
        var segmentStart = true;
        var index = 0;
        while (index < canonical.Length)
        {
            var character = canonical[index];

            // A run of separators collapses to one pending boundary, and a leading run adds none,
            // because the builder is still empty.
            if (!IsMatchable(character))
            {
                boundaryPending = builder.Length > 0;
                segmentStart = true;
                index++;
                continue;
            }

            // The boundary is written only before a following matchable character, so trailing
            // separators never appear. For example, " ab / 007-x " becomes "AB-7-X".
            if (boundaryPending)
            {
                builder.Append(SegmentBoundary);
                boundaryPending = false;
            }

            if (char.IsDigit(character))
            {
                var end = index;
                while (end < canonical.Length && char.IsDigit(canonical[end]))
                    end++;
                var digits = canonical[index..end];
                // Zeros are trimmed only when the digits open a segment: "A007" stays "A007",
                // while "007" becomes "7".
                var trimmed = segmentStart && stripSegmentPadding ? digits.TrimStart('0') : digits;
                // An all-zero run keeps its digits, so "000" stays "000" rather than becoming
                // empty.
                builder.Append(trimmed.Length == 0 ? digits : trimmed);
                index = end;
                segmentStart = false;
            }
            else
            {
                builder.Append(character);
                segmentStart = false;
                index++;
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Normalizes a name. Case, punctuation and runs of whitespace are ignored, and unless
    /// told otherwise trailing legal suffixes are dropped, so "Northwind Supply Inc" and
    /// "northwind   supply" are the same row. A name made only of a suffix keeps it.
    /// </summary>
    public static string NormalizeName(string? value, bool stripLegalSuffixes = true)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var tokens = new List<string>();
        var current = new StringBuilder();

        var canonical = Canonicalize(value).ToUpperInvariant();
        for (var index = 0; index < canonical.Length; index++)
        {
            var character = canonical[index];

            // Any non-matchable character ends a token, so punctuation and whitespace runs act
            // like a single space.
            if (IsMatchable(character))
                current.Append(character);
            else if (current.Length > 0)
            {
                tokens.Add(current.ToString());
                current.Clear();
            }
        }

        if (current.Length > 0)
            tokens.Add(current.ToString());

        if (tokens.Count == 0)
            return string.Empty;

        // In the strict key, suffixes are kept but case and spacing are still folded.
        if (!stripLegalSuffixes)
            return string.Join(' ', tokens);

        var trimmed = new List<string>(tokens);
        // Trailing suffixes are removed repeatedly, so "Acme Inc Ltd" becomes "ACME". At least one
        // token always remains, so "Inc" alone stays "INC".
        while (trimmed.Count > 1 && LegalSuffixes.Contains(trimmed[^1], StringComparer.Ordinal))
            trimmed.RemoveAt(trimmed.Count - 1);

        return string.Join(' ', trimmed);
    }

    /// <summary>
    /// Letters map to digits and never the reverse, so a folded key is stable when applied again.
    /// </summary>
    private static readonly Dictionary<char, char> ConfusionRepresentatives = new()
    {
        ['O'] = '0',
        ['I'] = '1',
        ['L'] = '1',
        ['S'] = '5',
        ['B'] = '8',
        ['Z'] = '2',
        ['G'] = '6'
    };

    /// <summary>
    /// Characters that read as one another.
    /// </summary>
    public static readonly IReadOnlyList<string> ConfusionClasses =
    [
        "0O", "1Il", "5S", "8B", "2Z", "6G"
    ];

    public static string Fold(string value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        // RN becomes M before the per-character map. Neither R nor N is in that map, so the order
        // only matters for the replacement itself. Uppercasing first lets a lowercase l fold
        // through L to 1.
        var folded = Canonicalize(value).ToUpperInvariant().Replace(LongConfusion, ShortConfusion, StringComparison.Ordinal);
        var builder = new StringBuilder(folded.Length);
        foreach (var character in folded)
            builder.Append(ConfusionRepresentatives.TryGetValue(character, out var representative) ? representative : character);
        return builder.ToString();
    }
    private static readonly string[] LegalSuffixes = ["INC", "INCORPORATED", "LLC", "LTD", "CORP"];
}
