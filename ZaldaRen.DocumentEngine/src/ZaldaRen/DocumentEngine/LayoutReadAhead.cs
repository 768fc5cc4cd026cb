using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaRen.DocumentEngine;

/// <summary>The one item in a job that costs unrelated seconds and can be moved off the critical path.
/// GLiNER's subprocess neither reads nor writes this model and neither reads nor writes anything GLiNER
/// writes, so it is safe beside GLiNER's inference.</summary>
internal sealed class LayoutReadAhead : IDisposable
{
    private readonly IReadOnlyList<PageResult> _pages;
    private readonly DocumentTypeSchema _schema;
    private readonly FieldSchema[] _fields;
    private readonly LayoutQaModel _model;
    private readonly CancellationTokenSource _stop;
    private readonly Task<IReadOnlyList<LayoutFieldReader.Selection>> _read;
    private int _taken;
    private bool _stopDisposed;

    private LayoutReadAhead(
        IReadOnlyList<PageResult> pages,
        FieldReadingRoutes.BesideHeavy reads,
        LayoutQaModel model,
        Func<LayoutQaRequest, CancellationToken, Task<LayoutQaResult>> readFields,
        CancellationToken cancellationToken)
    {
        (_pages, _schema, _fields, _model) = (pages, reads.Schema, reads.Fields, model);
        // Linked so that either the job's cancellation or Discard stops the read.
        _stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = _stop.Token;
        // CancellationToken.None ensures the task always starts, so Dispose's continuation always
        // has a task that finishes.
        _read = Task.Run(async () =>
        {
            using var stageClock = DocumentStageClock.Start("selmetec-extract");
            return await ReadAsync(pages, reads.Fields, model, readFields, token);
        }, CancellationToken.None);
    }

    internal static LayoutReadAhead? Start(
        FieldReadingRoutes routes,
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<DocumentTypeSchema> types,
        SemanticWorkContext context,
        Func<LayoutQaRequest, CancellationToken, Task<LayoutQaResult>> readFields,
        CancellationToken cancellationToken)
    {
        FieldReadingRoutes.BesideHeavy? reads = routes.ReadsBeforeHeavy(pages, types);
        return reads is null
            ? null
            : new LayoutReadAhead(pages, reads, routes.ModelFor(context, reads.Schema.Name), readFields, cancellationToken);
    }

    // Build the request and turn the reader's answer into per-field selections. Runs on a background
    // thread (started by Start), beside GLiNER's inference — nothing below touches GLiNER's state.
    internal static async Task<IReadOnlyList<LayoutFieldReader.Selection>> ReadAsync(
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<FieldSchema> fields,
        LayoutQaModel model,
        Func<LayoutQaRequest, CancellationToken, Task<LayoutQaResult>> readFields,
        CancellationToken cancellationToken)
    {
        (LayoutQaRequest request, IReadOnlyDictionary<int, int[]> wordIndexes) = LayoutFieldReader.BuildRequest(pages, fields);
        // The model location is set here, so the reader loads the model chosen for this schema.
        LayoutQaResult result = await readFields(request with { Model = model }, cancellationToken);
        return LayoutFieldReader.Select(pages, fields, result, wordIndexes);
    }

    /// Returns the background read only when it was started for exactly this schema, these pages, these
    /// fields, and this model's location; otherwise declines and reads synchronously, as before this
    /// existed. The comparison is by reference and shape, never by re-reading anything — the work we are
    /// trying not to do.
    internal Task<IReadOnlyList<LayoutFieldReader.Selection>>? ReadOf(
        IReadOnlyList<PageResult> pages,
        DocumentTypeSchema schema,
        IReadOnlyList<FieldSchema> fields,
        LayoutQaModel model)
    {
        // Pages and schema must be the same instances; fields are compared element by element; the
        // exchange hands the task out at most once.
        if (ReferenceEquals(pages, _pages) && ReferenceEquals(schema, _schema) && fields.SequenceEqual(_fields) && Equals(model, _model)
            && Interlocked.Exchange(ref _taken, 1) == 0)
        {
            return _read;
        }
        // A mismatched or second request cancels the read if nobody has taken it, and the caller
        // reads synchronously.
        Discard();
        return null;
    }

    /// Stop the read because the extraction did not need it. Safe after Dispose; the token is never torn
    /// down while this can run.
    internal void Discard()
    {
        // The lock and flag keep Cancel from running on a disposed source.
        lock (_stop)
        {
            // A read already handed out is never cancelled here; its taker owns it.
            if (!_stopDisposed && Volatile.Read(ref _taken) == 0)
            {
                _stop.Cancel();
            }
        }
    }

    // A discarded background read must not abandon a child process to finish after the job has gone.
    // The pipeline always disposes; there is no caller left to wait for it, so the cleanup lives here
    // and the token outlives every continuation still holding it.
    public void Dispose()
    {
        Discard();
        // Disposal waits for the read to end, so the token is not disposed under a running read.
        _read.ContinueWith(read =>
        {
            // Reading Exception marks a fault or cancellation as observed.
            _ = read.Exception; // observed; nobody is waiting on this task
            lock (_stop)
            {
                _stopDisposed = true;
                _stop.Dispose();
            }
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }
}
