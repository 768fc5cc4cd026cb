using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// Rechecks stored field values against the expected formats of the active schema.
    /// Verified fields stay as they are; a format warning is interpreted again so a changed
    /// format can clear it, while other warnings are kept.
    /// </summary>
    internal static DocumentResult RecheckStoredFieldFormats(DocumentResult document, DocumentTypeSchema schema)
    {
        var converted = document.Fields.Select(field =>
        {
            if (field.Verified)
            {
                return field;
            }

            // Matching uses the field id when the stored field has one, and otherwise the name
            // compared case-insensitively. The first schema field that matches wins.
            var expected = schema.Fields.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(field.FieldId)
                ? candidate.Id == field.FieldId
                : candidate.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase));
            if (expected is null)
            {
                return field;
            }

            // This prefix must stay identical to the message built in ApplyExpectedFormat. It is
            // how a format warning is told apart from other warnings, and changing one text
            // without the other leaves format warnings that never clear.
            var reasonedRelayout = field.ValidationMessage?.StartsWith("Does not match the expected format", StringComparison.Ordinal) == true;
            // Warnings from any other source are kept as they are and never rechecked here.
            if (field.ValidationStatus == "warning" && !reasonedRelayout)
            {
                return field;
            }

            // A format warning is interpreted again from the raw value, so it can clear under a
            // new pattern. Any other status keeps its stored interpretation, but the pattern is
            // still applied below, so a field that now fails the format gains the warning.
            var interpreted = reasonedRelayout
                ? FieldValueInterpreter.Interpret(expected.Kind, field.Value)
                : new FieldInterpretation(
                    field.CanonicalValue,
                    field.ValidationStatus,
                    field.ValidationMessage);
            var validated = ApplyExpectedFormat(interpreted, field.Value, expected);
            return field with { ValidationStatus = validated.Status, ValidationMessage = validated.Message };
        }).ToList();

        // When no field changed, the original document instance is returned rather than a copy.
        return converted.SequenceEqual(document.Fields)
            ? document
            : document with { Fields = converted };
    }

    internal static bool MatchesExpectedFormat(string value, FieldSchema expected)
    {
        if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(expected.ValuePattern))
        {
            return true;
        }

        try
        {
            return Regex.IsMatch(value.Trim(), expected.ValuePattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }

    internal static string CutToExpectedShape(string value, FieldSchema expected) =>
        expected.CutsToShape ? CutToExpectedShape(value, expected.Kind, expected.ValuePattern) : value;

    /// <summary>
    /// Cuts a read down to the one stretch of it the value pattern matches, its anchors aside: extra
    /// words around a matching code are dropped. With no pattern, no such stretch or several
    /// different ones, the read stands as it is; the kind adds nothing the pattern does not say.
    /// </summary>
    internal static string CutToExpectedShape(string value, string? kind, string? pattern)
    {
        if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(pattern)) return value;
        var unanchored = pattern.Trim();
        if (unanchored.StartsWith('^')) unanchored = unanchored[1..];
        if (unanchored.EndsWith('$') && !unanchored.EndsWith("\\$", StringComparison.Ordinal)) unanchored = unanchored[..^1];
        try
        {
            var stretches = Regex.Matches(value, unanchored, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))
                .Select(match => match.Value.Trim()).Where(stretch => stretch.Length > 0).Distinct(StringComparer.Ordinal).ToList();
            return stretches.Count == 1 ? stretches[0] : value;
        }
        catch (Exception failure) when (failure is RegexMatchTimeoutException or ArgumentException)
        {
            return value;
        }
    }

    internal static FieldInterpretation ApplyExpectedFormat(FieldInterpretation interpretation, string value, FieldSchema expected)
    {
        if (MatchesExpectedFormat(value, expected))
        {
            return interpretation;
        }

        return interpretation with
        {
            Status = "warning",
            Message = "Does not match the expected format"
                + (string.IsNullOrWhiteSpace(expected.FormatExample) ? "." : $" (for example {expected.FormatExample}).")
        };
    }

    /// <summary>Counts the tokens of each text with the semantic client, waiting out reader outages.</summary>
    private async Task<IReadOnlyList<int?>> CountSetupEvidenceTokensAsync(IReadOnlyList<string> texts, CancellationToken cancellationToken)
    {
        return (await CountSetupEvidenceTokensAsync(_semantic.CountSetupTokensAsync, texts, cancellationToken)).Counts;
    }

    internal static async Task<IReadOnlyList<int?>> CountSetupEvidenceTokensAsync(
        Func<IReadOnlyList<string>, CancellationToken, Task<IReadOnlyList<int?>>> count,
        IReadOnlyList<string> texts, CancellationToken cancellationToken) =>
        (await CountSetupEvidenceTokensAsync(async (batch, cancel) => (await count(batch, cancel), true), texts, cancellationToken)).Counts;

    /// <summary>
    /// A call counts as an outage, and is waited out and asked again, when it claims to be
    /// authoritative and returns counts, yet every count is null although some text is non-empty.
    /// </summary>
    internal static Task<(IReadOnlyList<int?> Counts, bool Authoritative)> CountSetupEvidenceTokensAsync(
        Func<IReadOnlyList<string>, CancellationToken, Task<(IReadOnlyList<int?>, bool)>> count,
        IReadOnlyList<string> texts, CancellationToken cancellationToken) =>
        SetupOutageWait.UntilAnsweredAsync("understanding-reader",
            token => count(texts, token),
            counted => counted.Item2 && counted.Item1.Count > 0 &&
                texts.Any(text => text.Length > 0) && counted.Item1.All(item => item is null),
            cancellationToken);

    /// <summary>Whether setup must wait for the reader to be installed: no type is configured
    /// yet and the install is still pending.</summary>
    internal static bool SetupWaitsForReaderDownload(int configuredTypes, bool awaitingInstall) =>
        configuredTypes == 0 && awaitingInstall;

    internal static async Task<T> RunSetupUnderReaderWaitAsync<T>(
        TimeSpan limit, Action<PipelineActivity>? reportActivity, Func<Task<T>> setup)
    {
        using var readerWait = SetupOutageWait.Begin(limit, (state, recovered) =>
            reportActivity?.Invoke(new PipelineActivity("setup-waiting-for-reader",
                "learning", recovered ? "completed" : "started", "Waiting for the reader",
                ReaderWait: state)));
        T completed;
        try
        {
            completed = await setup();
        }
        // A failure once the wait has expired is reported as the expiry.
        catch (Exception) when (readerWait.Expired is not null)
        {
            readerWait.ThrowIfExpired();
            throw;
        }
        // A setup that finishes after the wait expired still reports the expiry.
        readerWait.ThrowIfExpired();
        return completed;
    }

    /// <summary>
    /// Reads again what the first pass left incomplete: the scalar fields, then the table,
    /// for each document, with bounded concurrency.
    /// </summary>
    internal static Task RetryIncompleteSetupReadsAsync(int count, int concurrency,
        Func<int, bool> scalarsComplete, Func<int, bool> tableComplete,
        Func<int, CancellationToken, Task> readScalars, Func<int, CancellationToken, Task> readTable,
        CancellationToken cancellationToken)
    {
        // Negative or zero concurrency still runs one document at a time. Within a document the
        // scalar fields are always read before the table.
        return Parallel.ForEachAsync(Enumerable.Range(0, count),
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, concurrency), CancellationToken = cancellationToken },
            async (index, token) =>
            {
                if (!scalarsComplete(index))
                {
                    await readScalars(index, token);
                }
                if (!tableComplete(index))
                {
                    await readTable(index, token);
                }
            });
    }

    internal static async Task StartBootstrapTablePhaseAsync(
        Task scalarWork, bool singleSlotCpu, Func<Task> tables)
    {
        // On a single-slot CPU the scalar reads finish before the table wave starts.
        if (singleSlotCpu)
        {
            await scalarWork;
        }

        await tables();
    }

    internal static async Task RunBootstrapTableWorkAsync(IReadOnlyList<int> indexes, int concurrency,
        Func<int, CancellationToken, Task<bool>> read,
        Func<int, CancellationToken, Task> recover,
        CancellationToken cancellationToken)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Exception? readFailure = null;
        // Every slot starts as a completed task, so WhenAll waits only on the recoveries that were
        // actually started.
        var pending = Enumerable.Repeat(Task.CompletedTask, indexes.Count).ToArray();
        try
        {
            await Parallel.ForEachAsync(Enumerable.Range(0, indexes.Count),
                new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, concurrency), CancellationToken = stop.Token },
                async (index, token) =>
                {
                    if (!await ReadDocumentAsync(() => read(index, token), token))
                    {
                        // Recovery is started without being awaited, so the loop moves on to the
                        // next read while it runs.
                        pending[index] = recover(index, token);
                        return;
                    }
                });
        }
        catch (Exception failure)
        {
            readFailure = failure;
            // A failed or cancelled loop cancels the shared token, which stops recoveries already
            // running before they are awaited.
            stop.Cancel();
        }
        try
        {
            // A recovery failure surfaces here only when there was no read failure, or the read
            // failure was a cancellation.
            await Task.WhenAll(pending);
        }
        catch when (readFailure is not null && readFailure is not OperationCanceledException)
        {
            // The read failure stays the primary error over a recovery that also failed.
            ExceptionDispatchInfo.Capture(readFailure).Throw();
            throw;
        }
        if (readFailure is not null)
        {
            ExceptionDispatchInfo.Capture(readFailure).Throw();
        }
    }

    internal static ValidationFinding LineItemsReadIssueFinding(string issue) => new(
        "line_item_processing_failed",
        "warning",
        issue == "One section of this table reached its safe reading limit. Repeated rows were removed, but some rows may be missing. Check the table against the page." || SemanticExtractionClient.IsMissedTablePageWarning(issue)
            ? issue :
            "The document and fields are available, but its table could not be read: " + issue);

    internal static bool FastBootstrapSchemaHasWork(int scalarFields, int lineItemFields) =>
        scalarFields > 0 || lineItemFields > 0;

    internal static bool ShouldPrepareFastBootstrap(
        int configuredTypes, int documentsToUnderstand, WaveJournalSummary? pending, bool progressiveSurvey,
        bool setupReasoner = false) =>
        configuredTypes == 0 && documentsToUnderstand > 0 && !progressiveSurvey
        && (setupReasoner || pending?.Documents is not > 0);

    internal static IReadOnlyList<int> UnfinishedBootstrapIndexes(IReadOnlyList<bool> recovered) =>
        Enumerable.Range(0, recovered.Count).Where(index => !recovered[index]).ToArray();

    internal static bool IsUnclassifiedBootstrapType(string? type) =>
        string.IsNullOrWhiteSpace(type) || type.Trim().Equals(UnclassifiedDocumentType, StringComparison.OrdinalIgnoreCase);

    internal static bool HasNamedBootstrapType(IReadOnlyList<string?> assignments) =>
        assignments.Any(type => !IsUnclassifiedBootstrapType(type));

    /// <summary>Types that could not be designed hand their documents back to Unclassified Document
    /// for the operator to name. Returns those types.</summary>
    internal static IReadOnlyList<string> KeepDesignedTypes(string[] assignments, IReadOnlyList<string> assignedTypes,
        Func<string, bool> designed)
    {
        // Types are compared case-insensitively here and when reassigning below.
        var undesigned = assignedTypes.Where(type => !designed(type))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (undesigned.Count == 0)
        {
            return [];
        }

        var reassigned = 0;
        for (var index = 0; index < assignments.Length; index++)
        {
            // This rewrites the caller's array in place.
            if (assignments[index] is { } type && undesigned.Contains(type))
            {
                assignments[index] = UnclassifiedDocumentType;
                reassigned++;
            }
        }

        EngineLog.Write($"Setup step: {undesigned.Count} of {assignedTypes.Count} type(s) could not be designed; their {reassigned} document(s) stay Unclassified Document for the operator to name.");
        // The result follows the order of assignedTypes.
        return [.. assignedTypes.Where(undesigned.Contains)];
    }

    /// <summary>
    /// Null or zero counts never fit. With budget 5000 and 3000 used, a sample of 2000 fits and one
    /// of 2001 does not.
    /// </summary>
    internal static bool FastBootstrapSampleFits(int? tokenCount, int usedTokens, int budget = 5000) =>
        usedTokens >= 0 && usedTokens <= budget && tokenCount > 0 && tokenCount.Value <= budget - usedTokens;

    internal static int? SelectFasterBootstrapExample(IReadOnlyList<int?> tokenCounts)
    {
        // The median-sized sample that fits the budget; equal sizes keep document order.
        var ordered = Enumerable.Range(0, tokenCounts.Count)
            .Where(index => FastBootstrapSampleFits(tokenCounts[index], 0))
            .OrderBy(index => tokenCounts[index]).ThenBy(index => index).ToArray();
        // With an even count the lower median is taken. Of four fitting samples, the second
        // smallest is chosen.
        return ordered.Length == 0 ? null : ordered[(ordered.Length - 1) / 2];
    }

    internal static IReadOnlyList<int> SelectBootstrapCoverageExamples(
        IReadOnlyList<int?> tokenCounts, IReadOnlySet<int> alreadySelected, int budget = 5000)
    {
        // Takes samples from the last one backward while they still fit the remaining
        // budget, skipping those already chosen.
        var selected = new List<int>();
        var used = 0;
        // This is a greedy pass. After a large sample is skipped, smaller earlier ones can still
        // fill the rest: with counts [1000, 3000, 4500] it picks 4500 and then skips both others.
        for (var index = tokenCounts.Count - 1; index >= 0; index--)
        {
            if (alreadySelected.Contains(index) || !FastBootstrapSampleFits(tokenCounts[index], used, budget))
            {
                continue;
            }
            selected.Add(index);
            used += tokenCounts[index]!.Value;
        }
        return selected;
    }

    internal static bool FastBootstrapRowsCitePage(IReadOnlyList<SemanticLineItem> rows, IReadOnlyList<PageResult> pages, int pageNumber) =>
        rows.Select((row, index) => ToLineItem(row, index, pages)).Any(row =>
            row.PageNumber == pageNumber && row.EvidenceLineIndexes.Count > 0);

    /// <summary>
    /// Appends the continuation pages' rows to the first page's rows, dropping a row that
    /// repeats the row before it verbatim (same description, quantity, unit price and amount).
    /// </summary>
    internal static IReadOnlyList<SemanticLineItem> MergeFastBootstrapContinuationRows(
        IReadOnlyList<SemanticLineItem> first,
        IReadOnlyList<IReadOnlyList<SemanticLineItem>> continuations)
    {
        var rows = first.ToList();
        foreach (var continuation in continuations)
        {
            foreach (var item in continuation)
            {
                // A row is compared only with the row just before it, including the last row of
                // the first page. Repeats that are not adjacent are kept. Descriptions are
                // compared after normalization, so case and punctuation differences still count as
                // repeats.
                var duplicate = rows.Count > 0 &&
                    NormalizeFastBootstrapText(rows[^1].Description ?? string.Empty) == NormalizeFastBootstrapText(item.Description ?? string.Empty) &&
                    rows[^1].Quantity == item.Quantity &&
                    rows[^1].UnitPrice == item.UnitPrice &&
                    rows[^1].Amount == item.Amount;
                if (!duplicate)
                {
                    rows.Add(item);
                }
            }
        }
        return rows;
    }

    internal static string BuildFastBootstrapHeader(IEnumerable<string> pageTexts)
    {
        const int maximum = 500;
        var builder = new StringBuilder(maximum);
        foreach (var pageText in pageTexts)
        {
            // The cap counts the newline separators as well. The header never exceeds 500
            // characters, and empty pages still add a separator.
            if (builder.Length == maximum)
            {
                break;
            }
            if (builder.Length > 0)
            {
                builder.Append('\n');
            }
            var remaining = maximum - builder.Length;
            builder.Append(pageText.AsSpan(0, Math.Min(pageText.Length, remaining)));
        }
        return builder.ToString();
    }

    internal static string FasterBootstrapSurveyHeader(string header) =>
        header.Length > 200
            ? header[..200]
            : header;

    /// <summary>
    /// The one vocabulary type the page prints as its type line. Exactly one vocabulary word
    /// must occur in the text, and it must occur at least once where it is not a printed field
    /// label; otherwise the result is null.
    /// </summary>
    internal static string? UniquePrintedType(IReadOnlyList<string> vocabulary, string text)
    {
        var tokens = new List<(string Word, int Line)>();
        var lineNumber = 0;
        foreach (var line in text.Split('\n'))
        {
            var words = NormalizeFastBootstrapText(line).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                continue;
            }
            tokens.AddRange(words.Select(word => (word, lineNumber)));
            // Only lines with words advance the counter, so blank lines between a label and its
            // value don't separate them.
            lineNumber++;
        }

        var matches = 0;
        var matched = new List<string>();
        foreach (var word in vocabulary)
        {
            var needle = NormalizeFastBootstrapText(word).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (needle.Length == 0)
            {
                continue;
            }
            // found means the word appears anywhere; endsALine means at least one occurrence is
            // not a field label. They are counted separately for the check below.
            var found = false;
            var endsALine = false;
            for (var start = 0; start + needle.Length <= tokens.Count; start++)
            {
                if (Enumerable.Range(0, needle.Length).All(offset => tokens[start + offset].Word == needle[offset]))
                {
                    found = true;
                    if (!PrintedAsFieldLabel(tokens, start + needle.Length))
                    {
                        endsALine = true;
                    }
                }
            }
            if (found)
            {
                matches++;
            }
            if (endsALine)
            {
                matched.Add(word);
            }
        }
        // Both counts must be one. A page with two vocabulary words gives null even when only one
        // of them is printed as a type line, and so does a page whose single word appears only as
        // a field label.
        if (matches != 1 || matched.Count != 1)
        {
            return null;
        }

        return matched[0];
    }

    /// <summary>
    /// A type word printed as a field label rather than as a type line: the next word on its
    /// line is a field label word ("Waybill No."), or the next line holds a single value of
    /// six or more characters that contains a digit.
    /// </summary>
    private static bool PrintedAsFieldLabel(IReadOnlyList<(string Word, int Line)> tokens, int next)
    {
        // A type word that ends the text has nothing after it, so it counts as a type line.
        if (next >= tokens.Count)
        {
            return false;
        }
        // The next word is on the same line. Diacritics are folded so accented spellings still
        // match the label words.
        if (tokens[next].Line == tokens[next - 1].Line)
        {
            return FieldLabelWords.Contains(WithoutDiacritics(tokens[next].Word));
        }
        var value = tokens[next];
        // The next word starts a new line. It counts as a field value only when it is alone on
        // that line, at least six characters long and holds a digit; "INV20931" qualifies, "12345"
        // does not.
        return (next + 1 >= tokens.Count || tokens[next + 1].Line != value.Line)
            && value.Word.Length >= 6
            && value.Word.Any(char.IsDigit);
    }

    private static string WithoutDiacritics(string word)
    {
        // Drops combining marks, so "invoicë" reads as "invoice".
        var folded = word.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(folded.Length);
        foreach (var character in folded)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(character);
            }
        }
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    private static string NormalizeFastBootstrapText(string value)
    {
        var builder = new StringBuilder(" ");
        foreach (var character in value.Normalize(NormalizationForm.FormKC).ToLowerInvariant())
        {
            builder.Append(char.IsLetterOrDigit(character) ? character : ' ');
        }
        // The result is lowercased, holds single spaces and is padded on both sides: "Invoice-No."
        // becomes " invoice no ". The padding lets callers test for whole words with Contains("
        // word "). Empty or punctuation-only input gives just spaces.
        return $" {string.Join(' ', builder.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries))} ";
    }

    private static bool GroundedFastBootstrapValue(string value, string evidence)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }
        var normalized = NormalizeFastBootstrapText(value).Trim();
        // A blank value counts as grounded. A value that normalizes to nothing, such as "--", does
        // not.
        return normalized.Length > 0 && NormalizeFastBootstrapText(evidence).Contains($" {normalized} ", StringComparison.Ordinal);
    }

    /// <summary>
    /// Whether the retry asks a non-empty, strictly smaller set of the original's fields.
    /// </summary>
    internal static bool HasNarrowerBootstrapScalarQuestion(IReadOnlyList<string> originalFields, IReadOnlyList<string> retryFields) =>
        retryFields.Count > 0 && retryFields.Count < originalFields.Count
        && retryFields.All(field => originalFields.Contains(field, StringComparer.Ordinal));

    /// <summary>
    /// The fields worth an image retry: every field when the text read came back all blank;
    /// otherwise number and id fields read as at most three characters, and blank essential
    /// fields whose words the page shows.
    /// </summary>
    internal static IReadOnlyList<string> FastBootstrapImageRetryFields(IReadOnlyDictionary<string, string> answer, IReadOnlyList<string> fields, string evidence)
    {
        // An empty answer asks for no retry at all. An all-blank answer asks for every field,
        // including fields missing from it.
        if (answer.Count == 0)
        {
            return [];
        }
        var allBlank = answer.Values.All(string.IsNullOrWhiteSpace);
        return fields.Where(field =>
        {
            answer.TryGetValue(field, out var value);
            if (allBlank)
            {
                return true;
            }
            var name = NormalizeFastBootstrapText(field).Trim();
            var normalizedValue = NormalizeFastBootstrapText(value ?? string.Empty).Trim();
            // "number" matches anywhere in the name, and "id" only as the last word. A blank value
            // has length zero, so a blank id or number field always qualifies. "Invoice Number"
            // read as "12" is retried.
            var identificationNumber = (name.Contains("number", StringComparison.Ordinal) || name.EndsWith(" id", StringComparison.Ordinal))
                && normalizedValue.Length <= 3;
            // An essential field needs a score of at least 85, and a name word must also appear on
            // the page.
            var essentialFieldBlank = string.IsNullOrWhiteSpace(value) && EssentialFieldScore(field) >= 85
                && FastBootstrapEvidenceSuggestsField(field, evidence);
            return identificationNumber || essentialFieldBlank;
        }).ToArray();
    }

    /// <summary>
    /// Whether a content word of the field's name (four letters or more, and not a generic
    /// word such as "number") occurs in the page text.
    /// </summary>
    internal static bool FastBootstrapEvidenceSuggestsField(string field, string evidence)
    {
        var page = NormalizeFastBootstrapText(evidence);
        return NormalizeFastBootstrapText(field).Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(word => word.Length >= 4 && word != "number" && word != "identification" && word != "employee" && word != "employer" && word != "other")
            .Any(word => page.Contains($" {word} ", StringComparison.Ordinal));
    }

    /// <summary>
    /// Reconciles the text read with the image retry. A field the caller prefers from the image
    /// takes a non-blank image value; otherwise the image value wins only when it is grounded in
    /// the page text and the text value is not. Failing that, a non-blank text value is kept,
    /// and the image value is the last resort.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> MergeGroundedFastBootstrapAnswers(
        IReadOnlyDictionary<string, string> textAnswer, IReadOnlyDictionary<string, string> imageAnswer, string evidence,
        IReadOnlyCollection<string>? preferImageFields = null)
    {
        bool Grounded(string value) => GroundedFastBootstrapValue(value, evidence);

        var fields = textAnswer.Keys.Union(imageAnswer.Keys, StringComparer.OrdinalIgnoreCase);
        return fields.ToDictionary(field => field, field =>
        {
            textAnswer.TryGetValue(field, out var text);
            imageAnswer.TryGetValue(field, out var image);
            // A preferred image field still falls back to the text value when the image value is
            // blank.
            if (preferImageFields?.Contains(field, StringComparer.OrdinalIgnoreCase) == true && !string.IsNullOrWhiteSpace(image))
            {
                return image;
            }
            // A blank text value counts as grounded, so this branch never replaces a blank text
            // value. That case falls through to the image value at the end.
            if (!string.IsNullOrWhiteSpace(image) && !Grounded(text ?? string.Empty) && Grounded(image))
            {
                return image;
            }
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text;
            }
            // Reached when the text value is blank. The image value is returned as is, even when
            // it is blank too.
            return image!;
        }, StringComparer.OrdinalIgnoreCase);
    }
}
