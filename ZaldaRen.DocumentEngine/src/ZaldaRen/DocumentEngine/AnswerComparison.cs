using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// How an operator's answer is compared against the pipeline's exported value.
///
///   1. MATCHES THE FORM (the export gate) — both values are admitted
///      against the form's expectation of the operator's own kind
///      (FieldValueInterpreter). Two renderings of the same amount, the
///      same date or the same number agree even when the strings differ.
///   2. MEANS THE SAME THING (the strict gate) — the kind-aware comparison
///      (FieldRules.SameInstructionContent): the same number, the same
///      amount, the same date for that kind.
///   3. WRITTEN THE SAME — exact equality, applied to plain text and
///      identifiers, where "1234" and "123-4" are not the same thing.
/// </summary>
internal static class AnswerComparison
{
    /// <summary>
    /// Strict agreement: the same content for the operator's own kind, so
    /// only genuine disagreement is reported.
    /// </summary>
    internal static bool SameAnswer(string? machine, string? operatorValue, string? kind)
    {
        var left = machine?.Trim() ?? "";
        var right = operatorValue?.Trim() ?? "";
        // Two blank values agree, but blank against non-blank never does. The kind-aware rule is
        // only consulted for two non-empty values.
        return left.Length == 0 || right.Length == 0
            ? left.Length == right.Length
            : left.Equals(right, StringComparison.OrdinalIgnoreCase)
                || FieldRules.SameInstructionContent(left, right, kind);
    }

    /// <summary>
    /// Agreement for the purpose the operator's answer serves: a reviewed,
    /// stored answer. For a number, an amount or a date this is admission
    /// BY THE FORM — both values must be acceptable renderings of the one
    /// value the form asks for, and equal there — because that is what the
    /// form's own admission (FieldValueInterpreter) does, and the export
    /// gate must agree with the form it fills. The pair "142" / "142.00"
    /// means the same and agrees.
    ///
    /// Two different currency signs never agree, and a currency sign alone
    /// does not bridge two different numbers ("$12.50" against "1250"
    /// stays a difference).
    /// </summary>
    internal static bool SameExport(string? machine, string? operatorValue, string? kind)
    {
        var left = Spaced(machine);
        var right = Spaced(operatorValue);
        // Whitespace is collapsed before the check, so two blank values agree, while a blank value
        // against any text is a difference.
        if (left.Length == 0 || right.Length == 0) { return left.Length == right.Length; }
        if (string.Equals(left, right, StringComparison.Ordinal)) { return true; }
        var value = kind?.Trim().ToLowerInvariant();
        // Any other kind, and a null or blank kind, only agrees on the exact text checked above.
        if (value is not ("number" or "decimal" or "integer" or "currency" or "percentage" or "date")) { return false; }
        var leftSign = Regex.Match(left, @"\p{Sc}").Value;
        var rightSign = Regex.Match(right, @"\p{Sc}").Value;
        // A sign is looked for only at its first occurrence on each side. A sign present on one
        // side alone does not stop the comparison.
        if (leftSign.Length > 0 && rightSign.Length > 0 && leftSign != rightSign) { return false; }

        // Admission by the kind's own interpreter, against the job's
        // effective date order: the machine's reading and the operator's
        // correction agree when each is an acceptable rendering of the
        // form's value and both land on the same value. A currency sign on
        // only one side is not a difference here — the form holds $12.50 as
        // 12.50 — but when both sides carry a sign it must be the same sign.
        var culture = CultureInfo.InvariantCulture;
        var order = JobDateOrder.Effective;
        var machineReading = FieldValueInterpreter.Interpret(value, left, order);
        var operatorReading = FieldValueInterpreter.Interpret(value, right, order);
        // Both sides must be admitted with a canonical value, so an unreadable rendering on either
        // side is a difference, never an agreement.
        if (machineReading.Status != "valid" || operatorReading.Status != "valid" || machineReading.CanonicalValue is null || operatorReading.CanonicalValue is null) { return false; }
        // Numeric kinds are compared as decimals, so canonical "142" and "142.00" are equal. Dates
        // skip this and are compared by their canonical text.
        if (value != "date" && decimal.TryParse(machineReading.CanonicalValue, NumberStyles.Number, culture, out var l) && decimal.TryParse(operatorReading.CanonicalValue, NumberStyles.Number, culture, out var r)) { return l == r; }
        return string.Equals(machineReading.CanonicalValue, operatorReading.CanonicalValue, StringComparison.Ordinal);
    }

    /// <summary>
    /// Do two values agree for the kind each was written as?
    ///
    /// The comparison is over the WHOLE value and nothing is ever stripped:
    /// a value such as "1234A" is not read down to 1234 to manufacture an
    /// agreement. Text and identifiers agree only when written the same;
    /// typed kinds agree when the kind's interpreter admits both and lands
    /// on the same value; choice lists agree by their normalized name.
    /// </summary>
    internal static bool SameValue(string? exported, string? operatorValue, string? kind, bool choiceList)
    {
        var left = exported ?? "";
        var right = operatorValue ?? "";
        // An exact match without trimming agrees even for two blank values. Two different blank
        // strings, such as "" and " ", then fall to the next check and do not agree.
        if (left == right) { return true; }
        if (right.Trim().Length == 0 || left.Trim().Length == 0) { return false; }
        if (choiceList)
        {
            // A constrained list agrees by its normalized name only.
            return NormalizedName(left) == NormalizedName(right);
        }
        // A missing kind is treated as text, so it needs the exact match above.
        var value = kind?.Trim().ToLowerInvariant() ?? "text";

        // Text and identifiers are WRITTEN THE SAME or they are not: "1234"
        // and "123-4" have the same shape and are not the same thing.
        if (value is "text" or "identifier") { return false; }

        // Typed kinds agree by the kind's own language: two renderings of
        // one amount, one date, or one number agree even when punctuation
        // differs — and only then.
        var exportedValue = FieldValueInterpreter.Interpret(value, left);
        // These readings use no date order, unlike SameExport, which passes the job's effective
        // order.
        var operatorReading = FieldValueInterpreter.Interpret(value, right);
        // Both sides must be admitted with a canonical value, and the canonical texts must be
        // equal.
        return exportedValue.Status == "valid" && operatorReading.Status == "valid"
            && exportedValue.CanonicalValue is not null
            && exportedValue.CanonicalValue == operatorReading.CanonicalValue;
    }

    /// <summary>
    /// A list name with compatibility forms and case folded and split on
    /// anything that is not a letter, digit or mark. The single place
    /// "name" is compared, so a list's printed word and the operator's
    /// correction cannot disagree about case alone.
    /// </summary>
    internal static string NormalizedName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) { return ""; }
        // Applying FormKC before upper-casing folds compatibility forms such as full-width letters
        // into their plain form before case is folded.
        var decomposed = value.Normalize(NormalizationForm.FormKC).ToUpperInvariant();
        // Any run of characters outside letters, decimal digits and marks becomes one separator,
        // and empty pieces are dropped. "  acme-co. " becomes "ACME CO".
        return string.Join(" ", Regex.Split(decomposed, @"[^\p{L}\p{Nd}\p{Mn}\p{Mc}\p{Me}]+").Where(word => word.Length > 0));
    }

    /// <summary>
    /// Whether a typed value is held back because its kind's interpreter
    /// does not admit it. Empty values, text and identifiers are never held.
    /// </summary>
    internal static bool HeldForForm(string? value, string? kind)
    {
        var kindValue = kind?.Trim().ToLowerInvariant() ?? "text";
        // Text, identifiers and blank values are never held, whatever their content.
        if (string.IsNullOrWhiteSpace(value) || kindValue is "text" or "identifier") { return false; }
        // A null kind counts as text, so it is never held.
        return FieldValueInterpreter.Interpret(kindValue, value).Status != "valid";
    }

    private static string Spaced(string? value) => Regex.Replace(value ?? "", @"\s+", " ").Trim();

    internal static string Shape(string value)
    {
        var builder = new StringBuilder();
        var text = value.Trim();
        for (var index = 0; index < text.Length; index++)
        {
            var ch = text[index];
            builder.Append(char.IsLetter(ch) ? 'A'
                : char.IsDigit(ch) ? '9'
                : char.IsWhiteSpace(ch) ? ' '
                : ch);
        }

        // Shape collapses each letter run to one A, then joins A groups separated only by spaces
        // or . , ' & into a single A, then writes four or more digits as 9+. So "AB-1234" becomes
        // "A-9+", and "Smith & Co. 12" becomes "A 99".
        return Regex.Replace(Regex.Replace(Regex.Replace(builder.ToString(), "A+", "A"), @"A([ .,'&]+A)+", "A"), "9{4,}", "9+");
    }

    /// <summary>
    /// Which route a field's value travelled — read off the
    /// <see cref="FieldResult.Source"/> label the engine carries, never
    /// re-derived. A reference suffix is set aside first; the constrained
    /// list's own-name and list-on-page labels are matched before the
    /// learned route. An unrecognised source falls through to
    /// <c>reader</c>.
    /// </summary>
    internal static string FieldRoute(string? source, bool learnedRoute, bool lookup, bool barcode)
    {
        var value = source ?? "";
        // This suffix is removed first, so the labels checked below still match when it is
        // present.
        if (value.EndsWith(" · written the way you correct it", StringComparison.Ordinal))
        {
            value = value[..^" · written the way you correct it".Length];
        }

        if (value.EndsWith("the job's own name set aside", StringComparison.Ordinal)) { return "own-name"; }

        if (value.EndsWith("the list, printed on the page", StringComparison.Ordinal)) { return "list-on-page"; }

        // The learned-route flag wins over the lookup and barcode flags and over every label
        // further down.
        if (learnedRoute) { return "learned-route"; }
        if (lookup || value.StartsWith("lookup", StringComparison.OrdinalIgnoreCase)) { return "lookup"; }
        if (barcode || value.Contains("barcode", StringComparison.OrdinalIgnoreCase)) { return "barcode"; }

        // The layout map's label says whether the reader agreed with it.
        if (value.StartsWith("layout map", StringComparison.OrdinalIgnoreCase)
            && value.EndsWith(" · agrees with the reader", StringComparison.Ordinal)) { return "map-agreed"; }
        // The two layout-map outcomes must be tested before the bare layout-map prefix, or both
        // would fall to layout-map.
        if (value.StartsWith("layout map", StringComparison.OrdinalIgnoreCase)
            && value.EndsWith(" · the reader read otherwise", StringComparison.Ordinal)) { return "map-disputed"; }
        if (value.StartsWith("layout map", StringComparison.OrdinalIgnoreCase)) { return "layout-map"; }
        // A rule may have searched near its anchor. The charter must keep
        // that distinct from a rule whose declared region stayed put.
        if (value.StartsWith("learned rule · searched · agrees", StringComparison.Ordinal)) { return "agreed"; }
        // These label checks run from the most specific to the least, since each shorter prefix
        // also matches the longer labels.
        if (value.StartsWith("learned rule · searched · disputes", StringComparison.Ordinal)) { return "disputed"; }
        if (value.StartsWith("learned rule · searched", StringComparison.Ordinal)) { return "searched"; }
        if (value.StartsWith("learned rule", StringComparison.Ordinal)) { return "rule"; }

        // A recipe lookup is kept distinct from a disclosed route.
        if (value.Contains("learned recipe", StringComparison.OrdinalIgnoreCase)) { return "recipe"; }

        // A printed mark is disclosed as such, keyed on the exact label prefix.
        if (value.StartsWith("Checked box", StringComparison.Ordinal)) { return "checkbox"; }

        // Any label not matched above is counted as reader.
        return "reader";
    }

    /// <summary>
    /// Quantity, unit price and amount agree at every slot. This is
    /// full-table agreement rather than arithmetic self-consistency: the
    /// handwritten answer remains the reference when the model misattributed a
    /// column but otherwise produced the right row.
    /// </summary>
    internal static bool SameTable(IReadOnlyList<LineItemRow> predicted, IReadOnlyList<LineItemRow> answer) =>
        predicted.Count > 0 && predicted.Count == answer.Count
        && predicted.Zip(answer).All(pair => pair.First.Quantity == pair.Second.Quantity
            && pair.First.UnitPrice == pair.Second.UnitPrice && pair.First.Amount == pair.Second.Amount);

    internal static bool CloseDescription(string left, string right)
    {
        var a = Compact(left);
        var b = Compact(right);
        if (a == b) { return true; }
        // Compacted strings shorter than 8 never count as close, so two short codes one letter
        // apart stay different. A length gap above 2 already forces a distance above 2, so the
        // table is skipped.
        if (Math.Min(a.Length, b.Length) < 8 || Math.Abs(a.Length - b.Length) > 2) { return false; }
        var previous = Enumerable.Range(0, b.Length + 1).ToArray();
        for (var i = 1; i <= a.Length; i++)
        {
            var current = new int[b.Length + 1];
            current[0] = i;
            // This is the Levenshtein step: the cell takes the cheapest of an insertion, a
            // deletion, or a substitution that costs nothing when the characters match. Only two
            // rows are kept at a time, so memory grows with b's length alone.
            for (var j = 1; j <= b.Length; j++) { current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1)); }
            previous = current;
        }

        // At most two edits count as close, so "WIDGETBLUE" and "WIDGETBLEU" agree with a distance
        // of 2.
        return previous[b.Length] <= 2;
    }

    /// <summary>
    /// The canonical value is used when present, and the raw value otherwise.
    /// </summary>
    internal static IEnumerable<string> CurrencyValues(DocumentResult document) => document.Fields.Where(field => string.Equals(field.FieldKind, "currency", StringComparison.OrdinalIgnoreCase)).Select(field => field.CanonicalValue ?? field.Value);

    /// <summary>
    /// Only letters and digits are kept, upper-cased, so "Blue widget, 2x" and "BLUEWIDGET2X"
    /// compact to the same string.
    /// </summary>
    internal static string Compact(string text) => new((text ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
}
