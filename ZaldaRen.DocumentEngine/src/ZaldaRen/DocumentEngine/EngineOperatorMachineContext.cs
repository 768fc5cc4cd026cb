/*
 * Groups the store, pipeline, progress callback, cancellation token and two per-request delegates
 * into one record so they travel together.
 */
namespace ZaldaRen.DocumentEngine;

internal sealed record EngineOperatorMachineContext(
	DocumentStore Store,
	DocumentPipeline Pipeline,
	Action<PipelineProgress> ReportProgress,
	CancellationToken Cancellation,
	Func<EngineRequest, CancellationToken, Action<PipelineProgress>, Task<ProcessResult>> ProcessAndStoreAsync,
	Func<EngineRequest, SemanticWorkContext> SemanticContextFor);
