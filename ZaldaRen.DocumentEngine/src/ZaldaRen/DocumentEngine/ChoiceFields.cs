namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Reads checkbox/radio fields.
/// </summary>
/// <remarks>
/// <para>
/// <b>Two ways in, and which one runs is a caller decision.</b> <see cref="Apply"/> reads
/// alone. <see cref="ApplyAsync"/> reads the same way and then hands each reading it could
/// not decide to a judge, one at a time.
/// </para>
/// <para>A model that is absent, unreachable, or unsure leaves the field unread.</para>
/// </remarks>
internal sealed class ChoiceFields(DocumentStore store, TimeProvider clock)
{
/// <summary>The observations kept per field for a model to judge by. The rest decide alone.</summary>
internal const int ObservationCap = 12;

/// <summary>
/// How many confirmations one read of the store takes. A full batch means more may be
/// waiting, so the pass carries on with the next one.
/// </summary>
internal const int ConfirmationBatch = 50;

/// <summary>
/// How many reads one reading buys before conceding. A job whose pages never yield a
/// confirmation fitting the fields would otherwise be re-read once per page, forever.
/// </summary>
internal const int ConfirmationReadsPerReading = 20;

/// <summary>Whether a field is worth showing a model.</summary>
/// <remarks>
/// Exactly what a checkbox or radio is: not verified by a lookup, large enough to cross in
/// its own box, and an answer rather than a caption or a barcode.
/// </remarks>
internal static bool Observable(FieldResult field) =>
    !field.Verified && !string.IsNullOrWhiteSpace(field.Value)
          && field.Value.Count(char.IsLetter) >= 2 && field.Value.Length <= 80
          && !field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase)
          && (field.FieldKind ?? "text").Equals("text", StringComparison.OrdinalIgnoreCase)
          && field.LookupEvidence == null && field.BarcodeEvidence == null;

/// <summary>The model that judges readings a wave could not decide.</summary>
internal IChoiceJudge? Judge { get; init; }

/// <summary>Whether confirmations are observed only where they can change something.</summary>
/// <remarks>
/// A field with no recognised pair and no room left for another observation of its own
/// cannot be improved by one more reading.
/// </remarks>
internal bool ConfirmationsOnlyWhereAChoiceIsPossible { get; init; }

/// <summary>How many confirmations the last reading read, and how many it passed over as unable to change a choice.</summary>
internal (int Read, int Skipped) LastConfirmations { get; private set; }

/// <summary>How many checkbox/radio readings the last <see cref="ApplyAsync"/> judged, and how many of them moved.</summary>
internal (int Judged, int Moved) LastJudged { get; private set; }

/// <summary>Every field that might be a checkbox or a radio, named as well as it can be.</summary>
/// <remarks>
/// A field already boxed by an observation or an inherited group, or a text field observed
/// fewer than <see cref="ObservationCap"/> times.
/// </remarks>
internal static Func<string, FieldResult, bool> CouldBeChoice(
        IReadOnlyList<ChoiceObservation> known, IReadOnlyList<ChoiceGroup> inherited)
{
    // Keys go through CaptionMatch.Key, so differing wording of a type or field still matches.
    HashSet<(string, string)> boxed = new(
            known.Where(observation => observation.Group != null)
                 .Select(observation => Key(observation.DocumentType, observation.Field))
                 .Concat(inherited.Select(group => Key(group.DocumentType, group.Field))));
    // Only unconfirmed observations count toward the cap. The same count stops ObserveWave from
    // observing the field.
    Dictionary<(string, string), int> read = known.Where(observation => !observation.Confirmed)
                                                  .GroupBy(observation =>
                                                      Key(observation.DocumentType, observation.Field))
                                                  .ToDictionary(group => group.Key, group => group.Count());
    return (type, field) =>
    {
        (string, string) key = Key(type, field.Name);
        // A boxed field passes whatever its kind. An unboxed one passes only as text still under
        // the cap.
        return boxed.Contains(key) ||
               ((field.FieldKind ?? "text").Equals("text", StringComparison.OrdinalIgnoreCase)
                && read.GetValueOrDefault(key) < ObservationCap);
    };
}

/// <summary>Reads every checkbox/radio field of this wave against the groups the job has.</summary>
/// <remarks>
/// Readings the wave cannot decide go to the judge one at a time; a judge that does not
/// answer leaves that reading as it is.
/// </remarks>
public async Task<ProcessResult> ApplyAsync(string jobId, ProcessResult result, Func<string, string?> resolve,
        CancellationToken cancellationToken)
{
    LastJudged = (0, 0);
    IChoiceJudge? judge = Judge;
    if (judge == null)
    {
        // Without a judge, LastJudged stays at (0, 0) and undecided readings remain as the wave
        // left them.
        return Apply(jobId, result, resolve, unsure: null, cancellationToken);
    }

    List<(int Document, UnsureChoice Choice)> judged = new();
    // Apply fills `judged` with (document index, choice) pairs. The indexes refer to
    // `spared.Documents`, which is the list reconciled below.
    ProcessResult spared = Apply(jobId, result, resolve, judged, cancellationToken);
    if (judged.Count == 0)
    {
        return spared;
    }

    List<DocumentResult> reconciled = spared.Documents.ToList();
    int moved = 0;
    foreach ((int document, UnsureChoice choice) waiting in judged)
    {
        FieldResult? field = reconciled[waiting.document].Fields[waiting.choice.FieldIndex];
        // The field is taken from the reconciled list rather than from the original result. It
        // therefore carries whatever this wave's reading already wrote. Only one judgement ever
        // touches a given field index, so no earlier judgement in this loop has changed it.
        ChoiceJudgement? judgement;
        try
        {
            judgement = await judge.JudgeAsync(waiting.choice.Question(field.Name), cancellationToken)
                                   .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException && !cancellationToken.IsCancellationRequested)
        {
            // A model that does not answer leaves the reading as it is, for a person.
            EngineLog.Write(
                    $"Checkbox judge did not answer; the reading goes to a person ({EngineLogTerm.Kind(ex)}).");
            continue;
        }

        // A null result from Judged leaves the field as the wave read it. This covers both a judge
        // that answered null and an answer that would not change the field.
        FieldResult? corrected = ChoiceFieldStep.Judged(field, waiting.choice, judgement?.Option);
        if (corrected == null)
        {
            continue;
        }

        // Fields and documents are copied before being replaced. This keeps `spared` and the
        // caller's result unchanged.
        List<FieldResult>? fields = reconciled[waiting.document].Fields.ToList();
        fields[waiting.choice.FieldIndex] = corrected;
        reconciled[waiting.document] = reconciled[waiting.document] with {Fields = fields};
        moved++;
    }

    LastJudged = (judged.Count, moved);
    // When nothing moved, the result Apply produced is returned as it stands.
    return moved == 0 ? spared : spared with {Documents = reconciled};
}

/// <summary>Reads every checkbox/radio field of this wave against the groups the job has.</summary>
public ProcessResult Apply(string jobId, ProcessResult result, Func<string, string?> resolve) =>
        Apply(jobId, result, resolve, unsure: null, CancellationToken.None);

/// <param name="unsure">
/// Null to read alone; otherwise the readings this wave could not decide, for the caller
/// to judge.
/// </param>
private ProcessResult Apply(string jobId, ProcessResult result, Func<string, string?> resolve,
        List<(int Document, UnsureChoice Choice)>? unsure, CancellationToken cancellationToken)
{
    ArgumentNullException.ThrowIfNull(result);
    if (result.Documents.Count == 0)
    {
        return result;
    }

    (string? Path, ChoicePage? Page) last = (null, null);
    // The last opened page is cached by preview path. Consecutive fields on the same page render
    // it once, but alternating pages reopen it each time.
    ChoicePage? Page(PageResult page)
    {
        if (last.Path != page.PreviewPath)
        {
            // A null page is cached as well. A page that failed to open is not retried until the
            // path changes.
            last = (page.PreviewPath, ChoicePage.Open(page, resolve, cancellationToken));
        }

        return last.Page;
    }

    // Confirmations first, so the groups decided below already see them.
    ObserveConfirmations(jobId, resolve, cancellationToken);

    IReadOnlyList<ChoiceObservation> known = store.ReadChoiceObservations(jobId);
    // Only unconfirmed known observations count toward the cap inside ObserveWave. Confirmations
    // never crowd out readings.
    IReadOnlyList<ChoiceObservation> wave = ObserveWave(result.Documents, known, Page);
    // This wave's observations are recorded before groups are decided. They persist even when no
    // group results.
    store.RecordChoiceObservations(jobId, wave, clock.GetUtcNow());

    HashSet<(string, string)> replaced = wave.Select(observation =>
                                                      (observation.DocumentId, CaptionMatch.Key(observation.Field))).ToHashSet();
    // Confirmed observations are always kept. An unconfirmed one is dropped when this wave
    // re-observed the same document and field. This means one reading counts once, not once per
    // wave.
    IEnumerable<ChoiceObservation> earlier = known.Where(observation => observation.Confirmed
                                                                               || !replaced.Contains((observation.DocumentId,
                                                                                   CaptionMatch.Key(observation.Field))));
    List<ChoiceObservation> occasions = new();
    occasions.AddRange(earlier);
    occasions.AddRange(wave);

    // Groups are decided from every kept observation plus inherited groups, not from this wave
    // alone.
    IReadOnlyList<ChoiceGroup> groups = ChoiceRecognition.Decide(occasions, store.ReadInheritedChoiceFields(jobId));
    if (groups.Count == 0)
    {
        return result;
    }

    // Groups whose field this job leaves unread are dropped here and nowhere earlier, so
    // what accumulates stays whole.
    groups = WithoutUnreadFields(groups,
            store.ListJobs([jobId]).SelectMany(job => job.DocumentTypes));
    if (groups.Count == 0)
    {
        return result;
    }

    List<DocumentResult> documents = new(result.Documents.Count);
    foreach (DocumentResult document in result.Documents)
    {
        // A fresh list per document lets each pending choice be tagged with the index of the
        // document just added.
        List<UnsureChoice>? waiting = unsure == null ? null : new();
        documents.Add(ChoiceFieldStep.Apply(document, groups, Page, waiting));
        if (waiting != null)
        {
            // `documents.Count - 1` is the index of the document added on the line above. It
            // matches its position in the returned Documents list.
            unsure!.AddRange(waiting.Select(choice => (documents.Count - 1, choice)));
        }
    }

    return result with {Documents = documents};
}

/// <summary>Drops groups whose field the job's document types leave unread.</summary>
internal static IReadOnlyList<ChoiceGroup> WithoutUnreadFields(IReadOnlyList<ChoiceGroup> groups,
        IEnumerable<JobDocumentTypeDefinition> types)
{
    HashSet<(string Type, string Field)> unread = types
            .SelectMany(type => type.Fields.Where(UnreadFields.IsUnread)
                                    .Select(field =>
                                        (CaptionMatch.Key(type.Name), CaptionMatch.Key(field.Name))))
            .ToHashSet();
    // With no unread fields, the input list itself is returned.
    if (unread.Count == 0)
    {
        return groups;
    }

    var kept = new List<ChoiceGroup>(groups.Where(group =>
        !unread.Contains((CaptionMatch.Key(group.DocumentType), CaptionMatch.Key(group.Field)))));
    return kept;
}

/// <summary>
/// Reads every checkbox/radio field this wave produced into an observation — every
/// produced field, whether a group of this job has reached it yet or not. A field already
/// observed <see cref="ObservationCap"/> times is not observed at all.
/// </summary>
internal static IReadOnlyList<ChoiceObservation> ObserveWave(IReadOnlyList<DocumentResult> documents,
        IReadOnlyList<ChoiceObservation> known, Func<PageResult, ChoicePage?> open)
{
    // This count starts from stored unconfirmed observations and rises as this wave adds its own.
    // A field with 11 stored observations that appears on three documents in one wave gains only
    // one more.
    Dictionary<(string, string), int> seen = known.Where(observation => !observation.Confirmed)
                                                  .GroupBy(observation =>
                                                      Key(observation.DocumentType, observation.Field))
                                                  .ToDictionary(group => group.Key, group => group.Count());
    var found = new List<ChoiceObservation>();
    foreach (DocumentResult document in documents)
    {
        foreach (FieldResult field in document.Fields.Where(Observable))
        {
            (string, string) key = Key(document.DocumentType, field.Name);
            if (seen.GetValueOrDefault(key) >= ObservationCap)
            {
                continue;
            }

            // The page the reading named, or else the document's first page.
            PageResult? page = document.Pages.FirstOrDefault(candidate =>
                                                candidate.Number == field.EvidencePageNumber)
                               ?? document.Pages.FirstOrDefault();
            if (page == null)
            {
                continue;
            }

            ChoiceObservation? observation = ChoiceRecognition.Observe(document, field, open(page), confirmed: false);
            if (observation != null)
            {
                found.Add(observation);
                // The count rises only when an observation was made. A field Observe rejects can
                // be tried again on the next document.
                seen[key] = seen.GetValueOrDefault(key) + 1;
            }
        }
    }

    return found;
}

/// <summary>Reads confirmations the job has not yet read against its groups.</summary>
/// <remarks>
/// Consecutive confirmations on the same page render it once.
/// </remarks>
private void ObserveConfirmations(string jobId, Func<string, string?> resolve, CancellationToken cancellationToken)
{
    LastConfirmations = (0, 0);
    // With no filter, only one batch is read per call, whatever its size.
    if (!ConfirmationsOnlyWhereAChoiceIsPossible)
    {
        ObserveConfirmationBatch(jobId, resolve,
                filter: null, cancellationToken);
        return;
    }

    Func<string, FieldResult, bool> could = CouldBeChoice(store.ReadChoiceObservations(jobId),
            store.ReadInheritedChoiceFields(jobId));
    // The loop stops after twenty batch reads, or once fifty confirmations have passed the filter.
    // Skipped confirmations do not count toward the fifty. Without the read limit, a job whose
    // batches are all skipped would keep reading batches until the store runs dry.
    for (var reads = 0; reads < ConfirmationReadsPerReading && LastConfirmations.Read < ConfirmationBatch; reads++)
    {
        // A batch shorter than ConfirmationBatch means the store has nothing more at the moment.
        if (ObserveConfirmationBatch(jobId, resolve, could, cancellationToken) < ConfirmationBatch)
        {
            break;
        }
    }
}

/// <summary>Reads one batch; returns how many confirmations it took, so the caller knows whether to keep going.</summary>
private int ObserveConfirmationBatch(string jobId, Func<string, string?> resolve,
        Func<string, FieldResult, bool>? filter, CancellationToken cancellationToken)
{
    (IReadOnlyList<(DocumentResult Document, string FieldName, string Value)> Confirmed, string? Through,
            DocumentStore.ChoiceReadStart Start)
            batch = store.ReadChoiceConfirmations(jobId, ConfirmationBatch);
    (IReadOnlyList<(DocumentResult Document, string FieldName, string Value)> confirmed, string? through, DocumentStore.ChoiceReadStart start)
            = (batch.Confirmed, batch.Through, batch.Start);
    if (through == null)
    {
        return 0;
    }

    (int Read, int Skipped) tally = LastConfirmations;
    var read = tally.Read;
    var skipped = tally.Skipped;
    var found = new List<ChoiceObservation>();
    (string? Path, ChoicePage? Page) last = (null, null);
    foreach ((DocumentResult document, string name, string value) in confirmed)
    {
        // The confirmed value, read against the page image, teaches the group where to look.
        FieldResult? field = document.Fields.FirstOrDefault(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        // With no evidence page on the field, page 1 is tried first.
        PageResult? page = document.Pages.FirstOrDefault(item => item.Number == (field?.EvidencePageNumber ?? 1))
                           ?? document.Pages.FirstOrDefault();
        // Confirmed values with fewer than two letters are neither read nor counted as skipped.
        if (field == null || page == null || value.Count(char.IsLetter) < 2)
        {
            continue;
        }

        if (filter != null && !filter(document.DocumentType, field))
        {
            skipped++;
            continue;
        }

        read++;
        if (last.Path != page.PreviewPath)
        {
            last = (page.PreviewPath, ChoicePage.Open(page, resolve, cancellationToken));
        }

        ChoiceObservation? observation = ChoiceRecognition.Observe(document, field with {Value = value}, last.Page,
                confirmed: true);
        if (observation != null)
        {
            found.Add(observation);
        }
    }

    LastConfirmations = (read, skipped);
    store.RecordChoiceObservations(jobId, found, clock.GetUtcNow());
    // The store is marked through the last confirmation of the batch, including those skipped or
    // without a field. A later pass therefore never reads them again.
    store.MarkChoiceConfirmationsThrough(jobId, start, through);
    // This returns the batch size rather than the number read. A full batch of skipped
    // confirmations still tells the caller that more may be waiting.
    return confirmed.Count;
}

/// <summary>The one name a box is found under, whatever its wording.</summary>
/// <remarks>Grouping only — every observation kept is read as it was written.</remarks>
internal static (string, string) Key(string type, string field) => (CaptionMatch.Key(type), CaptionMatch.Key(field));
}
