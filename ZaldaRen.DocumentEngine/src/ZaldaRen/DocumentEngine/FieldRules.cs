/*
 * Finds recurring disagreements between read and verified field values and turns them into
 * FieldFault records and MinedFieldInstruction candidates. Mine and MineInstructionCandidates both
 * drop answers whose trimmed values already agree and group the rest by field, ignoring case. They
 * split each group with HeldOut.Split and keep a finding only when at least SupportNeeded training
 * rows and at least one held-out row bear it out. MineTableFaults counts line-item rows directly,
 * with no held-out split, and SameInstructionContent compares two renderings through
 * FieldValueInterpreter. The only shared state is the static Transformations table, which Mine
 * reads.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

public static class FieldRules
{
    /// <summary>
    /// Minimum number of supporting rows before a table, field or instruction finding is kept;
    /// Transpositions does not use it.
    /// </summary>
    internal const int SupportNeeded = 3;

    /// <summary>
    /// Passed as the second argument to HeldOut.Split whenever a field's mismatched answers are
    /// divided into training and held-out rows.
    /// </summary>
    internal const int HeldOutNeeded = 1;

    /// <summary>
    /// Counts the rows fitting each of three misreadings and adds a fault for each count that
    /// reaches SupportNeeded. The held-out figures are zero because nothing is held out.
    /// shiftRuleInForce changes only the shifted fault's wording and flag; the other two faults
    /// pass false.
    /// </summary>
    public static IReadOnlyList<FieldFault> MineTableFaults(
        IReadOnlyList<(string Row, decimal? Quantity, decimal? UnitPrice, decimal? Amount,
            decimal? QuantityAt, decimal? UnitPriceAt, decimal? AmountAt)> rows,
        bool shiftRuleInForce)
    {
        var faults = new List<FieldFault>();

        // A row counts when UnitPriceAt holds its Quantity and AmountAt holds its UnitPrice, e.g.
        // Quantity 4 and UnitPrice 12.50 with UnitPriceAt 4 and AmountAt 12.50.
        int landedOneColumnRight = rows.Count(row =>
            row.Quantity != null && row.UnitPrice != null
            && row.UnitPriceAt == row.Quantity
            && row.AmountAt == row.UnitPrice);
        if (landedOneColumnRight >= SupportNeeded)
        {
            faults.Add(new FieldFault(
                "Line items", "shifted",
                shiftRuleInForce
                    ? "columns were read one across: the unit price as the quantity, the amount as "
                      + "the unit price"
                    : "columns are being read one across: the unit price as the quantity, the amount "
                      + "as the unit price",
                null, landedOneColumnRight, 0, 0, shiftRuleInForce));
        }

        // Lifted comparison on decimal?: when QuantityAt and UnitPriceAt are both null they
        // compare equal and the row is excluded, while one null and one set count as different.
        int quantityWasTranscribedTwice = rows.Count(row =>
            row.Quantity != null && row.UnitPrice != null && row.Amount != null
            && row.QuantityAt != row.UnitPriceAt
            && row.Quantity == row.UnitPrice && row.Quantity == row.Amount);
        if (quantityWasTranscribedTwice >= SupportNeeded)
        {
            faults.Add(new FieldFault(
                "Line items", "quantity",
                "the quantity is read from the wrong place; the price and amount are right",
                null, quantityWasTranscribedTwice, 0, 0, false));
        }

        int amountWasTranscribedTwice = rows.Count(row =>
            row.Quantity != null && row.UnitPrice != null && row.Amount != null
            && row.QuantityAt != row.UnitPriceAt
            && row.Amount == row.Quantity && row.Amount == row.UnitPrice);
        if (amountWasTranscribedTwice >= SupportNeeded)
        {
            faults.Add(new FieldFault(
                "Line items", "amount",
                "the amount is read from the wrong place; the quantity and price are right",
                null, amountWasTranscribedTwice, 0, 0, false));
        }

        // Holds zero to three faults, and is empty when rows is empty or no count reaches
        // SupportNeeded.
        return faults;
    }

    /// <summary>
    /// For each field, every Transformations rule is tested on the training mismatches. A rule is
    /// kept when it explains SupportNeeded training rows and at least one held-out row.
    /// Transpositions across all answers are then added, and everything is ordered by Precision,
    /// ties broken by Support.
    /// </summary>
    public static IReadOnlyList<FieldFault> Mine(
        IReadOnlyList<(string Doc, string Field, string Predicted, string Verified)> answers)
    {
        var faults = new List<FieldFault>();
        // Values are compared trimmed and ordinally, so "Acme " against "Acme" is no mismatch, but
        // "ACME" against "Acme" is, which lets the casing rule see it.
        var mismatches = answers
            .Where(answer => !string.Equals(answer.Predicted.Trim(), answer.Verified.Trim(), StringComparison.Ordinal))
            .ToList();

        // Case-insensitive grouping pools "Invoice No" and "invoice no" into one group, whose key
        // is the spelling met first.
        foreach (var group in mismatches.GroupBy(answer => answer.Field, StringComparer.OrdinalIgnoreCase))
        {
            var rows = group.ToList();
            // A field is skipped when HeldOut.Split does not yield a training and held-out pair
            // for its mismatches.
            if (HeldOut.Split(rows, HeldOutNeeded) is not var (train, holdOut))
                continue;

            foreach (var (shape, transform, explains) in Transformations)
            {
                int support = train.Count(row => explains(row.Predicted, row.Verified));
                if (support < SupportNeeded)
                    continue;

                // A rule that fits the training rows but no held-out row is dropped, so every kept
                // finding has evidence on both sides of the split.
                int holdOutMatches = holdOut.Count(row => explains(row.Predicted, row.Verified));
                if (holdOutMatches == 0)
                    continue;

                // The example comes from the first row of the whole group, training or held-out,
                // that the rule explains; such a row exists because support is at least three.
                faults.Add(new FieldFault(
                    group.Key, shape, transform(rows.First(row => explains(row.Predicted, row.Verified))),
                    null, support, holdOut.Count, holdOutMatches, false));
            }
        }

        // Transpositions receives every answer, agreeing ones included, because a swap is
        // recognised from two rows of the same document.
        faults.AddRange(Transpositions(answers));

        return [.. faults.OrderByDescending(fault => fault.Precision).ThenByDescending(fault => fault.Support)];
    }

    /// <summary>
    /// Proposes answer-format, missing, overread and field-role instructions per field, each
    /// needing SupportNeeded training rows and one held-out row. Ranking is by held-out hit rate,
    /// taken as 0 when nothing was held out, then by support, then by field and shape names.
    /// </summary>
    internal static IReadOnlyList<MinedFieldInstruction> MineInstructionCandidates(
        IReadOnlyList<(string Doc, string Field, string Predicted, string Verified)> answers,
        string? documentType = null)
    {
        var candidates = new List<MinedFieldInstruction>();
        foreach (var fieldGroup in answers
            .Where(answer => !string.Equals(answer.Predicted.Trim(), answer.Verified.Trim(), StringComparison.Ordinal))
            .ToList()
            .GroupBy(answer => answer.Field, StringComparer.OrdinalIgnoreCase))
        {
            if (HeldOut.Split(fieldGroup.ToList(), HeldOutNeeded) is not var (train, holdOut))
                continue;
            // Every rule below needs SupportNeeded training rows, so a field with fewer mismatches
            // is skipped outright.
            if (train.Count < SupportNeeded)
                continue;

            // Training rows are grouped by the shape key of their verified value, and the most
            // common shape is taken. Ties keep the shape met first, because OrderByDescending is
            // stable. Missing verified values have no pattern and drop out.
            var pattern = train
                .Select(row => (row, Pattern: ValuePatternOf(row.Verified)))
                .Where(item => item.Pattern != null)
                .GroupBy(item => item.Pattern!.Key, StringComparer.Ordinal)
                .OrderByDescending(group => group.Count())
                .ToList()
                .FirstOrDefault();
            if (pattern != null && pattern.Count() >= SupportNeeded)
            {
                var values = pattern.Select(item => item.row.Verified.Trim()).ToList();
                // Example: verified "INV-1042", "INV-2210" and "inv-0098" share the key
                // L:3|P:-:1|D:4 and the prefix "INV-", so hasLiteralPrefix holds and Describes
                // also demands that prefix, ignoring case.
                string prefix = CommonIdentifierPrefix(values);
                bool hasLiteralPrefix = prefix.Length >= 2 && prefix.Any(char.IsLetter);
                bool Describes(string value) =>
                    ValuePatternOf(value)?.Key == pattern.Key
                    && (!hasLiteralPrefix || value.Trim().StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

                int holdOutSupport = holdOut.Count(row => Describes(row.Verified));
                // Counts training rows whose verified value fits the format while the prediction
                // does not, that is, rows the instruction would change.
                int holdOutHelps = train.Count(row => Describes(row.Verified) && !Describes(row.Predicted));
                // Also requires the field name or the value shape to read as an identifier under
                // IsIdentifierPattern, so free-text fields get no format instruction.
                if (holdOutSupport > 0 && holdOutHelps >= SupportNeeded && IsIdentifierPattern(fieldGroup.Key, pattern.First().Pattern!))
                {
                    // With the example values above, instruction reads "start with “INV-” followed
                    // by 4 digits".
                    var instruction = DescribeValuePattern(values, pattern.First().Pattern!);
                    candidates.Add(new(
                        fieldGroup.Key,
                        "answer-format",
                        $"Confirmed answers for {fieldGroup.Key} consistently {instruction}. Return the value explicitly labelled {fieldGroup.Key} "
                        + "that matches this format; do not substitute a differently shaped identifier or value from elsewhere on the page.",
                        pattern.Count(), holdOut.Count, holdOutSupport));
                }
            }

            // A miss is a prediction in one of Missing's empty words against a verified value that
            // is filled in.
            int missed = train.Count(row => Missing(row.Predicted) && !Missing(row.Verified));
            int holdOutMissed = holdOut.Count(row => Missing(row.Predicted) && !Missing(row.Verified));
            if (missed >= SupportNeeded && holdOutMissed > 0)
            {
                candidates.Add(new(
                    fieldGroup.Key,
                    "missing",
                    $"Do not return null or leave {fieldGroup.Key} blank when the document prints a value explicitly labelled {fieldGroup.Key}. "
                    + $"Check every page for that labelled value. If it truly is not printed, leave it blank rather than inferring one.",
                    missed, holdOut.Count, holdOutMissed));
            }

            // Overreads counts predictions that contain the verified value plus at least three
            // extra characters.
            int overread = train.Count(row => Overreads(row.Predicted, row.Verified));
            int holdOutOverread = holdOut.Count(row => Overreads(row.Predicted, row.Verified));
            if (overread >= SupportNeeded && holdOutOverread > 0)
            {
                candidates.Add(new(
                    fieldGroup.Key,
                    "overread",
                    $"Return only the value that belongs to {fieldGroup.Key}. Do not append a neighbouring address, slogan, label, or value from the next line after the {fieldGroup.Key} value is complete.",
                    overread, holdOut.Count, holdOutOverread));
            }

            // The field-role candidate needs only present verified values; whether any text exists
            // depends on InstructionForRole recognising the field name.
            int present = train.Count(row => !Missing(row.Verified));
            int holdOutPresent = holdOut.Count(row => !Missing(row.Verified));
            if (present >= SupportNeeded && holdOutPresent > 0
                && InstructionForRole(fieldGroup.Key, documentType) is { } roleInstruction)
            {
                candidates.Add(new(fieldGroup.Key, "field-role",
                    roleInstruction, present, holdOut.Count, holdOutPresent));
            }
        }

        return [.. candidates
            .OrderByDescending(candidate => candidate.HeldOut == 0 ? 0 : (double)candidate.HeldOutMatches / candidate.HeldOut)
            .ThenByDescending(candidate => candidate.Support)
            .ThenBy(candidate => candidate.Field, StringComparer.OrdinalIgnoreCase)
            .ThenBy(candidate => candidate.Shape, StringComparer.Ordinal)];
    }

    /// <summary>Controls omit known mistakes so we measure preventative behaviour, not memory.</summary>
    internal static IReadOnlyList<FieldValueExample> SelectInstructionTrialExamples(
        IReadOnlyList<FieldValueExample> answers, int limit)
    {
        // Zero or a negative limit gives an empty array.
        if (limit <= 0)
            return Array.Empty<FieldValueExample>();

        // A null VerifiedValue never equals the trimmed prediction, so such answers are always
        // repair targets, never controls.
        var repairTargets = answers
            .Where(answer => !string.Equals(
                answer.PredictedValue.Trim(),
                answer.VerifiedValue?.Trim(),
                StringComparison.Ordinal))
            .ToList();
        var controls = answers
            .Where(answer => string.Equals(
                answer.PredictedValue.Trim(),
                answer.VerifiedValue?.Trim(),
                StringComparison.Ordinal))
            .ToList();

        // Repair targets get the larger half: limit 5 takes up to 3 targets and 2 controls, and
        // limit 1 takes one target and no control.
        var result = repairTargets.Take((limit + 1) / 2)
            .Concat(controls.Take(limit / 2))
            .ToList();
        var selected = result.Select(answer => (answer.BatchId, answer.DocumentId, answer.FieldName))
            .ToHashSet();
        // If either list runs short, the gap is filled from answers in their given order, skipping
        // any (BatchId, DocumentId, FieldName) already chosen, until limit is reached or answers
        // run out.
        foreach (var answer in answers)
        {
            if (result.Count >= limit)
                break;
            if (selected.Add((answer.BatchId, answer.DocumentId, answer.FieldName)))
                result.Add(answer);
        }
        return result;
    }

    /// <summary>
    /// True where two values are the same fact rendered differently. A declared numeric or date
    /// kind, or a value shaped like a number, is compared through its interpreted value; other
    /// declared kinds compare their content keys.
    /// </summary>
    internal static bool SameInstructionContent(string? read, string truth, string? kind = null)
    {
        if (read == null) return false;
        if (read.Trim().Length == 0 || truth.Trim().Length == 0) return false;
        if (string.Equals(read.Trim(), truth.Trim(), StringComparison.Ordinal))
            return true;

        // Only the first currency symbol of each value is compared: "$10" against "€10" is false,
        // but a value with no symbol is not ruled out because the other has one.
        string red = Regex.Match(read, @"\p{Sc}").Value;
        string green = Regex.Match(truth, @"\p{Sc}").Value;
        if (red.Length > 0 && green.Length > 0 && red != green)
            return false;

        string? role = kind?.Trim().ToLowerInvariant();
        bool known = role is "number" or "decimal" or "integer" or "currency" or "percentage" or "date";
        if (!known)
        {
            if (!string.IsNullOrWhiteSpace(kind))
            {
                // Case and punctuation away from digits are normalised away; separators between
                // digits stay, because they can change the meaning of an identifier.
                string readContent = InstructionContentKey(read);
                return readContent.Length > 0 && readContent == InstructionContentKey(truth);
            }

            // With no kind given, a value shaped like an amount in either string, such as
            // "(1,200.50)" or "12 %", makes both count as number, or as percentage if either holds
            // %. Anything else is treated as a date.
            role = Regex.IsMatch(read, @"^\s*[\p{Sc}+(\-]?\s*\d[\d.,\s]*[)%\p{Sc}]?\s*$")
                || Regex.IsMatch(truth, @"^\s*[\p{Sc}+(\-]?\s*\d[\d.,\s]*[)%\p{Sc}]?\s*$")
                ? read.Contains('%') || truth.Contains('%') ? "percentage" : "number"
                : "date";
        }

        // Both values are interpreted under JobDateOrder.ActiveCulture when one is set, otherwise
        // under the invariant culture.
        var interest = JobDateOrder.ActiveCulture ?? CultureInfo.InvariantCulture;
        var actualValue = FieldValueInterpreter.Interpret(role!, read, interest);
        var expectedValue = FieldValueInterpreter.Interpret(role!, truth, interest);
        if (actualValue.Status == "valid" && expectedValue.Status == "valid")
        {
            // Non-date canonical values are compared as decimals, so "1200.00" and "1200" are
            // equal despite their different scale. If either fails to parse, the canonical strings
            // are compared ordinally.
            if (role != "date"
                && decimal.TryParse(actualValue.CanonicalValue, NumberStyles.Number,
                    CultureInfo.InvariantCulture, out decimal interpretedActual)
                && decimal.TryParse(expectedValue.CanonicalValue, NumberStyles.Number,
                    CultureInfo.InvariantCulture, out decimal interpretedExpected))
                return interpretedActual == interpretedExpected;

            return string.Equals(actualValue.CanonicalValue, expectedValue.CanonicalValue, StringComparison.Ordinal);
        }
        // An uninterpretable number ends false; a date that fails to interpret falls back to
        // comparing content keys.
        if (role != "date")
            return false;

        string truthContent = InstructionContentKey(truth);
        return truthContent.Length > 0
            && string.Equals(InstructionContentKey(read), truthContent, StringComparison.Ordinal);
    }

    /// <summary>
    /// The value is lowercased. Letters and digits are kept, plus any non-space mark standing next
    /// to a digit, and spaces always go. "Inv-001 A" gives "inv-001a" while "INV 001 A" gives
    /// "inv001a", so the two differ.
    /// </summary>
    private static string InstructionContentKey(string value)
    {
        string lower = value.Trim().ToLowerInvariant();
        return new string(lower.Where((character, index) =>
            char.IsLetterOrDigit(character)
            || (!char.IsWhiteSpace(character) && (index > 0 && char.IsDigit(lower[index - 1]) || index + 1 < lower.Length && char.IsDigit(lower[index + 1]))))
            .ToArray());
    }

    /// <summary>
    /// Example: truth "Acme Ltd" and read "Acme Ltd 12 High St" is an overread. "Acme Ltd..." is
    /// not, because trimming its trailing dots leaves exactly the truth.
    /// </summary>
    private static bool Overreads(string predicted, string verified)
    {
        string read = predicted.Trim();
        string truth = verified.Trim();
        return truth.Length >= 3
            && read.Length >= truth.Length + 3
            && read.Contains(truth, StringComparison.OrdinalIgnoreCase)
            && !read.TrimEnd('.', ',', ';', ':', '-', '—').Equals(truth, StringComparison.Ordinal);
    }

    /// <summary>Whether a value is missing on its own terms, whichever word it was printed with.</summary>
    private static bool Missing(string value)
    {
        // The value is trimmed and lowercased first, so " N/A " and "None" count as missing, while
        // "0" counts as present.
        return value.Trim().ToLowerInvariant() switch
        {
            "null" or "none" or "n/a" or "unknown" or "not found" or "-" or "" => true,
            _ => false,
        };
    }

    /// <summary>
    /// The order of checks decides the text: "Vendor Address" gets issuer text and "Order Date"
    /// gets date text, not identifier text. A name matching none, such as "Description", gives
    /// null.
    /// </summary>
    private static string? InstructionForRole(string field, string? documentType)
    {
        // Runs of non-alphanumerics become single spaces, so "invoice_no" becomes "invoice no" and
        // \bno\b matches.
        var name = Regex.Replace(field.ToLowerInvariant(), @"[^a-z0-9]+", " ").Trim();
        if (Regex.IsMatch(name, @"\b(vendor|supplier|seller|issuer)\b"))
        {
            var kind = Regex.Replace((documentType ?? "").ToLowerInvariant(), "[^a-z0-9]+", " ").Trim();
            // Document types naming purchase orders or requisitions, but not acknowledgements or
            // confirmations, get the addressed-supplier text; every other type gets the issuer
            // text.
            if ((Regex.IsMatch(kind, @"\b(purchase orders?|requisitions?)\b") || Regex.IsMatch(kind, @"^p ?o s?$"))
                && !Regex.IsMatch(kind, @"\b(acknowledg\w*|confirmation)\b"))
            {
                return $"Return the supplier this document is addressed to as {field} — the company the " +
                    "buyer is ordering from, usually in a box labelled Vendor or Supplier. Do not return the buyer " +
                    "whose letterhead issued the document, and not the bill-to, ship-to, or a freight carrier.";
            }

            return $"Return the legal company that issued or sold the goods on this document as {field}. "
                + "Do not use the customer, buyer, bill-to or ship-to party, a freight carrier, a slogan, "
                + "or an address in place of the issuer's name.";
        }

        if (Regex.IsMatch(name, @"\b(total|balance|amount due|grand total)\b"))
        {
            return $"Return the final document-level value explicitly labelled {field}, Grand Total, Amount Due, "
                + "or Balance Due. Do not use a subtotal, tax, freight, line-item amount, or an earlier running total.";
        }

        if (Regex.IsMatch(name, @"\bdate\b"))
        {
            return $"Return only the date explicitly labelled {field}. Do not substitute another date such as an invoice, "
                + $"due, order, ship, service, or received date. If {field} is not printed, leave it blank rather than guessing from another date.";
        }

        if (Regex.IsMatch(name, @"\b(address|location)\b"))
        {
            return $"Return the complete address explicitly labelled {field}, including its street, city, region, and postal code when printed. "
                + "Do not return only the company name or a different billing, shipping, or remittance address.";
        }

        if (Regex.IsMatch(name, @"\b(number|no|id|identifier|reference|order)\b"))
        {
            return $"Return only the identifier explicitly labelled {field}. Do not substitute a customer, account, invoice, "
                + "purchase-order, sales-order, shipment, or other document number from elsewhere on the page.";
        }

        return null;
    }

    /// <summary>
    /// Key is the run list serialised for grouping and comparing shapes; Runs are kept so
    /// DescribeRuns can put the shape into words.
    /// </summary>
    private sealed record ValuePattern(string Key, IReadOnlyList<(char Kind, string Literal, int Count)> Runs);

    /// <summary>
    /// The shape of an answer, run by run: letters, digits, spaces and each punctuation mark,
    /// with how many of each follow one another.
    /// </summary>
    private static ValuePattern? ValuePatternOf(string value)
    {
        var text = value.Trim();
        if (Missing(text))
            return null;

        var compact = new List<(char Kind, string Literal, int Count)>();
        foreach (char character in text)
        {
            char kind = char.IsLetter(character)
                ? 'L'
                : char.IsDigit(character) ? 'D' : char.IsWhiteSpace(character) ? 'S' : 'P';
            string literal = kind == 'P' ? character.ToString() : "";

            // Letters merge regardless of case, but a punctuation run merges only with the same
            // mark, so "--/" gives P:-:2 then P:/:1.
            if (compact.Count > 0 && compact[^1].Kind == kind && (kind != 'P' || compact[^1].Literal == literal))
            {
                var previous = compact[^1];
                compact[^1] = (previous.Kind, previous.Literal, previous.Count + 1);
            }
            else
            {
                compact.Add((kind, literal, 1));
            }
        }

        // Example: "AB-12/3" gives "L:2|P:-:1|D:2|P:/:1|D:1".
        string key = string.Join("|", compact.Select(run =>
            run.Kind == 'P' ? $"P:{run.Literal}:{run.Count}" : $"{run.Kind}:{run.Count}"));
        return new(key, compact);
    }

    // A common prefix is described only when it has at least two characters and a letter among them.
    private static string DescribeValuePattern(
        IReadOnlyList<string> values, ValuePattern pattern)
    {
        // Suffixes are cut at the prefix length and described only when every suffix has one
        // shape. Otherwise, or when a suffix is empty, the whole pattern is described, as "use 3
        // letters, a “-”, then 4 digits".
        string prefix = CommonIdentifierPrefix(values);

        if (prefix.Length >= 2 && prefix.Any(char.IsLetter))
        {
            var suffixes = values.Select(value => value[prefix.Length..]).ToList();
            var suffixPattern = suffixes.Select(ValuePatternOf).FirstOrDefault(candidate => candidate != null);
            if (suffixPattern != null
                && suffixes.All(value => ValuePatternOf(value)?.Key == suffixPattern.Key))
            {
                return $"start with “{prefix}” followed by {DescribeRuns(suffixPattern.Runs)}";
            }
        }

        return $"use {DescribeRuns(pattern.Runs)}";
    }

    private static string DescribeRuns(IReadOnlyList<(char Kind, string Literal, int Count)> runs)
    {
        // Runs L:3, P:-:1, D:4 become "3 letters", "a “-”" and "4 digits", which are joined into
        // "3 letters, a “-”, then 4 digits".
        var phrases = runs.Select(run => run.Kind switch
        {
            'L' => Counted(run.Count, "letter"),
            'D' => Counted(run.Count, "digit"),
            'S' => Counted(run.Count, "space"),
            _ => run.Count == 1 ? $"a “{run.Literal}”" : $"{run.Count} “{run.Literal}” characters"
        }).ToList();
        return phrases.Count switch
        {
            0 => "an empty value",
            1 => phrases[0],
            2 => $"{phrases[0]}, then {phrases[1]}",
            _ => $"{string.Join(", ", phrases.SkipLast(1))}, then {phrases[^1]}"
        };
    }

    private static string Counted(int count, string noun) => count == 1 ? $"one {noun}" : $"{count} {noun}s";

    /// <summary>
    /// Characters are compared ignoring case, but the first value's casing is kept: "INV-" and
    /// "inv-" give "INV-". An empty list gives "".
    /// </summary>
    private static string CommonPrefix(IReadOnlyList<string> values)
    {
        if (values.Count == 0)
            return "";
        string prefix = values[0];
        foreach (string value in values.Skip(1))
        {
            int index = 0;
            while (index < prefix.Length
                   && index < value.Length
                   && char.ToUpperInvariant(prefix[index]) == char.ToUpperInvariant(value[index]))
            {
                index++;
            }

            prefix = prefix[..index];
            if (prefix.Length == 0)
                break;
        }

        return prefix;
    }

    /// <summary>
    /// The common prefix of the text before each value's first digit; empty unless every value
    /// contains a digit.
    /// </summary>
    private static string CommonIdentifierPrefix(IReadOnlyList<string> values)
    {
        if (values.Count == 0 || values.Any(value => !value.Any(char.IsDigit)))
            return "";
        // Example: "PO 123" and "PO-77" give the texts "PO " and "PO-" before their digits, whose
        // common prefix is "PO".
        return CommonPrefix(values.Select(value => new string(value.TakeWhile(character => !char.IsDigit(character)).ToArray())).ToList());
    }

    private static bool IsIdentifierPattern(string field, ValuePattern pattern)
    {
        var normalized = Regex.Replace(field.ToLowerInvariant(), @"[^a-z0-9]+", " ").Trim();
        // A field is an identifier by its name, or by values that mix letters and digits
        // without any spaces.
        bool nameSaysIdentifier = Regex.IsMatch(
            normalized, @"\b(number|no|id|identifier|reference|order|account|code)\b");
        if (!nameSaysIdentifier)
        {
            // Without an identifier word in the name, "AB12-3" qualifies, "AB 12" fails because of
            // its space, and "12345" fails for lack of letters.
            bool digitsThenSeparator = pattern.Runs.Any(run => run.Kind == 'L')
                && pattern.Runs.Any(run => run.Kind == 'D')
                && pattern.Runs.All(run => run.Kind != 'S');
            return digitsThenSeparator;
        }
        return true;
    }

    /// <summary>
    /// Pairs of fields on the same document whose readings hold each other's verified values.
    /// </summary>
    private static IEnumerable<FieldFault> Transpositions(
        IReadOnlyList<(string Doc, string Field, string Predicted, string Verified)> answers)
    {
        // Only rows of the same document are paired, and every two rows are tried once.
        var documents = answers.GroupBy(answer => answer.Doc, StringComparer.Ordinal);
        var pairs = new Dictionary<(string, string), int>();
        foreach (var document in documents)
        {
            var rows = document.ToList();
            for (int first = 0; first < rows.Count; first++)
            {
                for (int second = first + 1; second < rows.Count; second++)
                {
                    var one = rows[first];
                    var two = rows[second];
                    // A blank prediction, or two predictions equal ignoring case, cannot show a
                    // swap.
                    if (one.Predicted.Trim().Length == 0 || two.Predicted.Trim().Length == 0
                        || string.Equals(one.Predicted.Trim(), two.Predicted.Trim(), StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Pairs where both readings are already right are skipped, even if their
                    // values happen to cross.
                    if (string.Equals(one.Predicted.Trim(), one.Verified.Trim(), StringComparison.OrdinalIgnoreCase)
                        && string.Equals(two.Predicted.Trim(), two.Verified.Trim(), StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (string.Equals(one.Predicted.Trim(), two.Verified.Trim(), StringComparison.OrdinalIgnoreCase)
                        && string.Equals(two.Predicted.Trim(), one.Verified.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        // The pair key is ordered by ordinal field name, so swaps seen as (B, A)
                        // and (A, B) add to one count.
                        var pair = string.CompareOrdinal(one.Field, two.Field) < 0
                            ? (one.Field, two.Field)
                            : (two.Field, one.Field);
                        pairs[pair] = pairs.TryGetValue(pair, out int count) ? count + 1 : 1;
                    }
                }
            }
        }

        // No SupportNeeded threshold applies here, so a swap on a single document yields a fault.
        // Output follows dictionary order, and Mine sorts it afterwards.
        foreach (var ((field, other), count) in pairs)
        {
            yield return new FieldFault(
                field, "transposed", $"{field} and {other} hold each other's values",
                other, count, 0, 0, false);
        }
    }

    /// <summary>
    /// Each entry pairs a shape name with an example builder and a predicate over (predicted,
    /// verified). The three predicates exclude one another: casing needs equal trimmed lengths,
    /// trailing a longer prediction, and truncated a longer verified value.
    /// </summary>
    private static readonly (string Shape, Func<(string Doc, string Field, string Predicted, string Verified), string> Example, Func<string, string, bool> Explains)[] Transformations =
    {
        (
            Shape: "casing",
            Example: row => $"read in capitals where you want it cased: \"{row.Predicted}\" became \"{row.Verified}\"",
            Explains: (predicted, verified) =>
                predicted.Trim().Length > 0
                && !string.Equals(predicted.Trim(), verified.Trim(), StringComparison.Ordinal)
                && string.Equals(predicted.Trim(), verified.Trim(), StringComparison.OrdinalIgnoreCase)
        ),
        (
            Shape: "trailing",
            Example: row => $"read with a trailing character you removed: \"{row.Predicted}\" became \"{row.Verified}\"",
            Explains: (predicted, verified) =>
                !Missing(predicted) && verified.Trim().Length > 0 && predicted.Trim().Length > verified.Trim().Length
                && predicted.Trim().TrimEnd('.', ',', ';', ':', '-', '—').Equals(verified.Trim(), StringComparison.Ordinal)
        ),
        (
            Shape: "truncated",
            Example: row => $"read only the start of the value: \"{row.Predicted}\" became \"{row.Verified}\"",
            Explains: (predicted, verified) =>
                !Missing(predicted) && Squash(predicted).Length > 0
                && verified.Trim().Length > predicted.Trim().Length
                && Squash(verified).StartsWith(Squash(predicted), StringComparison.OrdinalIgnoreCase)
        )
    };

    /// <summary>
    /// Whitespace, hyphens and en and em dashes are removed and the text lowercased, so "12 Jan"
    /// against "12 Jan – 14 Jan" compares "12jan" with "12jan14jan" and counts as truncated.
    /// </summary>
    private static string Squash(string value) => Regex.Replace(value.Trim(), @"[\s–—-]+", string.Empty).ToLowerInvariant();

    /// <summary>The reading instruction a mined fault's shape calls for, or null where it has none.</summary>
    public static string? InstructionFor(FieldFault fault, string example) =>
        fault.Shape switch
        {
            "truncated" => "This field holds a range or a compound value, not a single item. Return the whole of it, "
                + $"including everything after the first part — for example \"{example}\" rather than only its opening. "
                + "Do not stop at the first date, number or word you find.",
            "casing" => "Return this value cased as it is meant to read rather than as the page prints it: "
                + "a name printed in full capitals should come back in ordinary capitalisation.",
            "trailing" => "Do not include trailing punctuation that ends a line rather than belonging to the value — "
                + "a full stop, comma or dash after the last character is not part of it.",
            _ => null
        };
}
