/*
 * Checks a page-evidence request field by field before it is sent and checks a decoded proposal
 * after it returns. Validate checks the envelope first, then the reader identity, each region, the
 * schema, the schema digest, the operation rules and finally the evidence digest. It returns the
 * request together with measured totals and a digest of its canonical bytes. ValidateRegions
 * decodes each image, re-hashes the image, OCR text and word geometry, and sums sizes against
 * CloudPageEvidenceBounds. Every failure throws CloudProtocolException with a short code, and
 * digest comparisons use fixed-time equality.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZaldaRen.CloudSemanticProtocol;

/// <summary>
/// Validates provider-neutral page evidence before network transport and after response decoding.
/// </summary>
public static class CloudPageEvidenceValidation
{
    /// <summary>
    /// The accepted kind strings for fields and table columns, matched case-sensitively;
    /// "line-items" is the only kind that may carry columns.
    /// </summary>
    private static readonly HashSet<string> FieldKinds = new(StringComparer.Ordinal)
    {
        "text", "identifier", "date", "currency", "number", "integer", "decimal", "percentage",
        "postal-address", "phone", "email", "barcode", "boolean", "line-items"
    };

    /// <summary>
    /// Validates request identity, bounds, digest, schema provenance, and operation shape.
    /// Raster preparation, page IDs, and line-text matching intentionally remain caller-owned.
    /// </summary>
    public static ValidatedCloudPageEvidenceRequest Validate(
        CloudPageEvidenceRequest request,
        CloudPageEvidenceBounds bounds,
        string expectedReaderIdentityDigest)
    {
        bounds.Validate();
        // The recipe id must be 1 to 128 characters long, have no leading or trailing whitespace
        // and contain no control characters. Request and idempotency ids must be lowercase
        // hyphenated UUIDs.
        if (request.SchemaVersion != 2
            || request.PrivacyContractVersion != "zaldaren-cloud-page-evidence-v2"
            || !CanonicalUuid(request.RequestId)
            || !CanonicalUuid(request.IdempotencyKey)
            || !ProtocolValidation.IsLowerHexSha256(request.EvidenceDigest)
            || !ProtocolValidation.IsLowerHexSha256(request.EvidenceRevision)
            || !ProtocolValidation.IsLowerHexSha256(request.ConfiguredSchemaDigest)
            || !ProtocolValidation.IsLowerHexSha256(request.ExpectedReaderIdentityDigest)
            || request.PreparedRasterRecipeId is null
                || (request.PreparedRasterRecipeId.Length is < 1 or > 128
                    || request.PreparedRasterRecipeId.Trim() != request.PreparedRasterRecipeId
                    || request.PreparedRasterRecipeId.Any(char.IsControl))
            || request.DeclaredPageCount is < 1 or > 10_000
            || request.Regions is null
            || request.DocumentTypes is null
            || !Enum.IsDefined(request.Operation))
        {
            throw new CloudProtocolException("invalid_request");
        }

        // The request must name the same reader identity the caller expects; this is checked
        // before any image is decoded.
        FixedDigest(
            request.ExpectedReaderIdentityDigest,
            expectedReaderIdentityDigest,
            "reader_identity_mismatch");
        var images = ValidateRegions(
            request.Regions,
            request.DeclaredPageCount,
            bounds);
        // Runs before ValidateOperation, which dereferences Fields and TableColumns that this step
        // has already proven non-null. ValidateOperation also reads region Words, which
        // ValidateRegions has just checked.
        var schemaBytes = ValidateSchema(request.DocumentTypes, bounds.MaximumSchemaCharacters);
        // The configured schema digest is the SHA-256 of the DocumentTypes list serialized with
        // the shared options, so any change to names, descriptions or field order changes it.
        var schemaDigest = JsonSerializer.SerializeToUtf8Bytes(
            request.DocumentTypes,
            ProtocolValidation.Json);
        FixedDigest(
            request.ConfiguredSchemaDigest,
            Sha(schemaDigest),
            "evidence_identity_mismatch");
        ValidateOperation(request);
        // Recomputed from the per-region hashes that ValidateRegions has already verified, so the
        // claimed evidence digest is bound to the actual image, OCR and geometry content.
        var digest = ComputeEvidenceDigest(
            images.SourceIdentities,
            request.ConfiguredSchemaDigest,
            request.PreparedRasterRecipeId);
        FixedDigest(request.EvidenceDigest, digest, "evidence_identity_mismatch");
        // The returned digest covers the whole canonical request, matching
        // CloudPageEvidenceCanonicalJson.Digest for the same request.
        var transportBytes = CloudPageEvidenceCanonicalJson.Serialize(request);
        return new ValidatedCloudPageEvidenceRequest(
            request,
            Sha(transportBytes),
            images.ImageBytes,
            images.ImagePixels,
            images.OcrCharacters,
            images.WordCount,
            schemaBytes);
    }

    /// <summary>Validates regions independent of one complete operation envelope.</summary>
    public static ValidatedCloudImageRegions ValidateRegions(
        IReadOnlyList<CloudPageEvidenceRegion> regions,
        int declaredPageCount,
        CloudPageEvidenceBounds bounds)
    {
        bounds.Validate();
        if (regions is null || declaredPageCount is < 1 or > 10_000)
        {
            throw new CloudProtocolException("invalid_request");
        }

        // An empty region list is reported as request_too_large, not invalid_request.
        if (regions.Count is < 1 || regions.Count > bounds.MaximumRegions)
        {
            throw new CloudProtocolException("request_too_large");
        }

        var imageBytes = 0;
        long imagePixels = 0;
        var ocrCharacters = 0;
        var wordCount = 0;
        var identities = new List<CloudPageEvidenceSourceIdentity>(regions.Count);
        var previousPage = 0;
        var previousOrdinal = -1;
        foreach (var region in regions)
        {
            // Regions must be sorted by page, with ordinals strictly rising within a page; the
            // ordinal may restart when the page changes. For example, (1,0),(1,2),(2,0) passes,
            // but (1,2),(1,2) fails. A full-page region must have no crop, and every other kind
            // needs a valid crop.
            if (region is null
                || !Enum.IsDefined(region.RegionKind)
                || !Enum.IsDefined(region.Encoding)
                || region.PageNumber is < 1 || region.PageNumber > declaredPageCount
                || region.PageNumber < previousPage
                || region.RegionOrdinal < 0
                || region.PageNumber == previousPage && region.RegionOrdinal <= previousOrdinal
                || region.PixelWidth < 1
                || region.PixelHeight < 1
                || region.OrientationDegrees is not (0 or 90 or 180 or 270)
                || region.ImageBase64 is null
                || region.OcrText is null
                || region.Words is null
                || !ProtocolValidation.IsLowerHexSha256(region.ImageSha256)
                || !ProtocolValidation.IsLowerHexSha256(region.OcrSha256)
                || !ProtocolValidation.IsLowerHexSha256(region.GeometrySha256)
                || (region.RegionKind == CloudPageRegionKind.PreparedPage
                    ? region.Crop is not null
                    : region.Crop is null
                        || !ValidRectangle(region.Crop)))
            {
                throw new CloudProtocolException("invalid_request");
            }

            previousPage = region.PageNumber;
            previousOrdinal = region.RegionOrdinal;
            // Rejects oversized text before decoding. N bytes encode to at most ceil(N/3)*4
            // characters, so a limit of 1000 bytes allows (1002/3)*4 = 1336 characters.
            if (region.ImageBase64.Length > (bounds.MaximumImageBytesPerRegion + 2L) / 3L * 4L)
            {
                throw new CloudProtocolException("request_too_large");
            }

            byte[] decoded;
            try
            {
                decoded = Convert.FromBase64String(region.ImageBase64);
            }
            catch (FormatException)
            {
                throw new CloudProtocolException("invalid_request");
            }

            try
            {
                // Re-encoding must reproduce the input exactly, so whitespace or non-canonical
                // base64 is refused. At least 33 bytes are needed to reach the end of the header
                // chunk that PngDimensions reads, and the declared byte length and pixel size must
                // match the decoded image.
                if (decoded.Length != region.ImageByteLength
                    || decoded.Length is < 33
                    || decoded.Length > bounds.MaximumImageBytesPerRegion
                    || !Convert.ToBase64String(decoded).Equals(region.ImageBase64, StringComparison.Ordinal)
                    || !PngDimensions(decoded, out var width, out var height)
                    || width != region.PixelWidth
                    || height != region.PixelHeight)
                {
                    throw new CloudProtocolException(
                        decoded.Length > bounds.MaximumImageBytesPerRegion
                            ? "request_too_large"
                            : "invalid_request");
                }

                var hash = Sha(decoded);
                FixedDigest(region.ImageSha256, hash, "evidence_identity_mismatch");
                imageBytes = Add(imageBytes, decoded.Length, bounds.MaximumImageBytes);
            }
            finally
            {
                // Clears the decoded image whether validation passed or threw.
                CryptographicOperations.ZeroMemory(decoded);
            }

            // The multiplication is done in long and checked. The total test compares against
            // MaximumPixels - pixels so that the running sum itself cannot overflow.
            var pixels = checked((long)region.PixelWidth * region.PixelHeight);
            if (pixels > bounds.MaximumPixelsPerRegion
                || imagePixels > bounds.MaximumPixels - pixels)
            {
                throw new CloudProtocolException("request_too_large");
            }

            imagePixels += pixels;

            // The OCR character budget is shared by each region's full text and every word's text
            // across all regions.
            ocrCharacters = Add(
                ocrCharacters,
                region.OcrText.Length,
                bounds.MaximumOcrCharacters);
            var ocrHash = Sha(
                Encoding.UTF8.GetBytes(region.OcrText));
            FixedDigest(region.OcrSha256, ocrHash, "evidence_identity_mismatch");
            // Word ordinals restart at 0 in each region and must rise by exactly one; line
            // ordinals may repeat but never fall. The word count, however, accumulates across all
            // regions against MaximumWords.
            var previousWord = -1;
            var previousLine = -1;
            foreach (var word in region.Words)
            {
                wordCount++;
                if (word is null
                    || wordCount > bounds.MaximumWords
                    || word.WordOrdinal != previousWord + 1
                    || word.LineOrdinal < 0
                    || word.LineOrdinal < previousLine
                    || string.IsNullOrWhiteSpace(word.Text)
                    || word.Text.Length > 4096
                    || word.Text.Any(static character => character == '\0')
                    || !double.IsFinite(word.Confidence)
                    || word.Confidence is < 0d or > 1d
                    || !ValidRectangle(new CloudPageRelativeRectangle(
                        word.Left,
                        word.Top,
                        word.Width,
                        word.Height)))
                {
                    throw new CloudProtocolException(
                        wordCount > bounds.MaximumWords
                            ? "request_too_large"
                            : "invalid_request");
                }

                previousWord = word.WordOrdinal;
                previousLine = word.LineOrdinal;
                ocrCharacters = Add(
                    ocrCharacters,
                    word.Text.Length,
                    bounds.MaximumOcrCharacters);
            }

            // The geometry hash covers the whole serialized word list, so editing any word's text,
            // confidence or box changes it.
            var geometryHash = Sha(
                JsonSerializer.SerializeToUtf8Bytes(region.Words, ProtocolValidation.Json));
            FixedDigest(region.GeometrySha256, geometryHash, "evidence_identity_mismatch");
            identities.Add(new CloudPageEvidenceSourceIdentity(
                region.PageNumber,
                region.RegionOrdinal,
                region.ImageSha256,
                region.OcrSha256,
                region.GeometrySha256));
        }

        return new ValidatedCloudImageRegions(
            imageBytes,
            imagePixels,
            ocrCharacters,
            wordCount,
            identities);
    }

    /// <summary>Validates one opaque proposal's public shape and constructed output bound.</summary>
    public static void ValidateProposal(
        CloudPageEvidenceOperation operation,
        CloudPageEvidenceProposal proposal,
        CloudPageEvidenceBounds bounds)
    {
        bounds.Validate();
        // The proposal is serialized only to measure its size, and the limit is enforced before
        // any field-level checks run.
        if (proposal is null || proposal.InvoiceNumberSpans is null)
        {
            throw new CloudProtocolException("invalid_response");
        }

        var responseBytes = JsonSerializer.SerializeToUtf8Bytes(
            proposal,
            ProtocolValidation.Json);
        if (responseBytes.Length > bounds.MaximumResponseBytes)
        {
            throw new CloudProtocolException("response_too_large");
        }

        if (operation == CloudPageEvidenceOperation.AnalyzeTableStructure)
        {
            // A table proposal must carry no invoice spans, cite 1 to 8 source pages and have at
            // most 512 rows.
            if (proposal.Table is null
                || proposal.InvoiceNumberSpans.Count is not 0
                || proposal.Table.SourcePageNumbers is null
                || proposal.Table.Rows is null
                || proposal.Table.SourcePageNumbers.Count
                    is not (>= 1 and <= 8)
                || proposal.Table.Rows.Count > 512)
            {
                throw new CloudProtocolException("invalid_response");
            }

            var pages = proposal.Table.SourcePageNumbers.ToHashSet();
            if (pages.Count != proposal.Table.SourcePageNumbers.Count
                || proposal.Table.SourcePageNumbers.Any(static number => number < 1))
            {
                throw new CloudProtocolException("invalid_response");
            }

            foreach (var row in proposal.Table.Rows)
            {
                foreach (var cell in new[]
                {
                    row.Description,
                    row.Quantity,
                    row.UnitPrice,
                    row.Amount
                })
                {
                    // Every cell must lie on a cited page and carry a valid box, unless it is the
                    // empty form. Its retained word ordinals must be non-negative, unique and no
                    // more than MaximumWords.
                    if (cell is null
                        || cell.Text is null
                        || cell.Text.Length > 16_384
                        || !pages.Contains(cell.PageNumber)
                        || !ValidRectangle(cell.Box) && !IsEmptyTableCell(cell)
                        || cell.RetainedWordOrdinals is null
                        || cell.RetainedWordOrdinals.Count > bounds.MaximumWords
                        || cell.RetainedWordOrdinals.Any(static index => index < 0)
                        || cell.RetainedWordOrdinals.Distinct().Count()
                            != cell.RetainedWordOrdinals.Count)
                    {
                        throw new CloudProtocolException("invalid_response");
                    }
                }
            }
        }
        else
        {
            // Any operation other than table analysis must return no table and at most 512 spans,
            // each tagged invoice_number with a non-empty range where End > Start.
            if (proposal.Table is not null
                || proposal.InvoiceNumberSpans.Count > 512)
            {
                throw new CloudProtocolException("invalid_response");
            }

            foreach (var span in proposal.InvoiceNumberSpans)
            {
                if (span.SemanticRole != "invoice_number"
                    || string.IsNullOrWhiteSpace(span.Text)
                    || span.Text.Length > 4096
                    || !double.IsFinite(span.Confidence)
                    || span.Confidence is < 0d or > 1d
                    || span.PageNumber < 1
                    || span.Start < 0
                    || span.End <= span.Start)
                {
                    throw new CloudProtocolException("invalid_response");
                }
            }
        }
    }

    /// <summary>Computes the digest for all semantic inputs.</summary>
    public static string ComputeEvidenceDigest(
        IReadOnlyList<CloudPageEvidenceSourceIdentity> sourceEvidence,
        string configuredSchemaDigest,
        string? preparedRasterRecipeId)
    {
        // The anonymous property names and their declared order fix the JSON key order, so this
        // digest is deterministic for the same identities, schema digest and recipe id.
        var input = new
        {
            source_evidence = sourceEvidence,
            configured_schema_digest = configuredSchemaDigest,
            prepared_raster_recipe_id = preparedRasterRecipeId
        };
        return Sha(JsonSerializer.SerializeToUtf8Bytes(input, ProtocolValidation.Json));
    }

    private static void ValidateOperation(CloudPageEvidenceRequest request)
    {
        // Both operation kinds require exactly one document type with exactly one field.
        if (request.DocumentTypes.Count != 1)
        {
            throw new CloudProtocolException("invalid_operation_input");
        }

        var type = request.DocumentTypes[0];
        if (request.Operation == CloudPageEvidenceOperation.AnalyzeTableStructure)
        {
            // Table analysis needs one line-items field with 1 to 32 columns, and every region
            // must contain at least one OCR word.
            if (type.Fields.Count != 1
                || type.Fields[0].Kind != "line-items"
                || type.Fields[0].TableColumns.Count is < 1 or > 32
                || request.Regions.Any(static region => region.Words.Count == 0))
            {
                throw new CloudProtocolException("invalid_operation_input");
            }

            return;
        }

        // Other operations need one scalar field whose normalized name is one of three
        // invoice-number spellings, such as "  Invoice   No " becoming "invoice no".
        if (type.Fields.Count != 1
            || type.Fields[0].Kind == "line-items"
            || type.Fields[0].TableColumns.Count != 0
            || NormalizeName(type.Fields[0].Name) is not ("invoice number" or "invoice no" or "invoice #"))
        {
            throw new CloudProtocolException("invalid_operation_input");
        }
    }

    /// <summary>
    /// Returns the total character count of every name and description in the schema, capped by
    /// maximum. Type, field and column names must be unique within their scope, ignoring case.
    /// </summary>
    private static int ValidateSchema(IReadOnlyList<CloudDocumentType> types, int maximum)
    {
        if (types.Count != 1)
        {
            throw new CloudProtocolException("invalid_operation_input");
        }

        var total = 0;
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var type in types)
        {
            total = AddSchema(total, type.Name, maximum, 128, true);
            total = AddSchema(total, type.Description, maximum, 2048, false);
            if (!names.Add(type.Name) || type.Fields is null || type.Fields.Count > 32)
            {
                throw new CloudProtocolException("invalid_request");
            }

            var fieldNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in type.Fields)
            {
                total = AddSchema(total, field.Name, maximum, 128, true);
                total = AddSchema(total, field.Description, maximum, 2048, false);
                total = AddSchema(total, field.ReadingInstruction, maximum, 2048, false);
                // AddSchema has already rejected a null field name, so the HashSet never receives
                // null. Each field must read text, a barcode or both, and a line-items field
                // cannot be marked multiple.
                if (!fieldNames.Add(field.Name)
                    || !FieldKinds.Contains(field.Kind)
                    || field.TableColumns is null
                    || !field.ReadText && !field.ReadBarcode
                    || (field.Kind == "line-items" && field.Multiple)
                    || (field.Kind != "line-items" && field.TableColumns.Count != 0))
                {
                    throw new CloudProtocolException("invalid_request");
                }

                var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var column in field.TableColumns)
                {
                    total = AddSchema(total, column.Name, maximum, 128, true);
                    total = AddSchema(total, column.Description, maximum, 2048, false);
                    if (!columns.Add(column.Name)
                        || !FieldKinds.Contains(column.DataType)
                        || column.DataType == "line-items")
                    {
                        throw new CloudProtocolException("invalid_request");
                    }
                }
            }
        }

        return total;
    }

    /// <summary>
    /// Null is allowed only for optional values and adds nothing. An empty optional string also
    /// passes and adds zero, while a required value must contain non-whitespace.
    /// </summary>
    private static int AddSchema(int current, string? value, int maximum, int itemMaximum, bool required)
    {
        if (value is null)
        {
            if (required)
            {
                throw new CloudProtocolException("invalid_request");
            }

            return current;
        }

        if (required && string.IsNullOrWhiteSpace(value)
            || value.Length > itemMaximum
            || value.Trim() != value
            || value.Any(static character => character == '\0'))
        {
            throw new CloudProtocolException("invalid_request");
        }

        return Add(current, value.Length, maximum);
    }

    /// <summary>
    /// Written as value &gt; maximum - current so the sum never overflows. For example, with
    /// current 90 and maximum 100, a value of 11 fails because 11 &gt; 10.
    /// </summary>
    private static int Add(int current, int value, int maximum)
    {
        if (value < 0 || value > maximum - current)
        {
            throw new CloudProtocolException("request_too_large");
        }

        return current + value;
    }

    /// <summary>
    /// Succeeds only when the fixed signature is followed by a 13-byte IHDR chunk. Width and height
    /// are read big-endian from offsets 16 and 20, and each must lie between 1 and int.MaxValue.
    /// </summary>
    private static bool PngDimensions(
        ReadOnlySpan<byte> bytes,
        out int width,
        out int height)
    {
        width = 0;
        height = 0;
        ReadOnlySpan<byte> signature =
        [
            137, 80, 78, 71, 13, 10, 26, 10
        ];
        if (bytes.Length < 33
            || !bytes[..8].SequenceEqual(signature)
            || BinaryPrimitives.ReadUInt32BigEndian(bytes[8..12]) != 13
            || !bytes[12..16].SequenceEqual("IHDR"u8))
        {
            return false;
        }

        var rawWidth = BinaryPrimitives.ReadUInt32BigEndian(bytes[16..20]);
        var rawHeight = BinaryPrimitives.ReadUInt32BigEndian(bytes[20..24]);
        if (rawWidth is 0 or > int.MaxValue || rawHeight is 0 or > int.MaxValue)
        {
            return false;
        }

        width = (int)rawWidth;
        height = (int)rawHeight;
        return true;
    }

    /// <summary>
    /// The only allowed placeholder for a missing cell is empty text, an empty ordinal list and an
    /// all-zero box.
    /// </summary>
    private static bool IsEmptyTableCell(CloudPageEvidenceTableCell cell)
    {
        return cell.Text == string.Empty
            && cell.RetainedWordOrdinals is { Count: 0 }
            && cell.Box is { Left: 0d, Top: 0d, Width: 0d, Height: 0d };
    }

    /// <summary>
    /// Each coordinate must lie in [0,1] and the size must be positive. The right and bottom edges
    /// may exceed 1 by up to 0.000001 to absorb rounding, so left 0.6 with width 0.4000005 passes.
    /// </summary>
    private static bool ValidRectangle(CloudPageRelativeRectangle rectangle)
    {
        return rectangle is not null
            && Unit(rectangle.Left)
            && Unit(rectangle.Top)
            && Unit(rectangle.Width)
            && Unit(rectangle.Height)
            && rectangle.Width > 0
            && rectangle.Height > 0
            && rectangle.Left + rectangle.Width <= 1.000001d
            && rectangle.Top + rectangle.Height <= 1.000001d;
    }

    private static bool Unit(double value) => double.IsFinite(value) && value >= 0 && value <= 1;
    private static string NormalizeName(string value) =>
        string.Join(' ', value.Trim().ToLowerInvariant().Split(
            default(char[]),
            StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Accepts only the lowercase hyphenated form, because the parsed value must print back
    /// identically; braces or uppercase letters fail.
    /// </summary>
    private static bool CanonicalUuid(string value) =>
        Guid.TryParseExact(value, "D", out var parsed) && parsed.ToString("D").Equals(value, StringComparison.Ordinal);

    /// <summary>
    /// The expected value must itself be a lowercase hex SHA-256. The ASCII bytes are then compared
    /// in fixed time, and inputs of different lengths never match.
    /// </summary>
    private static void FixedDigest(string actual, string expected, string code)
    {
        if (!ProtocolValidation.IsLowerHexSha256(expected)
            || !CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(actual),
                Encoding.ASCII.GetBytes(expected)))
        {
            throw new CloudProtocolException(code);
        }
    }

    private static string Sha(ReadOnlySpan<byte> bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
