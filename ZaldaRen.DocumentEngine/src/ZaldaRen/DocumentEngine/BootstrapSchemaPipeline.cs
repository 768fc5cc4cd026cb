/*
 * Runs bootstrap schema work as a graph of async nodes: each document type's schema read, then
 * per-document scalar, table and recovery reads. Submit records a node in one of two locked queues
 * and writes one signal byte to a bounded channel. A single reader loop turns each signal into a
 * started task, taking recovery continuations before other ready nodes. The shared linked token
 * stops everything on refusal or on the first failure. The pending counter closes the channel once
 * the last node finishes.
 */
namespace ZaldaRen.DocumentEngine;

using System.Runtime.ExceptionServices;
using System.Threading.Channels;

internal static class BootstrapSchemaPipeline {
    internal static async Task<bool> RunAsync(
        IReadOnlyList<string> documentTypes, IReadOnlyList<string> assignments, int concurrency,
        Func<string, CancellationToken, ValueTask> readSchema, Func<string, bool> schemaReady,
        Func<string, bool> hasTable,
        Func<int, CancellationToken, Task> readScalar, Func<int, CancellationToken, Task<bool>> readTable,
        Func<int, CancellationToken, Task> recoverTable, CancellationToken cancellationToken,
        Func<int, int>? estimatedDocumentWork = null,
        Func<int, CancellationToken, Task<bool>>? readScalarThenTable = null,
        bool continueWithoutSchema = false) {
        cancellationToken.ThrowIfCancellationRequested();
        // With no document types, there is nothing to schedule, so the run succeeds only when
        // there are also no assignments.
        if (documentTypes.Count == 0) return assignments.Count == 0;
        var distinctTypes = documentTypes.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Types are compared ignoring case; duplicates, or an assignment naming an unknown type,
        // are rejected.
        if (distinctTypes.Count != documentTypes.Count || assignments.Any(type => !distinctTypes.Contains(type)))
            throw new ArgumentException("Bootstrap schema work must cover each document type exactly once.");
        var width = Math.Max(1, concurrency);
        // Each type yields one schema node, and each assignment at most scalar, table and recovery
        // nodes, so for example 2 types and 4 assignments give 2 + 12 = 14 signals.
        var capacity = checked(documentTypes.Count + assignments.Count * 3);
        var queue = Channel.CreateBounded<byte>(new BoundedChannelOptions(Math.Max(1, capacity)) {
            SingleReader = true,
            SingleWriter = false,
            AllowSynchronousContinuations = false
        });
        var ready = new Queue<ReadyWork>();
        var continuations = new Queue<ReadyWork>();
        var trace = Environment.GetEnvironmentVariable("ZALDAREN_TRACE_CALLS") == "1";
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var active = 0;
        var readyGate = new object();
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        ExceptionDispatchInfo? failure = null;
        var refused = 0;
        var pending = 0;
        void Submit(Func<CancellationToken, Task> work, string kind, int index, bool continuation = false) {
            stop.Token.ThrowIfCancellationRequested();
            // Pending is raised before the node becomes visible, and children are submitted while
            // their parent still runs, so the count cannot reach zero early.
            Interlocked.Increment(ref pending);
            var node = new ReadyWork(work, kind, index, clock.ElapsedMilliseconds);
            lock (readyGate) {
                (continuation ? continuations : ready).Enqueue(node);
            }
            if (trace) Console.Error.WriteLine($"CLOUD_SCHEDULE event=ready kind={kind} index={index} at_ms={node.ReadyAt}");
            if (!queue.Writer.TryWrite(0)) throw new InvalidOperationException("Bootstrap cloud work queue did not accept bounded work.");
        }
        // Schema reads are seeded up to the width; each finished schema claims the next position.
        // With width 2 and 5 types, positions 0 and 1 start, and the first to finish raises the
        // counter to 3 and takes position 2.
        var nextSchema = Math.Min(width, documentTypes.Count);
        void SubmitSchema(int position) => Submit(async token => {
            var type = documentTypes[position];
            await readSchema(type, token);
            token.ThrowIfCancellationRequested();
            var ready = schemaReady(type);
            if (!ready && !continueWithoutSchema) {
                // An unready schema without permission to continue marks the run refused and
                // cancels all outstanding work.
                Interlocked.Exchange(ref refused, 1); stop.Cancel(); return;
            }
            var nextPosition = Interlocked.Increment(ref nextSchema) - 1;
            if (nextPosition < documentTypes.Count) SubmitSchema(nextPosition);
            // When continuing without a schema, the type still frees its slot for the next schema
            // but schedules no document work.
            if (!ready) return;
            IEnumerable<int> indentifiers = Enumerable.Range(0, assignments.Count)
                .Where(index => StringComparer.OrdinalIgnoreCase.Equals(assignments[index], type));
            // Documents with the largest estimated work are submitted first.
            if (estimatedDocumentWork is not null) indentifiers = indentifiers.OrderByDescending(estimatedDocumentWork);
            foreach (var documentIndex in indentifiers) {
                // The combined read replaces separate scalar and table nodes, and a true result
                // queues recovery as a continuation.
                if (readScalarThenTable is not null && hasTable(type))
                    Submit(async valueToken => {
                        if (await readScalarThenTable(documentIndex, valueToken))
                            Submit(recoveryToken => recoverTable(documentIndex, recoveryToken), "recovery", documentIndex, true);
                    }, "scalar-table", documentIndex);
                else {
                    Submit(valueToken => readScalar(documentIndex, valueToken), "scalar", documentIndex);
                    if (hasTable(type))
                        Submit(async valueToken => {
                            if (await readTable(documentIndex, valueToken))
                                Submit(recoveryToken => recoverTable(documentIndex, recoveryToken), "recovery", documentIndex, true);
                        }, "table", documentIndex);
                }
            }
        }, "schema", position);
        for (var position = 0; position < nextSchema; position++)
            SubmitSchema(position);
        var workers = new List<Task>(capacity);
        try {
            await foreach (var _ in queue.Reader.ReadAllAsync(stop.Token)) {
                ReadyWork work;
                lock (readyGate) {
                    // Continuations win over fresh ready nodes, and every signal must match
                    // exactly one queued node.
                    if (!continuations.TryDequeue(out work!) && !ready.TryDequeue(out work!))
                        throw new InvalidOperationException("Bootstrap work signal has no ready node.");
                }
                workers.Add(Execute(work));
            }
        } catch (OperationCanceledException) when (stop.IsCancellationRequested) {} finally {
            await Task.WhenAll(workers);
        }
        // The first captured failure is rethrown with its original stack, then caller
        // cancellation, and only then does the refusal flag decide the result.
        failure?.Throw();
        cancellationToken.ThrowIfCancellationRequested();
        return Volatile.Read(ref refused) == 0;
        async Task Execute(ReadyWork work) {
            var started = clock.ElapsedMilliseconds;
            var currentActive = Interlocked.Increment(ref active);
            try {
                stop.Token.ThrowIfCancellationRequested();
                if (trace) Console.Error.WriteLine($"CLOUD_SCHEDULE event=start kind={work.Kind} index={work.Index} at_ms={started} ready_wait_ms={started - work.ReadyAt} active={currentActive}");
                await work.Execute(stop.Token);
            } catch (OperationCanceledException) when (stop.IsCancellationRequested) {
                return;
            } catch (Exception error) {
                // Only the first error is kept; later errors are dropped once the run is
                // cancelled.
                Interlocked.CompareExchange(ref failure, ExceptionDispatchInfo.Capture(error), null);
                stop.Cancel();
            } finally {
                currentActive = Interlocked.Decrement(ref active);
                if (trace) Console.Error.WriteLine($"CLOUD_SCHEDULE event=end kind={work.Kind} index={work.Index} at_ms={clock.ElapsedMilliseconds} active={currentActive}");
                // The last unfinished node completes the writer, which ends the reader loop.
                if (Interlocked.Decrement(ref pending) == 0) queue.Writer.TryComplete();
            }
        }
    }
    // One ready node of the bootstrap work graph.
    private sealed record ReadyWork(
        Func<CancellationToken, Task> Execute, string Kind, int Index, long ReadyAt);
}
