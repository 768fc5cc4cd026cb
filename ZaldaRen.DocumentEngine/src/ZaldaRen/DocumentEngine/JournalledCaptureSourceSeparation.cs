namespace ZaldaRen.DocumentEngine;

/// <summary>How a journalled capture's sources are classified: the types offered and how many classify at once.</summary>
internal sealed record JournalledSeparationTuning(IReadOnlyList<DocumentTypeSchema> DocumentTypes, int Readers);

/// <summary>
/// A journalled capture's preparation: its files are kept under the job's archive storage, prepared
/// into the acquisition's wave journal (so the capture's later reading reuses the pages), and each
/// source is classified as one document; with rolling preparation a source is classified as soon
/// as its pages are read, otherwise once the whole capture is prepared. Each source's type goes
/// to the caller as a "classified" progress report.
/// </summary>
internal static class JournalledCaptureSourceSeparation
{
    internal static async Task PrepareAndClassifyAsync(
        DocumentStore store, DocumentPipeline pipeline, string jobId, string acquisitionId,
        string[] files, string archiveRoot, bool rolling, SemanticWorkContext context,
        Func<int, JournalledSeparationTuning> tune, Action<PipelineProgress>? progress)
    {
        var sources = Archive(files, Path.Combine(archiveRoot, jobId, acquisitionId));
        var tuning = tune(pipeline.ClassificationReaderCount);
        using var readers = new SemaphoreSlim(Math.Max(1, tuning.Readers));
        var classifications = new List<Task>();
        var classified = 0;

        async Task ClassifyAsync(IReadOnlyList<PreparedPage> pages)
        {
            await readers.WaitAsync();
            try
            {
                var result = await pipeline.ClassifyPreparedDocumentAsync(
                    [.. pages.Select(page => page.Page)], tuning.DocumentTypes, CancellationToken.None, context);
                progress?.Invoke(new PipelineProgress("classified", Interlocked.Increment(ref classified),
                    sources.Length, pages[0].SourceName, pages.Count,
                    DocumentTypes: [result.Extraction.DocumentType.Value]));
            }
            finally
            {
                readers.Release();
            }
        }

        var journal = store.OpenWaveJournal(jobId, acquisitionId);
        var prepared = await FolderPreparationWork.PrepareAsync(store, jobId, (claim, release) =>
            pipeline.PreparePagesAsync(sources, CancellationToken.None, progress, journal,
                claimWorkRoot: claim, releaseWorkRoot: release, semanticContext: context,
                recognizedSource: rolling ? pages => { lock (classifications) classifications.Add(ClassifyAsync(pages)); } : null));
        if (!rolling)
        {
            classifications.AddRange(prepared.Pages
                .GroupBy(page => page.SourcePath, StringComparer.OrdinalIgnoreCase)
                .Select(source => ClassifyAsync([.. source])));
        }
        Task[] all;
        lock (classifications) all = [.. classifications];
        await Task.WhenAll(all);
    }

    /// <summary>Copies each file into the acquisition's archive folder once (a copy already there is
    /// kept, so a resumed capture reads the same paths its journal names) and returns the copies.</summary>
    static string[] Archive(string[] files, string folder)
    {
        Directory.CreateDirectory(folder);
        return [.. files.Select((file, index) =>
        {
            var archived = Path.Combine(folder, $"{index:D4}-{Path.GetFileName(file)}");
            if (!File.Exists(archived)) File.Copy(file, archived);
            return archived;
        })];
    }
}
