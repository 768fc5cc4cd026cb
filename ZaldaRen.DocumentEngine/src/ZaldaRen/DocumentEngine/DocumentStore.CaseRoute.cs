/*
 * Trains, publishes, loads, forgets and imports per-job case routes, keeping each both as a file
 * in the data root's case-routes folder and as a held in-memory entry. Training runs in turn: a
 * first route is trained and published, then, for jobs with at least 200 documents and two labels,
 * a discovery pass is queued that may publish a better route under the same stamp. Publishing,
 * loading, forgetting and replacing take the _caseRouteFiles lock around file work, with
 * _caseRoutes taken inside it where the held table also changes. A route inherited from an
 * imported setup lives in its own ".inherited.route" file and held key, and the job's own route is
 * served over it.
 */
using System.Data.Common;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// Returns false, writing nothing, when the job is no longer live; callers treat that as a
    /// stop. File write and held entry change together under the file lock, so a loader never pairs
    /// a file from one publish with memory from another.
    /// </summary>
    private bool PublishCaseRoute(string jobId, string stamp, CaseRoute route, CaseRouteEarned earned)
    {
        // The hook runs before the lock and the liveness check, so a test can remove the job here
        // and see the publish refused.
        BeforeCaseRouteKeptForTests?.Invoke(jobId);
        lock (_caseRouteFiles)
        {
            // ForgetCaseRoute holds this same lock, so a forget either lands before this check or
            // waits and then removes what is kept below.
            if (!CaseRouteJobLive(jobId))
            {
                return false;
            }
            var path = CaseRoutePath(jobId);
            long bytes = 0;
            try
            {
                CaseFile.Write(path, stamp, route, route.TypeLearner, route.GapLearner, earned);
                // Measured only after a successful write; a failed write leaves the held entry
                // with 0 bytes.
                bytes = new FileInfo(path).Length;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The in-memory route is the same words the file says; the file is only for a
                // process that has not trained, so a bad write costs nothing now.
                EngineFailureLog.Handled(EngineFailureSite.CaseRouteFile, ex);
            }
            // _caseRoutes is always taken inside _caseRouteFiles in this file, never the other way
            // round.
            lock (_caseRoutes)
            {
                KeepCaseRoute(jobId, new HeldCaseRoute(stamp, route, bytes));
            }
        }
        // Applied settings from the prior route stack on the prior route's pages; the new
        // route relearns from its own reads.
        lock (_appliedLearning)
        {
            _appliedLearning.Remove(jobId);
        }
        return true;
    }

    /// <summary>
    /// Drops both the job's own and inherited held entries, counts the forget, then deletes their
    /// files, all inside the file lock so no publish interleaves.
    /// </summary>
    private void ForgetCaseRoute(string jobId)
    {
        lock (_caseRouteFiles)
        {
            lock (_caseRoutes)
            {
                _caseRoutes.Remove(jobId);
                // The inherited entry is held under the job id with InheritedCaseRouteKey
                // appended.
                _caseRoutes.Remove(jobId + InheritedCaseRouteKey);
                _caseRouteForgets++;
            }
            RemoveCaseRouteFiles(jobId);
        }
    }

    /// <summary>
    /// Deletes the own and inherited files and their ".tmp" leftovers from an interrupted write;
    /// File.Delete does nothing for a missing file, so a job with no route passes through quietly.
    /// </summary>
    private void RemoveCaseRouteFiles(string jobId)
    {
        var path = CaseRoutePath(jobId);
        var inheritedPath = InheritedCaseRoutePath(jobId);
        try
        {
            File.Delete(path);
            File.Delete(path + ".tmp");
            File.Delete(inheritedPath);
            File.Delete(inheritedPath + ".tmp");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            EngineFailureLog.Handled(EngineFailureSite.CaseRouteFile, ex);
        }
    }

    /// <summary>
    /// Sweeps the case-routes folder for files left by deleted jobs. The job id is the name up to
    /// ".route" with InheritedCaseRouteFileTag stripped, so "abc.route", "abc.route.tmp" and the
    /// inherited pair for "abc" all map to "abc".
    /// </summary>
    private void DrainDeletedJobCaseRoutes()
    {
        try
        {
            var folder = Path.Combine(_dataRoot, "case-routes");
            if (!Directory.Exists(folder))
            {
                return;
            }
            foreach (var file in Directory.GetFiles(folder))
            {
                var name = Path.GetFileName(file);
                var end = name.IndexOf(".route", StringComparison.Ordinal);
                // Skips names without ".route" and names that start with it, which would give an
                // empty id.
                if (end <= 0)
                {
                    continue;
                }
                var jobId = name[..end];
                if (jobId.EndsWith(InheritedCaseRouteFileTag, StringComparison.Ordinal))
                {
                    jobId = jobId[..^InheritedCaseRouteFileTag.Length];
                }
                using var find = _connection.CreateCommand();
                find.CommandText = """
                    SELECT EXISTS(SELECT 1 FROM deleted_jobs WHERE job_id=$jobId)
                       AND NOT EXISTS(SELECT 1 FROM jobs WHERE job_id=$jobId);
                    """;
                find.Parameters.AddWithValue("$jobId", jobId);
                // Files are removed only when the id is in deleted_jobs and not back in jobs, so a
                // recreated job keeps its routes; a null result counts as 0.
                if (Convert.ToInt64(find.ExecuteScalar() ?? 0L) != 0)
                {
                    RemoveCaseRouteFiles(jobId);
                }
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            EngineFailureLog.Handled(EngineFailureSite.CaseRouteFile, ex);
        }
    }

    /// <summary>
    /// Runs one training turn for a job. The finally block clears the training mark on every exit,
    /// including after discovery is queued, so the queued discovery runs with the mark already
    /// gone.
    /// </summary>
    private void TrainCaseRouteInTurn(string jobId)
    {
        lock (_caseRoutes)
        {
            _caseRoutesWaiting.Remove(jobId);
        }
        try
        {
            if (!CaseRouteJobLive(jobId))
            {
                return;
            }
            // Read once and reused for both the first and the discovered publish, so both carry
            // the same stamp.
            var stamp = ReadSnapshot((connection, transaction) => CaseRouteStamp(connection, transaction, jobId));
            if (!CaseRoute.CanEarn(stamp))
            {
                return;
            }
            var times = new CaseRouteTimes();
            var (trained, documents, labels, gapLearner, reads, senders, picture) = TrainCaseRoute(jobId, times);

            // Captured before publish and discovery so both earned records carry the first
            // training's time.
            var firstRoute = times.Whole;
            var served = ServedOverInherited(jobId, trained);
            var published = times.InPublish(() => PublishCaseRoute(jobId, stamp, served,
                EarnedOf(served, gapLearner, firstRoute, times.GapChanges)));
            if (!published)
            {
                return;
            }
            times.FirstRouteKept();
            // Jobs too small or with a single label log now, with no discovered route.
            if (!CaseDiscoveryWorth(documents, labels))
            {
                CaseRouteTrained(times, served, null, gapLearner);
                return;
            }
            // Started at enqueue; its reading when the work starts is the time the discovery sat
            // in the queue.
            var queued = System.Diagnostics.Stopwatch.StartNew();
            CaseRouteTraining.Enqueue(CaseRouteQueueKey(jobId) + "|discovery", () =>
            {
                times.DiscoveryWaited = queued.ElapsedMilliseconds;
                DiscoverCaseRouteInTurn(jobId, stamp, times, trained, firstRoute, documents,
                    labels, gapLearner, reads, senders, picture);
            });
        }
        catch (ObjectDisposedException)
        {
            // Shutdown: nothing lost.
            return;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            EngineFailureLog.Handled(EngineFailureSite.CaseRouteTraining, ex);
            return;
        }
        finally
        {
            lock (_caseRoutes)
            {
                _caseRoutesTraining.Remove(jobId);
            }
        }
    }

    /// <summary>
    /// Runs on the training queue after the first route is kept. The job may have been deleted
    /// while queued, hence the check on entry; the log line is written whether or not a better
    /// route was found.
    /// </summary>
    private void DiscoverCaseRouteInTurn(string jobId, string stamp, CaseRouteTimes times, CaseRoute trained,
        long firstRoute, List<CaseDocument> documents, List<string> labels, CaseGapLearner? gapLearner,
        List<string> reads, List<string> senders, JobPicture picture)
    {
        try
        {
            if (!CaseRouteJobLive(jobId))
            {
                return;
            }
            var better = times.InDiscovery(() => CaseDiscoveredRoute(documents, labels,
                gapLearner, trained.Fields, trained.Judges,
                trained.Held, reads, senders, picture,
                trained.InheritedOnJob));
            // Served over whatever inherited route is held now, not the one seen when the first
            // route was published.
            var served = better == null ? null : ServedOverInherited(jobId, better);
            // The search can run long, so liveness is checked again; PublishCaseRoute still checks
            // under its lock.
            if (served != null && CaseRouteJobLive(jobId))
            {
                times.InPublish(() => PublishCaseRoute(jobId, stamp, served,
                    EarnedOf(served, gapLearner, firstRoute, times.GapChanges)));
            }
            // The trained route is served over inherited again so the log compares like with like.
            CaseRouteTrained(times, ServedOverInherited(jobId, trained),
                served, gapLearner);
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            EngineFailureLog.Handled(EngineFailureSite.CaseRouteTraining, ex);
        }
    }

    /// <summary>
    /// The route trained again on the signals a held-out search discovers, keeping the trained
    /// route's gaps and field readers; null when the search keeps no signal or the kept signals do
    /// not pay on the test slice the search never saw.
    /// </summary>
    private static CaseRoute? CaseDiscoveredRoute(List<CaseDocument> documents, List<string> labels,
        CaseGapLearner? gapLearner,
        IReadOnlyDictionary<(string, string), (CaseValueLearner Values, bool Literal)>? fields,
        IReadOnlyDictionary<(string, string), CaseFieldJudge>? judges,
        IReadOnlyDictionary<(string, string), (IReadOnlySet<string> Published, Func<string, string> Onto)>? held,
        List<string> reads, List<string> senders, JobPicture? picture, CaseInheritedOnJob? inheritedOnJob)
    {
        // Repeated here so callers that skip the queue, such as the test path, get null for small
        // jobs too.
        if (!CaseDiscoveryWorth(documents, labels))
        {
            return null;
        }
        var slices = CaseDiscovery.Split([.. documents.Select(document => document.Id)]);
        var found = CaseDiscovery.Search(documents, labels, slices, picture: picture);
        // Equal test pay counts as no gain: the route is kept only when pay strictly rises.
        if (found.Kept.Count == 0 || found.TestPayAfter <= found.TestPayBefore)
        {
            return null;
        }
        // Retrained on every document and label, with the kept signals as the discovered set.
        var learner = CaseLearner.Train(documents, labels,
            discovered: found.Kept.ToHashSet(StringComparer.Ordinal), reads: reads, senders: senders, picture: picture);
        return new CaseRoute(learner, gapLearner, documents.Count, fields, judges, held)
        {
            InheritedOnJob = inheritedOnJob
        };
    }

    private static bool CaseDiscoveryWorth(List<CaseDocument> documents,
        List<string> labels)
    {
        // 250 documents labelled "a" and "b" qualify; 250 all labelled "a", or 199 with three
        // labels, do not.
        return labels.Distinct(StringComparer.Ordinal).Count() >= 2 && documents.Count >= 200;
    }

    /// <summary>
    /// Writes one log line for the turn, taking retype figures and says_anything from the better
    /// route when there is one.
    /// </summary>
    private void CaseRouteTrained(CaseRouteTimes times, CaseRoute trained, CaseRoute? better,
        CaseGapLearner? gapLearner)
    {
        var retype = (better ?? trained).TypeLearner?.RetypeBar ?? CaseRetypeBar.Unmeasured;
        var changes = times.GapChanges;
        EngineLog.Write($"Case route trained: documents={times.Documents} gaps={times.GapsTrainedOn} " +
                        $"fields={times.FieldsWeighed} readers={times.ReadersKept} judges={times.JudgesKept} " +
                        $"first_route_ms={times.FirstRoute} whole_ms={times.Whole} read_ms={times.Read} " +
                        $"types_ms={times.Types} gaps_ms={times.Gaps} evidence_ms={times.Evidence} " +
                        $"readers_ms={times.Readers} judges_ms={times.Judges} publish_ms={times.Publish} " +
                        $"discovery_ms={times.Discovery} discovery_waited_ms={times.DiscoveryWaited} " +
                        $"threads={CaseWork.Threads} " +
                        $"retype_from={retype.From ?? 0} retype_right={retype.PutRight} " +
                        $"retype_wrong={retype.TurnedWrong} retype_changes={retype.Changes} " +
                        $"retype_senders={retype.Senders} retype_by_sender={retype.SendersHeldBack} " +
                        $"retype_ms={retype.Milliseconds} page_breaks={EngineLogTerm.Word(gapLearner is null ? "refused" : "kept")} " +
                        $"page_breaks_right={changes?.PutRight ?? 0} " +
                        $"page_breaks_wrong={changes?.TurnedWrong ?? 0} " +
                        $"says_anything={(better ?? trained).SaysAnything}");
        CaseRouteTimedForTests?.Invoke(times);
    }

    // Train-and-discover, no publish and no lock: timing, retype, and the discovered
    // route's time must be observable without a publish.
    internal (CaseRoute Trained, CaseRoute? Discovered, CaseRouteTimes) TrainCaseRouteForTests(
        string jobId, bool discovery)
    {
        var times = new CaseRouteTimes();
        var (trained, documents, labels, gapLearner, reads, senders, picture) = TrainCaseRoute(jobId, times);
        times.FirstRouteKept();
        // No publish and no live check here; size and label rules still apply inside
        // CaseDiscoveredRoute.
        var discovered = discovery
            ? times.InDiscovery(() => CaseDiscoveredRoute(documents, labels, gapLearner,
                trained.Fields, trained.Judges, trained.Held, reads, senders, picture,
                trained.InheritedOnJob))
            : null;
        return (trained, discovered, times);
    }

    internal List<(bool Confirmed, CaseGap Gap, bool? Accepted, string File)>
        CaseConfirmedGapsForTests(string jobId)
    {
        // Answers and documents come from two separate snapshots, the documents read against the
        // answers' second item.
        var answers = ReadSnapshot((connection, transaction) => ReadCaseAnswers(connection, transaction, jobId,
            CaseTrainingCap));
        var pages = ReadSnapshot((connection, transaction) =>
            ReadCaseDocuments(connection, transaction, jobId, new HashSet<string>(), answers.Item2, null, false));
        return WithDocumentSoFar(answers.Item2, pages.Pages);
    }

    /// <summary>
    /// The job id is used directly as the file name stem.
    /// </summary>
    private string CaseRoutePath(string jobId) => Path.Combine(_dataRoot, "case-routes", jobId + ".route");

    private string InheritedCaseRoutePath(string jobId) =>
        Path.Combine(_dataRoot, "case-routes", jobId + ".inherited.route");

    /// <summary>
    /// Returns the job's own route when nothing is inherited; otherwise CaseRoute.OverInherited
    /// combines the two.
    /// </summary>
    private CaseRoute ServedOverInherited(string jobId, CaseRoute own)
    {
        var inherited = CaseRouteHeldFor(jobId, true)?.Route;
        if (inherited is null)
        {
            return own;
        }
        return CaseRoute.OverInherited(own, inherited);
    }

    /// <summary>
    /// Gap changes measured on the job's own gaps are attached only when the served route has no
    /// gap learner or uses that same learner; gaps taken from an inherited route get none.
    /// </summary>
    private static CaseRouteEarned EarnedOf(CaseRoute served, CaseGapLearner? ownGaps, long firstRoute,
        CaseGapChanges? ownChanges)
    {
        return CaseRouteEarned.Of(served, firstRoute,
            served.GapLearner is null || ReferenceEquals(served.GapLearner, ownGaps) ? ownChanges : null);
    }

    /// <summary>
    /// Without an earned record in the header, the carried page-break score is 0.6.
    /// </summary>
    private static CaseGapLearner? InheritedGaps(CaseGapLearner? gaps, CaseFileHeader? header)
    {
        if (gaps is null)
        {
            return null;
        }
        var earned = header?.Earned;
        var pageBreaksEarned = earned is not null ? earned.PageBreaksEarned : 0.6;
        // Built only when both counts are present; put right 12 and turned wrong 3 give
        // CaseGapChanges(12, 3, 0, 4d).
        CaseGapChanges? changes = earned is { PageBreaksPutRight: int putRight, PageBreaksTurnedWrong: int turnedWrong }
            ? new CaseGapChanges(putRight, turnedWrong, 0, 4d)
            : null;
        return gaps.Carrying(pageBreaksEarned, changes);
    }

    /// <summary>
    /// Runs the delegate under the file lock and returns its result.
    /// </summary>
    private T InCaseRouteFiles<T>(Func<T> read)
    {
        lock (_caseRouteFiles)
        {
            return read();
        }
    }

    private HeldCaseRoute? LoadCaseRoute(string jobId, bool inherited = false)
    {
        // Both reads sit under the same lock as the writes, or a reader serves a half-replaced
        // file.
        var path = inherited ? InheritedCaseRoutePath(jobId) : CaseRoutePath(jobId);
        // The header is read only for inherited routes, and length only when the route parsed.
        var (loaded, header, bytes) = InCaseRouteFiles(() =>
        {
            var read = CaseFile.Read(path);
            return (read,
                inherited && read is not null ? CaseFile.ReadHeader(path) : null,
                read is null ? 0L : new FileInfo(path).Length);
        });
        if (loaded is not { } entry)
        {
            return null;
        }
        var (stamp, learner, gapLearner, documentsTrainedOn, fields, judges) = entry;
        CaseGapLearner? pageBreaks = inherited ? InheritedGaps(gapLearner, header) : gapLearner;
        var judge = inherited ? InheritedStampPrefix + stamp : stamp;
        // Job row and lookup plan are read outside the file lock; only the file reads need it.
        var job = ReadSnapshot((_, transaction) => ReadJob(transaction, jobId));
        var plan = OpenLookupSnapshotPlanQuietly(jobId);
        // Without a job row or plan, the route keeps learner and gaps but no fields, judges or
        // delivery routes.
        if (job is null || plan is null)
        {
            return new HeldCaseRoute(judge,
                new CaseRoute(learner, pageBreaks, documentsTrainedOn, null, null, null), bytes);
        }
        // One case-insensitive evidence set is shared by every field and judge pair.
        var answerEvidence = ReadSnapshot((connection, transaction) => ReadCaseLists(connection, transaction, jobId))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var judgeRoutes = new Dictionary<(string, string), (IReadOnlySet<string>, Func<string, string?>)>();
        // Pairs are taken from fields and judges without duplicates; pairs whose LookupDelivery is
        // null get no delivery route.
        foreach (var pair in fields.Keys.Concat(judges.Keys).Distinct())
        {
            var delivery = LookupDelivery(plan, job, pair.Item1, pair.Item2);
            if (delivery is not null)
            {
                judgeRoutes[pair] = (answerEvidence, delivery);
            }
        }
        return new HeldCaseRoute(judge,
            new CaseRoute(learner, pageBreaks, documentsTrainedOn, fields, judges, judgeRoutes), bytes);
    }

    /// <summary>
    /// Returns the first route file, own before inherited, that parses and says anything, with a
    /// row describing it and its exact bytes for bundling. The hash is taken over those bytes, so
    /// the bundled file name follows the content.
    /// </summary>
    internal (JobTemplateCaseRoute Row, byte[] Bytes)? CaseRouteForTemplate(string jobId)
    {
        // The job's own trained file first, then the one it opened on.
        foreach (var path in new[] { CaseRoutePath(jobId), InheritedCaseRoutePath(jobId) })
        {
            // Only the byte copy happens under the lock; parsing works on that copy.
            var data = InCaseRouteFiles(() => File.Exists(path) ? File.ReadAllBytes(path) : null);
            if (data is null)
            {
                continue;
            }
            using var stream = new MemoryStream(data, false);
            if (CaseFile.Read(stream) is not { } read)
            {
                continue;
            }
            var (_, learner, gapLearner, documentsTrainedOn, fields, judges) = read;
            var route = new CaseRoute(learner, gapLearner, documentsTrainedOn, fields, judges, null);
            // Settings without transferable parts bundle as none: nothing to carry.
            if (!route.SaysAnything)
            {
                continue;
            }
            // The header is read from the same buffer, rewound, so row and bytes describe one
            // file.
            stream.Position = 0;
            var header = CaseFile.ReadHeader(stream);
            // Without an earned record in the header, one is computed from the route with a
            // first-route time of 0 and no gap changes.
            CaseRouteEarned earned = header?.Earned ?? CaseRouteEarned.Of(route, 0, null);
            string sha = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
            string name = JobTemplates.CaseRouteFileName(sha);
            double? pageBreaksEarned = earned.PageBreaks ? earned.PageBreaksEarned : null;
            return (new JobTemplateCaseRoute(sha, name,
                    header?.Version ?? 0, documentsTrainedOn, earned.Types,
                    earned.PageBreaks, pageBreaksEarned, earned.RetypeFrom,
                    earned.Fields, earned.Judges, data.Length),
                data);
        }
        return null;
    }

    /// <summary>
    /// A setup imported over a job drops the route an earlier setup brought, then installs this
    /// setup's route, if it carries one. True when a route was installed.
    /// </summary>
    private bool ReplaceInheritedCaseRoute(string jobId, JobTemplateLearned? learned,
        string? templatePath, List<string> notes)
    {
        // The old held entry and file go first, under both locks; a failed delete is logged and
        // the write is still tried.
        lock (_caseRouteFiles)
        {
            lock (_caseRoutes)
            {
                _caseRoutes.Remove(jobId + InheritedCaseRouteKey);
                _caseRouteForgets++;
            }
            try
            {
                File.Delete(InheritedCaseRoutePath(jobId));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                EngineFailureLog.Handled(EngineFailureSite.CaseRouteFile, ex);
            }
        }
        // The write runs outside these locks and takes the file lock itself for the final move.
        return WriteInheritedCaseRoute(jobId, learned, templatePath, notes);
    }

    /// <summary>
    /// Checks run in order: a row, a known template path, a well-formed hash whose derived name
    /// matches the file and exists, matching content hash, and a parse. Each failure adds a note
    /// and returns false, leaving no inherited file.
    /// </summary>
    private bool WriteInheritedCaseRoute(string jobId, JobTemplateLearned? learned,
        string? templatePath, List<string> notes)
    {
        var row = learned?.CaseRoute;
        if (row is null)
        {
            return false;
        }
        if (templatePath is null)
        {
            notes.Add("The trained Learning Engine route came with this setup, but the file was not read from disk, " +
                      "so this job trains its own from its answers.");
            return false;
        }
        var folder = JobTemplates.ModelFolder(templatePath);
        var file = Path.Combine(folder, row.File);
        byte[]? bytes = null;
        // The file must carry the name derived from its own hash, so the bytes read are those the
        // row names.
        if (JobTemplates.IsSha256(row.Sha256)
         && row.File == JobTemplates.CaseRouteFileName(row.Sha256)
         && File.Exists(file))
        {
            bytes = File.ReadAllBytes(file);
        }
        if (bytes is null || Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() != row.Sha256)
        {
            notes.Add("The trained Learning Engine route was left behind: missing beside the file or altered, " +
                      "so this job trains its own from its answers.");
            return false;
        }
        using (var check = new MemoryStream(bytes, false))
        {
            // A parse returning null stops the install, whatever the hash said.
            if (CaseFile.Read(check) is null)
            {
                notes.Add("The trained Learning Engine route was left behind: it was made by a newer version, " +
                          "so this job trains its own from its answers. Update to use it.");
                return false;
            }
        }
        string path = InheritedCaseRoutePath(jobId);
        // Written to ".tmp" and moved over with overwrite, under the file lock, so a loader sees
        // the old file or the new one whole.
        InCaseRouteFiles(() =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path + ".tmp", bytes);
            File.Move(path + ".tmp", path, overwrite: true);
            return true;
        });
        // The note mentions splitting stacks only when the row carries page breaks.
        notes.Add(row.PageBreaks
            ? "The trained Learning Engine route came with it, so stacks split into documents from the first read."
            : "The trained Learning Engine route came with it and answers from the first read.");
        return true;
    }
}
