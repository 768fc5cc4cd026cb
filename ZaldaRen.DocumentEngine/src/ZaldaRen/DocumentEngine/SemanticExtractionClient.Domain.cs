/*
 * Builds JSON-schema response formats and prompts for the semantic reader and merges its answers.
 * Classification and scalar extraction prepare page images, then send them with a prompt and
 * schema through CompleteExtractionResponseAsync. The merge helpers combine partial readings: date
 * and amount fields from one answer with the rest from another, single-valued fields read in
 * several regions, table rows split across regions, and image versus text readings of a table.
 * ImageTableNeedsTextBaseline decides whether an image table reading can stand alone or must be
 * checked against a text reading.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Threading.Channels;
using System.Text.RegularExpressions;
using ZaldaRen.CloudSemanticProtocol;
namespace ZaldaRen.DocumentEngine;

internal sealed partial class SemanticExtractionClient
{
    /// <summary>
    /// The schema limits documentType to the configured names, with Unknown added unless
    /// forceConfigured is set; for types Invoice and Receipt without forcing, the enum is [Invoice,
    /// Receipt, Unknown], and the prompt gains the matching instruction to choose Unknown.
    /// </summary>
    private async Task<RawClassification> ClassifyGraniteConfiguredAsync(
        IReadOnlyList<string> imagePaths,
        IReadOnlyList<DocumentTypeSchema> types,
        bool forceConfigured,
        CancellationToken token,
        SemanticWorkContext? context,
        string? ocrText)
    {
        var typeNames = types.Select(type => type.Name).Concat(
            forceConfigured ? [] : ["Unknown"])
            .ToArray();
        // With additionalProperties false and documentType required, the only valid answer is an
        // object holding that single key.
        var responseFormat = new
        {
            type = "json_object",
            schema = new
            {
                type = "object",
                properties = new
                {
                    documentType = new { type = "string", @enum = typeNames }
                },
                required = new[] { "documentType" },
                additionalProperties = false
            }
        };
        // The classification request also carries a shared reader input built from the types, the
        // forcing flag, the page count and the optional OCR text.
        var images = await PrepareGraniteImagesAsync(imagePaths, token);
        return await CompleteExtractionResponseAsync<RawClassification>(
            HeavySemanticOperation.ClassifyAmong,
            images,
            "Identify this document's business type. Choose exactly one configured name. Use the configured descriptions to distinguish specialized kinds; do not create an issuer-specific type. "
                + (forceConfigured ? string.Empty : "Choose Unknown if no configured kind fits. ")
                + "Configured types: "
                + JsonSerializer.Serialize(
                    types.Select(type => new
                    {
                        name = type.Name,
                        description = type.Description
                    }),
                    _json),
            responseFormat,
            token,
            context,
            SharedSemanticReader.GraniteClassification(
                types,
                forceConfigured,
                imagePaths.Count,
                ocrText));
    }
    /// <summary>
    /// Every field becomes a required key whose value is a string of at most 360 characters or
    /// null, so the model must emit each key even when it has no value. When wireNames is given it
    /// must map every field name, since the indexer throws on a missing key, and duplicate key
    /// names make ToDictionary throw.
    /// </summary>
    internal static object GraniteScalarResponseFormat(
        IReadOnlyList<FieldSchema> fields,
        IReadOnlyDictionary<string, string>? wireNames = null)
    {
        var properties = fields.ToDictionary(
            field => wireNames?[field.Name] ?? field.Name,
            field => (object)new
            {
                // The description joins the non-blank parts with ". "; a field named Total with
                // description Grand total and no reading instruction gives "Total. Grand total".
                type = new[] { "string", "null" },
                maxLength = 360,
                description = string.Join(". ", new[]
                {
                    field.Name, field.Description, field.ReadingInstruction
                }.Where(value => !string.IsNullOrWhiteSpace(value)))
            });
        return new
        {
            type = "json_object",
            schema = new
            {
                type = "object",
                properties,
                required = fields
                    .Select(field => wireNames?[field.Name] ?? field.Name)
                    .ToArray(),
                additionalProperties = false
            }
        };
    }
    private async Task<RawExtraction> CompleteExtractionAsync(
        IReadOnlyList<string> imagePaths,
        string prompt,
        object responseFormat,
        CancellationToken cancellationToken,
        bool? sendImages = null,
        SemanticWorkContext? workContext = null,
        CloudSemanticInput? sharedInput = null)
    {
        var ranks = EvidenceRanks(workContext);
        // The ?? binds before the ?: operator, so a null sendImages falls back to
        // VisionExtraction; when the result is false no images are prepared and the prompt goes
        // out alone.
        IReadOnlyList<HeavySemanticImageInput> images = sendImages ?? VisionExtraction
            ? await PageImages.PrepareAsync(
                imagePaths.Count,
                ReaderAdmissionWidth,
                () => PrepareImagesAsync(imagePaths, cancellationToken, ranks),
                cancellationToken)
            : [];
        return await CompleteExtractionResponseAsync<RawExtraction>(
            HeavySemanticOperation.UnderstandConfiguredDocument,
            images,
            prompt,
            responseFormat,
            cancellationToken,
            workContext,
            sharedInput);
    }
    /// <summary>
    /// Maps each page path to its first position in PagesByEvidence, ignoring case; for [b, a, B]
    /// the result is {b: 0, a: 1}. A missing or empty list gives null rather than an empty map.
    /// </summary>
    private static Dictionary<string, int?>? EvidenceRanks(
        SemanticWorkContext? context)
    {
        var pages = context?.PagesByEvidence;
        return pages is not { Count: > 0 }
            ? null
            : pages.Select((path, rank) => new { Path = path, Rank = rank })
                .GroupBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => (int?)group.First().Rank,
                    StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Keeps every type but narrows its fields to the requested names, so a type with no matching
    /// field stays in the list with an empty field list; name matching follows the comparer of the
    /// given set.
    /// </summary>
    private static IReadOnlyList<DocumentTypeSchema> FilterScalarTypes(
        IReadOnlyList<DocumentTypeSchema> types,
        IReadOnlySet<string> fieldNames)
    {
        var filtered = new List<DocumentTypeSchema>();
        filtered.AddRange(types.Select(type => type with
        {
            Fields = [.. type.Fields.Where(field => fieldNames.Contains(field.Name))]
        }));
        return filtered;
    }
    /// <summary>
    /// Date and amount fields are taken from the text answer and every other field from the image
    /// answer. Output follows the schema's field order, and every answer with a matching name is
    /// kept, duplicates included. Line items are left empty.
    /// </summary>
    private static RawExtraction MergeConfiguredScalarPartition(
        DocumentTypeSchema completeType,
        RawExtraction protectedText,
        RawExtraction imageOther)
    {
        var protectedNames = completeType.Fields
            .Where(field => HybridVisionPolicy.IsDateKind(field.Kind)
                || HybridVisionPolicy.IsAmountKind(field.Kind))
            .Select(field => field.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var fields = new List<RawField>();
        foreach (var field in completeType.Fields)
        {
            var source = protectedNames.Contains(field.Name)
                ? protectedText.Fields
                : imageOther.Fields;
            fields.AddRange(source.Where(answer =>
                answer.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase)));
        }
        // The document type comes from the first answer with a non-blank value, text before image,
        // and falls back to the complete type's name with no second part.
        return new RawExtraction(
            !string.IsNullOrWhiteSpace(protectedText.DocumentType.Value)
                ? protectedText.DocumentType
                : !string.IsNullOrWhiteSpace(imageOther.DocumentType.Value)
                    ? imageOther.DocumentType
                    : new RawValue(completeType.Name, null),
            fields,
            []);
    }
    /// <summary>
    /// The first value seen for a name wins, compared without case, and excluded names never enter
    /// the map.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ToFirstValueMap(
        IReadOnlyList<RawField> fields,
        IReadOnlySet<string> exclude)
    {
        var values = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var field in fields)
            if (!exclude.Contains(field.Name) && !values.ContainsKey(field.Name))
                values[field.Name] = field.Value;
        return values;
    }
    /// <summary>
    /// Concatenates the per-region answers, then, when there are at least two region texts, keeps
    /// one answer per single-valued field. The kept answer sits where the name first appears in the
    /// concatenation; fields marked Multiple pass through unchanged. Schemas are looked up by name,
    /// taking the first field definition across all types.
    /// </summary>
    internal static IReadOnlyList<RawField> MergeRegionFields(
        IEnumerable<IReadOnlyList<RawField>> perRegion,
        IReadOnlyList<DocumentTypeSchema> types,
        IReadOnlyList<string> regionTexts)
    {
        var regions = perRegion.ToList();
        var merged = regions.SelectMany(fields => fields).ToList();
        if (regionTexts.Count <= 1)
            return merged;
        var multipleValued = types
            .SelectMany(type => type.Fields)
            .Where(field => field.Multiple)
            .Select(field => field.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var schemas = types
            .SelectMany(type => type.Fields)
            .GroupBy(field => field.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.First(),
                StringComparer.OrdinalIgnoreCase);
        // Each answer is paired with its region index, and answers that
        // DocumentPipeline.SaysNothing flags are dropped so they cannot beat a real value.
        var populated = regions
            .SelectMany((fields, region) => fields.Select(field =>
                (Region: region, Field: field)))
            .Where(candidate => !DocumentPipeline.SaysNothing(candidate.Field.Value))
            .ToList();
        var result = new List<RawField>();
        var fallback = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in merged)
        {
            if (multipleValued.Contains(field.Name))
            {
                result.Add(field);
                continue;
            }
            // Later answers for a name already resolved are skipped.
            if (!fallback.Add(field.Name))
                continue;
            var candidates = populated
                .Where(candidate => candidate.Field.Name
                    .Equals(field.Name, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // When no region has a usable value, the first answer is kept as it stands.
            if (candidates.Count == 0)
            {
                result.Add(field);
                continue;
            }
            // Without a single anchored region the first populated answer in region order is used.
            result.Add(
                AnchoredAnswer(candidates, schemas.GetValueOrDefault(field.Name), regionTexts)
                ?? candidates[0].Field);
        }
        return result;
    }
    /// <summary>
    /// Picks an answer only when usable values came from at least two regions and exactly one of
    /// those regions' texts has a labelled value for the field. For candidates from regions 0 and 2
    /// where only region 2's text carries the label, the first answer from region 2 wins; if both
    /// carry it, null is returned.
    /// </summary>
    private static RawField? AnchoredAnswer(
        IReadOnlyList<(int Region, RawField Field)> populated,
        FieldSchema? schema,
        IReadOnlyList<string> regionTexts)
    {
        if (schema is null)
            return null;
        var candidateRegions = populated
            .Select(candidate => candidate.Region)
            .Distinct()
            .ToList();
        if (candidateRegions.Count < 2)
            return null;
        int? anchored = null;
        foreach (var region in candidateRegions)
        {
            // Regions without a matching text cannot anchor.
            if (region >= regionTexts.Count)
                continue;
            if (FindLabeledValue(schema, regionTexts[region]) is null)
                continue;
            if (anchored is not null)
                return null;
            anchored = region;
        }
        return anchored is { } owner
            ? populated.First(candidate => candidate.Region == owner).Field
            : null;
    }
    internal static string GranitePageOcrText(
        int pageIndex,
        int imageCount,
        IReadOnlyList<string>? pageOcrTexts,
        IReadOnlyList<string> regions)
    {
        // The page index must lie within the image count, and a per-page OCR list must have
        // exactly one entry per image.
        if (pageIndex < 0 || pageIndex >= imageCount)
            throw new ArgumentOutOfRangeException(nameof(pageIndex));
        if (pageOcrTexts is not null)
        {
            if (pageOcrTexts.Count != imageCount)
                throw new InvalidDataException(
                    "Page OCR and image counts differ.");
            return pageOcrTexts[pageIndex];
        }
        // Without per-page OCR, text is used only when one image and one region leave no doubt
        // which page it belongs to; otherwise the page gets an empty string.
        return imageCount == 1 && regions.Count == 1
            ? regions[0]
            : string.Empty;
    }
    /// <summary>
    /// All conditions must hold. Because declaredPageCount defaults to 0, a caller that omits it
    /// always gets false.
    /// </summary>
    internal static bool ShouldUseTableImageCrossCheck(
        bool enabled,
        bool visionReady,
        bool servingOnSupportedGpu,
        int pageImageCount,
        int tableRegionCount,
        int declaredPageCount = 0) =>
        enabled
        && visionReady
        && servingOnSupportedGpu
        && pageImageCount == 1
        && tableRegionCount == 1
        && declaredPageCount == 1;

    /// <summary>
    /// Joins table rows read region by region, dropping rows a region repeats from the end of the
    /// region before it. For each region after the first, overlaps from four rows (or the shorter
    /// region's length) down to one are tried, longest first. The comparison uses the previous
    /// region's rows as read, not as trimmed.
    /// </summary>
    internal static IReadOnlyList<RawLineItem> MergeRegionRows(
        IReadOnlyList<IReadOnlyList<RawLineItem>> perRegion)
    {
        var merged = new List<RawLineItem>();
        for (var region = 0; region < perRegion.Count; region++)
        {
            var rows = perRegion[region];
            var duplicateRows = 0;
            if (region > 0)
            {
                var previous = perRegion[region - 1];
                var maximumOverlap = Math.Min(
                    4,
                    Math.Min(previous.Count, rows.Count));
                for (var candidateLength = maximumOverlap;
                    candidateLength > 0;
                    candidateLength--)
                {
                    // With previous rows [X, A, B] and current rows [A, B, C], length 3 compares
                    // X,A,B with A,B,C and fails; length 2 matches A,B, so only C is added.
                    if (Enumerable.Range(0, candidateLength).All(offset => string.Equals(
                        RowIdentity(
                            previous[previous.Count - candidateLength + offset]),
                        RowIdentity(rows[offset]),
                        StringComparison.OrdinalIgnoreCase)))
                    {
                        duplicateRows = candidateLength;
                        break;
                    }
                }
            }
            merged.AddRange(rows.Skip(duplicateRows));
        }
        return merged;

        // Row identity joins the compared cells with a unit separator so that adjacent cell values
        // cannot run together into a false match. The item code takes part only when the row has
        // one, and its prefix keeps an empty code distinct from an empty description.
        static string RowIdentity(RawLineItem row) => string.Join(
            "\u001f",
            Compare(row.Description),
            Compare(row.Quantity?.ToString("G29", System.Globalization.CultureInfo.InvariantCulture)),
            Compare(row.UnitPrice?.ToString("G29", System.Globalization.CultureInfo.InvariantCulture)),
            Compare(row.Amount?.ToString("G29", System.Globalization.CultureInfo.InvariantCulture)),
            row.ItemCode is { } code ? Compare("reference:" + code) : string.Empty);

        // Case and runs of white space do not tell two readings of a cell apart.
        static string Compare(string? value) =>
            string.Join(' ', (value ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
    }

    /// <summary>
    /// The image reading wins, with its rows reconciled against the text rows. Any failure,
    /// including a cancellation not caused by this token, is recorded and the text baseline is
    /// returned; cancellation of this token propagates.
    /// </summary>
    internal static async Task<LineItemAnswer> PreferImageTableAnswerAsync(
        LineItemAnswer textBaseline,
        Func<CancellationToken, Task<LineItemAnswer>> readImage,
        CancellationToken cancellationToken)
    {
        try
        {
            var image = await readImage(cancellationToken);
            return image with { Rows = ReconcileTableImageRows(image.Rows, textBaseline.Rows) };
        }
        catch (Exception exception) when (
            exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            FallbackRegister.Take("table-image-table", "document-reader", exception);
            return textBaseline;
        }
    }
    /// <summary>
    /// The image is read first, and the text reader runs only on failure or when
    /// ImageTableNeedsTextBaseline asks for it. If the image read fails, the text answer is
    /// returned and its own errors propagate.
    /// </summary>
    internal static async Task<LineItemAnswer> PreferImageTableAnswerFirstAsync(
        Func<CancellationToken, Task<LineItemAnswer>> readImage,
        Func<CancellationToken, Task<LineItemAnswer>> readText,
        CancellationToken cancellationToken,
        string? ocrEvidence = null)
    {
        LineItemAnswer image;
        try
        {
            image = await readImage(cancellationToken);
        }
        catch (Exception exception) when (
            exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            if (TraceCalls)
                Console.Error.WriteLine(
                    "TABLE_IMAGE_FALLBACK exception_type=" + exception.GetType().Name);
            FallbackRegister.Take("table-image-table", "document-reader", exception);
            return await readText(cancellationToken);
        }
        // Image rows that pass every check are returned without reading the text at all.
        if (!ImageTableNeedsTextBaseline(image.Rows, ocrEvidence))
        {
            if (TraceCalls)
                Console.Error.WriteLine($"TABLE_IMAGE_ONLY rows={image.Rows.Count}");
            return image;
        }
        try
        {
            var text = await readText(cancellationToken);
            var rows = ReconcileTableImageRows(image.Rows, text.Rows);
            if (TraceCalls)
                Console.Error.WriteLine(
                    $"TABLE_SIGN_CROSSCHECK image_rows={image.Rows.Count} "
                    + $"image_negative={image.Rows.Count(row => row.Amount < 0)} "
                    + $"text_rows={text.Rows.Count} "
                    + $"text_negative={text.Rows.Count(row => row.Amount < 0)} "
                    + $"reconciled_negative={rows.Count(row => row.Amount < 0)}");
            return image with { Rows = rows };
        }
        catch (Exception exception) when (
            exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // If the text read fails, the image rows are returned unreconciled and no fallback is
            // recorded.
            return image;
        }
    }
    /// <summary>
    /// Returns true when the image rows should be checked against a text reading: OCR text showing
    /// a negative-looking amount, no rows, or any row missing its description, amount, quantity or
    /// unit price, or having a negative amount or inconsistent arithmetic.
    /// </summary>
    internal static bool ImageTableNeedsTextBaseline(
        IReadOnlyList<RawLineItem> rows,
        string? ocrEvidence = null)
    {
        if (!string.IsNullOrWhiteSpace(ocrEvidence))
        {
            try
            {
                // Removes phone numbers shaped like (ddd) ddd-dddd, with an optional +1 prefix, so
                // their bracketed area code cannot pass for a bracketed negative amount.
                var noFixedLineContact = Regex.Replace(
                    ocrEvidence,
                    @"(?<![\p{L}\p{N}$€£¥])"
                    + @"(?:\+1[ \t.-]*)?\(\d{3}\)[ \t]*\d{3}[ \t.-]\d{4}"
                    + @"(?![\p{L}\p{N}])",
                    string.Empty,
                    RegexOptions.CultureInvariant,
                    TimeSpan.FromMilliseconds(100));
                // Matches the three negative-amount shapes: a bracketed amount such as (12.50), a
                // leading hyphen or minus sign as in -$12.50, and a trailing hyphen or CR as in
                // 12.50 CR, each standing apart from letters and digits.
                if (Regex.IsMatch(
                    noFixedLineContact,
                    @"(?<![\p{L}\p{N}])"
                        + @"(?:[$€£¥]?\s*\(\s*[$€£¥]?\s*"
                        + @"\d[\d,.]*\s*\)|[-−]\s*[$€£¥]?\s*"
                        + @"\d[\d,.]*|[$€£¥]?\s*\d[\d,.]*\s*"
                        + @"(?:-|CR\b))(?![\p{L}\p{N}])",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                    TimeSpan.FromMilliseconds(100)))
                    return true;
            }
            catch (RegexMatchTimeoutException)
            {
                // A regex timeout is treated as evidence that a text reading is needed.
                return true;
            }
        }
        if (rows.Count == 0)
            return true;
        foreach (var row in rows)
        {
            if (string.IsNullOrWhiteSpace(row.Description)
                || row.Amount is null
                || row.Amount < 0)
                return true;
            if (row.Quantity is null || row.UnitPrice is null)
                return true;
            try
            {
                // Quantity times unit price must match the amount within one cent; 3 × 2.50
                // against 7.49 differs by exactly 0.01 and passes, while 7.48 fails.
                if (Math.Abs(row.Quantity.Value * row.UnitPrice.Value - row.Amount.Value) > 0.01m)
                    return true;
            }
            catch (OverflowException)
            {
                // Decimal multiplication throws on overflow, and such a row is treated as failing
                // the check.
                return true;
            }
        }
        return false;
    }
}
