/*
 * Runs a long-lived Python worker that finds candidate values for named fields in OCR text,
 * speaking one JSON request line and one prefixed JSON response line over the worker's standard
 * streams. CreateInstalled resolves the interpreter, script and model folder from environment
 * variables or folders beside the application; ExtractAsync then serializes a request, starts the
 * worker on demand and strictly checks the reply against the text it was given. A semaphore admits
 * one request at a time, while a lock guards the shared process handle so that reads, Stop and
 * Dispose agree on which worker is current. A failed or timed-out read stops the worker so the
 * next read starts a fresh one, and ProbeAsync caches the outcome of a small test read.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using SemaphoreSlim = System.Threading.SemaphoreSlim;

namespace ZaldaRen.DocumentEngine;

internal sealed class FastScalarClient : IDisposable
{
    /// <summary>
    /// Strict UTF-8 with no byte-order mark; it throws on unpaired surrogates instead of
    /// substituting, which both request validation and the checksum rely on.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    internal const string Model = "fastino/gliner2.5-multi-v1";
    internal const string Revision = "aaecfe45db1d828c963717054ccb868e8ad1f1d5";
    /// <summary>
    /// Marks the one stdout line that carries the response, so any other output fails the read
    /// rather than being parsed.
    /// </summary>
    private const string Prefix = "@@ZALDAREN@@";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    internal static readonly TimeSpan ProbeFailureKept = TimeSpan.FromMinutes(10);
    internal static readonly TimeSpan ProbeSuccessKept = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Serializes whole requests, since one stdin/stdout pair cannot carry two exchanges at once.
    /// </summary>
    private readonly SemaphoreSlim _commands = new(1, 1);
    /// <summary>
    /// Guards _process and _disposed; each start, stop and dispose of the worker happens under it.
    /// </summary>
    private readonly object _gate = new();
    private readonly ChildProcessLifetime _lifetime = new();
    /// <summary>
    /// Guards _probeResult and _probing, separately from _gate so a waiting probe caller never
    /// blocks process control.
    /// </summary>
    private readonly object _probeGate = new();

    /// <summary>
    /// Evaluated once per process: hiding every GPU with CUDA_VISIBLE_DEVICES set to -1, or having
    /// no usable card, counts as processor-only.
    /// </summary>
    private static readonly Lazy<bool> ProcessorOnly = new(() =>
        Environment.GetEnvironmentVariable("CUDA_VISIBLE_DEVICES")?.Trim() == "-1"
        || !GraphicsAdapters.Detect().AnyUsableCard);
    private readonly string _python;
    /// <summary>
    /// Time the last probe finished and its failure message, null on success; absent until a probe
    /// completes.
    /// </summary>
    private (DateTimeOffset Kept, string? Failure)? _probeResult;
    /// <summary>
    /// The probe in flight, shared by concurrent callers and cleared when it records its verdict.
    /// </summary>
    private Task<string?>? _probing;
    private readonly string _worker;
    private readonly string _models;
    private readonly int _threads;
    private readonly bool _processorOnly;
    /// <summary>
    /// Current worker, or null after a stop; it may also be a process that has already exited,
    /// which EnsureProcess replaces.
    /// </summary>
    private Process? _process;
    private bool _disposed;

    internal static FastScalarClient CreateInstalled()
    {
        // An environment override wins unless it is blank; the result must be a fully qualified
        // existing file that is neither a directory nor a reparse point, otherwise the runtime
        // counts as not installed.
        string FilePath(string variable, string fallback)
        {
            string? configured = Environment.GetEnvironmentVariable(variable);
            string path = string.IsNullOrWhiteSpace(configured) ? fallback : configured;
            if (!Path.IsPathFullyQualified(path) || !File.Exists(path)
                || (File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            {
                throw new FieldReaderMissingException("Faster extraction runtime is not installed. Install its runtime pack or choose Higher accuracy."); 
            }

            return Path.GetFullPath(path);
        }

        // The bundled runtime folder is used when it holds python.exe; otherwise the alternative
        // folder name becomes the fallback root.
        string root = Path.Combine(AppContext.BaseDirectory, "extraction-runtime");
        if (!File.Exists(Path.Combine(root, "python.exe")))
        {
            root = Path.Combine(AppContext.BaseDirectory, "fast-extraction-runtime");
        }

        string fallbackPython = Path.Combine(root, "python.exe");
        // Without a bundled runtime, a provisioned runtime pack is used when one is known.
        string python = FilePath(
            "ZALDAREN_FAST_EXTRACTION_PYTHON",
            File.Exists(fallbackPython) ? fallbackPython : ProvisionedPacks.FastExtractionPython ?? fallbackPython);
        string worker = FilePath(
            "ZALDAREN_FAST_EXTRACTION_WORKER",
            Path.Combine(AppContext.BaseDirectory, "supplemental-worker", "fast_scalar.py"));
        // A set model variable is taken as given, even if empty, and only then checked for being a
        // fully qualified existing folder.
        string models = Environment.GetEnvironmentVariable("ZALDAREN_FAST_EXTRACTION_MODEL_DIRECTORY")
            ?? Path.Combine(Path.GetDirectoryName(python)!, "models", "gliner2.5-multi-v1");
        if (!Path.IsPathFullyQualified(models) || !Directory.Exists(models))
        {
            throw new FieldReaderMissingException("GLiNER 2.5 model assets are missing. Install the faster extraction runtime pack.");
        }

        return new FastScalarClient(
            python, worker, models, ResourceBudget.Detect().WorkerThreads,
            ProcessorOnlyWorkstation());
    }

    internal static bool ProcessorOnlyWorkstation() => ProcessorOnly.Value;

    // A machine without a usable graphics card gets a longer limit per read.
    internal static TimeSpan RequestTimeLimit(bool processorOnly) =>
        TimeSpan.FromMinutes(processorOnly ? 15 : 3);

    /// <summary>
    /// The thread range matches the one ValidateResult requires the worker to echo back; paths are
    /// normalized once here and reused on every worker start.
    /// </summary>
    internal FastScalarClient(string python, string worker, string models, int threads, bool processorOnly = false)
    {
        if (threads is < 1 or > 64) throw new ArgumentOutOfRangeException(nameof(threads));
        _python = Path.GetFullPath(python);
        _worker = Path.GetFullPath(worker);
        _models = Path.GetFullPath(models);
        _threads = threads;
        _processorOnly = processorOnly;
    }

    /// <summary>
    /// One fixed, one-field read; on a cold client it starts the worker and loads the model, so it
    /// surfaces setup failures early.
    /// </summary>
    internal async Task PrepareAsync(CancellationToken cancellationToken)
        => await ExtractAsync(
            "Reference: READY",
            [new FastScalarField("Reference", "Reference identifier")],
            cancellationToken);

    // Starts and loads the worker as a first read would; the probe itself runs uncancelled,
    // and the caller's token only ends the caller's wait.
    internal Task<string?> ProbeAsync(CancellationToken cancellationToken)
    {
        Task<string?> attempt;
        lock (_probeGate)
        {
            if (_probeResult is { } remembered)
            {
                // A remembered verdict is reused for a while: a success briefly, a failure longer.
                TimeSpan kept = remembered.Failure is null ? ProbeSuccessKept : ProbeFailureKept;
                if (DateTimeOffset.UtcNow - remembered.Kept < kept)
                {
                    return Task.FromResult(remembered.Failure);
                }
            }

            // Concurrent callers share one running probe.
            attempt = _probing ??= Task.Run(RunProbeAsync);
        }

        // Cancelling only abandons this caller's wait; the shared probe runs on and still records
        // its verdict.
        return attempt.WaitAsync(cancellationToken);
    }

    private async Task<string?> RunProbeAsync()
    {
        // Stays null for timeouts, cancellations and disposal, so those outcomes are stored as a
        // pass and reused for ProbeSuccessKept.
        string? failure = null;
        try
        {
            await PrepareAsync(CancellationToken.None);
        }
        catch (Exception error) when (error is TimeoutException or OperationCanceledException or ObjectDisposedException)
        {
            // A caller's dropped wait or a shutdown is not a verdict, and the row's own read still follows.
        }
        catch (Exception error)
        {
            // Any other error's message becomes the cached failure, reused for ProbeFailureKept.
            failure = error.Message;
        }

        lock (_probeGate)
        {
            // Recording the verdict and clearing the running task in one step lets the next caller
            // after expiry start a new probe.
            _probeResult = (DateTimeOffset.UtcNow, failure);
            _probing = null;
        }

        EngineLog.Write($"GLiNER test read {EngineLogTerm.Word(failure is null ? "passed" : "failed")}.");
        return failure;
    }

    internal async Task<FastScalarResult> ExtractAsync(
        string text,
        IReadOnlyList<FastScalarField> fields,
        CancellationToken cancellationToken)
    {
        try
        {
            return await ExtractOnceAsync(text, fields, cancellationToken);
        }
        catch (Exception error) when (WorkerDied(error) && !cancellationToken.IsCancellationRequested)
        {
            // Timeouts and cancellations are not retried; only a worker that died mid-read is asked once more on a fresh worker.
            EngineLog.Write($"GLiNER worker stopped during a read ({EngineLogTerm.Kind(error)}); the read is asked again on a fresh worker.");
            // The failed attempt has already stopped the old worker, so EnsureProcess starts a new
            // one; a second failure propagates.
            return await ExtractOnceAsync(text, fields, cancellationToken);
        }
    }

    // An ended stream or a broken pipe means the worker died; a missing file or folder does not.
    internal static bool WorkerDied(Exception error) => error is EndOfStreamException
        or (IOException and not FileNotFoundException and not DirectoryNotFoundException);

    private async Task<FastScalarResult> ExtractOnceAsync(
        string text,
        IReadOnlyList<FastScalarField> fields,
        CancellationToken cancellationToken)
    {
        // Validation runs before the semaphore, so malformed requests fail without waiting for or
        // disturbing the worker.
        ValidateRequest(text, fields);
        // A private copy keeps the serialized fields and the ones checked against the result
        // identical.
        FastScalarField[] ordered = [.. fields];
        // Cancellation while waiting throws before the try, so Release runs only after a
        // successful wait.
        await _commands.WaitAsync(cancellationToken);
        try
        {
            Stopwatch clock = Stopwatch.StartNew();
            bool started = false;
            Process? callerProcess = null;
            try
            {
                using var response = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The linked source fires either on the caller's token or after 3 minutes, or 15
                // on a processor-only machine.
                response.CancelAfter(RequestTimeLimit(_processorOnly));
                // Only feeds the log: true when no live worker existed before this read.
                lock (_gate) started = _process is not { HasExited: false };
                Process process = callerProcess = EnsureProcess();
                // A fresh random id per request; the response must echo it, so output meant for
                // another request is rejected.
                string id = Guid.NewGuid().ToString("N");
                string request = JsonSerializer.Serialize(
                    new
                    {
                        id,
                        command = "extract-scalars",
                        payload = new { text, fields = ordered }
                    },
                    Json);
                // Checked on serialized length in characters, which includes JSON escaping, so
                // text under the 100,000-character limit can still exceed it.
                if (request.Length >= 1_000_000)
                {
                    throw new InvalidDataException("Scalar request exceeds the protocol limit.");
                }

                // The web serializer defaults escape control characters, so the request stays on
                // one line, which the worker's line framing needs.
                await process.StandardInput.WriteLineAsync(request.AsMemory(), response.Token);
                await process.StandardInput.FlushAsync(response.Token);
                string line = await ReadFrameAsync(process.StandardOutput, response.Token);
                if (!line.StartsWith(Prefix, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("Unexpected scalar worker response.");
                }

                using JsonDocument document = JsonDocument.Parse(line[Prefix.Length..]);
                JsonElement root = document.RootElement;
                // A missing or different id fails the read as invalid data, which then stops the
                // worker.
                if (!root.TryGetProperty("id", out JsonElement responseId) || responseId.GetString() != id)
                {
                    throw new InvalidDataException("Scalar worker response identity differs.");
                }
                // Only a literal JSON true counts as success; any refusal is reported and surfaced
                // as a user-facing error.
                if (!root.TryGetProperty("ok", out JsonElement ok) || ok.ValueKind != JsonValueKind.True)
                {
                    FieldReaderWorkerExit.ReportRefusal("GLiNER", root);
                    throw new InvalidOperationException("Faster extraction could not read this document. Check its runtime assets or explicitly choose Higher accuracy.");
                }

                FastScalarResult result = root.GetProperty("result").Deserialize<FastScalarResult>(Json)
                    ?? throw new InvalidDataException("Missing scalar result.");
                // Checked against the private copy and the configured thread count.
                ValidateResult(result, text, ordered, _threads);
                EngineLog.Write(
                    $"GLiNER read: {text.Length} character(s), {ordered.Length} field(s), "
                    + $"worker {EngineLogTerm.Word(started ? "started" : "warm")}, {clock.ElapsedMilliseconds} ms "
                    + $"({(long)result.ExtractionMilliseconds} ms reading).");
                return result;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                EngineLog.Write(
                    $"GLiNER read timed out: {text.Length} character(s), {ordered.Length} field(s), "
                    + $"worker {EngineLogTerm.Word(started ? "started" : "warm")}, {clock.ElapsedMilliseconds} ms "
                    + $"of {(int)RequestTimeLimit(_processorOnly).TotalMinutes} min.");
                // The linked timeout fired while the caller had not cancelled; the worker's state
                // is unknown, so it is stopped before reporting a timeout.
                Stop();
                throw new TimeoutException("Faster extraction timed out. No heavy fallback was started.");
            }
            catch (Exception error)
            {
                // No exit code is gathered when the caller cancelled, since the error then comes
                // from the cancellation.
                int? exitCode = cancellationToken.IsCancellationRequested ? null : FieldReaderWorkerExit.OwnExitCode(callerProcess, error);
                // Any failure discards the worker so unread output or a half-finished exchange
                // cannot leak into the next request.
                Stop();
                FieldReaderWorkerExit.Report("GLiNER", error, exitCode);
                throw;
            }
        }
        finally
        {
            _commands.Release();
        }
    }

    internal static void ValidateRequest(string text, IReadOnlyList<FastScalarField> fields)
    {
        if (string.IsNullOrWhiteSpace(text)) throw new ArgumentException("Faster extraction requires usable OCR text.");
        if (text.Length > 100_000) throw new ArgumentException("Faster extraction OCR text exceeds 100,000 characters.");
        // Between 1 and 128 fields, each with a name of at most 200 characters and a description
        // of at most 1,000, neither blank.
        if (fields.Count is < 1 or > 128) throw new ArgumentException("Faster extraction requires between 1 and 128 scalar fields.");
        if (fields.Any(f => f == null || string.IsNullOrWhiteSpace(f.Name) || f.Name.Length > 200
            || string.IsNullOrWhiteSpace(f.Description) || f.Description.Length > 1_000))
        {
            throw new ArgumentException("Faster extraction field names or descriptions are empty or exceed their size limits.");
        }

        // Names must differ ordinally; "Total" and "total" count as two fields.
        if (fields.Select(f => f.Name).Distinct(StringComparer.Ordinal).Count() != fields.Count)
        {
            throw new ArgumentException("Faster extraction requires unique scalar field names.");
        }

        // Called only for its side effect: the strict encoding throws on an unpaired surrogate,
        // rejecting text the worker could not receive intact.
        Utf8.GetByteCount(text);
    }

    internal static void ValidateResult(FastScalarResult result, string text, IReadOnlyList<FastScalarField> fields, int threads)
    {
        // Lowercase hex SHA-256 of the exact UTF-8 text; the worker must report the same digest,
        // proving it read this text.
        string checksum = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(Utf8.GetBytes(text))).ToLowerInvariant();
        // The reply must name the expected model, revision, architecture, CPU device, thread count
        // and UTF-16 offsets, report finite non-negative timings, and key candidates by exactly
        // the requested field names.
        if (threads is < 1 or > 64 || result.Model != Model || result.Revision != Revision
            || result.Architecture != "boundary" || result.Device != "cpu" || result.Threads != threads
            || result.OffsetEncoding != "utf-16" || result.OcrSha256 != checksum
            || !double.IsFinite(result.LoadMilliseconds) || result.LoadMilliseconds < 0
            || !double.IsFinite(result.ExtractionMilliseconds) || result.ExtractionMilliseconds < 0
            || result.Candidates is null
            || !fields.Select(f => f.Name).ToHashSet(StringComparer.Ordinal)
                .SetEquals(result.Candidates.Keys))
        {
            throw new InvalidDataException("Faster extraction returned a different reader or source identity.");
        }

        int count = 0;
        foreach (List<FastScalarCandidate>? candidates in result.Candidates.Values)
        {
            // The 10,000 cap applies to the running total over all fields and is checked before
            // each list is examined.
            if (candidates is null || (count += candidates.Count) > 10_000)
                throw new InvalidDataException("Incomplete scalar candidate response.");
            foreach (FastScalarCandidate candidate in candidates)
            {
                // Offsets are UTF-16 indexes into the text; for "Reference: READY", Start 11 and
                // End 16 must carry Text "READY", and neither end may split a surrogate pair.
                if (candidate is null || candidate.Start < 0 || candidate.End <= candidate.Start
                    || candidate.End > text.Length
                    || candidate.Text is null
                    || !text.AsSpan(candidate.Start, candidate.End - candidate.Start).SequenceEqual(candidate.Text)
                    || !double.IsFinite(candidate.Confidence) || candidate.Confidence is < 0 or > 1
                    || char.IsLowSurrogate(text[candidate.Start])
                    || char.IsHighSurrogate(text[candidate.End - 1]))
                {
                    throw new InvalidDataException("Faster extraction returned a value outside its exact OCR span.");
                }
            }
        }
    }

    // Lets tests make lifetime containment refuse a started worker.
    internal Func<Process, bool>? RefuseChildTrackingForTesting { get; set; }

    /// <summary>
    /// Returns the live worker or starts one under _gate; disposal is checked first so no worker
    /// starts after Dispose.
    /// </summary>
    private Process EnsureProcess()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            Process? existing = _process;
            if (existing is not { HasExited: false })
            {
                StopLocked();
                // The files are checked again at each start, since they may have been removed
                // after construction.
                if (!File.Exists(_python) || !File.Exists(_worker) || !Directory.Exists(_models))
                {
                    throw new FieldReaderMissingException("The Faster extraction runtime is not installed.");
                }

                var startInfo = new ProcessStartInfo(_python)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardInputEncoding = Utf8, StandardOutputEncoding = Utf8, StandardErrorEncoding = Utf8
                };
                // ArgumentList passes each value as its own argument, so paths with spaces need no
                // quoting.
                foreach (string argument in new[]
                {
                    _worker, "--model-directory", _models,
                    "--threads", _threads.ToString(CultureInfo.InvariantCulture)
                })
                {
                    startInfo.ArgumentList.Add(argument);
                }

                // Keeps user site-packages, bytecode writes and inherited PYTHONPATH or PYTHONHOME
                // from affecting the bundled interpreter.
                startInfo.Environment["PYTHONNOUSERSITE"] = "1";
                startInfo.Environment["PYTHONDONTWRITEBYTECODE"] = "1";
                startInfo.Environment.Remove("PYTHONPATH");
                startInfo.Environment.Remove("PYTHONHOME");
                // Keeps the Hugging Face libraries from reaching the network, so the model loads
                // only from the local folder.
                startInfo.Environment["HF_HUB_OFFLINE"] = "1";
                startInfo.Environment["TRANSFORMERS_OFFLINE"] = "1";
                _process = Process.Start(startInfo) ?? throw new InvalidOperationException("Could not start faster extraction.");
                ProcessPowerThrottling.OptOutOnProcessorMachine(_process, "gliner");
                // A worker whose lifetime could not be contained is stopped, unless it had already exited before tracking.
                if (RefuseChildTrackingForTesting?.Invoke(_process) == true || !_lifetime.TryTrack(_process))
                {
                    // A worker that exited before tracking is kept, and the read that follows
                    // fails on its closed streams.
                    if (!FieldReaderWorkerExit.ExitedBeforeTracking(_process))
                    {
                        StopLocked();
                        throw new InvalidOperationException("Could not contain the scalar worker lifetime.");
                    }
                }

                Process process = _process;
                // Standard error is redirected, so it is drained in the background; otherwise a
                // full pipe could stall the worker.
                _ = Task.Run(async () =>
                {
                    try { await process.StandardError.BaseStream.CopyToAsync(Stream.Null); }
                    catch (Exception error) when (error is IOException or ObjectDisposedException or InvalidOperationException)
                    {
                        // Draining stops when the worker stops; the stopped process remains the observable failure state.
                    }
                });
            }
            return _process!;
        }
    }

    /// <summary>
    /// Collects one newline-ended line in 4,096-character chunks and requires the newline to be the
    /// last character returned by that chunk's read.
    /// </summary>
    private static async Task<string> ReadFrameAsync(StreamReader reader, CancellationToken token)
    {
        var frame = new StringBuilder();
        var buffer = new char[4096];
        int count;
        int newline;
        do
        {
            count = await reader.ReadAsync(buffer.AsMemory(), token);
            if (count == 0) throw new EndOfStreamException("Faster extraction stopped before returning its result.");
            // Only characters before the newline are kept; the newline itself is dropped.
            newline = Array.IndexOf(buffer, '\n', 0, count);
            frame.Append(buffer, 0, newline < 0 ? count : newline);
            // The 8 MiB cap is checked after each chunk, so a frame may exceed it by up to one
            // chunk before failing.
            if (frame.Length > 8 * 1024 * 1024) throw new InvalidDataException("Scalar response limit exceeded.");
        } while (newline < 0);

        // Characters after the newline in the same read mean the worker sent more than one
        // response.
        if (newline != count - 1)
        {
            throw new InvalidDataException("Unexpected extra scalar response frame.");
        }

        // A trailing carriage return from a CRLF line ending is removed.
        return frame.ToString().TrimEnd('\r');
    }

    private void Stop()
    {
        lock (_gate)
        {
            StopLocked();
        }
    }

    private void StopLocked()
    {
        Process? process = _process;
        // The field is cleared before stopping, so callers see no worker even if stopping throws.
        _process = null;
        if (process is null) return;
        FieldReaderWorkerExit.Stop("GLiNER", process);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Repeated calls do nothing; setting the flag under _gate makes later EnsureProcess
            // calls throw.
            if (_disposed) return;
            _disposed = true;
            try
            {
                StopLocked();
            }
            finally
            {
                // Lifetime tracking is released even if stopping the worker fails.
                _lifetime.Dispose();
            }
        }
    }
}
