/*
 * Lists the named engine failure sites as enum members, spanning understanding and boundary work,
 * learning rounds and checkpoints, cleanup steps, case routing, held work and rereads. Members
 * take implicit values from zero in declaration order, so inserting one in the middle shifts the
 * number of every later member; that matters wherever these values are kept as numbers rather than
 * names.
 */
using Microsoft.Data.Sqlite;
namespace ZaldaRen.DocumentEngine;

/// <summary>Every named engine failure site.</summary>
internal enum EngineFailureSite
{
    DocumentUnderstanding,
    BoundaryAnalysis,
    OpenClassification,
    ResidualDiscovery,
    SuggestionNameUpgrade,
    SourcePreparation,
    OverlappedSetupRead,
    LayoutRebuild,
    LayoutRebuildFailureRecord,
    JournalPrune,
    LearningRound,
    LearningCheckpoint,
    LearningExperiment,
    LearningAdoption,
    LearningSessionEnded,
    LearningSessionStart,
    LearningFinalCheckpoint,
    OcrPhaseStartCleanup,
    ScalarRecipeRecheck,
    JobWorkCleanup,
    LayoutReaderModelCleanup,
    CaseRouteFile,
    CaseRouteTraining,
    TypeRemovalUnfiling,
    SuggestedTypeFieldDesign,
    WaveCheckpoint,
    TypeProjectionReread,
    DocumentReread,
    HeldWorkRejudge,
    HeldWorkReleaseRecord,
    HeldWorkPulledBackMark,
    FieldRuleSearch,
    SchemaRefreshReread,
    PageMarkerReread,
    WaveRescore,
    BootstrapTableRead,
    HostFilingUse,
    BoundaryLessonOpenWork
}
