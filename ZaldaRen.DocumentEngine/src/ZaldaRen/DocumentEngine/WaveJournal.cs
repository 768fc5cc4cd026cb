/*
 * Names the journalled stage kinds and declares the journals that record and read back each stage
 * of a wave: prepared sources, recognized pages, boundary decisions per stream, understood
 * documents per group, enhanced tables, preparation timings and setup entries. Each read pairs
 * with a record call taking the same key, so a stage is read back under the key it was recorded
 * with. The main journal also exposes a pending summary and a recovery view.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>The journalled stages and their well known kinds.</summary>
public static class WaveJournalKind
{
    public const string Source = "source";

    public const string Page = "page";

    public const string Boundaries = "boundaries";

    public const string Document = "document";

    /// <summary>
    /// This kind and the setup and timing kinds below carry a v1 suffix in the token itself, while
    /// the four kinds above do not.
    /// </summary>
    public const string EnhancedTable = "enhanced-table-v1";

    /// <summary>The v1 settled setup plan.</summary>
    public const string SetupPlan = "setup-plan-v1";

    public const string SetupSchema = "setup-schema-v1";

    public const string SetupReading = "setup-reading-v1";

    /// <summary>The v1 preparation timings row.</summary>
    public const string PreparationTimings = "preparation-timings-v1";
}

public interface IWaveJournal
{
    IReadOnlyList<JournalledPage> PreparedSource(string sourcePath);

    void RecordPreparedSource(string sourcePath, IReadOnlyList<JournalledPage> pages);

    /// <summary>
    /// Keyed by source path and page number, the same pair that RecordRecognizedPage and
    /// ISharedPageReadings.RecognizedElsewhere take.
    /// </summary>
    PageResult RecognizedPage(string sourcePath, int sourcePageNumber);

    void RecordRecognizedPage(string sourcePath, int sourcePageNumber, PageResult page);

    /// <summary>
    /// Boundary decisions are keyed per stream, whereas understood documents below are keyed per
    /// group.
    /// </summary>
    IReadOnlyList<SemanticBoundaryDecision> Boundaries(string streamKey);

    void RecordBoundaries(string streamKey, IReadOnlyList<SemanticBoundaryDecision> decisions);

    DocumentResult UnderstoodDocument(string groupKey);

    void RecordUnderstoodDocument(string groupKey, DocumentResult document);

    WaveJournalSummary Pending { get; }

    WaveRecovery Recovered { get; }
}

internal interface IEnhancedTableJournal
{
    /// <summary>
    /// Reads and records enhanced tables under one string key, kept in a journal separate from the
    /// main wave journal.
    /// </summary>
    EnhancedTableCheckpoint ReadEnhancedTable(string key);

    void RecordEnhancedTable(string key, EnhancedTableCheckpoint checkpoint);
}

internal interface IPreparationTimingsJournal
{
    void RecordPreparationTimings(PipelineTimings timings);

    PipelineTimings PreparationTimings();
}

internal interface ISetupJournal
{
    /// <summary>
    /// The setup plan and preparation timings have no key, so each journal holds a single one;
    /// schemas are looked up by document type and readings by key.
    /// </summary>
    SetupPlanEntry SetupPlan();

    void RecordSetupPlan(SetupPlanEntry plan);

    SetupSchemaEntry SetupSchema(string documentType);

    void RecordSetupSchema(SetupSchemaEntry schema);

    SetupReadingEntry SetupReading(string key);

    void RecordSetupReading(string key, SetupReadingEntry reading);
}
