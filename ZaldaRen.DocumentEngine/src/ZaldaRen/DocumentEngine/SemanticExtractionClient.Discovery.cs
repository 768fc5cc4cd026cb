using ZaldaRen.CloudSemanticProtocol;

namespace ZaldaRen.DocumentEngine;

// Setup's example questions, asked as the shared reader words them: which document types a set
// of examples holds, one vocabulary of them, a type's useful fields, and whether its examples
// carry repeated business records.
internal sealed partial class SemanticExtractionClient : IDisposable
{
    private async Task<T> AskSharedAsync<T>(
        HeavySemanticOperation operation, CloudSemanticInput? question, string what,
        CancellationToken cancellationToken, SemanticWorkContext? workContext = null) where T : class
    {
        var input = question ?? throw new InvalidDataException($"The {what} question could not be represented safely.");
        var plan = SharedSemanticReader.Build(operation, input);
        return await CompleteExtractionResponseAsync<T>(operation, [], plan.Prompt, plan.ResponseFormat,
            cancellationToken, workContext, input)
            ?? throw new InvalidDataException($"The reader returned no {what} answer.");
    }

    /// <summary>The general type and most specific subtype of each kind of document the headers show, each pair once.</summary>
    internal async Task<IReadOnlyList<LabDocumentTypeCandidate>> DiscoverDetailedDocumentTypesFromListAsync(
        IReadOnlyList<string> headers, CancellationToken cancellationToken)
    {
        if (headers.Count == 0) return [];
        var answer = await AskSharedAsync<RawDetailedVocabulary>(HeavySemanticOperation.ClassifyOpen,
            SharedSemanticReader.Examples(CloudSemanticReaderVariant.DocumentTypeSurvey, headers), "document type survey", cancellationToken);
        return (answer.DocumentTypes ?? [])
            .Where(type => !string.IsNullOrWhiteSpace(type.DocumentType))
            .Select(type => new LabDocumentTypeCandidate(type.DocumentType.Trim(),
                type.DocumentSubtype?.Trim() is { Length: > 0 } subtype ? subtype : null))
            .DistinctBy(type => (type.DocumentType.ToUpperInvariant(), type.DocumentSubtype?.ToUpperInvariant()))
            .ToArray();
    }

    /// <summary>One deduplicated list of type names from every batch's candidates, each name once whatever its case.</summary>
    internal async Task<IReadOnlyList<string>> ConsolidateDocumentTypeVocabularyAsync(
        IReadOnlyList<LabDocumentTypeCandidate> candidates, CancellationToken cancellationToken)
    {
        if (candidates.Count == 0) return [];
        var answer = await AskSharedAsync<RawDocumentTypeVocabulary>(HeavySemanticOperation.ClassifyOpen,
            SharedSemanticReader.Vocabulary(candidates), "type vocabulary", cancellationToken);
        return (answer.DocumentTypes ?? [])
            .Select(name => name.Trim())
            .Where(name => name.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// The useful fields of one document type from its examples, split into document fields and
    /// repeating-table columns. When fewer than four document fields come back, the examples are
    /// asked once more with the follow-up wording; with <paramref name="keepIndependentFields"/>
    /// the first review's fields stay beside the follow-up's, otherwise the follow-up replaces them.
    /// </summary>
    internal async Task<LabUsefulFieldDiscoveryResult> DiscoverUsefulFieldsFromExamplesAsync(
        string documentType,
        IReadOnlyList<string> examples,
        CancellationToken cancellationToken,
        SemanticWorkContext? workContext = null,
        bool keepIndependentFields = false)
    {
        if (examples.Count == 0) return new LabUsefulFieldDiscoveryResult(false, [], []);
        var first = await AskFieldsAsync(false);
        var fields = first;
        if (first.Count(field => !field.IsLineItem) < 4)
        {
            var followUp = await AskFieldsAsync(true);
            fields = keepIndependentFields ? [.. first, .. followUp] : followUp;
        }
        var documentFields = NormalizeFieldNames(fields.Where(field => !field.IsLineItem).Select(field => field.Name).ToArray());
        var columns = NormalizeFieldNames(fields.Where(field => field.IsLineItem).Select(field => field.Name).ToArray());
        return new LabUsefulFieldDiscoveryResult(columns.Count > 0, documentFields, columns);

        async Task<IReadOnlyList<RawUsefulFieldDecision>> AskFieldsAsync(bool sparseRetry) =>
            (await AskSharedAsync<RawUsefulFieldDecisions>(HeavySemanticOperation.DiscoverFields,
                SharedSemanticReader.Examples(CloudSemanticReaderVariant.UsefulFieldSchema, examples, documentType, sparseRetry: sparseRetry),
                "useful field", cancellationToken, workContext)).Fields ?? [];
    }

    /// <summary>Whether the examples hold a table of repeated business records with the proposed columns.</summary>
    internal async Task<bool> ConfirmRepeatingBusinessRecordsAsync(
        string documentType,
        IReadOnlyList<string> examples,
        IReadOnlyList<string> columns,
        CancellationToken cancellationToken,
        SemanticWorkContext? workContext = null)
    {
        if (examples.Count == 0 || columns.Count == 0) return false;
        return (await AskSharedAsync<RawLineItemPresence>(HeavySemanticOperation.DiscoverFields,
            SharedSemanticReader.Examples(CloudSemanticReaderVariant.RepeatingRecordCheck, examples, documentType, columns),
            "repeating record", cancellationToken, workContext)).HasLineItems;
    }

    private const int BootstrapSurveyBatch = 20;

    /// <summary>
    /// The folder bootstrap's type plan from each document group's header: the types surveyed in
    /// batches of twenty headers, one vocabulary consolidated from every batch, then each header
    /// classified among that vocabulary, <paramref name="concurrency"/> at a time. A header no type
    /// fits is Unclassified and counted as a fallback. Null when no type came out of the survey.
    /// </summary>
    internal async Task<(List<string> Types, string[] Assignments, int FallbackCount)?> BootstrapHeadersAsync(
        IReadOnlyList<PageGroup> groups,
        IReadOnlyList<string> headers,
        int concurrency,
        CancellationToken cancellationToken)
    {
        if (headers.Count == 0) return null;
        var candidates = new List<LabDocumentTypeCandidate>();
        foreach (var batch in headers.Chunk(BootstrapSurveyBatch))
            candidates.AddRange(await DiscoverDetailedDocumentTypesFromListAsync(batch, cancellationToken));
        var types = (await ConsolidateDocumentTypeVocabularyAsync(candidates, cancellationToken)).ToList();
        if (types.Count == 0) return null;
        var assignments = new string[headers.Count];
        await Parallel.ForEachAsync(Enumerable.Range(0, headers.Count),
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, concurrency), CancellationToken = cancellationToken },
            async (index, token) =>
            {
                var workContext = SemanticWorkContext.UnspecifiedLocalOnly with { PageCount = groups.ElementAtOrDefault(index)?.Pages.Count ?? 0 };
                assignments[index] = (types.Count == 1
                        ? await ClassifyThisOrNoneAsync(headers[index], types, token, workContext)
                        : await ClassifyAmongAsync(headers[index], types, token, workContext))
                    ?? DocumentPipeline.UnclassifiedDocumentType;
            });
        return (types, assignments, assignments.Count(DocumentPipeline.IsUnclassifiedBootstrapType));
    }

    /// <summary>
    /// The faster setup's schema in one ask: the type's essential fields from its examples, each
    /// marked as a line-item field or not, with the reader's own word on whether the examples repeat
    /// business records (the faster setup trusts that word instead of asking again). Fewer than four
    /// document fields are asked once more, kept beside the first answer with
    /// <paramref name="keepIndependentFields"/>.
    /// </summary>
    internal async Task<LabUsefulFieldDiscoveryResult> DiscoverFasterBootstrapSchemaAsync(
        string documentType,
        IReadOnlyList<string> examples,
        CancellationToken cancellationToken,
        SemanticWorkContext? workContext = null,
        bool keepIndependentFields = false)
    {
        if (examples.Count == 0) return new LabUsefulFieldDiscoveryResult(false, [], []);
        var body = string.Join("\n\n", examples.Select((text, index) => $"--- DOCUMENT {index + 1} ---\n{text}\n--- END DOCUMENT {index + 1} ---"));
        var format = new
        {
            type = "json_object",
            schema = new
            {
                type = "object",
                properties = new
                {
                    hasRepeatingRows = new { type = "boolean" },
                    fields = new
                    {
                        type = "array",
                        uniqueItems = true,
                        items = new
                        {
                            type = "object",
                            properties = new { name = new { type = "string", maxLength = 80 }, isLineItem = new { type = "boolean" } },
                            required = new[] { "name", "isLineItem" },
                            additionalProperties = false,
                        },
                    },
                },
                required = new[] { "hasRepeatingRows", "fields" },
                additionalProperties = false,
            },
        };
        var first = await AskAsync(false);
        var answer = first;
        if (first.Fields is not { } fields || fields.Count(field => !field.IsLineItem) < 4)
        {
            var followUp = await AskAsync(true);
            answer = keepIndependentFields
                ? followUp with { Fields = [.. first.Fields ?? [], .. followUp.Fields ?? []] }
                : followUp;
        }
        var documentFields = NormalizeFieldNames((answer.Fields ?? []).Where(field => !field.IsLineItem).Select(field => field.Name).ToArray());
        var columns = NormalizeFieldNames((answer.Fields ?? []).Where(field => field.IsLineItem).Select(field => field.Name).ToArray());
        return new LabUsefulFieldDiscoveryResult(answer.HasRepeatingRows && columns.Count > 0, documentFields, columns);

        async Task<RawCombinedUsefulFieldDecisions> AskAsync(bool sparse) =>
            await CompleteExtractionResponseAsync<RawCombinedUsefulFieldDecisions>(
                HeavySemanticOperation.DiscoverFields, [],
                $"Review these examples of the {documentType} document type. "
                    + (sparse
                        ? "The first review found fewer than four document fields. Review the examples again and return 4 to 8 distinct essential fields when the pages support them. "
                        : "Return 4 to 8 essential document fields a typical organization would use. ")
                    + "Choose concrete fields that identify what the document is about and capture its main variable facts, dates, results, and amounts. Do not invent a field. "
                    + "Include line-item fields when the documents contain repeated rows, and mark each field as a line-item field or not. "
                    + "Say whether the examples contain a table with multiple rows of the same business record, where each row is a separate item or transaction.\n\n"
                    + body,
                format, cancellationToken, workContext)
            ?? throw new InvalidDataException("The reader returned no faster schema answer.");
    }
}
