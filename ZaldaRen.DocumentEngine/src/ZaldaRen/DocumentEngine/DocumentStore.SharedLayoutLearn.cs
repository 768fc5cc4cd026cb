/*
 * Decides, per job, which single text and identifier fields should have their predicted values cut
 * to the expected shape, by replaying that cut against verified answers, and caches the verdicts
 * under a stamp of the verified observations. It also shares whole-job layout learns between
 * callers. Each job has one SharedLearnJob in _sharedLayoutLearns, holding at most one running
 * flight and one kept result with its key. Callers with the same key join the flight or replay the
 * kept result, and a flight whose corpus moved is declined so callers re-read and retry. Every
 * change to a job's kept result or flight happens under that job's lock.
 */
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Runtime.ExceptionServices;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    // Whether a value is the field's confirmed answer, compared the way the field's kind is.
    private static bool Agrees(string value, JobFieldDefinition field, string confirmed) =>
        AnswerComparison.SameAnswer(value, confirmed, field.Kind);

    /// <summary>
    /// Builds one verdict per eligible field of each document type not marked "removed" by
    /// replaying the shape cut over every verified observation. Results are cached per job and
    /// reused while the stamp is unchanged.
    /// </summary>
    IReadOnlyList<ShapeCutVerdict> ShapeCutVerdictsOn(SqliteConnection connection, SqliteTransaction? transaction,
        string jobId, Func<JobDefinition> readJob)
    {
        // The stamp joins three parts: the count of verified observations, their latest
        // verified_at, and the job's updated_at. A new verification or a job edit changes it and
        // forces a rebuild.
        using var stampCommand = connection.CreateCommand();
        stampCommand.Transaction = transaction;
        stampCommand.CommandText =
            "SELECT COUNT(*) || ':' || IFNULL(MAX(verified_at),'') || ':' || (SELECT IFNULL(updated_at,'') FROM jobs WHERE job_id=$job)\n" +
            "FROM field_value_observations WHERE job_id=$job AND verified_value IS NOT NULL;";
        stampCommand.Parameters.AddWithValue("$job", jobId);
        var stamp = Convert.ToString(stampCommand.ExecuteScalar()) ?? "";

        // Only a cached entry whose stamp matches the one just read is returned; any other entry
        // is rebuilt below and then overwritten.
        lock (_shapeCuts)
            if (_shapeCuts.TryGetValue(jobId, out var cached) && cached.Item1 == stamp)
                return cached.Item2;

        var job = readJob();
        // A missing job yields an empty list and leaves the cache untouched.
        if (job is null) return [];

        var verdicts = new List<ShapeCutVerdict>();
        foreach (var documentType in job.DocumentTypes.Where(candidate => candidate.Status != "removed"))
            foreach (var field in documentType.Fields.Where(candidate =>
                         !candidate.Multiple && !string.IsNullOrWhiteSpace(candidate.ValuePattern)
                         && candidate.Kind.Trim().ToLowerInvariant() is "text" or "identifier"))
            {
                // answers counts pairs with both values non-blank. putRight counts rows where the
                // cut alone matches the confirmed value. turnedWrong counts rows where the cut
                // spoils a match, or where cutting the confirmed value reproduces the wrong
                // prediction.
                int answers = 0, putRight = 0, turnedWrong = 0;
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText =
                    "SELECT o.predicted_value, o.verified_value FROM field_value_observations o\n" +
                    "JOIN batch_documents d ON d.batch_id=o.batch_id AND d.document_id=o.document_id\n" +
                    "WHERE o.job_id=$job AND o.field_name=$field COLLATE NOCASE AND o.verified_value IS NOT NULL\n" +
                    "  AND " + TeachesField("o", "$job") + "\n" +
                    "  AND d.document_type=$type COLLATE NOCASE;";
                command.Parameters.AddWithValue("$job", jobId);
                command.Parameters.AddWithValue("$field", field.Name);
                command.Parameters.AddWithValue("$type", documentType.Name);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var predicted = reader.IsDBNull(0) ? "" : reader.GetString(0);
                    var confirmed = reader.GetString(1);
                    if (string.IsNullOrWhiteSpace(predicted) || string.IsNullOrWhiteSpace(confirmed)) continue;

                    answers++;
                    var cut = DocumentPipeline.CutToExpectedShape(predicted, field.Kind, field.ValuePattern);
                    // When the cut changes nothing, the second branch still charges a loss. If
                    // cutting the confirmed answer gives exactly the trimmed prediction, the shape
                    // rule would have truncated the right answer to the wrong one.
                    if (!cut.Equals(predicted, StringComparison.Ordinal))
                    {
                        if (Agrees(cut, field, confirmed) && !Agrees(predicted, field, confirmed))
                            putRight++;
                        else if (Agrees(predicted, field, confirmed) && !Agrees(cut, field, confirmed))
                            turnedWrong++;
                    }
                    else if (!Agrees(predicted, field, confirmed)
                             && DocumentPipeline.CutToExpectedShape(confirmed, field.Kind, field.ValuePattern)
                                 .Equals(predicted.Trim(), StringComparison.Ordinal))
                        turnedWrong++;
                }
                // In force needs at least five wins and at most one loss per four wins. For
                // example, 8 right and 2 wrong passes (8 ≥ 8), 8 and 3 fails, and 4 and 0 fails.
                verdicts.Add(new ShapeCutVerdict(documentType.Name, field.Name, answers, putRight, turnedWrong,
                    putRight >= 5 && putRight >= 4 * turnedWrong));
            }

        var shapeCuts = verdicts.AsReadOnly();
        IReadOnlyList<ShapeCutVerdict>? before;
        lock (_shapeCuts)
        {
            // The previous list is captured under the same lock that replaces it, so the change
            // log below compares against exactly the entry displaced.
            before = _shapeCuts.TryGetValue(jobId, out var previous) ? previous.Item2 : null;
            _shapeCuts[jobId] = (stamp, shapeCuts);
        }

        foreach (var changed in shapeCuts.Where(verdict =>
                 {
                     var was = before?.FirstOrDefault(old =>
                         old.DocumentType == verdict.DocumentType && old.Field == verdict.Field)?.InForce;
                     // A verdict is logged when its InForce differs from before. On a job's first
                     // build only verdicts in force are logged, because a missing earlier value is
                     // not counted as a change to false.
                     return was != verdict.InForce && (verdict.InForce || before is not null);
                 }))
            EngineLog.Write($"Shape cut job={EngineLogTerm.Word(jobId)} in_force={changed.InForce} " +
                $"put_right={changed.PutRight} turned_wrong={changed.TurnedWrong} answers={changed.Answers}");
        return shapeCuts;
    }

    /// <summary>
    /// True only when a verdict for this document type and field, matched case-insensitively, is in
    /// force.
    /// </summary>
    internal bool CutsToShape(string jobId, string documentType, string field, SqliteTransaction? transaction = null)
        => ShapeCutVerdicts(jobId, transaction).Any(verdict =>
            verdict.InForce
            && verdict.DocumentType.Equals(documentType, StringComparison.OrdinalIgnoreCase)
            && verdict.Field.Equals(field, StringComparison.OrdinalIgnoreCase));

    internal static TimeSpan? SharedLearnKeptForOverrideForTests { get; set; }

    /// <summary>
    /// The test override, when set, replaces the normal retention time for kept learn results.
    /// </summary>
    static TimeSpan KeptFor => SharedLearnKeptForOverrideForTests ?? SharedLearnKeptFor;

    /// <summary>
    /// Bumping Generation makes any pending expiry timer a no-op, since its callback compares the
    /// generation it captured. Callers hold the job's lock.
    /// </summary>
    static void DropLast(SharedLearnJob job)
    {
        job.Generation++;
        job.Last = null;
        job.LastKey = null;
        job.LastBytes = 0;
        job.Expiry?.Dispose();
        job.Expiry = null;
    }

    /// <summary>
    /// Each reuse restarts retention. The new one-shot timer drops the result after KeptFor unless
    /// a later KeepLast or DropLast has changed the generation first.
    /// </summary>
    static void KeepLast(SharedLearnJob job)
    {
        job.LastUsed = Stopwatch.GetTimestamp();
        job.Generation++;
        var generation = job.Generation;
        job.Expiry?.Dispose();
        job.Expiry = new Timer(_ =>
        {
            lock (job)
                if (job.Generation == generation)
                    DropLast(job);
        }, null, KeptFor, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Checked on access as well, so a result past its retention is not replayed even if its timer
    /// callback has not run yet.
    /// </summary>
    static bool KeptTooLong(SharedLearnJob job)
        => Stopwatch.GetElapsedTime(job.LastUsed) > KeptFor;

    internal static bool SharedLayoutLearnBypassForTests { get; set; }
    internal Action<string>? BeforeSharedLayoutLearnForTests { get; set; }
    internal Action<string>? WhileKeepingSharedLayoutLearnForTests { get; set; }
    internal (long Runs, long Hits, long Waits) SharedLayoutLearnCountersForTests =>
        (Interlocked.Read(ref _sharedLearnRuns), Interlocked.Read(ref _sharedLearnHits),
         Interlocked.Read(ref _sharedLearnWaits));

    internal void ResetSharedLayoutLearnCountersForTests()
    {
        Interlocked.Exchange(ref _sharedLearnRuns, 0);
        Interlocked.Exchange(ref _sharedLearnHits, 0);
        Interlocked.Exchange(ref _sharedLearnWaits, 0);
    }

    internal CorpusForLearn CorpusForLearnForTests(string jobId, bool keyed)
        => keyed
            ? FirstPagesWithVerdictKeyedOfUnlocked(jobId)
            : new(FirstPagesWithVerdictOfUnlocked(jobId), "");

    internal SlimCorpusForLearn SlimCorpusForLearnForTests(string jobId)
        => FirstPagesWithVerdictSlimKeyedOfUnlocked(jobId);

    internal long CorpusPageReadsForTests => Interlocked.Read(ref _corpusPageReads);

    /// <summary>
    /// Get-or-create under the dictionary lock, so concurrent callers for one job receive the same
    /// instance.
    /// </summary>
    SharedLearnJob SharedLearnJobOf(string jobId)
    {
        lock (_sharedLayoutLearns)
            return _sharedLayoutLearns.TryGetValue(jobId, out var job) ? job
                : _sharedLayoutLearns[jobId] = new SharedLearnJob(jobId);
    }

    /// <summary>
    /// Removed is set first so callers already holding this instance retry. The entry is deleted
    /// only if the dictionary still maps the id to this exact object.
    /// </summary>
    void RemoveSharedLearnJob(SharedLearnJob job)
    {
        job.Removed = true;
        lock (_sharedLayoutLearns)
            if (_sharedLayoutLearns.TryGetValue(job.JobId, out var current) && ReferenceEquals(current, job))
                _sharedLayoutLearns.Remove(job.JobId);
    }

    /// <summary>
    /// Drops any kept result. If a flight is running, the job is only marked through the flight's
    /// Forgotten flag rather than removed here.
    /// </summary>
    internal void ForgetSharedLayoutLearn(string jobId)
    {
        SharedLearnJob? job;
        lock (_sharedLayoutLearns)
            _sharedLayoutLearns.TryGetValue(jobId, out job);
        if (job is null) return;
        lock (job)
        {
            DropLast(job);
            if (job.Running is { } flight)
                flight.Forgotten = true;
            else RemoveSharedLearnJob(job);
        }
    }

    int SharedLayoutLearnHeld(string jobId)
    {
        SharedLearnJob? job;
        lock (_sharedLayoutLearns)
            _sharedLayoutLearns.TryGetValue(jobId, out job);
        if (job is null) return 0;
        // Reports 1 when a kept result exists for the job, otherwise 0.
        lock (job) return job.Last is null ? 0 : 1;
    }

    /// <summary>
    /// The dictionary is emptied first. Each job is then marked removed under its own lock, so a
    /// learner still holding one retries and gets a fresh instance.
    /// </summary>
    void CloseSharedLayoutLearns()
    {
        List<SharedLearnJob> jobs;
        lock (_sharedLayoutLearns)
        {
            jobs = [.. _sharedLayoutLearns.Values];
            _sharedLayoutLearns.Clear();
        }
        foreach (var job in jobs) lock (job)
        {
            DropLast(job);
            job.Removed = true;
            if (job.Running is { } flight)
                flight.Forgotten = true;
        }
    }

    /// Key of a shared layout learn: the corpus key, the distinct seeds and settled ids,
    /// and the bars, hashed with SHA-256 to 64 hex digits.
    internal static string LearnKeyOf(string corpusKey, IReadOnlyCollection<string> seeds,
        IReadOnlyCollection<string> settled, LayoutTuning bars)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        SharedLayoutLearnKey.Append(hash, "layout-learn-v1", corpusKey);
        foreach (var given in new[] { seeds, settled })
        {
            // Members are made distinct and sorted ordinally, so the key ignores order and
            // duplicates; for example, seeds ["b","a","a"] are appended as count 2, then "a", "b".
            var members = given.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
            // The count before each list keeps the two lists apart. For example, seeds {a,b} with
            // settled {} appends differently from seeds {a} with settled {b}.
            SharedLayoutLearnKey.Append(hash, members.Count.ToString(CultureInfo.InvariantCulture));
            foreach (var member in members)
                SharedLayoutLearnKey.Append(hash, member);
        }
        SharedLayoutLearnKey.Append(hash, JsonSerializer.Serialize(bars), "preparedMarks=null", "pairLanes=null");
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    internal WholeJobLearn LearnWholeJob(string jobId, string caller, SlimCorpusForLearn corpus,
        LayoutTuning bars, CancellationToken stop, bool withWeights = false)
        => LearnWholeJob(jobId, caller, corpus,
            readSlim: () => FirstPagesWithVerdictSlimKeyedOfUnlocked(jobId),
            readPages: () => FirstPagesWithVerdictKeyedOfUnlocked(jobId),
            confirmedOf: VerifiedIdsOf, bars, stop, withWeights);

    /// <summary>
    /// The ids of accepted rows serve as both seeds and settled ids in the key and the learn.
    /// </summary>
    static IReadOnlyCollection<string> VerifiedIdsOf(SlimCorpusForLearn corpus)
        => [.. corpus.Rows.Where(row => row.Accepted).Select(row => row.DocumentId)];

    internal WholeJobLearn LearnWholeJob(string jobId, string caller, SlimCorpusForLearn corpus,
        Func<SlimCorpusForLearn> readSlim, Func<CorpusForLearn> readPages,
        Func<SlimCorpusForLearn, IReadOnlyCollection<string>> confirmedOf,
        LayoutTuning bars, CancellationToken stop, bool withWeights = false)
    {
        // An empty corpus key would leave nothing to tell corpora apart, so it is rejected before
        // any lock or flight.
        if (string.IsNullOrEmpty(corpus.CorpusKey))
            throw new ArgumentException("A corpus must carry a key.", nameof(corpus));

        stop.ThrowIfCancellationRequested();
        if (SharedLayoutLearnBypassForTests)
            return Run(null);

        // Learns the corpus alone, outside any flight: the pages given, or the pages read now.
        WholeJobLearn Run(CorpusForLearn? pages)
        {
            var read = pages ?? readPages();
            var slim = read.Slim();
            var seeds = confirmedOf(slim);
            Interlocked.Increment(ref _sharedLearnRuns);
            return new WholeJobLearn(Copy(RunLearn(DocumentsOf(read), seeds, seeds, bars, stop), withWeights), slim);
        }

        // The key is derived from the slim corpus the caller passed in. It is recomputed at the
        // loop's end whenever a decline forces a new corpus.
        var confirmed = confirmedOf(corpus);
        var key = LearnKeyOf(corpus.CorpusKey, confirmed, confirmed, bars);
        var carried = (CorpusForLearn?)null;        // from a flight that seeded itself
        var declines = 0;                             // corpus moved three times: learn it alone

        SharedLearnFlight? own = null, running = null;
        var owns = false;
        var watch = Stopwatch.StartNew();
        while (true)
        {
            stop.ThrowIfCancellationRequested();

            var job = SharedLearnJobOf(jobId);
            own = null;
            running = null;
            SharedLayoutLearnResult? replay = null;
            owns = false;

            lock (job)
            {
                // The instance was dropped by a forget or a close; continue releases the lock and
                // retries with the instance now in the dictionary.
                if (job.Removed) continue;

                if (job.Last is not null && KeptTooLong(job)) DropLast(job);

                // A kept result is replayed only for an identical key, and replaying it restarts
                // its retention timer.
                if (job.LastKey == key && job.Last is { } kept)
                {
                    KeepLast(job);
                    replay = kept;
                }
                else if (job.Running is { } inFlight)
                {
                    // Joining requires the same key and a flight not abandoned. An abandoned
                    // flight is already cancelled, so it is only waited out.
                    if (inFlight.Key == key && !inFlight.Abandoned)
                    {
                        inFlight.Waiters++;
                        own = inFlight;
                    }
                    else running = inFlight;         // a flight for another key's name, or burning out
                }
                else
                {
                    // The new flight starts with this caller as its one waiter. Its token is
                    // linked to CloseToken, so closing the store cancels it.
                    own = new SharedLearnFlight(key) { Waiters = 1 };
                    own.Stop = CancellationTokenSource.CreateLinkedTokenSource(CloseToken);
                    job.Running = own;
                    owns = true;
                }
            }

            // Pages carried over from a declined flight can seed only a flight this caller
            // launches itself.
            if (!owns) carried = null;

            if (replay is not null)
            {
                Interlocked.Increment(ref _sharedLearnHits);
                EngineLog.Write($"Shared layout learn {EngineLogTerm.Word(key[..8])} for {EngineLogTerm.Word(caller)}: " +
                    $"hit, {corpus.Rows.Count} pages, {watch.ElapsedMilliseconds} ms.");
                return new WholeJobLearn(Copy(replay, withWeights), corpus);
            }

            if (running is not null)
            {
                // The other key's result is thrown out whatever it is, and neither its
                // exception (some other key's corpus) nor its decline (a job that has
                // moved on again) is this job's concern.
                running.Done.Wait(stop);
                // After the other flight ends, the loop starts over, because it may have left a
                // kept result for this key or freed the slot.
                continue;
            }
            else
            {
                if (owns)
                {
                    var flight = own!;
                    var flightPages = carried;
                    carried = null;
                    var pagesOf = flightPages is null ? readPages : () => flightPages;
                    var runnerSeeds = confirmed;
                    // The closure captures locals rather than the loop variables, which later
                    // rounds reassign.
                    var runnerKey = corpus.CorpusKey;
                    // Independent of this request: the leader may walk away.
                    _ = Task.Run(() => RunFlight(job, flight, runnerKey, pagesOf, runnerSeeds, bars));
                }

                // Every member waits the same way. Cancelling this caller's token removes only
                // this caller, through LeaveFlight, and rethrows.
                try { own!.Done.Wait(stop); }
                catch (OperationCanceledException)
                {
                    LeaveFlight(job, own!);
                    throw;
                }
                // A normal finish releases this caller's place without abandoning the flight.
                lock (job) own.Waiters--;
            }

            var error = own.Error;
            // A flight failure reaches every waiter with its original stack trace.
            if (error is not null) ExceptionDispatchInfo.Capture(error).Throw();
            // Declined means the flight found a different corpus key when it read the pages; the
            // caller retries with a fresh corpus.
            if (!own.Declined) break;

            // On the third decline the shared path is given up and the corpus is learned alone.
            // The owner passes along the pages its flight already read.
            if (++declines >= 3)
            {
                CorpusForLearn? reread = null;
                if (owns)
                {
                    reread = own.Reread;
                    own.Reread = null;
                }
                return Run(reread);
            }
            // The owner reuses the pages its flight read as the next corpus, saving a read.
            // Waiters read a fresh slim corpus instead.
            if (owns && own.Reread is { } flightPage)
            { own.Reread = null; carried = flightPage; corpus = flightPage.Slim(); }
            else
            {
                corpus = readSlim();
                stop.ThrowIfCancellationRequested();
            }
            confirmed = confirmedOf(corpus);
            key = LearnKeyOf(corpus.CorpusKey, confirmed, confirmed, bars);
        }

        // Only callers that joined a flight they did not launch count as waits; launchers count as
        // runs.
        if (!owns) Interlocked.Increment(ref _sharedLearnWaits);
        EngineLog.Write($"Shared layout learn {EngineLogTerm.Word(key[..8])} for {EngineLogTerm.Word(caller)}: " +
            $"{EngineLogTerm.Word(owns ? "run" : "wait")}, {corpus.Rows.Count} pages, {watch.ElapsedMilliseconds} ms.");
        return new WholeJobLearn(Copy(own!.Result!, withWeights), corpus);
    }

    /// <summary>
    /// Each caller gets its own weight dictionaries, empty unless asked for, so edits never reach a
    /// kept result. Layouts is passed through as the same reference.
    /// </summary>
    static SharedLayoutLearnResult Copy(SharedLayoutLearnResult result, bool withWeights)
        => withWeights
            ? new(result.Layouts, new Dictionary<string, double>(result.LinkWeights),
                new Dictionary<string, double>(result.TestWeights))
            : new(result.Layouts, new Dictionary<string, double>(), new Dictionary<string, double>());

    /// <summary>
    /// The last waiter to leave a flight that has not finished marks it abandoned and cancels it.
    /// Later callers with the same key then start a new flight rather than join it.
    /// </summary>
    static void LeaveFlight(SharedLearnJob job, SharedLearnFlight flight)
    {
        lock (job)
        {
            flight.Waiters--;
            if (flight.Waiters > 0 || flight.Finished) return;
            flight.Abandoned = true;
            flight.Stop.Cancel();
        }
    }

    /// <summary>
    /// The row's second item is carried as the stage.
    /// </summary>
    static IReadOnlyList<(string DocumentId, string Stage, PageResult Page)> DocumentsOf(CorpusForLearn corpus)
        => [.. corpus.Rows.Select(page => (page.DocumentId, page.Item2, page.Page))];

    SharedLayoutLearnResult ReadAndLearn(SharedLearnFlight flight, string corpusKey,
        Func<CorpusForLearn> readPages, IReadOnlyCollection<string> seeds, LayoutTuning bars,
        out CorpusForLearn? other)
    {
        // Cancellation is checked after the read, which may be slow, before any learning starts.
        var corpus = readPages();
        flight.Stop.Token.ThrowIfCancellationRequested();
        other = null;
        // A corpus whose key differs from the one the flight was started for is handed back
        // through other, and no result is learned for it.
        if (!string.Equals(corpus.CorpusKey, corpusKey, StringComparison.Ordinal))
        { other = corpus; return null!; }
        return RunLearn(DocumentsOf(corpus), seeds, seeds, bars, flight.Stop.Token);
    }

}
