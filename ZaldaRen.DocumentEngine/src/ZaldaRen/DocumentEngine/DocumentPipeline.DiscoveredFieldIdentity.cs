/*
 * Resolves discovered document type names to configured schemas and turns free-form field labels
 * into semantic ids and display names. SelectDocumentSemanticAliases runs each field of a document
 * through EvidenceBackedDiscoveredFieldSemanticId, which builds on
 * NormalizeDiscoveredFieldSemanticId and adds Expense Report cases checked against the cited page
 * text. Fields are then grouped by semantic id. A group whose readings disagree keeps one
 * representative under the shared id, moves the others to conflict ids, marks every reading for
 * review and records one warning finding. Groups that only repeat values already held by line-item
 * rows are dropped.
 */
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// Tries an exact match first, on the name as given or its canonical form, ignoring case.
    /// Failing that, it compares identity keys by containment in either direction. For example,
    /// "Purchase-Order" gives "purchaseorder", which contains a schema key "order", so that schema
    /// is returned if it is the only one that matches.
    /// </summary>
    private static DocumentTypeSchema? MatchConfiguredType(
        string named,
        IReadOnlyList<DocumentTypeSchema> documentTypes)
    {
        if (string.IsNullOrWhiteSpace(named))
            return null;

        var canonical = CanonicalTypeName(named);
        // An unclassified type never resolves to a configured schema, even when one carries that
        // name.
        if (IsUnclassifiedBootstrapType(canonical))
            return null;

        var exact = documentTypes.FirstOrDefault(schema =>
            schema.Name.Equals(named, StringComparison.OrdinalIgnoreCase) ||
            schema.Name.Equals(canonical, StringComparison.OrdinalIgnoreCase));
        if (exact is not null)
            return exact;

        var answer = TypeIdentityKey(canonical);
        // Keys shorter than four characters would match inside too many other names, so they take
        // no part in containment.
        if (answer.Length < 4)
            return null;

        var matches = documentTypes
            .Select(schema => new { Schema = schema, Key = TypeIdentityKey(schema.Name) })
            .Where(entry =>
                entry.Key.Length >= 4 &&
                (answer.Contains(entry.Key, StringComparison.Ordinal) ||
                    entry.Key.Contains(answer, StringComparison.Ordinal)))
            .OrderByDescending(entry => entry.Key.Length)
            .ToList();

        // Two or more containment matches count as ambiguous and give null rather than a guess.
        return matches.Count == 1 ? matches[0].Schema : null;
    }

    /// <summary>
    /// Blank or null input and any bootstrap-unclassified type all come back as the single label
    /// "Unclassified document".
    /// </summary>
    internal static string CanonicalTypeName(string? value)
    {
        var text = value?.Trim() ?? "";
        var type = text.Length == 0
            ? "Unclassified document"
            : NormalizeDiscoveredType(text);
        return IsUnclassifiedBootstrapType(type)
            ? "Unclassified document"
            : type;
    }

    /// <summary>
    /// Checks run top to bottom and the first hit wins, so their order decides overlapping labels.
    /// "Invoice Due Date" does not contain "invoice date", so it falls through to the "due date"
    /// test and gives due-date. Labels that match no rule go to Slug.
    /// </summary>
    internal static string NormalizeDiscoveredFieldSemanticId(string value)
    {
        var lower = value.Trim().ToLowerInvariant();
        // Runs of characters other than a-z and 0-9 become one space, so "Sub-Total" becomes "sub
        // total" and "F.O.B." becomes "f o b".
        var collapsed = Regex.Replace(lower, @"[^a-z0-9]+", " ").Trim();

        // These two patterns test the lower-cased text rather than the collapsed text, so a "#" is
        // still there to match, as in "Invoice #" or "PO No.".
        if (Regex.IsMatch(lower, @"\b(inv|invoice)\s*(#|no\.?|number|id)(?:\b|$)"))
            return "invoice-number";
        if (Regex.IsMatch(lower, @"\b(po|purchase order)\s*(#|no\.?|number|id)(?:\b|$)"))
            return "purchase-order-number";

        if (collapsed.Contains("employee", StringComparison.Ordinal) &&
            collapsed.Contains("social security number", StringComparison.Ordinal))
            return "employee-social-security-number";
        if (collapsed.Contains("employee", StringComparison.Ordinal) &&
            (collapsed.Contains("first name and last name", StringComparison.Ordinal) ||
             collapsed.Contains("first and last name", StringComparison.Ordinal) ||
             collapsed is "employee name" or "employee full name"))
            return "employee-name";
        if (collapsed.Contains("employer identification number", StringComparison.Ordinal) ||
            Regex.IsMatch(collapsed, @"^employer ein(?: number)?$"))
            return "employer-identification-number";

        if (lower.Contains("invoice date"))
            return "invoice-date";
        if (Regex.IsMatch(collapsed, @"^(?:need(?:ed)?|required) by(?: date)?$"))
            return "need-by-date";
        if (lower.Contains("due date"))
            return "due-date";
        if (lower is "vendor" or "supplier" or "seller" || lower.Contains("vendor name"))
            return "vendor";
        if (collapsed is "terms" or "payment terms")
            return "terms";
        if (collapsed is "ship via" or "shipping method" or "shipping service")
            return "ship-via";
        if (collapsed is "fob" or "f o b")
            return "fob";
        if (collapsed is "rep" or "sales rep" or "sales representative")
            return "sales-representative";
        if (collapsed is "bill to" or "billed to")
            return "bill-to";
        if (collapsed is "ship to" or "shipped to")
            return "ship-to";
        if (collapsed is "subtotal" or "sub total" or "invoice subtotal")
            return "subtotal";
        if (collapsed is "expense total" or "total expenses")
            return "total-expenses";
        if (collapsed is "total" or "total amount" or "grand total" or "balance due" or
            "invoice total" or "po total" or "amount due" or "total due")
            return "total";
        // These are substring tests, so "Checking Account #" gives account-number because the
        // account test runs before the check test. "Account No." contains neither "number" nor "#"
        // and falls through to Slug.
        if (lower.Contains("account") && (lower.Contains("number") || lower.Contains("#")))
            return "account-number";
        if (lower.Contains("check") && (lower.Contains("number") || lower.Contains("#")))
            return "check-number";
        if (lower.Contains("line item"))
            return "line-items";

        return Slug(lower);
    }

    /// <summary>
    /// True only when the schema declares a line-items field and the gate judges that the extracted
    /// rows need structure help.
    /// </summary>
    internal static bool SupplementalTableNeeded(
        DocumentTypeSchema schema,
        SchemaExtraction extraction) =>
        schema.Fields.Any(field => field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)) &&
        SupplementalTableGate.NeedsStructureHelp(extraction.LineItems);

    /// <summary>
    /// The ids due-employee and total-expenses come only through semanticId and get fixed names.
    /// When the caller's id differs from the one the label itself derives, the label is kept with
    /// its whitespace collapsed. Ids not in the switch, such as need-by-date or employee-name, also
    /// keep the collapsed label, while "Grand  Total" with no semanticId gives "Total".
    /// </summary>
    private static string NormalizeDiscoveredFieldName(string value, string? semanticId = null)
    {
        var derived = NormalizeDiscoveredFieldSemanticId(value);
        if (semanticId == "due-employee")
            return "Due Employee";
        if (semanticId == "total-expenses")
            return "Total Expenses";
        if (semanticId is not null && !semanticId.Equals(derived, StringComparison.Ordinal))
            return Regex.Replace(value.Trim(), @"\s+", " ");

        return derived switch
        {
            "invoice-number" => "Invoice Number",
            "purchase-order-number" => "Purchase Order Number",
            "invoice-date" => "Invoice Date",
            "due-date" => "Due Date",
            "vendor" => "Vendor",
            "terms" => "Terms",
            "ship-via" => "Ship Via",
            "fob" => "F.O.B.",
            "sales-representative" => "Sales Representative",
            "bill-to" => "Bill To",
            "ship-to" => "Ship To",
            "subtotal" => "Subtotal",
            "total" => "Total",
            "account-number" => "Account Number",
            "check-number" => "Check Number",
            "line-items" => "Line Items",
            _ => Regex.Replace(value.Trim(), @"\s+", " "),
        };
    }

    private static DocumentSemanticAliases SelectDocumentSemanticAliases(DocumentResult document)
    {
        // The "Document type" field and reader-conflict fields are left out before positions are
        // assigned, so Position is the index among the remaining fields.
        var candidates = document.Fields
            .Where(field =>
                !field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase) &&
                !IsExactPrintedOutcomeConflict(field))
            .Select((field, position) => new DiscoveredFieldAliasCandidate(
                field,
                position,
                EvidenceBackedDiscoveredFieldSemanticId(field, document.Pages, document.DocumentType),
                Slug(field.Name)))
            .ToList();

        var canonical = new List<DiscoveredFieldAlias>();
        var findings = new List<ValidationFinding>();
        // Holds every semantic id in the document, so that conflict ids can be chosen without
        // clashing with an existing group.
        var canonicalIds = candidates.Select(candidate => candidate.SemanticId).ToHashSet(StringComparer.Ordinal);
        // Groups are visited in order of their earliest field.
        foreach (var semanticGroup in candidates
            .GroupBy(candidate => candidate.SemanticId, StringComparer.Ordinal)
            .OrderBy(group => group.Min(candidate => candidate.Position)))
        {
            // Readings that normalize to the same value, ignoring case, count as one. Each value
            // is represented by an exact printed label first, then a field whose own slug equals
            // the group id, then the lowest slug, then the earliest position.
            var distinctReadings = semanticGroup
                .Where(candidate => !string.IsNullOrWhiteSpace(candidate.Field.Value))
                .GroupBy(candidate => NormalizeDiscoveredAliasValue(candidate.Field.Value!), StringComparer.OrdinalIgnoreCase)
                .Select(group => group
                    .OrderBy(candidate => IsExactPrintedOutcome(candidate.Field) ? 0 : 1)
                    .ThenBy(candidate => candidate.AliasId.Equals(semanticGroup.Key, StringComparison.Ordinal) ? 0 : 1)
                    .ThenBy(candidate => candidate.AliasId, StringComparer.Ordinal)
                    .ThenBy(candidate => candidate.Position)
                    .First())
                .ToList();

            // An echoed line-item value drops the whole group from the output, with no finding.
            if (IsRepeatedLineItemScalarEcho(document, semanticGroup.Key, distinctReadings))
                continue;

            if (distinctReadings.Count == 0)
            {
                // When every field in the group is blank, the earliest one stands for the id.
                var derivedOnly = semanticGroup.OrderBy(candidate => candidate.Position).First();
                canonical.Add(new DiscoveredFieldAlias(derivedOnly.Field, derivedOnly.Position, semanticGroup.Key));
                continue;
            }

            if (distinctReadings.Count == 1)
            {
                var representative = distinctReadings[0];
                canonical.Add(new DiscoveredFieldAlias(representative.Field, representative.Position, semanticGroup.Key));
                continue;
            }

            // For example, "Total" = 100 and "Amount Due" = 95 both map to total. Unless "Amount
            // Due" comes from an exact printed label, "Total" wins because its slug equals the
            // group id, and "Amount Due" gets a conflict id.
            var representativeAlias = distinctReadings
                .OrderBy(candidate => IsExactPrintedOutcome(candidate.Field) ? 0 : 1)
                .ThenBy(candidate => candidate.AliasId.Equals(semanticGroup.Key, StringComparison.Ordinal) ? 0 : 1)
                .ThenBy(candidate => candidate.AliasId, StringComparer.Ordinal)
                .ThenBy(candidate => candidate.Position)
                .First();
            foreach (var reading in distinctReadings.OrderBy(candidate => candidate.Position))
            {
                var id = reading == representativeAlias
                    ? semanticGroup.Key
                    : UniqueConflictSemanticId(reading.AliasId, semanticGroup.Key, canonicalIds);
                // Every disagreeing reading is flagged, including the representative, because
                // nothing yet shows which value is right.
                canonical.Add(new DiscoveredFieldAlias(reading.Field with { NeedsReview = true }, reading.Position, id));
            }

            var readingsDetail = string.Join("; ", distinctReadings
                .OrderBy(candidate => candidate.Position)
                .Select(candidate => candidate.Field.Name.Trim() + " = \"" + NormalizeDiscoveredAliasValue(candidate.Field.Value!) + "\""));
            findings.Add(new ValidationFinding(
                "semantic-alias-conflict",
                "warning",
                "Two different values may belong to the same field: " + readingsDetail + ". Check the fields marked for review."));
        }

        // The output is in field order, not group order.
        return new DocumentSemanticAliases(
            [.. canonical.OrderBy(field => field.Position)],
            findings);
    }

    /// <summary>
    /// Needs at least two line-item rows and two differing readings. Any id not listed in the
    /// switch never counts as an echo.
    /// </summary>
    private static bool IsRepeatedLineItemScalarEcho(
        DocumentResult document,
        string semanticId,
        IReadOnlyList<DiscoveredFieldAliasCandidate> readings)
    {
        if (document.LineItems.Count < 2 || readings.Count < 2)
            return false;

        switch (semanticId)
        {
            case "item":
            case "description":
            case "item-description":
            case "product":
            case "service":
                // Each normalized reading must equal one whole space-separated token of some row's
                // normalized description. A reading that itself contains a space therefore never
                // matches.
                return readings.Select(candidate => NormalizeDiscoveredAliasValue(candidate.Field.Value!))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .All(value => document.LineItems.Any(row =>
                        NormalizeDiscoveredAliasValue(row.Description).Split(' ')
                            .Contains(value, StringComparer.OrdinalIgnoreCase)));

            case "quantity":
            case "qty":
            case "count":
                return RepeatedLineScalarEcho(document, readings, row => row.Quantity);

            case "rate":
            case "price":
            case "unit-price":
                return RepeatedLineScalarEcho(document, readings, row => row.UnitPrice);

            case "line-total":
            case "amount":
            case "extended-amount":
            case "extension":
                return RepeatedLineScalarEcho(document, readings, row => row.Amount);
        }

        return false;
    }

    /// <summary>
    /// A row value read again as a document field: every reading parses to a value that some row
    /// holds in the same column.
    /// </summary>
    private static bool RepeatedLineScalarEcho(
        DocumentResult document,
        IReadOnlyList<DiscoveredFieldAliasCandidate> readings,
        Func<LineItemRow, decimal?> select) =>
        readings.Select(candidate => LayoutTableMapper.AsAmount(candidate.Field.Value))
            .All(value => value is not null && document.LineItems.Any(row => select(row) == value));

    /// <summary>A type name's identity: its letters and digits, lower-cased ("Purchase-Order" is "purchaseorder").</summary>
    private static string TypeIdentityKey(string name) =>
        new(name.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// The source labels must match exactly, case included.
    /// </summary>
    private static bool IsExactPrintedOutcome(FieldResult field) =>
        string.Equals(field.Source, "Exact printed outcome label", StringComparison.Ordinal) ||
        string.Equals(field.Source, "Exact printed field label", StringComparison.Ordinal);

    /// <summary>
    /// Fields with these sources are excluded from alias selection entirely.
    /// </summary>
    private static bool IsExactPrintedOutcomeConflict(FieldResult field) =>
        string.Equals(field.Source, "Reader conflict with exact printed outcome", StringComparison.Ordinal) ||
        string.Equals(field.Source, "Reader conflict with exact printed field", StringComparison.Ordinal);

    /// <summary>
    /// Applies only to documents typed Expense Report, compared ignoring case. A label that
    /// collapses to "report total" always gives total-expenses. A field that would give total
    /// becomes due-employee only when its cited line reads "due employee". Every other field keeps
    /// the derived id.
    /// </summary>
    private static string EvidenceBackedDiscoveredFieldSemanticId(
        FieldResult field,
        IReadOnlyList<PageResult> pages,
        string documentType)
    {
        var derived = NormalizeDiscoveredFieldSemanticId(field.Name);
        var name = Regex.Replace(field.Name.Trim().ToLowerInvariant(), @"[^a-z0-9]+", " ").Trim();
        if (name == "report total" &&
            documentType.Equals("Expense Report", StringComparison.OrdinalIgnoreCase))
        {
            return "total-expenses";
        }

        if (derived != "total" ||
            !documentType.Equals("Expense Report", StringComparison.OrdinalIgnoreCase) ||
            !CitedEvidenceNamesDueEmployee(field, pages))
        {
            return derived;
        }

        return "due-employee";
    }

    /// <summary>
    /// Needs cited line indexes and exactly one page with the cited number; a missing or duplicated
    /// page number gives false.
    /// </summary>
    private static bool CitedEvidenceNamesDueEmployee(FieldResult field, IReadOnlyList<PageResult> pages)
    {
        if (field.EvidenceLineIndexes is not { Count: > 0 })
            return false;

        var matches = pages
            .Where(page => page.Number == field.EvidencePageNumber)
            .Take(2)
            .ToList();
        if (matches.Count != 1)
            return false;

        var page = matches[0];
        // Negative indexes are skipped. Each index is looked up in page.Lines first, then rebuilt
        // from the words on that line in order of X, then taken from page.Text split on newlines.
        foreach (var lineIndex in field.EvidenceLineIndexes.Distinct())
        {
            if (lineIndex < 0)
                continue;

            var line = lineIndex < page.Lines.Count ? page.Lines[lineIndex].Text : null;
            if (line is null)
            {
                var words = page.Words
                    .Where(word => word.LineIndex == lineIndex)
                    .OrderBy(word => word.Box.X)
                    .Select(word => word.Text)
                    .ToList();
                if (words.Count > 0)
                    line = string.Join(' ', words);
            }

            if (line is null)
            {
                var serializedLines = Regex.Split(page.Text, @"\r?\n");
                if (lineIndex < serializedLines.Length)
                    line = serializedLines[lineIndex];
            }

            // The whole line must collapse to "due employee". "Due Employee:" matches, while
            // "Amount due employee" does not.
            if (line is not null &&
                Regex.Replace(line.Trim().ToLowerInvariant(), @"[^a-z0-9]+", " ").Trim() == "due employee")
                return true;
        }

        return false;
    }
}
