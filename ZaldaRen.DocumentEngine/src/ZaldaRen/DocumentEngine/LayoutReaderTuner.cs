using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Learns the layout field readers from the answers the human has confirmed. An attempt fine-tunes
/// a reader on the job's confirmed documents, then reads each held-back document with the candidate
/// and with the model in force and judges the two reads against the answer the human confirmed
/// (<see cref="LayoutReaderTuning.Judge"/>). A candidate is adopted only for the types where it wins
/// on documents it did not train on; otherwise the model in force is kept.
///
/// The work is bounded by what the computer is doing: with nothing queued it takes half the cores;
/// while other work is queued it keeps a few threads below normal priority; and a trainer in flight
/// is stopped when the machine is busy or the job is paused, and resumes from its checkpoints later.
/// </summary>
internal sealed class LayoutReaderTuner(
    DocumentStore store,
    Func<LayoutQaRequest, CancellationToken, Task<LayoutQaResult>> read,
    Func<bool> busy,
    int judges = 1,
    Func<string, bool>? paused = null)
{
    /// <summary>
    /// The interpreter the training recipe runs in, overriding the provisioned runtimes when set.
    /// </summary>
    internal const string TrainerPythonVariable = "ZALDAREN_LAYOUT_TRAINER_PYTHON";

    /// <summary>
    /// The directory of the untuned base checkpoint to train from, overriding the default beside the
    /// provisioned pack.
    /// </summary>
    internal const string BaseVariable = "ZALDAREN_LAYOUT_READER_BASE";

    /// <summary>
    /// The worker's stdout mixes human-readable stage output with machine frames; only lines carrying
    /// this prefix are frames.
    /// </summary>
    private const string Prefix = "@@ZALDAREN@@";

    internal const string LabJudgedRowsVariable = "ZALDAREN_LAB_LAYOUT_READER_JUDGED_ROWS";
    internal const string Busy = "busy";
    internal const string AttemptLockFile = "attempt.lock";
    internal const string ResetDuringAttempt = "HOLD: learning was reset during the attempt";
    internal const string IncumbentChangedDuringAttempt = "HOLD: the model in force changed during the attempt";
    internal const string ResumeFolder = "resume";
    internal const string LineageFile = "trained-documents.json";
    internal const string WarmStartVariable = "ZALDAREN_LAYOUT_READER_WARM_START";
    internal const string WeightsFile = "model.safetensors";

    internal static readonly string[] TokenizerFiles =
        ["tokenizer.json", "tokenizer_config.json", "special_tokens_map.json", "vocab.json", "merges.txt"];

    private static readonly TimeSpan FolderTimeSlack = TimeSpan.FromSeconds(2);

    /// <summary>
    /// One to 32 documents are read at once while judging.
    /// </summary>
    private readonly int _judges = Math.Clamp(judges, 1, 32);

    private readonly ConcurrentDictionary<string, byte> _background = new(StringComparer.Ordinal);

    /// <summary>
    /// A run gives way when the machine has queued work, or when a periodic run's job is paused.
    /// </summary>
    private bool YieldsNow(string jobId) =>
        busy() || _background.ContainsKey(jobId) && paused?.Invoke(jobId) == true;

    /// <summary>
    /// Splits the confirmed documents into the held-back ones, the ones to train on and the ones to
    /// validate against, and builds the training and validation lines for them.
    /// </summary>
    internal static ReaderAttemptPlan PlanAttempt(
        IReadOnlyList<ReaderTrainingDocument> documents, IReadOnlySet<string>? heldBack = null,
        double share = 0.15, IReadOnlySet<string>? seen = null)
    {
        heldBack ??= LayoutReaderTuning.HeldBack(documents);
        var trainable = documents.Where(d => !heldBack.Contains(d.Id)).ToList();
        var held = documents.Where(d => heldBack.Contains(d.Id)).ToList();
        var examples = trainable.Select(d => LayoutReaderTuning.TrainingExample(d, false)).ToList();
        IReadOnlyList<int> chosen = LayoutReaderTuning.Plan(
            [.. trainable.Select((d, i) => (d.Type, LayoutReaderTuning.Rank(d), examples[i].Item2))], 45000).Item1;
        var planned = chosen.Select(i => trainable[i]).ToList();
        // On a warm start, documents the start model already trained on are kept out of
        // validation, since a score on them would be inflated.
        var validation = LayoutReaderTuning.Validation(
            seen is null ? planned : planned.Where(d => !seen.Contains(d.Id)).ToList(), share);
        var checks = planned.Where(d => validation.Contains(d.Id))
            .Select(d => (Document: d, Example: LayoutReaderTuning.TrainingExample(d, true))).ToList();
        // A validation set with no answer on its pages measures nothing; train without one.
        if (checks.Sum(c => c.Example.Item2) == 0)
        {
            validation.Clear();
            checks.Clear();
        }
        // Validation documents are taken out of the planned set, so the worker never trains on the
        // lines it is scored against before its refit.
        var training = chosen.Where(i => !validation.Contains(trainable[i].Id)).ToList();
        return new ReaderAttemptPlan(
            held,
            [.. training.Select(i => trainable[i])],
            [.. checks.Select(c => c.Document)],
            [.. training.Select(i => examples[i].Item1).OfType<string>()],
            [.. checks.Select(c => c.Example.Item1).OfType<string>()],
            training.Sum(i => examples[i].Item2),
            training.Sum(i => examples[i].Item3),
            checks.Sum(c => c.Example.Item2),
            checks.Count > 0 ? 0 : LayoutReaderTuning.EpochsFor(training.Count),
            trainable.Count);
    }

    /// <summary>
    /// The threads a learning run takes when no other work is queued: half the cores, at most 16.
    /// </summary>
    internal static int IdleThreads(int processors) => Math.Clamp(processors / 2, 1, 16);

    /// <summary>
    /// While another job has queued work the run keeps this fraction of the machine and no more.
    /// </summary>
    internal static int SharedThreads(int processors) => Math.Clamp(processors / 8, 1, 4);

    /// <summary>
    /// The memory the learning run's process tree may reserve together: a quarter of the computer,
    /// within 20-64 GB, so an exhausted reservation fails the attempt instead of starving other work.
    /// </summary>
    internal static long TrainerMemoryLimit(long physicalBytes) =>
        Math.Clamp(physicalBytes / 4, 20L << 30, 64L << 30);

    /// <summary>
    /// How much of the machine the run may use: whether it shares the computer, its priority, its
    /// threads and, when shared, the cores it is kept on.
    /// </summary>
    internal sealed record TrainerPosture(
        bool Shared,
        ProcessPriorityClass Priority,
        int Threads,
        long? Affinity);

    internal static TrainerPosture Posture(bool shared, int processors)
    {
        // A whole-machine run keeps every core, with half the cores' worth of threads at normal
        // priority.
        if (!shared) return new TrainerPosture(false, ProcessPriorityClass.Normal, IdleThreads(processors), null);
        int threads = SharedThreads(processors);
        // The shared run is pinned to the top cores: with 16 processors and 2 threads the mask is
        // 0b11 shifted left by 14, cores 14 and 15. Above 64 processors a long mask cannot name
        // them all, so no affinity is set and only priority and threads hold the run back.
        long? affinity = processors > threads && processors <= 64
            ? (1L << threads) - 1 << (processors - threads)
            : null;
        return new TrainerPosture(true, ProcessPriorityClass.BelowNormal, threads, affinity);
    }

    internal static string? PackDirectory()
    {
        string? model = Environment.GetEnvironmentVariable("ZALDAREN_LAYOUT_FIELD_READER_MODEL");
        string? path = string.IsNullOrEmpty(model) ? ProvisionedPacks.LayoutFieldReaderModel : model;
        return path is not null && File.Exists(path) ? Path.GetDirectoryName(path) : null;
    }

    /// <summary>
    /// The interpreter, the worker, the directory of the untuned base checkpoint and the installed
    /// pack's directory, or null with why the attempt cannot run.
    /// </summary>
    internal static (string Python, string Worker, string Base, string Tokenizer)? Trainer(out string? missing)
    {
        missing = null;
        string python = Environment.GetEnvironmentVariable(TrainerPythonVariable)
            is { Length: > 0 } configured
            ? configured
            : ProvisionedPacks.LayoutTrainerCudaPython
                ?? (Environment.GetEnvironmentVariable("ZALDAREN_FAST_EXTRACTION_PYTHON")
                    is { Length: > 0 } fast ? fast
                : ProvisionedPacks.FastExtractionPython
                    ?? Path.Combine(AppContext.BaseDirectory, "extraction-runtime", "python.exe"));
        string worker = Path.Combine(AppContext.BaseDirectory, "supplemental-worker", "layout_field_trainer.py");
        string? model = Environment.GetEnvironmentVariable("ZALDAREN_LAYOUT_FIELD_READER_MODEL");
        string? companion = string.IsNullOrEmpty(model) ? ProvisionedPacks.LayoutFieldReaderModel : model;
        string? tokenizer = companion is null ? null : Path.GetDirectoryName(companion);
        string? weights = Environment.GetEnvironmentVariable(BaseVariable) is { Length: > 0 } configuredBase
            ? configuredBase
            : tokenizer is null ? null : Path.Combine(tokenizer, "base");
        if (!File.Exists(python))
            missing = "the extraction runtime is not installed";
        else if (!File.Exists(worker))
            missing = "the trainer script is not installed";
        else if (tokenizer is null || !File.Exists(Path.Combine(tokenizer, "model.int8.onnx")))
            missing = "the layout-field-reader pack is not installed";
        else if (weights is null || !File.Exists(Path.Combine(weights, "model.safetensors")))
            missing = "the layout-field-reader pack has no base checkpoint to train from";
        return missing is null ? (python!, worker, weights!, tokenizer!) : null;
    }

    /// <summary>
    /// Runs the attempt for one job. A periodic run registers the job as learning in the background,
    /// so the job's Pause can stop it; a periodic run that finds the job paused does nothing.
    /// </summary>
    internal async Task<LayoutReaderTuningReport> RunAsync(string jobId, bool force, CancellationToken cancellationToken)
    {
        bool yielded = false, busyElsewhere = false;
        // Only a periodic run registers; a forced run is never in the background set, so a job's
        // Pause cannot stop it, and only a busy machine or cancellation can.
        bool registered = !force && _background.TryAdd(jobId, 0);
        try
        {
            if (registered && paused?.Invoke(jobId) == true)
            {
                yielded = true;
                return new LayoutReaderTuningReport(
                    "yielded", 0, 0, 0, 0, 0, null, 0, 0, null, [], "the job is paused; learning waits for Resume");
            }
            LayoutReaderTuningReport report = await RunCoreAsync(jobId, force, cancellationToken);
            // A run that found another attempt in flight describes that run, not itself.
            busyElsewhere = report.Outcome == Busy;
            if (report.Outcome == "yielded")
            {
                yielded = true;
                var saved = LayoutReaderTuningProgress.Yielded(jobId);
                if (registered && paused?.Invoke(jobId) == true)
                    EngineLog.Write($"Layout reader learning for {EngineLogTerm.Word(jobId)} stopped for the job's Pause (at step {saved.Step} of {saved.Steps}); it starts again after Resume.");
                else
                    EngineLog.Write($"Layout reader learning for {EngineLogTerm.Word(jobId)} yielded to queued work ({saved.Yields} time(s), at step {saved.Step} of {saved.Steps}); it starts again when the machine is quiet.");
            }
            return report;
        }
        finally
        {
            if (registered) _background.TryRemove(jobId, out _);
            // A yielded run keeps its progress so the resumed run continues the step count; a run
            // that found another attempt in flight must not clear the progress that other run is
            // reporting.
            if (!yielded && !busyElsewhere) LayoutReaderTuningProgress.Finished(jobId);
        }
    }

    /// <summary>
    /// Takes the job's attempt lock, or null when another attempt for the job holds it.
    /// </summary>
    internal static FileStream? TryLockAttempt(string root)
    {
        Directory.CreateDirectory(root);
        try
        {
            // DeleteOnClose with FileShare.None makes the lock exclusive for as long as the stream
            // lives, and the file disappears when the holder closes it or its process ends, so a
            // crashed attempt never leaves a stale lock.
            return new FileStream(Path.Combine(root, AttemptLockFile), FileMode.OpenOrCreate, FileAccess.ReadWrite,
                FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    private async Task<LayoutReaderTuningReport> RunCoreAsync(string jobId, bool force, CancellationToken cancellationToken)
    {
        var startedUtc = DateTimeOffset.UtcNow;
        using var jobScope = store.JobDates(jobId, null, null);
        var confirmed = store.LayoutReaderConfirmedDocumentCount(jobId);
        int due = LayoutReaderTuning.NextAttemptAt(store.LastLayoutReaderAttemptDocuments(jobId));
        IReadOnlyList<ReaderTrainingDocument> documents = Array.Empty<ReaderTrainingDocument>();

        LayoutReaderTuningReport Report(
            string outcome, string summary, int trainingDocuments = 0, int heldBackDocuments = 0,
            int found = 0, int notFound = 0, string? deviceName = null, int stepCount = 0, double secondsSpent = 0,
            string? versionName = null, IReadOnlyList<ReaderTypeVerdict>? verdicts = null) =>
            new(outcome, Math.Max(confirmed, documents.Count), trainingDocuments, heldBackDocuments, found, notFound,
                deviceName, stepCount, secondsSpent, versionName, verdicts ?? [], summary);

        if (!force && confirmed < due)
            return Report("not-due", $"{confirmed} confirmed document(s); the next attempt waits for {due}");

        using var lockFile = TryLockAttempt(store.LayoutReaderModelsRoot(jobId));
        // Held for the whole attempt, including the directory reconciliation: two concurrent learning
        // runs for one job would write into the same directories and race each other to publish.
        if (lockFile is null)
            return Report(Busy, "another layout reader attempt for this job is running; this one did nothing");
        LayoutReaderTuningProgress.Update(jobId, state => state with
        {
            Phase = "checking", Step = 0, Steps = 0, Judged = 0, ToJudge = 0,
        });

        // The trainer needs an interpreter with torch and transformers and the base checkpoint; the
        // worker's own check says whether the interpreter has them and whether it sees a CUDA card.
        string? missing;
        bool hasCuda = false;
        var trainer = Trainer(out missing);
        // The check only runs when the files exist; its answer replaces the file-based reason, and
        // null means the interpreter has everything.
        if (trainer is not null) (missing, hasCuda) = await CheckAsync(trainer.Value.Python, trainer.Value.Worker, cancellationToken);
        if (trainer is null || missing is not null)
        {
            string summary = "layout reader learning is not available on this computer: " + missing;
            // Saying why on every launch buried the records that still held attempts; the first line
            // is enough.
            if (store.LatestLayoutReaderAttempt(jobId) is ("unavailable", { } latest)
                && latest.Contains(missing!, StringComparison.Ordinal))
                return Report("unavailable", summary);
            var report = Report("unavailable", summary);
            store.RecordLayoutReaderAttempt(jobId, confirmed, report.Outcome, report);
            return report;
        }

        documents = store.LayoutReaderTrainingDocuments(jobId);
        var heldBack = LayoutReaderTuning.HeldBack(documents);
        var start = WarmStart(jobId, documents.Where(d => !heldBack.Contains(d.Id)).ToList());
        var plan = PlanAttempt(documents, heldBack, 0.15, start.Model is null ? null : start.Lineage);
        // Nine validation answers is the floor below which a warm-started attempt falls back to
        // the base recipe with no lineage, so every held-back document is judged again.
        if (start.Model is not null && plan.ValidationAnswers < 9)
        {
            // Validation stopping over fewer answers than a decision needs finds its stop plateau by
            // luck between evaluations. An attempt whose warm start leaves too few answers to measure
            // it stops on the base recipe, the same one a first attempt gets.
            start = (null, new HashSet<string>(StringComparer.Ordinal));
            plan = PlanAttempt(documents, heldBack);
        }
        var (held, training, validation) = (plan.Held, plan.Training, plan.Validation);
        int located = plan.Located, missed = plan.Missing;
        // Fewer than nine confirmed values located on the pages is recorded as a hold rather than
        // trained on.
        if (located < 9)
        {
            var report = Report("held", $"HOLD: only {located} confirmed value(s) could be found on the pages to learn from",
                training.Count, held.Count, located, missed);
            store.RecordLayoutReaderAttempt(jobId, confirmed, report.Outcome, report);
            return report;
        }

        string modelsRoot = store.LayoutReaderModelsRoot(jobId);
        // With validation the worker refits on training and validation together, so the version
        // name and the adoption count include both; without it only the training set is counted.
        int trainedCount = plan.ValidationLines.Count > 0 ? training.Count + validation.Count : training.Count;
        string version = DateTimeOffset.UtcNow.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture)
            + "-n" + trainedCount;
        string destination = Path.Combine(modelsRoot, version);
        string scratch = Path.Combine(modelsRoot, version + ".work");
        Directory.CreateDirectory(scratch);
        try
        {
            string trainFile = Path.Combine(scratch, "train.jsonl");
            await File.WriteAllLinesAsync(trainFile, plan.TrainLines, new UTF8Encoding(false), cancellationToken);
            string? checkFile = null;
            if (plan.ValidationLines.Count > 0)
            {
                checkFile = Path.Combine(scratch, "validate.jsonl");
                await File.WriteAllLinesAsync(checkFile, plan.ValidationLines, new UTF8Encoding(false), cancellationToken);
            }
            var budget = LayoutReaderTuning.TrainingBudget(hasCuda);
            // A warm-started candidate has already seen the documents in its start model's
            // lineage, so only held-back documents outside that lineage can judge it fairly.
            var trainedOn = held.Where(d => !start.Lineage.Contains(d.Id)).ToList();
            var heldIds = held.Select(d => d.Id).ToHashSet(StringComparer.Ordinal);
            LayoutReaderTuningProgress.Update(jobId, state => state with
            {
                Phase = "training", TrainingDocuments = trainedCount, Step = 0, Steps = 0,
            });
            if (checkFile is null)
                EngineLog.Write($"Layout reader learning for {EngineLogTerm.Word(jobId)}: training on {training.Count} of {plan.Trainable} confirmed documents, {plan.Epochs} epoch(s); no validation documents ({held.Count} held back).");
            else
                EngineLog.Write($"Layout reader learning for {EngineLogTerm.Word(jobId)}: training on {training.Count} of {plan.Trainable} confirmed documents until {validation.Count} validation documents ({plan.ValidationAnswers} answers) stop improving, then on all {trainedCount} for that length, at most {budget} ({held.Count} held back; warm start {start.Model is not null}; {held.Count - trainedOn.Count} held back left unjudged as the warm start's training).");
            var trained = await TrainAsync(
                jobId, trainer.Value, trainFile, checkFile, destination, plan.Epochs, budget, cancellationToken,
                checkpoints: checkFile is null ? null : Path.Combine(modelsRoot, ResumeFolder),
                init: start.Model, cuda: hasCuda);
            if (trained is null)
                return Report("yielded", "queued work started; training stopped and will resume from its last checkpoint when the machine is quiet",
                    training.Count, held.Count, located, missed);

            var trainingProcedure = trained.Value.Receipt;
            string receiptText = trained.Value.ReceiptText;
            var control = trained.Value.Control;

            // The lineage records every document any ancestor trained on, so the next warm start
            // excludes all of them from judging, not just this attempt's.
            await File.WriteAllTextAsync(Path.Combine(destination, LineageFile),
                JsonSerializer.Serialize(training.Concat(validation).Select(d => d.Id).Concat(start.Lineage)
                    .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)), cancellationToken);
            // From here the held-back documents are the ones the warm start never trained on.
            held = trainedOn;
            string? stopped = trainingProcedure.TryGetProperty("stoppedBy", out var s) && s.ValueKind == JsonValueKind.String
                ? s.GetString() : null;
            var evaluation = control?.Best;
            var evaluated = control?.Curve.FirstOrDefault();
            var final = control?.Curve.LastOrDefault();
            string diagnosis = ReaderTrainingControl.Describe(stopped, evaluation, evaluated, final);
            var summary = new LayoutReaderTrainingSummary(
                stopped, evaluation?.Step, control?.Curve.Count ?? 0,
                control?.Curve.LastOrDefault()?.Epochs ?? plan.Epochs,
                control?.Curve.FirstOrDefault()?.Score, control?.Best?.Score,
                validation.Count, plan.ValidationAnswers,
                budget.TotalMinutes, diagnosis);
            var candidate = new LayoutQaModel(destination, trainingProcedure.GetProperty("modelSha256").GetString()!);
            string? device = trainingProcedure.GetProperty("device").GetString();
            int steps = trainingProcedure.GetProperty("steps").GetInt32();
            double trainSeconds = trainingProcedure.GetProperty("trainSeconds").GetDouble();

            var incumbents = new Dictionary<string, LayoutQaModel?>(StringComparer.OrdinalIgnoreCase);
            var judged = await JudgeAsync(jobId, held, candidate, cancellationToken, incumbents);
            if (judged is null)
            {
                // A yield during judging discards the trained output; the next attempt trains
                // again rather than trusting an unjudged candidate.
                DeleteQuietly(destination);
                return Report("yielded", "queued work started while the held-back documents were read; the attempt will run again",
                    training.Count, held.Count, located, missed, device, steps, trainSeconds, version);
            }
            // Adoption is asserted against the store's own picture, against the identity each type was
            // judged with, and refused outright if that picture moved.
            string stamp = startedUtc.ToString("O", CultureInfo.InvariantCulture);
            judged = judged.Select(verdict =>
            {
                if (!verdict.Adopt) return verdict;
                string? block = store.AdoptLayoutReaderModelOrRefuse(
                    jobId, verdict, version, candidate, trainedCount, receiptText, stamp,
                    new JudgedIncumbent(incumbents.GetValueOrDefault(verdict.Type)));
                // Any nonnull refusal other than "reset" is reported as the model in force having
                // changed.
                return block is null ? verdict : verdict with { Adopt = false, Reason = block == "reset" ? ResetDuringAttempt : IncumbentChangedDuringAttempt };
            }).ToList();
            var adopted = judged.Where(v => v.Adopt).Select(v => v.Type).ToList();
            var report = Report(adopted.Count > 0 ? "adopted" : "held", (adopted.Count > 0
                    ? $"layout reader fine-tuned on {trainedCount} confirmed documents is in force for {string.Join(", ", adopted)}"
                    : HeldSummary(trainedCount, judged))
                + "; training " + diagnosis
                + (start.Model is null ? "" : $"; warm-started from the model in force, {start.Lineage.Count(heldIds.Contains)} held-back document(s) it had trained on left unjudged"),
                trainedCount, held.Count, located, missed, device, steps, trainSeconds, version, judged);
            // The documents the verdicts were read over, named by what the human called them.
            report = report with
            {
                HeldBackSources = store.DocumentSourceNames(jobId, held.Select(d => d.Id)),
                Training = summary,
            };
            store.RecordLayoutReaderAttempt(jobId, confirmed, report.Outcome, report);
            EngineLog.Write($"Layout reader learning for {EngineLogTerm.Word(jobId)}: {EngineLogTerm.Word(report.Outcome)}; {trainedCount} training and {held.Count} held-back documents ({judged.Sum(v => v.HeldBackDocuments)} read to judge); {EngineLogTerm.Word(device ?? "unknown")}; {steps} steps in {(int)trainSeconds} s; {adopted.Count} of {judged.Count} types adopted.");
            return report;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A trainer that dies leaves its partial output behind, and the next run that picks this
            // data version up finds a directory in the way.
            DiscardFailedOutput(jobId, destination);
            bool domain = exception is LayoutReaderTrainerException or LayoutReaderIdentityException;
            var failed = Report("failed", $"layout reader learning failed ({(domain ? exception.Message : exception.GetType().Name)}); the models in force keep answering",
                training.Count, held.Count, located, missed);
            store.RecordLayoutReaderAttempt(jobId, confirmed, failed.Outcome, failed);
            EngineLog.Write($"Layout reader learning for {EngineLogTerm.Word(jobId)} failed: {EngineLogTerm.Kind(exception)}.");
            return failed;
        }
        finally
        {
            DeleteQuietly(scratch);
            // Runs whatever ended the attempt, including a yield or a cancellation; the store
            // decides which directories survive.
            Collect(jobId, modelsRoot, destination, startedUtc.UtcDateTime);
        }
    }

    /// <summary>
    /// Why the reader cannot train (null when it can), from the worker's --check, and whether the
    /// interpreter sees a CUDA card.
    /// </summary>
    internal static string HeldSummary(int trainingDocuments, IReadOnlyList<ReaderTypeVerdict> verdicts)
    {
        string Types(string reason) =>
            string.Join(", ", verdicts.Where(v => !v.Adopt && v.Reason == reason).Select(v => v.Type));
        string reset = Types(ResetDuringAttempt);
        string changed = Types(IncumbentChangedDuringAttempt);
        if (reset.Length == 0 && changed.Length == 0)
            return $"HOLD: the fine-tune on {trainingDocuments} confirmed documents beat no type's model on held-back documents";
        var reasons = new List<string>();
        if (reset.Length > 0) reasons.Add("learning was reset during the attempt for " + reset);
        if (changed.Length > 0) reasons.Add("the model in force changed during the attempt for " + changed);
        return "HOLD: " + string.Join("; ", reasons) + "; nothing from it was put in force";
    }

    /// <summary>
    /// What the worker's --check reported: why the reader cannot train (null when it can), and whether
    /// the interpreter sees a CUDA card.
    /// </summary>
    private static async Task<(string? Missing, bool Cuda)> CheckAsync(string python, string script, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo(python)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
            WorkingDirectory = Path.GetDirectoryName(script)!,
        };
        start.ArgumentList.Add(script);
        start.ArgumentList.Add("--check");
        start.Environment["PYTHONNOUSERSITE"] = "1";
        start.Environment["PYTHONDONTWRITEBYTECODE"] = "1";
        start.Environment["PYTHONPATH"] = Path.GetDirectoryName(script)!;
        using var process = Process.Start(start)
            ?? throw new InvalidOperationException("Could not start the layout reader trainer.");
        // The check does not need stdin; closed so a worker that waits for a command cannot hang it.
        process.StandardInput.Close();
        // Standard error is drained so a worker that writes much to it cannot block on a full pipe
        // before its stdout ends.
        _ = process.StandardError.ReadToEndAsync(cancellationToken);
        string output = await process.StandardOutput.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken);
        // The last frame wins, so earlier frames or stage output printed before the verdict do not
        // decide it.
        string? frame = output.Split('\n', StringSplitOptions.None).Select(l => l.Trim())
            .LastOrDefault(l => l.StartsWith(Prefix, StringComparison.Ordinal));
        // No frame at all means the interpreter could not import or run the script.
        if (frame is null) return ("the trainer could not start in the extraction runtime", false);
        using var result = JsonDocument.Parse(frame[Prefix.Length..]);
        var missing = result.RootElement.GetProperty("missing").EnumerateArray()
            .Select(m => m.GetString()!).ToList();
        bool cuda = result.RootElement.TryGetProperty("cuda", out var c) && c.ValueKind == JsonValueKind.True;
        return (missing.Count == 0 ? null : "the extraction runtime lacks " + string.Join(", ", missing), cuda);
    }

    /// <summary>
    /// Drives the worker: fine-tunes the base model on the examples, reporting progress frames and,
    /// when <paramref name="validate"/> is given, evaluations that the training control answers over
    /// stdin. Checks once a second whether the run must give way, and kills the child on yield or
    /// cancellation; the worker's checkpoints let a later run continue. Null when the run yielded.
    /// </summary>
    internal async Task<(JsonElement Receipt, string ReceiptText, ReaderTrainingControl? Control)?> TrainAsync(
        string jobId, (string Python, string Worker, string Base, string Tokenizer) trainer, string examples, string? validate,
        string output, int epochs, TimeSpan budget, CancellationToken cancellationToken,
        IReadOnlyList<string>? extra = null, string? checkpoints = null, string? init = null, bool cuda = false)
    {
        int processors = Environment.ProcessorCount;
        int idle = IdleThreads(processors);
        string profile = ResourceBudget.ConfiguredProfile();
        string courtesyFile = output + ".courtesy.json";
        TrainerPosture? posture = null;
        var start = new ProcessStartInfo(trainer.Python)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
            StandardOutputEncoding = Encoding.UTF8,
            WorkingDirectory = Path.GetDirectoryName(trainer.Worker)!,
        };
        foreach (string argument in TrainerArguments(
            trainer, examples, validate, output, epochs, budget, idle, checkpoints, init, courtesyFile)
            .Concat(extra ?? []))
            start.ArgumentList.Add(argument);
        start.Environment["PYTHONNOUSERSITE"] = "1";
        start.Environment["PYTHONDONTWRITEBYTECODE"] = "1";
        // The child takes nothing from a foreign PYTHONHOME, finds its own modules beside the script,
        // and never reaches for the network for its models.
        start.Environment.Remove("PYTHONHOME");
        start.Environment["PYTHONPATH"] = Path.GetDirectoryName(trainer.Worker)!;
        start.Environment["HF_HUB_OFFLINE"] = "1";
        start.Environment["TRANSFORMERS_OFFLINE"] = "1";
        // The numeric libraries' own thread pools follow the same count the trainer's threads use.
        foreach (string variable in new[] { "OMP_NUM_THREADS", "MKL_NUM_THREADS", "OPENBLAS_NUM_THREADS" })
            start.Environment[variable] = idle.ToString(CultureInfo.InvariantCulture);
        string? visible = GraphicsPlacement.BackgroundWorkVisibleDevices();
        if (visible is not null) start.Environment["CUDA_VISIBLE_DEVICES"] = visible;
        string accelerator = !cuda ? "processor"
            : start.Environment.TryGetValue("CUDA_VISIBLE_DEVICES", out string? chosen) && chosen is { Length: > 0 }
                ? $"card {chosen}" : "card";
        LayoutReaderTuningProgress.Update(jobId, state => state with
        {
            Device = accelerator, Curve = [], BestStep = null, BestScore = null,
        });
        // Every process the trainer starts answers to this lifetime, so a worker cannot outlive its
        // owner or take more memory than the limit.
        using var lifetime = new ChildProcessLifetime(TrainerMemoryLimit(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes));
        // The memory limit is a quarter of the memory the runtime sees as available, clamped to
        // 20-64 GB.
        using var process = Process.Start(start) ?? throw new InvalidOperationException("Could not start the layout reader trainer.");
        // A child that cannot be tracked could outlive this process or exceed the limit, so it is
        // killed before it does any work.
        if (!lifetime.TryTrack(process))
        {
            process.Kill(entireProcessTree: true);
            throw new InvalidOperationException("Could not contain the trainer's lifetime.");
        }
        var control = validate is null ? null
            : new ReaderTrainingControl(budget);
        // Without validation there are no commands to send; closing stdin keeps the worker from
        // waiting on one.
        if (control is null) process.StandardInput.Close();
        void TakeBackMachine(Process child)
        {
            var next = Posture(WorkstationCourtesy.MachineIsShared(profile), processors);
            // Called once a second; nothing is rewritten, reset or logged unless the posture
            // changed, and records compare by value so an equal posture returns here.
            if (posture == next) return;
            try
            {
                // The pacing file is written before the process settings so the worker can adjust
                // its own thread count even when setting priority or affinity fails.
                File.WriteAllText(courtesyFile, JsonSerializer.Serialize(new { threads = next.Threads }));
                if (!child.HasExited)
                {
                    child.PriorityClass = next.Priority;
                    // Affinity owns every CPU only on a whole-machine run; on the shared one it keeps
                    // the run on the top cores.
                    if (OperatingSystem.IsWindows() || OperatingSystem.IsLinux())
                        child.ProcessorAffinity = (nint)(next.Affinity ?? (processors >= 64 ? -1L : (1L << processors) - 1));
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or
                System.ComponentModel.Win32Exception or PlatformNotSupportedException)
            {
                // A failure leaves the posture unrecorded, so the next tick tries again instead of
                // believing the change took.
                return;
            }
            if (next.Shared)
                EngineLog.Write($"Layout reader learning for {EngineLogTerm.Word(jobId)}: sharing the computer with the person at it ({next.Threads} thread(s), below normal).");
            else if (posture is not null)
                EngineLog.Write($"Layout reader learning for {EngineLogTerm.Word(jobId)}: using the computer ({next.Threads} threads, normal priority).");
            posture = next;
            LayoutReaderTuningProgress.Update(jobId, state => state with { SharingMachine = next.Shared });
        }
        TakeBackMachine(process);
        _ = Task.Run(async () =>
        {
            try { await process.StandardError.BaseStream.CopyToAsync(Stream.Null); }
            catch (Exception)
            {
                // A closed error stream only ends the drain.
            }
        });
        // The worker's framing contract ends with one done or failed frame; those are kept for the
        // receipt and the diagnosis, while progress and evaluations are consumed as they arrive.
        var frames = new List<string>();
        var observer = Task.Run(async () =>
        {
            while (true)
            {
                string? line = await process.StandardOutput.ReadLineAsync();
                if (line is null) break;
                if (!line.StartsWith(Prefix, StringComparison.Ordinal)) continue;
                string frame = line[Prefix.Length..];
                var step = TrainingStep(frame);
                if (step is not null)
                {
                    // A progress frame mentioning refit marks the final pass over all documents,
                    // so the shown phase changes without a separate frame.
                    bool refit = frame.Contains("\"refit\"", StringComparison.Ordinal);
                    LayoutReaderTuningProgress.Update(jobId, state => state with
                    {
                        Step = step.Value.Step, Steps = step.Value.Steps, Phase = refit ? "refit" : state.Phase,
                    });
                }
                else if (control is not null && Evaluation(frame) is { } evaluation)
                {
                    var decision = control.Observe(evaluation);
                    var point = new LayoutReaderValidationPoint(evaluation.Step, evaluation.Epochs, evaluation.Seconds,
                        Math.Round(evaluation.Score, 4), evaluation.Types.ToDictionary(pair => pair.Key,
                            pair => new LayoutReaderValidationTally(pair.Value.Hits, pair.Value.Scored)));
                    LayoutReaderTuningProgress.Update(jobId, state => state with
                    {
                        Step = evaluation.Step,
                        Curve = (state.Curve ?? []).Append(point).ToArray(),
                        BestStep = control.Best?.Step,
                        BestScore = control.Best is null ? null : Math.Round(control.Best.Score, 4),
                        Patience = decision.Patience, SinceGain = decision.SinceGain,
                    });
                    // Replayed evaluations come from a resumed run's checkpoints; they rebuild the
                    // curve and still get a command, but are not logged again.
                    if (!evaluation.Replay)
                        EngineLog.Write($"Layout reader learning for {EngineLogTerm.Word(jobId)}: validation at step {evaluation.Step} ({evaluation.Epochs} epochs, {TimeSpan.FromSeconds(evaluation.Seconds)}): {Math.Round(evaluation.Score * 100, 1)}% (right {evaluation.Types.Values.Sum(t => t.Hits)} of {evaluation.Types.Values.Sum(t => t.Scored)}); noise {Math.Round(decision.Noise * 100, 2)} pt, {decision.SinceGain} of {decision.Patience} evaluations without a gain, rate {decision.LearningRate * 1e6} e-6; kept {decision.Keep}; stop {decision.Stop}.");
                    try
                    {
                        await process.StandardInput.WriteLineAsync(Command(decision));
                        await process.StandardInput.FlushAsync();
                    }
                    catch (IOException) { }
                    catch (ObjectDisposedException) { }
                }
                else lock (frames) frames.Add(frame);
            }
        });
        void DescribeChildMemory()
        {
            long? peak = lifetime.PeakProcessMemory();
            if (peak is { } bytes)
                EngineLog.Write($"Layout reader learning for {EngineLogTerm.Word(jobId)}: the trainer's peak committed memory was {bytes / (1024 * 1024)} MB.");
        }
        try
        {
            while (!process.HasExited)
            {
                // Checked once a second, so a yield or cancellation stops the child within about a
                // second.
                if (YieldsNow(jobId) || cancellationToken.IsCancellationRequested)
                {
                    try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                    await process.WaitForExitAsync(CancellationToken.None);
                    // A stopped run leaves its half-written output behind.
                    DeleteQuietly(output + ".partial");
                    // Cancellation surfaces as an exception; a yield returns null so the caller
                    // can report it and resume later.
                    cancellationToken.ThrowIfCancellationRequested();
                    return null;
                }
                TakeBackMachine(process);
                await Task.WhenAny(process.WaitForExitAsync(CancellationToken.None),
                    Task.Delay(TimeSpan.FromSeconds(1), CancellationToken.None));
            }
        }
        finally
        {
            // The pacing state is this learning run's alone, so it is removed whatever ended the run.
            try { File.Delete(courtesyFile); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A pacing file that cannot be removed now is harmless.
            }
            DescribeChildMemory();
        }
        // The observer is awaited only after exit, so every frame the worker wrote is read before
        // the receipt is looked for.
        await observer;
        string[] lines;
        lock (frames) lines = [.. frames];
        string? ended = lines.LastOrDefault(f => FrameKind(f) == "done");
        // A zero exit code alone is not success: the done frame and the output directory must both
        // exist.
        if (process.ExitCode != 0 || ended is null || !Directory.Exists(output))
        {
            string? reason = lines.LastOrDefault(f => FrameKind(f) == "failed");
            string? why = reason is null ? "no receipt" : JsonDocument.Parse(reason).RootElement.GetProperty("error").GetString();
            throw new LayoutReaderTrainerException("the trainer failed (" + why + ")");
        }
        using var document = JsonDocument.Parse(ended);
        var receipt = document.RootElement.GetProperty("receipt").Clone();
        string expected = receipt.GetProperty("modelSha256").GetString()!;
        // The receipt's hash is checked against the file on disk, so a candidate is never judged
        // from weights the worker did not vouch for.
        string actual = Convert.ToHexString(SHA256.HashData(
            await File.ReadAllBytesAsync(Path.Combine(output, "model.int8.onnx"), cancellationToken))).ToLowerInvariant();
        if (expected != actual) throw new InvalidDataException("The trained model does not match its receipt.");
        return (receipt, receipt.GetRawText(), control);
    }

    /// <summary>
    /// The arguments that decide what the child trains: the base and tokenizer, the examples, the
    /// output, either a fixed number of epochs or validation with a time budget and a refit, the
    /// checkpoints to resume from, the warm start, the pacing file and the thread count.
    /// </summary>
    internal static IReadOnlyList<string> TrainerArguments(
        (string Python, string Worker, string Base, string Tokenizer) trainer, string examples,
        string? validate, string output, int epochs, TimeSpan budget, int threads,
        string? checkpoints = null, string? init = null, string? courtesy = null) =>
    [
        trainer.Worker, "--base", trainer.Base, "--tokenizer", trainer.Tokenizer,
        "--train", examples, "--out", output,
        .. (validate is null
            ? new[] { "--epochs", epochs.ToString(CultureInfo.InvariantCulture) }
            : new[] { "--validate", validate, "--budget-seconds", Math.Max(1, (int)budget.TotalSeconds).ToString(CultureInfo.InvariantCulture), "--refit" }
              .Concat(checkpoints is null ? [] : new[] { "--checkpoints", checkpoints })),
        .. init is null ? [] : new[] { "--init", init },
        .. courtesy is null ? [] : new[] { "--courtesy", courtesy },
        "--threads", threads.ToString(CultureInfo.InvariantCulture), "--device", "auto",
    ];

    /// <summary>
    /// The reader to start from: the model in force for the type with the most training documents
    /// that has weights and a readable record of the documents it was trained on, together with that
    /// record. Nothing is warm started unless the environment switches it on.
    /// </summary>
    internal (string? Model, IReadOnlySet<string> Lineage) WarmStart(string jobId, IReadOnlyList<ReaderTrainingDocument> training)
    {
        // Anything but "on", ignoring case and surrounding spaces, turns warm starting off.
        if (!string.Equals(Environment.GetEnvironmentVariable(WarmStartVariable)?.Trim(), "on", StringComparison.OrdinalIgnoreCase))
            return (null, new HashSet<string>(StringComparer.Ordinal));
        foreach (var group in training.GroupBy(d => d.Type, StringComparer.OrdinalIgnoreCase)
                     .OrderByDescending(g => g.Count()))
        {
            LayoutQaModel? incumbent = store.LayoutReaderModelFor(jobId, group.Key);
            if (incumbent is null || !File.Exists(Path.Combine(incumbent.Directory, WeightsFile))) continue;
            var lineage = new HashSet<string>(StringComparer.Ordinal);
            string trained = Path.Combine(incumbent.Directory, LineageFile);
            // A model with no lineage file is skipped, because without it held-back documents it
            // trained on could not be excluded from judging.
            if (!File.Exists(trained)) continue;
            try { lineage.UnionWith(JsonSerializer.Deserialize<string[]>(File.ReadAllText(trained)) ?? []); }
            catch (JsonException) { continue; }
            return (incumbent.Directory, lineage);
        }
        return (null, new HashSet<string>(StringComparer.Ordinal));
    }

    /// <summary>
    /// One of the worker's validation evaluations, or null for any other frame.
    /// </summary>
    internal static ReaderEvaluation? Evaluation(string frame)
    {
        try
        {
            using var document = JsonDocument.Parse(frame);
            var root = document.RootElement;
            double Number(string name) =>
                root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("kind", out var kind)
                || kind.ValueKind != JsonValueKind.String || kind.GetString() != "eval"
                || !root.TryGetProperty("step", out var step) || !step.TryGetInt32(out int stepNumber)
                || !root.TryGetProperty("types", out var tallies) || tallies.ValueKind != JsonValueKind.Object)
                return null;
            var types = new Dictionary<string, (int Right, int Answers)>(StringComparer.OrdinalIgnoreCase);
            foreach (var type in tallies.EnumerateObject())
                if (type.Value.TryGetProperty("right", out var right) && right.TryGetInt32(out int rightCount)
                    && type.Value.TryGetProperty("answers", out var answers) && answers.TryGetInt32(out int answerCount)
                    && rightCount >= 0 && answerCount >= rightCount)
                    types[type.Name] = (rightCount, answerCount);
            return new ReaderEvaluation(
                stepNumber, Number("seconds"), Number("epochs"), types,
                root.TryGetProperty("budget", out var expired) && expired.ValueKind == JsonValueKind.True,
                Number("evalSeconds"), root.TryGetProperty("replay", out var recorded) && recorded.ValueKind == JsonValueKind.True);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>One stdin line for the worker, answering one evaluation.</summary>
    internal static string Command(ReaderTrainingDecision decision) =>
        JsonSerializer.Serialize(new
        {
            cmd = decision.Stop ? "stop" : "continue",
            keep = decision.Keep,
            rate = decision.LearningRate,
            reason = decision.StoppedBy,
        });

    /// <summary>
    /// The curve's line for one evaluation: the step, its epoch, its minutes, its score, each type's
    /// right answers of its answers, then the noise, the evaluations without a gain, the patience, the
    /// learning rate, whether the point was kept and why training stopped.
    /// </summary>
    internal static string CurveRow(ReaderEvaluation evaluation, ReaderTrainingDecision decision) =>
        FormattableString.Invariant($"{evaluation.Step},{evaluation.Epochs:0.###},{evaluation.Seconds / 60:0.00},{evaluation.Score:0.0000},")
        + string.Join(",", evaluation.Types.OrderBy(t => t.Key, StringComparer.OrdinalIgnoreCase)
            .Select(t => FormattableString.Invariant($"{t.Value.Hits}/{t.Value.Scored}")))
        + FormattableString.Invariant($",{decision.Noise:0.0000},{decision.SinceGain},{decision.Patience},{decision.LearningRate:0.###e0},{(decision.Keep ? 1 : 0)},{decision.StoppedBy}");

    /// <summary>
    /// The step and intended maximum of one training-progress frame, or null for any other frame.
    /// A frame that fails to parse is not progress.
    /// </summary>
    internal static (int Step, int Steps)? TrainingStep(string frame)
    {
        try
        {
            using var document = JsonDocument.Parse(frame);
            var root = document.RootElement;
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("kind", out var kind) && kind.ValueKind == JsonValueKind.String
                && kind.GetString() == "progress"
                && root.TryGetProperty("step", out var step) && step.TryGetInt32(out int stepNumber)
                && root.TryGetProperty("steps", out var steps) && steps.TryGetInt32(out int intendedSteps)
                    ? (stepNumber, intendedSteps)
                    : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The <c>kind</c> of one worker frame, or null when the frame is not JSON. A frame that fails
    /// to parse is never evidence of a result; the caller decides what its absence means.
    /// </summary>
    internal static string? FrameKind(string frame)
    {
        try
        {
            using var document = JsonDocument.Parse(frame);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("kind", out var kind)
                && kind.ValueKind == JsonValueKind.String ? kind.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Reads the held-back documents with the model in force and with the candidate and judges each
    /// type on the confirmed answers. Null when the run yielded between documents; the caller deletes
    /// the unfinished output.
    /// </summary>
    internal async Task<IReadOnlyList<ReaderTypeVerdict>?> JudgeAsync(
        string jobId, IReadOnlyList<ReaderTrainingDocument> judged, LayoutQaModel candidate, CancellationToken cancellationToken,
        // Receives the model in force each type was judged against, so the caller adopts against the
        // same identity the reads used.
        IDictionary<string, LayoutQaModel?>? judgedAgainst = null)
    {
        var schemas = store.LayoutReaderSchemas(jobId);
        var rows = new Dictionary<string, List<(string Document, ReaderConfirmedAnswer Answer, string? Before, string? After)>>(StringComparer.OrdinalIgnoreCase);
        string? dump = Environment.GetEnvironmentVariable(LabJudgedRowsVariable) is { Length: > 0 } lab ? lab : null;
        var incumbents = new Dictionary<string, LayoutQaModel?>(StringComparer.OrdinalIgnoreCase);
        foreach (string type in judged.Select(d => d.Type).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            incumbents[type] = store.LayoutReaderModelFor(jobId, type);
            LayoutQaModel? current = store.NewestLayoutReaderModel(jobId, type);
            // The store naming a newer model than the one in force means files are missing where
            // the store names them; judging against either would compare the wrong models.
            if (current is not null && current != incumbents[type])
                throw new LayoutReaderIdentityException(
                    $"the model in force for a type ({current.Sha256[..12]}) has no files where the store names them; nothing was judged");
        }
        if (judgedAgainst is not null)
            foreach (var (type, against) in incumbents) judgedAgainst[type] = against;

        // Ordered by type, then by original order, so the readers take one type's documents
        // together and a yield leaves whole types unread rather than a scatter.
        var queue = new Queue<ReaderTrainingDocument>(judged.Select((document, index) => (document, index))
            .OrderBy(item => item.document.Type, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.index).Select(item => item.document));
        object gate = new();
        bool yielded = false;
        var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        LayoutReaderTuningProgress.Update(jobId, state => state with
        {
            Phase = "judging", Judged = 0, ToJudge = judged.Count,
        });

        // Reads one held-back document with the model in force and with the candidate, and checks
        // that each answer came from the model that was asked.
        async Task JudgeOneAsync(ReaderTrainingDocument document)
        {
            var schema = schemas.FirstOrDefault(s => s.Name.Equals(document.Type, StringComparison.OrdinalIgnoreCase));
            // A document with no words on any page, or with no confirmed answer for a field the reader
            // reads, gives nothing to judge.
            if (schema is null || !document.Pages.Any(p => p.Words.Count > 0)) return;
            var fields = schema.Fields.Where(f => f.ReadText
                && document.Answers.Any(a => a.Field.Equals(f.Name, StringComparison.OrdinalIgnoreCase))).ToArray();
            if (fields.Length == 0) return;
            var (request, indexes) = LayoutFieldReader.BuildRequest(document.Pages, fields);
            var before = LayoutFieldReader.Select(document.Pages, fields,
                Identified(await read(request with { Model = incumbents[document.Type] }, stop.Token), incumbents[document.Type]), indexes);
            var after = LayoutFieldReader.Select(document.Pages, fields,
                Identified(await read(request with { Model = candidate }, stop.Token), candidate), indexes);
            var pairs = document.Answers.Where(answer => fields.Any(f => f.Name.Equals(answer.Field, StringComparison.OrdinalIgnoreCase)))
                .Select(answer => (document: document.Id, answer,
                    before: before.FirstOrDefault(s => s.Field.Equals(answer.Field, StringComparison.OrdinalIgnoreCase))?.Value,
                    after: after.FirstOrDefault(s => s.Field.Equals(answer.Field, StringComparison.OrdinalIgnoreCase))?.Value))
                .ToList();
            lock (gate)
            {
                if (!rows.TryGetValue(document.Type, out var target)) rows[document.Type] = target = [];
                target.AddRange(pairs);
                if (dump is not null) File.AppendAllLines(dump, pairs.Select(row => JsonSerializer.Serialize(new {
                    document = row.document, type = document.Type, field = row.answer.Field,
                    kind = row.answer.Kind, answer = row.answer.Answer,
                    before = row.before, after = row.after,
                    beforeSame = !string.IsNullOrWhiteSpace(row.before) && AnswerComparison.SameExport(row.before, row.answer.Answer, row.answer.Kind),
                    afterSame = !string.IsNullOrWhiteSpace(row.after) && AnswerComparison.SameExport(row.after, row.answer.Answer, row.answer.Kind),
                })));
            }
        }

        Task Reader(int _) => Task.Run(async () =>
        {
            while (true)
            {
                ReaderTrainingDocument document;
                lock (gate)
                {
                    // Each reader checks for a yield before taking a document, so a yield stops
                    // new reads while those already started finish.
                    if (yielded || stop.IsCancellationRequested || queue.Count == 0) break;
                    if (YieldsNow(jobId)) { yielded = true; break; }
                    document = queue.Dequeue();
                }
                // The count goes up when a document is taken, before its read ends, so it counts
                // documents started.
                LayoutReaderTuningProgress.Update(jobId, state => state with
                {
                    Judged = state.Judged + 1,
                });
                try { await JudgeOneAsync(document); }
                catch (OperationCanceledException) when (stop.IsCancellationRequested && !cancellationToken.IsCancellationRequested) { break; }
                catch { stop.Cancel(); throw; }
            }
        });
        try
        {
            // At most one reader per document, and at least one even when there is nothing to
            // judge.
            await Task.WhenAll(Enumerable.Range(0, Math.Min(_judges, Math.Max(1, judged.Count))).Select(Reader));
            cancellationToken.ThrowIfCancellationRequested();
            // A yielded run returns no verdicts at all, even for types fully read, since the
            // caller discards the candidate.
            return yielded ? null : rows
                .OrderBy(r => r.Key, StringComparer.OrdinalIgnoreCase)
                .Select(r => LayoutReaderTuning.Judge(r.Key, r.Value))
                .ToList();
        }
        finally { stop.Dispose(); }
    }

    /// <summary>
    /// Checks that a held-back read ran the model that was asked for; a mismatch would change the
    /// judgement silently, so it stops the attempt instead.
    /// </summary>
    internal static LayoutQaResult Identified(LayoutQaResult result, LayoutQaModel? asked)
    {
        // The no-model request names the active reader; its identity is its sha.
        string expected = asked?.Sha256 ?? "953827554f648fe32227aa0ed39c59b34f98de7ba4ebcd90661f2427c902d33d";
        return string.Equals(result.ModelSha256, expected, StringComparison.OrdinalIgnoreCase)
            ? result
            : throw new LayoutReaderIdentityException(
                $"a held-back read ran model {Short(result.ModelSha256)} where {Short(expected)} was asked; nothing was judged");
    }

    private static string Short(string? sha) => sha is { Length: >= 12 } ? sha[..12] : "(none)";

    /// <summary>
    /// Deletes model directories nothing needs once the attempt has ended: this attempt's own output
    /// when the store does not name it, and directories older than the attempt that the store does
    /// not name. The resume checkpoints are kept.
    /// </summary>
    internal void Collect(string jobId, string root, string output, DateTime attemptStartedUtc)
    {
        if (!Directory.Exists(root)) return;
        var protectedPaths = store.LayoutReaderModelDirectoriesInUse(jobId);
        string outputFull = Path.GetFullPath(output);
        foreach (string candidate in Directory.EnumerateDirectories(root))
        {
            string path = Path.GetFullPath(candidate);
            // The resume folder holds the checkpoints a yielded run continues from, so it is never
            // collected.
            if (protectedPaths.Contains(path) || Path.GetFileName(path).Equals(ResumeFolder, StringComparison.OrdinalIgnoreCase)) continue;
            // Other directories written since just before this attempt started are left, since a
            // concurrent step may still be writing them; two seconds allows for coarse folder
            // timestamps. This attempt's output is deleted unless the store names it.
            if (!path.Equals(outputFull, StringComparison.OrdinalIgnoreCase)
                && Directory.GetLastWriteTimeUtc(candidate) >= attemptStartedUtc - FolderTimeSlack) continue;
            DeleteQuietly(candidate);
        }
    }

    /// <summary>
    /// Deletes a failed attempt's output when the store does not name it.
    /// </summary>
    internal void DiscardFailedOutput(string jobId, string output)
    {
        bool protect;
        try { protect = store.LayoutReaderModelDirectoriesInUse(jobId).Contains(Path.GetFullPath(output)); }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // An inconclusive read of the store leaves the version alone; deleting weights the store
            // might name would trade one problem for losing a model in force permanently.
            protect = true;
        }
        if (!protect) DeleteQuietly(output);
    }

    private static void DeleteQuietly(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A locked directory is left for a later collection; the attempt's outcome is already recorded.
        }
    }
}
