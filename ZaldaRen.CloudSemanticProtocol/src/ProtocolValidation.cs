/*
 * Checks an incoming cloud semantic request against size bounds and per-operation shape rules, and
 * either throws CloudProtocolException with a short code at the first failure or returns a
 * ValidatedCloudSemanticRequest with a digest and counted text, schema characters and lines.
 * Validate checks identifiers and the reader identity digest, then takes one of two paths.
 * Vocabulary-consolidation requests go to ValidateVocabularyQuestion. All other requests have
 * their pages, lines and document-type schema walked with running totals, and then ValidateFocus
 * and ValidateOperationRequirements check how the fields combine, with three example-question
 * variants handed to ValidateExampleQuestion. Codes are "invalid_request" for shape,
 * "request_too_large" for bounds, "invalid_operation_input" from Require, plus
 * "reader_identity_mismatch" and "operation_not_allowed".
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ZaldaRen.CloudSemanticProtocol;

public static partial class ProtocolValidation
{
    /// <summary>
    /// Web defaults, but with a null naming policy, so properties are written under their declared
    /// names rather than camelCase, and they are matched case-sensitively. Unknown JSON members are
    /// rejected instead of ignored. Validate serializes the request with these options to compute
    /// its digest, so changing any setting here changes the digest of an otherwise identical
    /// request.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = null,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 48,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        WriteIndented = false
    };
    /// <summary>
    /// Allowed values for a field's Kind and a column's DataType, compared ordinally, so "Text" is
    /// rejected. Fields may use "line-items", but columns may not, which prevents nested tables.
    /// </summary>
    private static readonly HashSet<string> FieldKinds = new(StringComparer.Ordinal)
    {
        "text","identifier","date","currency","number","integer","decimal","percentage",
        "postal-address","phone","email","barcode","boolean","line-items"
    };
    /// <summary>
    /// Accepted only by RetryFocusedLineItems. The other retry codes, "residual-fields-v1" and
    /// "sparse-schema-v1", are checked as literals in their own branches and are not members of
    /// this set.
    /// </summary>
    private static readonly HashSet<string> RetryReasonCodes = new(StringComparer.Ordinal)
    {
        "missing-rows","column-misalignment","truncated-output","validation-retry"
    };

    /// <summary>
    /// Exactly 64 lowercase hex characters; uppercase hex does not match.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex LowerHexSha256Regex();

    /// <summary>
    /// A null value gives false instead of throwing, so callers can pass unchecked request
    /// properties directly.
    /// </summary>
    public static bool IsLowerHexSha256(string? value) =>
        value is not null && LowerHexSha256Regex().IsMatch(value);

    /// <summary>
    /// Lowercase 8-4-4-4-12 hex with a version nibble of 1 to 8 and a variant nibble of 8, 9, a or
    /// b. For example, "123e4567-e89b-42d3-a456-426614174000" matches (version 4, variant a), while
    /// the same text in uppercase does not.
    /// </summary>
    [GeneratedRegex(
        "^[0-9a-f]{8}-[0-9a-f]{4}-[1-8][0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$",
        RegexOptions.CultureInvariant)]
    private static partial Regex CanonicalUuidRegex();

    /// <summary>
    /// Runs checks from the cheapest identity checks to the full schema walk. The only success
    /// result is the returned record, and any rule break throws. expectedReaderIdentityDigest is
    /// the server's own value, and the request must carry the same string.
    /// </summary>
    public static ValidatedCloudSemanticRequest Validate(
        CloudSemanticRequest request,
        CloudSemanticProtocolBounds bounds,
        string expectedReaderIdentityDigest)
    {
        // Only schema version 1 is accepted, and every identifier and digest must already be in
        // its canonical lowercase form before it is compared or used.
        if (request.SchemaVersion != 1 ||
            !IsCanonicalUuid(request.RequestId) ||
            !IsCanonicalUuid(request.IdempotencyKey) ||
            !IsLowerHexSha256(request.EvidenceDigest) ||
            !IsLowerHexSha256(request.EvidenceRevision) ||
            !IsLowerHexSha256(request.ExpectedReaderIdentityDigest))
        {
            throw new CloudProtocolException("invalid_request");
        }
        // Compares the ASCII bytes so that the time taken does not depend on where the first
        // differing byte sits. Byte arrays of different lengths compare as unequal.
        if (!CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(request.ExpectedReaderIdentityDigest),
                Encoding.ASCII.GetBytes(expectedReaderIdentityDigest)))
        {
            throw new CloudProtocolException("reader_identity_mismatch");
        }
        // These references are dereferenced by every later step, so nulls are rejected here before
        // anything else reads them.
        if (request.Input is null || request.Input.Pages is null ||
            request.Input.DocumentTypes is null || request.Input.Focus is null)
        {
            throw new CloudProtocolException("invalid_request");
        }
        // A JSON number with no named enum member would otherwise reach the operation switch;
        // IsDefined turns it into invalid_request.
        if (!Enum.IsDefined(request.Operation) ||
            !Enum.IsDefined(request.Input.EvidenceRendering) ||
            !Enum.IsDefined(request.Input.Focus.ReaderVariant))
        {
            throw new CloudProtocolException("invalid_request");
        }
        // Expected row ids belong only to the indexed-description variant.
        // ValidateOperationRequirements enforces the reverse, requiring them for that variant.
        if (request.Input.Focus.ReaderVariant != CloudSemanticReaderVariant.GraniteIndexedLineItemDescriptions &&
            request.Input.Focus.ExpectedRowIds is not null)
        {
            throw new CloudProtocolException("invalid_operation_input");
        }
        // The vocabulary question carries no pages, so it returns before the page checks below,
        // which would reject a page count of zero.
        if (request.Input.Focus.ReaderVariant == CloudSemanticReaderVariant.ConsolidateTypeVocabulary)
        {
            return ValidateVocabularyQuestion(request, bounds);
        }
        // Type candidates are allowed only on the vocabulary path.
        if (request.Input.TypeCandidates is not null)
        {
            throw new CloudProtocolException("invalid_operation_input");
        }
        if (request.Input.Pages.Count < 1 ||
            request.Input.Pages.Count > bounds.MaximumPages)
        {
            throw new CloudProtocolException("request_too_large");
        }
        // maximumPage holds the last page number seen, so page numbers must strictly increase.
        // textCharacters adds OCR text and line text together against one evidence limit.
        var maximumPage = 0;
        int textCharacters = 0, lines = 0;
        bool hasOcrText = false;
        // The declared count must be 1 to 10,000. When evidence is marked complete, every declared
        // page must be present. For example, 3 declared pages with 2 supplied passes if
        // EvidenceComplete is false and fails if it is true.
        if (request.Input.DeclaredPageCount is < 1 or > 10_000 ||
            (request.Input.EvidenceComplete &&
                request.Input.DeclaredPageCount != request.Input.Pages.Count))
        {
            throw new CloudProtocolException("invalid_request");
        }
        foreach (var page in request.Input.Pages)
        {
            // Starting from 0, the first page must be at least 1. Together with the completeness
            // rule, complete evidence for 3 declared pages must be exactly pages 1, 2 and 3.
            if (page.PageNumber <= maximumPage ||
                page.PageNumber > request.Input.DeclaredPageCount ||
                page.OcrText is null || page.Lines is null)
            {
                throw new CloudProtocolException("invalid_request");
            }
            maximumPage = page.PageNumber;
            // Records whether any page has non-empty OCR; this is used later to match against the
            // rendering mode.
            hasOcrText |= page.OcrText.Length > 0;
            // AddBounded throws as soon as the running total would pass the bound, so an oversized
            // request fails without summing every page.
            textCharacters = AddBounded(textCharacters, page.OcrText.Length,
                bounds.MaximumEvidenceCharacters, "request_too_large");
            // Line numbers restart on each page: they must strictly increase within a page, and
            // the first must be at least 1.
            var lineNumber = 0;
            foreach (var line in page.Lines)
            {
                // Counted before the checks and across all pages, so MaximumLines limits the whole
                // request rather than one page.
                lines++;
                if (lines > bounds.MaximumLines || line.Text is null ||
                    line.Text.Length > 4096 ||
                    line.LineNumber <= lineNumber || !ValidRectangle(line))
                {
                    // One condition list serves two codes: exceeding the line count reports
                    // request_too_large, and every other failure in the list reports
                    // invalid_request.
                    throw new CloudProtocolException(
                        lines > bounds.MaximumLines ? "request_too_large" : "invalid_request");
                }
                lineNumber = line.LineNumber;
                textCharacters = AddBounded(textCharacters, line.Text.Length,
                    bounds.MaximumEvidenceCharacters, "request_too_large");
            }
        }
        // A request with pages but no text at all, in either OCR or lines, is rejected.
        if (textCharacters == 0) throw new CloudProtocolException("invalid_request");
        bool hasLines = lines > 0;
        // OcrText rendering needs some OCR text and no lines. Any other rendering needs exactly
        // one of the two: SpatialRows with 5 lines and empty OCR on every page passes, but lines
        // together with OCR fail, and so does neither.
        if (request.Input.EvidenceRendering == CloudEvidenceRendering.OcrText
            ? hasLines || !hasOcrText
            : hasLines == hasOcrText)
        {
            throw new CloudProtocolException("invalid_request");
        }
        if (request.Input.DocumentTypes.Count > 128)
            throw new CloudProtocolException("request_too_large");
        // These counters run across all document types, not per type: 256 fields and 128 columns
        // are totals for the whole request.
        var schemaCharacters = 0;
        var fields = 0;
        var columns = 0;
        // Case-insensitive, so "Invoice" and "invoice" count as duplicates. ValidateFocus later
        // uses this set to resolve selected and allowed type names.
        var typeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var type in request.Input.DocumentTypes)
        {
            ValidateName(type.Name);
            // A duplicate name fails here, which is what later lets the lookups by
            // SelectedDocumentType use Single and SingleOrDefault without finding two matches.
            if (!typeNames.Add(type.Name)) throw new CloudProtocolException("invalid_request");
            schemaCharacters = AddSchemaText(schemaCharacters, type.Name, bounds);
            schemaCharacters = AddOptionalSchemaText(schemaCharacters, type.Description, bounds);
            if (type.Fields is null) throw new CloudProtocolException("invalid_request");
            // Field names need to be unique only within their own type, again ignoring case.
            var fieldNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in type.Fields)
            {
                fields++;
                if (fields > 256)
                    throw new CloudProtocolException("request_too_large");
                ValidateName(field.Name);
                // Because && binds tighter than ||, the last two terms pair up. A line-items field
                // may not be Multiple, and a field of any other kind must have an empty, non-null
                // TableColumns list. Every field must read text, a barcode, or both.
                if (!fieldNames.Add(field.Name) || !FieldKinds.Contains(field.Kind) ||
                    field.TableColumns is null || (!field.ReadText && !field.ReadBarcode) ||
                    field.Kind == "line-items" && field.Multiple ||
                    field.Kind != "line-items" && field.TableColumns.Count != 0)
                {
                    throw new CloudProtocolException("invalid_request");
                }
                // A name is capped at 128 characters by AddSchemaText. Each optional text may have
                // up to 2,048 characters, and all of them count toward MaximumSchemaCharacters.
                schemaCharacters = AddSchemaText(schemaCharacters, field.Name, bounds);
                schemaCharacters = AddOptionalSchemaText(schemaCharacters, field.Description, bounds);
                schemaCharacters = AddOptionalSchemaText(schemaCharacters, field.ReadingInstruction, bounds);
                schemaCharacters = AddOptionalSchemaText(schemaCharacters, field.BarcodeSymbology, bounds);
                schemaCharacters = AddOptionalSchemaText(schemaCharacters, field.BarcodeValuePrefix, bounds);
                schemaCharacters = AddOptionalSchemaText(schemaCharacters, field.ValuePattern, bounds);
                schemaCharacters = AddOptionalSchemaText(schemaCharacters, field.FormatExample, bounds);
                // Barcode hints are allowed only on fields that read barcodes.
                if (!field.ReadBarcode &&
                    (field.BarcodeSymbology is not null || field.BarcodeValuePrefix is not null))
                    throw new CloudProtocolException("invalid_request");
                // Column names must be unique within their own table field, ignoring case.
                var columnNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var column in field.TableColumns)
                {
                    columns++;
                    if (columns > 128)
                        throw new CloudProtocolException("request_too_large");
                    ValidateName(column.Name);
                    if (!columnNames.Add(column.Name) ||
                        !FieldKinds.Contains(column.DataType) ||
                        column.DataType == "line-items")
                        throw new CloudProtocolException("invalid_request");
                    schemaCharacters = AddSchemaText(schemaCharacters, column.Name, bounds);
                    schemaCharacters = AddOptionalSchemaText(schemaCharacters, column.Description, bounds);
                }
            }
        }
        // Runs after the schema walk because it needs the collected type names and the type list
        // to resolve selected, allowed and requested names.
        ValidateFocus(request.Input.Focus, typeNames, request.Input.DocumentTypes, request.Operation);
        ValidateOperationRequirements(request);
        // The digest covers the whole request as serialized with Json. Any change, including the
        // order of pages or fields, gives a different lowercase hex value.
        var canonical = JsonSerializer.SerializeToUtf8Bytes(request, Json);
        var digest = Convert.ToHexString(SHA256.HashData(canonical)).ToLowerInvariant();
        // Returns the request with its digest and the totals counted above, so callers need not
        // walk the request again.
        return new ValidatedCloudSemanticRequest(
            request, digest, textCharacters, schemaCharacters, lines);
    }

    /// <summary>
    /// Checks that the request's fields form a combination permitted for its operation and reader
    /// variant. Every rule failure goes through Require and reports invalid_operation_input; only
    /// an operation with no case reports operation_not_allowed.
    /// </summary>
    private static void ValidateOperationRequirements(CloudSemanticRequest request)
    {
        var focus = request.Input.Focus;
        // The indexed variant needs 1 to 96 ids, as many as MaximumLineItemRows, each 1 to 128
        // ASCII letters, digits, hyphens or underscores, with no ordinal duplicates ("A" and "a"
        // are distinct). For example, a limit of 3 needs three ids such as "r1", "r2", "r3". Every
        // other variant must send none.
        Require(focus.ReaderVariant == CloudSemanticReaderVariant.GraniteIndexedLineItemDescriptions
            ? focus.ExpectedRowIds is { Count: >= 1 and <= 96 } expected &&
              expected.Count == focus.MaximumLineItemRows &&
              expected.All(id => id is { Length: >= 1 and <= 128 } && id.All(character =>
                  char.IsAsciiLetterOrDigit(character) || character is '-' or '_')) &&
              expected.Distinct(StringComparer.Ordinal).Count() == expected.Count
            : focus.ExpectedRowIds is null);
        // These three variants skip the operation switch. ValidateExampleQuestion checks their
        // operation itself.
        if (focus.ReaderVariant is CloudSemanticReaderVariant.DocumentTypeSurvey
            or CloudSemanticReaderVariant.UsefulFieldSchema
            or CloudSemanticReaderVariant.RepeatingRecordCheck)
        {
            ValidateExampleQuestion(request);
            return;
        }
        switch (request.Operation)
        {
            case CloudSemanticOperation.ClassifyOpen:
                // Known-or-new classification uses one incomplete OCR page of at most 8,000
                // characters and candidate types given as bare names. Because ValidateFocus
                // rejects unknown and duplicate allowed names, equal counts mean the allowed names
                // cover every type.
                if (focus.ReaderVariant == CloudSemanticReaderVariant.ClassificationKnownOrNew)
                {
                    Require(request.Input.EvidenceRendering == CloudEvidenceRendering.OcrText &&
                            !request.Input.EvidenceComplete &&
                            request.Input.Pages.Count == 1 &&
                            request.Input.Pages[0].OcrText.Length <= 8_000 &&
                            request.Input.DocumentTypes.Count > 0 &&
                            request.Input.DocumentTypes.Count == focus.AllowedDocumentTypeNames.Count &&
                            request.Input.DocumentTypes.All(type =>
                                type.Description is null && type.Fields.Count == 0) &&
                            focus.SelectedDocumentType is null &&
                            focus.RequestedFieldNames.Count == 0 &&
                            focus.RequestedTableName is null &&
                            focus.RetryReasonCode is null &&
                            !focus.DocumentTypeIsKnown && !focus.ForceConfiguredDocumentType &&
                            !focus.SuppressFields && !focus.SuppressLineItems &&
                            focus.MaximumLineItemRows is null);
                    break;
                }
                // Any other ClassifyOpen request must be plain Classification with no candidate
                // types and no focus settings.
                Require(focus.ReaderVariant == CloudSemanticReaderVariant.Classification &&
                        request.Input.EvidenceRendering == CloudEvidenceRendering.OcrText &&
                        request.Input.DocumentTypes.Count == 0 &&
                        focus.SelectedDocumentType is null &&
                        focus.AllowedDocumentTypeNames.Count == 0 &&
                        focus.RequestedFieldNames.Count == 0 &&
                        focus.RequestedTableName is null &&
                        focus.RetryReasonCode is null &&
                        !focus.DocumentTypeIsKnown && !focus.ForceConfiguredDocumentType &&
                        !focus.SuppressFields && !focus.SuppressLineItems &&
                        focus.MaximumLineItemRows is null);
                break;
            case CloudSemanticOperation.ClassifyAmong:
                // Unlike the plain variant, configured classification lets types carry
                // descriptions and leaves ForceConfiguredDocumentType unconstrained; types must
                // still have no fields.
                if (focus.ReaderVariant == CloudSemanticReaderVariant.GraniteConfiguredClassification)
                {
                    Require(request.Input.EvidenceRendering == CloudEvidenceRendering.OcrText &&
                            request.Input.DocumentTypes.Count > 0 &&
                            focus.AllowedDocumentTypeNames.Count == request.Input.DocumentTypes.Count &&
                            request.Input.DocumentTypes.All(type => type.Fields.Count == 0) &&
                            focus.SelectedDocumentType is null &&
                            focus.RequestedFieldNames.Count == 0 &&
                            focus.RequestedTableName is null &&
                            focus.RetryReasonCode is null &&
                            !focus.DocumentTypeIsKnown &&
                            !focus.SuppressFields && !focus.SuppressLineItems &&
                            focus.MaximumLineItemRows is null);
                    break;
                }
                // Needs at least two candidates and two allowed names, but not equal counts. For
                // example, three types with two of them allowed passes.
                Require(focus.ReaderVariant == CloudSemanticReaderVariant.Classification &&
                        request.Input.EvidenceRendering == CloudEvidenceRendering.OcrText &&
                        request.Input.DocumentTypes.Count >= 2 &&
                        focus.AllowedDocumentTypeNames.Count >= 2 &&
                        request.Input.DocumentTypes.All(type =>
                            type.Description is null && type.Fields.Count == 0) &&
                        focus.SelectedDocumentType is null &&
                        focus.RequestedFieldNames.Count == 0 &&
                        focus.RequestedTableName is null &&
                        focus.RetryReasonCode is null &&
                        !focus.DocumentTypeIsKnown && !focus.ForceConfiguredDocumentType &&
                        !focus.SuppressFields && !focus.SuppressLineItems &&
                        focus.MaximumLineItemRows is null);
                break;
            case CloudSemanticOperation.DiscoverFields:
                // Open discovery has no schema and no selection at all.
                var openDiscovery = request.Input.DocumentTypes.Count == 0 &&
                                    focus.SelectedDocumentType is null &&
                                    focus.AllowedDocumentTypeNames.Count == 0 &&
                                    focus.RequestedFieldNames.Count == 0 &&
                                    focus.RetryReasonCode is null && !focus.DocumentTypeIsKnown &&
                                    !focus.SuppressLineItems;
                // Residual discovery targets one known, selected type, with line items suppressed,
                // the retry code "residual-fields-v1", and 1 to 12 requested fields that make up
                // that type's entire scalar schema.
                var configuredResidual =
                    request.Input.DocumentTypes.Count == 1 && focus.SelectedDocumentType is not null &&
                    focus.AllowedDocumentTypeNames.Count == 1 && focus.DocumentTypeIsKnown &&
                    focus.SuppressLineItems && focus.RetryReasonCode == "residual-fields-v1" &&
                    focus.RequestedFieldNames.Count is > 0 and <= 12 &&
                    RequestedFieldsAreTheOnlyScalarSchema(request);
                // Either discovery mode is accepted, but only with the Discovery variant and OCR
                // text, and never with a table or a row limit.
                Require(focus.ReaderVariant == CloudSemanticReaderVariant.Discovery &&
                        request.Input.EvidenceRendering == CloudEvidenceRendering.OcrText &&
                        (openDiscovery || configuredResidual) &&
                        focus.RequestedTableName is null && !focus.ForceConfiguredDocumentType &&
                        !focus.SuppressFields &&
                        focus.MaximumLineItemRows is null);
                break;
            case CloudSemanticOperation.UnderstandConfiguredDocument:
                // Every type must be allowed, and line items must be suppressed. A known type must
                // be selected, and knowing and forcing exclude each other, as do forcing and
                // selecting. For example, known with "Invoice" selected and not forced passes,
                // while forced with any selection fails.
                Require(focus.ReaderVariant == CloudSemanticReaderVariant.ConfiguredDocument &&
                        request.Input.DocumentTypes.Count > 0 &&
                        focus.AllowedDocumentTypeNames.Count == request.Input.DocumentTypes.Count &&
                        focus.RequestedFieldNames.Count == 0 && focus.RequestedTableName is null &&
                        focus.RetryReasonCode is null && focus.MaximumLineItemRows is null &&
                        ((!focus.DocumentTypeIsKnown || focus.SelectedDocumentType is not null) &&
                         (!focus.DocumentTypeIsKnown || !focus.ForceConfiguredDocumentType) &&
                         (!focus.ForceConfiguredDocumentType ||
                          focus.SelectedDocumentType is null) &&
                         focus.SuppressLineItems));
                break;
            case CloudSemanticOperation.ExtractConfiguredScalars:
                // One selected, known type whose fields are exactly the requested names, with no
                // line-items field among them.
                Require(focus.ReaderVariant is CloudSemanticReaderVariant.ScalarTemplate
                        or CloudSemanticReaderVariant.CompactScalars
                        or CloudSemanticReaderVariant.GraniteScalarTemplate &&
                        request.Input.EvidenceRendering == CloudEvidenceRendering.OcrText &&
                        request.Input.DocumentTypes.Count == 1 &&
                        focus.AllowedDocumentTypeNames.Count == 1 &&
                        focus.SelectedDocumentType is not null &&
                        focus.DocumentTypeIsKnown && !focus.ForceConfiguredDocumentType &&
                        focus.RequestedFieldNames.Count > 0 &&
                        RequestedFieldsAreTheOnlyScalarSchema(request) &&
                        focus.RequestedTableName is null && focus.RetryReasonCode is null &&
                        !focus.SuppressFields && !focus.SuppressLineItems &&
                        focus.MaximumLineItemRows is null);
                // The compact variant also needs incomplete evidence, a type with no description,
                // and every field plain, optional, single-valued text with no description, pattern
                // or example.
                if (focus.ReaderVariant == CloudSemanticReaderVariant.CompactScalars)
                    Require(!request.Input.EvidenceComplete &&
                            request.Input.DocumentTypes[0].Description is null &&
                            request.Input.DocumentTypes[0].Fields.All(field =>
                                field.Kind == "text" && !field.Required && field.ReadText &&
                                !field.ReadBarcode && !field.Multiple &&
                                field.Description is null && field.ValuePattern is null &&
                                field.FormatExample is null));
                break;
            case CloudSemanticOperation.ExtractLineItems:
                // Line extraction works on spatial rows for one selected, known type whose only
                // field is the named table, with a row limit of 1 to 96.
                Require((focus.ReaderVariant is CloudSemanticReaderVariant.LineItems
                            or CloudSemanticReaderVariant.GraniteLineItems) &&
                        request.Input.EvidenceRendering == CloudEvidenceRendering.SpatialRows &&
                        request.Input.DocumentTypes.Count == 1 &&
                        focus.AllowedDocumentTypeNames.Count == 1 &&
                        focus.SelectedDocumentType is not null && focus.DocumentTypeIsKnown &&
                        !focus.ForceConfiguredDocumentType &&
                        focus.RequestedFieldNames.Count == 0 && focus.RequestedTableName is not null &&
                        focus.RetryReasonCode is null &&
                        focus.MaximumLineItemRows is >= 1 and <= 96 &&
                        !focus.SuppressFields && !focus.SuppressLineItems &&
                        HasOnlyRequestedTable(request));
                // The Granite line-item variant is limited to a single-page document.
                if (focus.ReaderVariant == CloudSemanticReaderVariant.GraniteLineItems)
                    Require(request.Input.DeclaredPageCount == 1 && request.Input.Pages.Count == 1);
                break;
            case CloudSemanticOperation.RetryFocusedLineItems:
                // Same shape as ExtractLineItems, but it needs a retry code taken from
                // RetryReasonCodes.
                Require(focus.ReaderVariant == CloudSemanticReaderVariant.FocusedLineItems &&
                        request.Input.EvidenceRendering == CloudEvidenceRendering.SpatialRows &&
                        request.Input.DocumentTypes.Count == 1 &&
                        focus.AllowedDocumentTypeNames.Count == 1 &&
                        focus.SelectedDocumentType is not null && focus.DocumentTypeIsKnown &&
                        !focus.ForceConfiguredDocumentType &&
                        focus.RequestedFieldNames.Count == 0 && focus.RequestedTableName is not null &&
                        focus.RetryReasonCode is not null && RetryReasonCodes.Contains(focus.RetryReasonCode) &&
                        focus.MaximumLineItemRows is >= 1 and <= 96 &&
                        !focus.SuppressFields && !focus.SuppressLineItems &&
                        HasOnlyRequestedTable(request));
                break;
            case CloudSemanticOperation.ExtractLineItemDescriptions:
                // Description extraction also needs complete evidence and a table holding only the
                // single text column "Description".
                Require((focus.ReaderVariant is CloudSemanticReaderVariant.LineItemDescriptions
                            or CloudSemanticReaderVariant.GraniteIndexedLineItemDescriptions) &&
                        request.Input.EvidenceRendering == CloudEvidenceRendering.SpatialRows &&
                        request.Input.EvidenceComplete &&
                        request.Input.DocumentTypes.Count == 1 &&
                        focus.AllowedDocumentTypeNames.Count == 1 &&
                        focus.SelectedDocumentType is not null && focus.DocumentTypeIsKnown &&
                        !focus.ForceConfiguredDocumentType &&
                        focus.RequestedFieldNames.Count == 0 && focus.RequestedTableName is not null &&
                        focus.RetryReasonCode is null &&
                        focus.MaximumLineItemRows is >= 1 and <= 96 &&
                        !focus.SuppressFields && !focus.SuppressLineItems &&
                        HasOnlyDescriptionTable(request));
                break;
            // Catches operations that are defined in the enum but have no case here.
            default:
                throw new CloudProtocolException("operation_not_allowed");
        }
    }

    /// <summary>
    /// Checks a request that supplies document-type candidates instead of pages. It needs no pages,
    /// DeclaredPageCount 0 and 1 to 128 candidates. Candidate name lengths count toward both the
    /// schema and evidence limits, and the result reports that total as both counts, with zero
    /// lines.
    /// </summary>
    private static ValidatedCloudSemanticRequest ValidateVocabularyQuestion(
        CloudSemanticRequest request,
        CloudSemanticProtocolBounds bounds)
    {
        var input = request.Input;
        var focus = input.Focus;
        // Passing empty name sets makes ValidateFocus reject any selected type, allowed name or
        // requested field with invalid_request before Require runs.
        ValidateFocus(focus, [], [], request.Operation);
        // The Require also confirms that TypeCandidates is not null, which the null-forgiving
        // access in the loop below relies on.
        Require(request.Operation == CloudSemanticOperation.ClassifyOpen &&
                input.Pages.Count == 0 && input.DeclaredPageCount == 0 &&
                !input.EvidenceComplete && input.EvidenceRendering == CloudEvidenceRendering.OcrText &&
                input.DocumentTypes.Count == 0 && focus.SelectedDocumentType is null &&
                focus.AllowedDocumentTypeNames.Count == 0 && focus.RequestedFieldNames.Count == 0 &&
                focus.RequestedTableName is null && focus.RetryReasonCode is null &&
                !focus.DocumentTypeIsKnown && !focus.ForceConfiguredDocumentType &&
                !focus.SuppressFields && !focus.SuppressLineItems &&
                focus.MaximumLineItemRows is null && input.TypeCandidates is { } candidates &&
                candidates.Count is > 0 and <= 128);
        int characters = 0;
        foreach (var candidate in input.TypeCandidates!)
        {
            if (candidate is null) throw new CloudProtocolException("invalid_request");
            ValidateName(candidate.DocumentType);
            if (candidate.DocumentSubtype is not null) ValidateName(candidate.DocumentSubtype);
            // ValidateName has already capped each name at 128 characters; the running total is
            // then bounded by MaximumSchemaCharacters.
            characters = AddSchemaText(characters, candidate.DocumentType, bounds);
            if (candidate.DocumentSubtype is not null)
                characters = AddSchemaText(characters, candidate.DocumentSubtype, bounds);
        }
        // The same total must also fit MaximumEvidenceCharacters, because the result reports it as
        // evidence text too.
        if (characters > bounds.MaximumEvidenceCharacters)
            throw new CloudProtocolException("request_too_large");
        // This path takes its digest from CloudSemanticCanonicalJson.Digest rather than from the
        // inline serialization that Validate uses.
        return new ValidatedCloudSemanticRequest(
            request, CloudSemanticCanonicalJson.Digest(request), characters, characters, 0);
    }

    /// <summary>
    /// Shared rules for the three example-question variants: OCR only, evidence not marked
    /// complete, and at most 20 pages numbered 1 to n with no gaps, each with non-blank OCR. For
    /// example, pages 1 and 3 fail here even though the main page loop accepted the gap.
    /// </summary>
    private static void ValidateExampleQuestion(CloudSemanticRequest request)
    {
        var input = request.Input;
        var focus = input.Focus;
        Require(!input.EvidenceComplete && input.EvidenceRendering == CloudEvidenceRendering.OcrText &&
                input.Pages.Count <= 20 && input.DeclaredPageCount == input.Pages.Count &&
                input.Pages.Select((page, index) => page.PageNumber == index + 1 &&
                    !string.IsNullOrWhiteSpace(page.OcrText)).All(value => value) &&
                !focus.ForceConfiguredDocumentType && !focus.SuppressFields &&
                !focus.SuppressLineItems && focus.MaximumLineItemRows is null &&
                focus.RequestedTableName is null);
        if (focus.ReaderVariant == CloudSemanticReaderVariant.DocumentTypeSurvey)
        {
            // The document type survey limits each page to 500 characters and allows no schema at
            // all.
            Require(request.Operation == CloudSemanticOperation.ClassifyOpen &&
                    input.Pages.All(page => page.OcrText.Length <= 500) &&
                    input.DocumentTypes.Count == 0 && focus.SelectedDocumentType is null &&
                    focus.AllowedDocumentTypeNames.Count == 0 &&
                    focus.RequestedFieldNames.Count == 0 && !focus.DocumentTypeIsKnown &&
                    focus.RetryReasonCode is null);
            return;
        }
        // Both remaining variants discover fields for one selected, known type that has no
        // description.
        Require(request.Operation == CloudSemanticOperation.DiscoverFields &&
                input.DocumentTypes.Count == 1 && focus.SelectedDocumentType is not null &&
                focus.AllowedDocumentTypeNames.Count == 1 && focus.DocumentTypeIsKnown &&
                input.DocumentTypes[0].Description is null);
        // The useful-field schema starts from a type with no fields and no requested names; its
        // retry code may be absent or "sparse-schema-v1".
        if (focus.ReaderVariant == CloudSemanticReaderVariant.UsefulFieldSchema)
        {
            Require(input.DocumentTypes[0].Fields.Count == 0 &&
                    focus.RequestedFieldNames.Count == 0 &&
                    focus.RetryReasonCode is null or "sparse-schema-v1");
        }
        else
        {
            // The repeating-record check needs at least two requested fields, and these must be
            // the type's only fields, all plain optional text with no hints.
            Require(focus.RetryReasonCode is null && focus.RequestedFieldNames.Count >= 2 &&
                    RequestedFieldsAreTheOnlyScalarSchema(request) &&
                    input.DocumentTypes[0].Fields.All(field =>
                        field.Kind == "text" && !field.Required && field.ReadText &&
                        !field.ReadBarcode && !field.Multiple && field.Description is null &&
                        field.ReadingInstruction is null && field.ValuePattern is null &&
                        field.FormatExample is null));
        }
    }

    /// <summary>
    /// Finds the selected type ignoring case and returns true only if its sole field is a
    /// line-items table named as RequestedTableName, ignoring case, with at least one column. A
    /// missing type makes the lifted comparison null == 1, which is false.
    /// </summary>
    private static bool HasOnlyRequestedTable(CloudSemanticRequest request)
    {
        var focus = request.Input.Focus;
        var type = request.Input.DocumentTypes.SingleOrDefault(value =>
            value.Name.Equals(focus.SelectedDocumentType, StringComparison.OrdinalIgnoreCase));
        return type?.Fields.Count == 1 &&
               type.Fields[0].Name.Equals(focus.RequestedTableName, StringComparison.OrdinalIgnoreCase) &&
               type.Fields[0].Kind == "line-items" && type.Fields[0].TableColumns.Count > 0;
    }

    private static bool HasOnlyDescriptionTable(CloudSemanticRequest request)
    {
        // Calling this check first guarantees that the selected type exists, so Single below finds
        // exactly one match.
        if (!HasOnlyRequestedTable(request)) return false;
        var type = request.Input.DocumentTypes.Single(value =>
            value.Name.Equals(request.Input.Focus.SelectedDocumentType, StringComparison.OrdinalIgnoreCase));
        var columns = type.Fields[0].TableColumns;
        // The table name matched ignoring case above, but the column name must be exactly
        // "Description" and its type exactly "text".
        return columns.Count == 1 && columns[0].Name.Equals("Description", StringComparison.Ordinal) &&
               columns[0].DataType.Equals("text", StringComparison.Ordinal);
    }

    /// <summary>
    /// ValidateFocus already requires requested names to be unique and present in the selected
    /// type. Equal counts plus containment therefore mean the two sets are identical. For example,
    /// fields Total and Date with requested "total" and "DATE" pass.
    /// </summary>
    private static bool RequestedFieldsAreTheOnlyScalarSchema(CloudSemanticRequest request)
    {
        var focus = request.Input.Focus;
        var type = request.Input.DocumentTypes.SingleOrDefault(value =>
            value.Name.Equals(focus.SelectedDocumentType, StringComparison.OrdinalIgnoreCase));
        if (type is null || type.Fields.Count != focus.RequestedFieldNames.Count ||
            type.Fields.Any(field => field.Kind == "line-items")) return false;
        var requested = focus.RequestedFieldNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return type.Fields.All(field => requested.Contains(field.Name));
    }

    /// <summary>
    /// Checks the focus lists and names against the type names gathered by the caller. Attempt must
    /// be 1 or 2, allowed names must be unique and known, and requested fields must be unique and
    /// belong to the selected type, so requesting fields without a selection fails.
    /// </summary>
    private static void ValidateFocus(
        CloudSemanticFocus focus,
        HashSet<string> typeNames,
        IReadOnlyList<CloudDocumentType> types,
        CloudSemanticOperation operation)
    {
        if (focus.AllowedDocumentTypeNames is null || focus.RequestedFieldNames is null)
            throw new CloudProtocolException("invalid_request");
        if (focus.Attempt is < 1 or > 2) throw new CloudProtocolException("invalid_request");
        if (focus.AllowedDocumentTypeNames.Count > 128 ||
            focus.RequestedFieldNames.Count > 256) throw new CloudProtocolException("request_too_large");
        if (focus.SelectedDocumentType is not null)
        {
            ValidateName(focus.SelectedDocumentType);
            if (!typeNames.Contains(focus.SelectedDocumentType))
                throw new CloudProtocolException("invalid_request");
        }
        if (focus.RequestedTableName is not null) ValidateName(focus.RequestedTableName);
        if (focus.RetryReasonCode is { Length: > 64 }) throw new CloudProtocolException("invalid_request");
        // A null row limit passes here because the pattern does not match null; each operation
        // decides whether a limit is required.
        if (focus.MaximumLineItemRows is < 1 or > 96) throw new CloudProtocolException("invalid_request");
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in focus.AllowedDocumentTypeNames)
        {
            ValidateName(name);
            if (!typeNames.Contains(name) || !allowed.Add(name))
                throw new CloudProtocolException("invalid_request");
        }
        // The selected name was found in typeNames, which was built from these same
        // case-insensitively unique types, so Single finds exactly one match.
        var selectedType = focus.SelectedDocumentType is null
            ? null
            : types.Single(value => value.Name.Equals(focus.SelectedDocumentType, StringComparison.OrdinalIgnoreCase));
        var requested = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in focus.RequestedFieldNames)
        {
            ValidateName(name);
            if (selectedType is null || !selectedType.Fields.Any(field =>
                field.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) || !requested.Add(name))
                throw new CloudProtocolException("invalid_request");
        }
    }

    /// <summary>
    /// Gathers every combination rule under one error code, so callers cannot tell which condition
    /// failed.
    /// </summary>
    private static void Require(bool condition)
    {
        if (!condition) throw new CloudProtocolException("invalid_operation_input");
    }

    /// <summary>
    /// Coordinates are fractions of the page. Sizes must be positive, and the right and bottom
    /// edges may pass 1 by up to 0.000001 to allow for rounding. For example, Left 0.6 with Width
    /// 0.4000005 reaches 1.0000005 and passes.
    /// </summary>
    private static bool ValidRectangle(CloudEvidenceLine line) =>
        IsUnit(line.Left) && IsUnit(line.Top) && IsUnit(line.Width) && IsUnit(line.Height) &&
        line.Width > 0 && line.Height > 0 && line.Left + line.Width <= 1.000001 &&
        line.Top + line.Height <= 1.000001;

    /// <summary>
    /// Rejects NaN and infinities along with anything outside the range 0 to 1.
    /// </summary>
    private static bool IsUnit(double value) => double.IsFinite(value) && value is >= 0 and <= 1;

    /// <summary>
    /// Names must have 1 to 128 characters, no leading or trailing whitespace, and no control
    /// characters. For example, " Total" fails and "Total" passes.
    /// </summary>
    private static void ValidateName(string? value)
    {
        if (value is not { Length: >= 1 and <= 128 } || value.Trim() != value || value.Any(char.IsControl))
            throw new CloudProtocolException("invalid_request");
    }

    /// <summary>
    /// Callers pass only text that is already known to be non-null. Over-long text is malformed
    /// input, while an exceeded total is a size error.
    /// </summary>
    private static int AddSchemaText(
        int current, string value, CloudSemanticProtocolBounds bounds)
    {
        if (value.Length > 128) throw new CloudProtocolException("invalid_request");
        return AddBounded(current, value.Length, bounds.MaximumSchemaCharacters, "request_too_large");
    }

    /// <summary>
    /// A null value adds nothing. A present value may have up to 2,048 characters and no NUL
    /// characters.
    /// </summary>
    private static int AddOptionalSchemaText(
        int current, string? value, CloudSemanticProtocolBounds bounds)
    {
        if (value is null) return current;
        if (value.Length > 2_048 || value.Any(ch => ch == '\0'))
            throw new CloudProtocolException("invalid_request");
        return AddBounded(current, value.Length, bounds.MaximumSchemaCharacters, "request_too_large");
    }

    /// <summary>
    /// Checks value &gt; maximum - current rather than summing first, so the addition can never
    /// overflow int. For example, with 900 used of 1,000, adding 100 gives 1,000, while adding 101
    /// throws. This relies on current never exceeding maximum, which holds because every total
    /// starts at 0 and grows only here.
    /// </summary>
    private static int AddBounded(int current, int value, int maximum, string code)
    {
        if (value > maximum - current) throw new CloudProtocolException(code);
        return current + value;
    }

    /// <summary>
    /// A null value gives false, which the caller reports as invalid_request.
    /// </summary>
    private static bool IsCanonicalUuid(string? value) =>
        value is not null && CanonicalUuidRegex().IsMatch(value);
}
