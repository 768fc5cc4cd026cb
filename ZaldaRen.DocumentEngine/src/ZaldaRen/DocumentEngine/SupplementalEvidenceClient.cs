using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One lane of the optional evidence reader: a Python worker (TableFormer) that reads a
/// document's tables, one JSON request a line on its standard input, answered on its standard
/// output as <c>@@ZALDAREN@@{id, ok, outcome, result, error}</c>, as the engine's other workers
/// answer. A card lane runs its worker on its one card, from the card pack's site, and stops it
/// after each read when the lane says so. The worker starts on the first read and stays warm.
/// </summary>
internal sealed class SupplementalEvidenceClient : IDisposable
{
    private const string Prefix = "@@ZALDAREN@@";
    private const string Reader = "TableFormer";
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan RequestLimit = TimeSpan.FromMinutes(10);

    private readonly Func<bool, int> _threadsFor;
    private readonly TableCardLane? _lane;
    private readonly string? _site;
    private readonly string _python;
    private readonly string _worker;
    private readonly SemaphoreSlim _commands = new(1, 1);
    private readonly object _gate = new();
    private readonly ChildProcessLifetime _lifetime = new();
    private Process? _process;
    private string? _lastOutcome;
    private bool _disposed;

    /// <summary>A processor lane: its threads as the pool plans them for light or heavy work.</summary>
    internal SupplementalEvidenceClient(Func<bool, int> threadsFor)
        : this(threadsFor, null, null)
    {
    }

    /// <summary>A card lane on <paramref name="lane"/>'s card, its runtime from the card pack at <paramref name="site"/>.</summary>
    internal SupplementalEvidenceClient(Func<bool, int> threadsFor, TableCardLane? lane, string? site)
    {
        _threadsFor = threadsFor;
        _lane = lane;
        _site = site;
        _python = Environment.GetEnvironmentVariable("ZALDAREN_FAST_EXTRACTION_PYTHON") is { Length: > 0 } python
            ? python
            : ProvisionedPacks.FastExtractionPython ?? Path.Combine(AppContext.BaseDirectory, "extraction-runtime", "python.exe");
        _worker = Path.Combine(AppContext.BaseDirectory, "supplemental-worker", "table_evidence.py");
    }

    /// <summary>The worker and its runtime are installed.</summary>
    internal bool IsAvailable => File.Exists(_python) && File.Exists(_worker);

    internal bool HasLiveWorker
    {
        get { lock (_gate) return _process is { HasExited: false }; }
    }

    /// <summary>The worker's own word for how the last read ended ("proposal-returned", "no-proposal", a full card ...).</summary>
    internal string LastOutcome => Volatile.Read(ref _lastOutcome)!;

    internal void ForgetOutcome() => Volatile.Write(ref _lastOutcome, null);

    /// <summary>Starts the worker and loads its model before the first document needs it.</summary>
    internal Task PrepareTableAsync(CancellationToken cancellationToken) =>
        IsAvailable ? AskAsync<JsonElement>("prepare-table", null, heavy: true, cancellationToken) : Task.CompletedTask;

    internal Task<SupplementalTableResult> AnalyzeTableAsync(IReadOnlyList<PageResult> pages, CancellationToken cancellationToken) =>
        AskAsync<SupplementalTableResult>("analyze-table", pages, heavy: true, cancellationToken);

    internal async Task<FastTableProposal> ProposeFullTableAsync(IReadOnlyList<PageResult> pages, CancellationToken cancellationToken)
    {
        var proposal = await AskAsync<FastTableProposal>("propose-full-table", pages, heavy: true, cancellationToken);
        proposal.Validate(pages);
        return proposal;
    }

    /// <summary>The fast pass; null when it proposes nothing, so the cascade asks the full one.</summary>
    internal async Task<FastTableProposal?> ProposeFastTableAsync(IReadOnlyList<PageResult> pages, CancellationToken cancellationToken)
    {
        var proposal = await AskAsync<FastTableProposal?>("propose-fast-table", pages, heavy: false, cancellationToken);
        proposal?.Validate(pages);
        return proposal;
    }

    private async Task<T> AskAsync<T>(string command, IReadOnlyList<PageResult>? pages, bool heavy, CancellationToken cancellationToken)
    {
        await _commands.WaitAsync(cancellationToken);
        Process? process = null;
        try
        {
            using var response = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            response.CancelAfter(RequestLimit);
            process = EnsureProcess();
            var id = Guid.NewGuid().ToString("N");
            var request = JsonSerializer.Serialize(new
            {
                id,
                command,
                threads = _threadsFor(heavy),
                pages = pages?.Select(page => new
                {
                    number = page.Number, imagePath = page.PreviewPath,
                    pixelWidth = page.PixelWidth, pixelHeight = page.PixelHeight, words = page.Words
                })
            }, Json);
            await process.StandardInput.WriteLineAsync(request.AsMemory(), response.Token);
            await process.StandardInput.FlushAsync(response.Token);
            string line;
            do
            {
                line = await process.StandardOutput.ReadLineAsync(response.Token)
                    ?? throw new EndOfStreamException("The table reader stopped before returning its result.");
            }
            while (!line.StartsWith(Prefix, StringComparison.Ordinal));
            using var document = JsonDocument.Parse(line[Prefix.Length..]);
            var root = document.RootElement;
            if (!root.TryGetProperty("id", out var answered) || answered.GetString() != id)
                throw new InvalidDataException("The table reader's answer names another request.");
            Volatile.Write(ref _lastOutcome, root.TryGetProperty("outcome", out var outcome) ? outcome.GetString() : null);
            if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
            {
                FieldReaderWorkerExit.ReportRefusal(Reader, root);
                throw new InvalidOperationException("The table reader could not read this document.");
            }
            return root.TryGetProperty("result", out var result) && result.ValueKind != JsonValueKind.Null
                ? result.Deserialize<T>(Json)!
                : default!;
        }
        catch (Exception error) when (error is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            var exitCode = FieldReaderWorkerExit.OwnExitCode(process, error);
            StopWorker();
            FieldReaderWorkerExit.Report(Reader, error, exitCode);
            throw;
        }
        finally
        {
            // A card lane that stops after each read gives its card back at once.
            if (_lane is { StopAfterRead: true } && command != "prepare-table")
                StopWorker();
            _commands.Release();
        }
    }

    private Process EnsureProcess()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_process is { HasExited: false } running)
                return running;
            if (!IsAvailable)
                throw new FieldReaderMissingException("The table reader's runtime is not installed.");
            var start = new ProcessStartInfo(_python)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardInputEncoding = Utf8, StandardOutputEncoding = Utf8, StandardErrorEncoding = Utf8,
                WorkingDirectory = Path.GetDirectoryName(_worker)
            };
            start.ArgumentList.Add(_worker);
            start.Environment["PYTHONNOUSERSITE"] = "1";
            start.Environment["PYTHONDONTWRITEBYTECODE"] = "1";
            start.Environment.Remove("PYTHONHOME");
            start.Environment["HF_HUB_OFFLINE"] = "1";
            start.Environment["TRANSFORMERS_OFFLINE"] = "1";
            if (_site is not null)
                start.Environment["PYTHONPATH"] = _site;
            else
                start.Environment.Remove("PYTHONPATH");
            // A processor lane sees no card; a card lane sees its own card only (an unnamed one,
            // whatever the allow-list leaves).
            if ((_lane is null ? "-1" : _lane.Uuid ?? GraphicsPlacement.NoneAllowedVisibleDevices()) is { } visible)
                start.Environment["CUDA_VISIBLE_DEVICES"] = visible;
            var process = Process.Start(start) ?? throw new InvalidOperationException("Could not start the table reader.");
            _process = process;
            GraphicsPlacement.NoteTenant(process, _lane?.Uuid, "table", Reader);
            if (!_lifetime.TryTrack(process) && !FieldReaderWorkerExit.ExitedBeforeTracking(process))
            {
                StopLocked();
                throw new InvalidOperationException("Could not contain the table reader's lifetime.");
            }
            _ = Task.Run(async () =>
            {
                try { await process.StandardError.BaseStream.CopyToAsync(Stream.Null); }
                catch (Exception error) when (error is IOException or ObjectDisposedException or InvalidOperationException) { }
            });
            return process;
        }
    }

    internal void StopWorker()
    {
        lock (_gate) StopLocked();
    }

    private void StopLocked()
    {
        var process = _process;
        _process = null;
        if (process is not null)
            FieldReaderWorkerExit.Stop(Reader, process);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            try { StopLocked(); }
            finally { _lifetime.Dispose(); }
        }
    }
}
