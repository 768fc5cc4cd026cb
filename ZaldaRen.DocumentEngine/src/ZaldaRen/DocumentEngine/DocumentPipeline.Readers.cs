namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline
{
    /// <summary>The installed fast field reader, started on first use.</summary>
    internal FastScalarClient FastScalar =>
        LazyInitializer.EnsureInitialized(ref _fastScalarClient, FastScalarClient.CreateInstalled)!;

    /// <summary>
    /// The layout field readers, made on first use: as wide as this computer's workers allow (wider
    /// while it is idle), each reader with its share of the worker threads, on the processor or on a
    /// card lane where one is placed.
    /// </summary>
    internal LayoutFieldReaderPool LayoutFieldReaders
    {
        get
        {
            if (Volatile.Read(ref _layoutFieldReaderPool) is { } pool) return pool;
            var budget = ResourceBudget.Detect();
            var width = LayoutFieldReaderPool.PlannedWidth(budget.MaxWorkers, budget.WorkerThreads);
            var threads = Math.Max(1, budget.WorkerThreads / width);
            var made = new LayoutFieldReaderPool(() => new LayoutFieldReaderClient(threads), width,
                idleWidth: LayoutFieldReaderPool.IdleWidth(budget.CpuBudget, budget.AvailableMemoryBytes),
                createCard: (lane, site) => new LayoutFieldReaderClient(threads, lane.Uuid, site));
            // Two first uses at once keep one pool; the other is let go unused.
            if (Interlocked.CompareExchange(ref _layoutFieldReaderPool, made, null) is { } first)
            {
                made.Dispose();
                return first;
            }
            return made;
        }
    }

    /// <summary>The layout reader fine-tune a job serves for a type, as the store keeps it (the host sets it); null for none.</summary>
    internal Func<string, string, LayoutQaModel?>? LayoutReaderModelFor { get; set; }

    /// <summary>How many layout field reads run at once.</summary>
    internal int LayoutFieldReaderWidth => LayoutFieldReaders.Width;

    /// <summary>Reads the asked fields of a document's pages with the layout field readers.</summary>
    internal Task<LayoutQaResult> ReadLayoutFieldsAsync(LayoutQaRequest request, CancellationToken cancellationToken) =>
        LayoutFieldReaders.ReadAsync(request, cancellationToken);
}
