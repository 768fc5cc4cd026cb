using System.Diagnostics;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class EngineRequestRouter : IDisposable
{
	private async Task<FieldInstructionTrial> TryFieldInstructionAsync(
		string jobId, string fieldName, string instruction, CancellationToken cancellationToken,
		Func<bool>? shouldYield = null, string? documentType = null)
	{
		var answers = FieldRules.SelectInstructionTrialExamples(
			store.GetFieldValueExamples(jobId, fieldName, 5000, documentType).Where(example =>
				!string.IsNullOrWhiteSpace(example.VerifiedValue)).ToList(), 16);

		// Reading the job after choosing answers still fails the whole trial if the job was
		// removed, before any document is read.
		var job = store.ListJobs().FirstOrDefault(candidate => candidate.Id == jobId)
			?? throw new InvalidDataException("That job no longer exists.");

		var before = 0;
		var after = 0;
		var beforeContent = 0;
		var afterContent = 0;
		var contentRegressions = 0;
		var judged = 0;
		var samples = new List<FieldInstructionSample>();
		// The spellings people used for their answers, the most common first.
		var conventions = answers
			.Select(answer => ConventionForm(answer.VerifiedValue))
			.Where(form => form.Length > 0)
			.GroupBy(form => form, StringComparer.Ordinal)
			.OrderByDescending(group => group.Count())
			.Select(group => $"{group.Key} ({group.Count()} of {answers.Count})")
			.ToList();

		// Every return, including an early yield, carries the counts gathered so far, so a yielded
		// trial reports partial totals over the answers judged before it stopped.
		FieldInstructionTrial Outcome(bool yielded) =>
			new(fieldName, instruction, judged, before, after, beforeContent, afterContent, contentRegressions, conventions, samples, yielded);

		foreach (var answer in answers)
		{
			// The yield check runs before each document and again between the two reads, so at
			// most one read is spent after the caller asks to yield.
			if (shouldYield?.Invoke() is true) return Outcome(true);
			var document = store.GetBatchDocument(jobId, answer.BatchId, answer.DocumentId);
			// Answers whose document is gone, has no pages, or matches no job type are skipped
			// without counting toward judged, so judged can be less than the answers selected.
			if (document is null || document.Pages.Count == 0) continue;
			var type = job.DocumentTypes.FirstOrDefault(candidate =>
				candidate.Id == document.DocumentTypeId ||
				candidate.Name.Equals(document.DocumentType, StringComparison.OrdinalIgnoreCase));
			if (type is null) continue;

			// The two schemas differ only in the instruction, so any difference between the plain
			// and tuned reads is down to the instruction.
			var schema = BuildFieldSchema(type, fieldName, null);
			var tuned = BuildFieldSchema(type, fieldName, instruction);
			var readPlain = await ReadLearningFieldAsync(
				jobId, document, schema, fieldName, cancellationToken);
			if (shouldYield?.Invoke() is true) return Outcome(true);
			var read = await ReadLearningFieldAsync(
				jobId, document, tuned, fieldName, cancellationToken);
			judged++;
			var expected = answer.VerifiedValue.Trim();
			// Both sides are trimmed and compared ignoring case, so "ACME " and "acme" count as
			// right.
			var plainRight = string.Equals(readPlain?.Trim(), expected, StringComparison.OrdinalIgnoreCase);
			var tunedRight = string.Equals(read?.Trim(), expected, StringComparison.OrdinalIgnoreCase);
			if (plainRight) before++;
			if (tunedRight) after++;
			// The instruction's own axis: the same values off the plain read and off the
			// instructed one, metered by this field's kind alone so the two reads pass
			// one rule.
			var kind = type.Fields
				.FirstOrDefault(field => field.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase))?.Kind;
			var plainSame = FieldRules.SameInstructionContent(readPlain, expected, kind);
			var tunedSame = FieldRules.SameInstructionContent(read, expected, kind);
			if (plainSame) beforeContent++;
			if (tunedSame) afterContent++;
			// A regression counts only a document the plain read got right by content and the
			// instructed read lost; a document both reads miss is not a regression.
			if (plainSame && !tunedSame) contentRegressions++;
			// Only the first six judged documents are kept as samples, in answer order.
			if (samples.Count < 6)
				samples.Add(new FieldInstructionSample(answer.DocumentId, expected, readPlain, read, plainRight, tunedRight));
		}

		return Outcome(false);
	}

	/// <summary>
	/// Asks the production line-item method how it reads this document. Table
	/// learning builds keys and names columns from that reading, so the lessons it
	/// produces are the lessons the next extraction will be judged against, not a
	/// sibling reader's.
	/// </summary>
	private async Task<IReadOnlyList<LayoutTableMapper.MappedRow>> ReadLearningTableAsync(
		string jobId, DocumentResult document, DocumentTypeSchema schema, CancellationToken token)
	{
		// The method's native lines, not the rows a table read hid from the export:
		// the lessons learn their columns and rows from the same evidence.
		var prepared = await pipeline.ReextractPreparedDocumentAsync(
			document with { Fields = [], LineItems = [] }, schema, token,
			semanticContext: pipeline.ResolveProcessingMode(store.LearningExecutionFor(jobId), null));
		// Only description, quantity, unit price and amount pass into the learning rows; other
		// line-item values are dropped here.
		return [.. prepared.LineItems.Select(row => new LayoutTableMapper.MappedRow(
			row.Description, row.Quantity, row.UnitPrice, row.Amount))];
	}

	/// <summary>Names the operation admissions a deletion wait is pending on.</summary>
	private static void LogDeletionWaitHolders(JobOperationAdmission operations, string jobId)
	{
		try
		{
			var pending = operations.HoldersOf(jobId);
			EngineLog.Write(
				$"Job deletion gave up waiting for admitted work: holders={pending.Count}");
			foreach (var (reason, foreground, held) in pending.Take(10))
			{
				EngineLog.Write(
					$"Job deletion still waiting on holder={EngineLogTerm.Word(reason)} foreground={foreground} held_ms={(long)held.TotalMilliseconds}");
			}
		}
		catch (Exception ex) when (ex is IOException or ObjectDisposedException)
		{
		}
	}

	/// <summary>
	/// The wave's saved result with the swept junk gone from the notebook; any
	/// failure answers with the saved result unchanged, because the save itself
	/// already stands.
	/// </summary>
	private ProcessResult WithoutLearnedJunk(
		string jobId, ProcessResult saved,
		IEnumerable<string> waveDocumentIds) =>
		WithoutLearnedJunk(store, jobId, saved, waveDocumentIds);

	/// <summary>
	/// The wave's saved result with the swept junk gone from the notebook. Any
	/// failure answers with the result unchanged, because the save itself already
	/// stands.
	/// </summary>
	internal static ProcessResult WithoutLearnedJunk(
		DocumentStore store, string jobId, ProcessResult saved,
		IEnumerable<string> waveDocumentIds)
	{
		IReadOnlyList<string> swept;
		// The wave's ids are set-compared ordinally, so ids differing only in case are distinct
		// documents.
		try { swept = store.DeleteLearnedJunk(jobId, saved.BatchId, waveDocumentIds.ToHashSet(StringComparer.Ordinal)); }
		catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or SqliteException or System.Text.Json.JsonException or FormatException)
		{
			EngineLog.Write(
				$"Learned junk was not checked for a saved wave ({EngineLogTerm.Kind(ex)}).");
			return saved;
		}
		// With nothing swept, the same saved instance comes back rather than a copy.
		if (swept.Count == 0) return saved;
		var gone = swept.ToHashSet(StringComparer.Ordinal);
		// Only documents whose ids the store reports as swept leave the answer; the rest keep
		// their order.
		return saved with { Documents = [.. saved.Documents.Where(document => !gone.Contains(document.Id))] };
	}

	// A document is not read when it, or any of its pages, carries a not-read reason.
	internal static bool IsNotRead(DocumentResult document)
	{
		if (!string.IsNullOrWhiteSpace(document.NotReadReason))
			return true;
		return document.Pages.Any(page => !string.IsNullOrWhiteSpace(page.NotReadReason));
	}

	/// <summary>The wave answer re-swept for the answers the fresh reads judged.</summary>
	internal static ProcessResult WithoutLearnedJunkAfterReread(
		DocumentStore store, string jobId,
		IReadOnlySet<string> unreadBefore, ProcessResult saved, IReadOnlySet<string> readIds)
	{
		// Only documents unread before this wave, read now, and no longer marked not-read are
		// re-swept; with none, the saved answer is returned untouched.
		var rejudged = saved.Documents
			.Where(document => unreadBefore.Contains(document.Id) && readIds.Contains(document.Id) && !IsNotRead(document))
			.Select(document => document.Id)
			.ToList();
		return (rejudged.Count == 0)
			? saved
			: WithoutLearnedJunk(store, jobId, saved, rejudged);
	}

	private LearningStatus StartLearning(string jobId, string mode,
		string? extractionPreference, LearningResume? resume = null)
	{
		// Learning yields while foreground work runs or the job is paused.
		Func<bool> reviewerInputOrForeground = () =>
			jobOperations.HasForegroundOperations || jobOperations.IsPaused(jobId);
		// Learning pauses whenever foreground operations exist or the job is paused, checked
		// through the callback on each yield point.
		return store.StartLearning(jobId, null, reviewerInputOrForeground, mode, null,
			readDedicatedTable: (document, schema, token) => ReadLearningTableAsync(jobId, document, schema, token),
			readBarcode: (pages, schema, token) => BarcodeBlindReader.ReadAsync(pipeline, store, jobId, pages, schema, token),
			readTableRepair: (pages, schema, context, token) =>
				pipeline.ReadTableRepairEvidenceAsync(store, jobId, pages, schema, context.Lookups, context.DescriptionMap, token),
			readProduction: (pages, schema, token) => store.ReadProductionLearningAsync(
				pipeline, jobId, pages, schema,
				new SemanticWorkContext(SemanticExecutionOrigin.LearningReplay, jobId, null, 0,
					ProcessingModePreference.Read(extractionPreference)), token),
			tableReaderIdentity: () => pipeline.TableLearningReaderIdentity + "|" +
				ProcessingModePreference.Read(extractionPreference),
			readBoundaryImages: (pages, token) => BoundaryImageReader.ReadAsync(pipeline, store, jobId, pages, token),
			boundaryReaderIdentity: () => pipeline.TableLearningReaderIdentity,
			reasonLearningRules: pipeline.ProposeLearningRulesAsync, resume: resume);
	}

	/// <summary>
	/// Restarts learning for every job whose run was cut short by a restart or update,
	/// and answers how many runs were resumed.
	/// </summary>
	internal int ResumeInterruptedLearning()
	{
		IReadOnlyList<DocumentStore.InterruptedLearning> interrupted;
		// A hold or a failed lookup resumes nothing and answers 0 rather than throwing.
		try { interrupted = LearningRunsToResume(store, parts.BackgroundLearningHold); }
		catch (Exception ex) when (ex is InvalidOperationException or SqliteException or IOException)
		{
			EngineLog.Write(
				$"Interrupted learning could not be looked for: {EngineLogTerm.Kind(ex)}.");
			return 0;
		}
		var resumed = 0;
		// One unopenable run must not strand the ones after it.
		foreach (var run in interrupted)
		{
			try
			{
				// The status's ResumedFrom says whether this run was resumed or another
				// one was already going.
				var status = StartLearning(run.JobId, "manual", null, run.Resume);
				// A different ResumedFrom means StartLearning joined a run already going, so this
				// session is logged as not resumed and not counted.
				if (status.ResumedFrom != run.SessionId)
				{
					EngineLog.Write(
						$"Learning on {EngineLogTerm.Word(run.JobId)} was interrupted by a restart or an update " +
						$"(session {EngineLogTerm.Word(run.SessionId)}); a run was already going, so it was not resumed.");
				}
				else if (run.Settled)
				{
					EngineLog.Write(
						$"Learning on {EngineLogTerm.Word(run.JobId)} was interrupted by a restart or an update " +
						$"(session {EngineLogTerm.Word(run.SessionId)}, settled) and resumed settled on the same evidence until it moves.");
				}
				else
				{
					EngineLog.Write(
						$"Learning on {EngineLogTerm.Word(run.JobId)} was interrupted by a restart or an update " +
						$"(session {EngineLogTerm.Word(run.SessionId)}, searching) and resumed its search.");
				}
				// Only a run that was really resumed counts.
				if (status.ResumedFrom == run.SessionId)
					resumed++;
			}
			catch (Exception ex) when (ex is InvalidOperationException or SqliteException or IOException or ArgumentException)
			{
				EngineLog.Write(
					$"Learning on {EngineLogTerm.Word(run.JobId)} was interrupted by a restart or an update " +
						$"(session {EngineLogTerm.Word(run.SessionId)}) " +
					$"and could not be resumed: {EngineLogTerm.Kind(ex)}.");
			}
		}
		return resumed;
	}

	/// <summary>
	/// The learning runs a restart cut short that are to be resumed; none at all
	/// while the background learning hold is up.
	/// </summary>
	internal static IReadOnlyList<DocumentStore.InterruptedLearning> LearningRunsToResume(
		DocumentStore store, BackgroundLearningHold hold) =>
		(hold?.Held == true) ? [] : store.InterruptedLearningToResume();

	/// <summary>
	/// Runs the resume after a short delay, from a task the request loop never waits for.
	/// </summary>
	internal void ResumeInterruptedLearningSoon() =>
		_ = Task.Run(async () => { await Task.Delay(LearningResumeDelay); ResumeInterruptedLearning(); });

	/// <summary>
	/// Answers a control request for one sequential page turn: its status, a cancel,
	/// an acknowledgement, or its saved receipt.
	/// </summary>
	private object PageTurnOperation(EngineRequest request)
	{
		var scope = PageTurnOwnership.Scope.Of(request);
		var operationId = request.Query ?? "";
		var owner = pageTurns.Find(operationId, scope);
		string[] answers = ["status", "cancel", "ack", "document"];
		// A null answer is allowed and behaves as a plain status query.
		if (request.Answer is not null && !answers.Contains(request.Answer))
			throw new InvalidDataException("The page turn control is invalid.");
		// Cancel is only requested here; the outcome below still reports "active" until the owner
		// marks itself complete.
		if (request.Answer == "cancel")
			owner?.Cancel();
		// While the turn still runs, the answer is "active" and no saved receipt is consulted.
		if (owner is { Complete: false })
			return new PageTurnOperationOutcome(1, operationId, "active");
		var committedAtDuplicate = store.PageTurnWasSaved(
			scope.Job, scope.Batch, scope.Document, scope.Page, operationId);
		// A finished turn's result is answered from its saved receipt.
		if (request.Answer == "document")
		{
			if (!committedAtDuplicate)
				throw new InvalidDataException("No saved receipt exists for this page turn.");
			return store.PageTurnReceipt(scope.Job, scope.Batch, scope.Document, scope.Page,
				operationId) ?? throw new InvalidDataException(
					"The saved page turn could not be loaded.");
		}
		// With no saved receipt, "not-committed" means the turn is still held here and finished
		// without saving, while "unknown" means no record of it remains.
		string outcome = committedAtDuplicate
			? "committed"
			: owner is not null ? "not-committed" : "unknown";
		// Acknowledging after the outcome is fixed keeps the reply the same whether or not ack is
		// sent.
		if (request.Answer == "ack")
			owner?.Acknowledge();
		return new PageTurnOperationOutcome(1, operationId, outcome);
	}

	/// <summary>
	/// Replaces the request's boundary lessons with the ones stored for its job. The
	/// client might not know about a lesson that landed since its snapshot.
	/// </summary>
	private EngineRequest WithStoredBoundaryLessons(EngineRequest request)
	{
		// Lessons are swapped in only when the request carried some; a request with neither list
		// keeps going without lessons.
		if (string.IsNullOrWhiteSpace(request.JobId) ||
			(request.BoundaryOpeningProfiles is null && request.BoundaryContinuationProfiles is null))
			return request;

		try
		{
			var job = store.GetJob(request.JobId);
			// A missing job or a read failure leaves the client's own lessons in place.
			if (job is not null)
			{
				// A job with no stored list of one kind answers an empty list, replacing whatever
				// the client sent for that kind.
				return request with
				{
					BoundaryOpeningProfiles = job.BoundaryOpeningProfiles ?? [],
					BoundaryContinuationProfiles = job.BoundaryContinuationProfiles ?? [],
				};
			}
		}
		catch (Exception ex) when (ex is InvalidDataException or SqliteException)
		{
		}
		return request;
	}

	// Applies the job's learned shape cuts to the request's document types. A job
	// that cannot be read keeps the request's own.
	private EngineRequest WithLearnedShapeCuts(EngineRequest request)
	{
		// A request with no job or no document types passes through unchanged without touching the
		// store.
		if (string.IsNullOrWhiteSpace(request.JobId) || request.DocumentTypes is not { Count: > 0 } types)
			return request;
		try { return request with { DocumentTypes = store.WithLearnedShapeCuts(request.JobId, types) }; }
		catch (Exception ex) when (ex is InvalidDataException or SqliteException)
		{
			return request;
		}
	}

	// Request timings per command, summarized to the log once a minute for the
	// commands that owned the most time.
	private static void NoteRequestTiming(string command, long total, long wait, long work, long after)
	{
		(string Command, int Samples, long Median, long Max, long Wait, long Work, long After)[]? grown = null;
		lock (RequestTimingSync)
		{
			if (!RequestTimings.TryGetValue(command, out var samples))
				RequestTimings[command] = samples = [];
			samples.Add((total, wait, work, after));
			// The window closes only when a request arrives, so a quiet minute yields no summary
			// and the next summary can span more than sixty seconds.
			if (Stopwatch.GetElapsedTime(_requestTimingsSince).TotalSeconds >= 60)
			{
				// The ranking is by time owned, never by sample count.
				grown = [.. RequestTimings
					.OrderByDescending(pair => pair.Value.Sum(time => time.Total))
					.Take(8)
					.Select(pair => (pair.Key, pair.Value.Count,
						Median(pair.Value.Select(time => time.Total)), pair.Value.Max(time => time.Total),
						Median(pair.Value.Select(time => time.Wait)), Median(pair.Value.Select(time => time.Work)),
						Median(pair.Value.Select(time => time.After))))];
				// Clearing every command, not only the eight logged, starts each window fresh, so
				// a command outside the top eight never carries old samples forward.
				RequestTimings.Clear();
				_requestTimingsSince = Stopwatch.GetTimestamp();
			}
		}
		// The log is written outside the lock so a slow log never holds up other requests waiting
		// to note their timings.
		if (grown is null)
			return;
		try
		{
			foreach (var line in grown)
			{
				EngineLog.Write(
					$"Request timing, last minute: command={EngineLogTerm.Word(line.Command)} n={line.Samples} median_ms={line.Median} max_ms={line.Max} wait_ms={line.Wait} work_ms={line.Work} after_ms={line.After}");
			}
		}
		catch
		{
		}
	}

	// Logging must never throw into the request path.
	private static void WriteSlowRequest(string command, long received, long capacity, long dispatched, long dispatchEnded)
	{
		// A zero timestamp marks a stage the request never reached, so that span reads 0 rather
		// than an interval from the start of the Stopwatch clock.
		static long Between(long from, long to) =>
			(from is 0 || to is 0) ? 0 : (long)Stopwatch.GetElapsedTime(from, to).TotalMilliseconds;
		var responded = Stopwatch.GetTimestamp();
		var totalMs = (long)Stopwatch.GetElapsedTime(received, responded).TotalMilliseconds;
		NoteRequestTiming(command, totalMs,
			Between(received, dispatched), Between(dispatched, dispatchEnded), Between(dispatchEnded, responded));
		if (totalMs < 10000)
			return; // telemetry polls every few seconds must not flood the log
		try
		{
			EngineLog.Write(
				$"Slow request command={EngineLogTerm.Word(command)} total_ms={totalMs} capacity_wait_ms={Between(received, capacity)} " +
				$"admission_wait_ms={Between(capacity, dispatched)} work_ms={Between(dispatched, dispatchEnded)} after_ms={Between(dispatchEnded, responded)}");
		}
		catch
		{
		}
	}
}
