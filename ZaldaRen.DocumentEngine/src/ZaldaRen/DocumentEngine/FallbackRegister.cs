using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZaldaRen.DocumentEngine;

/// <summary>ONE ENTRY OF THE ENGINE'S AUTHORED DEGRADATION REGISTER - t561's named
/// fallback made MEASURED. The register's entries each say WHEN they fire; this row
/// records WHETHER they fire: the fallback, the component and the cause, when it was
/// first and last taken in this process, and how many times.</summary>
public sealed record FallbackTaken(
	string Fallback,
	string Component,
	string Cause,
	DateTimeOffset First,
	DateTimeOffset Last,
	long Times);

/// <summary>THE TAKING SITES. Each is one honest sentence (invariant 4): <see cref="Take(string, string, string)"/>
/// ENROLS a row per (fallback, component, cause) and logs its first sighting, exactly
/// once per process. Each row carries the CAUSE - the typed vocabulary
/// ComponentFailureCause.Of speaks for engine faults, at minimum "timeout" - because
/// "the busy card SHRANK" and "the busy card TIMED OUT" are different orders of
/// trouble.</summary>
public static class FallbackRegister
{
	private static readonly object Gate = new();
	private static readonly Dictionary<string, FallbackTaken> Taken_ = new(StringComparer.Ordinal);

	// ---- THE REGISTER. Each id is the
	// register's own backtick-quoted short name. ----

	public const string ByDesignProcessor = "by-design-processor";
	public const string OcrBusyCard = "ocr-busy-card";
	public const string OcrLaneSizePlanned = "ocr-lane-size-planned";
	public const string ReaderBusyCard = "reader-busy-card";
	public const string CardMemoryOwnUse = "card-memory-own-use";
	public const string CardStartStandIn = "card-start-stand-in";
	public const string EnhancedOcrStandard = "enhanced-ocr-standard";
	public const string LayoutReaderGliner = "layout-reader-gliner";
	public const string TatrTableFormer = "tatr-tableformer";
	public const string TableCardProcessor = "table-card-processor";
	public const string SelmetecCardProcessor = "selmetec-card-processor";
	public const string TableImageTable = "table-image-table";
	public const string SeparationSecondOpinion = "separation-second-opinion";
	public const string SeparationSourceFiles = "separation-source-files";
	public const string TemplateRetry = "template-retry";
	public const string ReaderAnswerUnusable = "reader-answer-unusable";
	public const string ProcessorModelFastReaders = "processor-model-fast-readers";
	public const string PageOrientationUnchecked = "page-orientation-unchecked";
	public const string SetupTypeSecondLook = "setup-type-second-look";
	public const string ReasonerByDesign = "reasoner-by-design";
	public const string AiReviewHeldPastLimit = "ai-review-held-past-limit";
	public const string AiReviewByDesign = "ai-review-by-design";
	public const string SelfTestFailed = "self-test-failed";
	public const string VulkanDemoted = "vulkan-demoted";
	public const string BarcodesUnread = "barcodes-unread";
	public const string RescoreUnmeasured = "rescore-unmeasured";
	public const string NoPrintedStart = "no-printed-start";
	public const string AskAiNotAnswered = "ask-ai-not-answered";

	/// <summary>Every register entry id, in the register's own order - the fixture
	/// check, and the ride-along's universe.</summary>
	public static IReadOnlyList<string> All { get; } =
	[
		ByDesignProcessor, OcrBusyCard, OcrLaneSizePlanned, ReaderBusyCard,
		CardMemoryOwnUse, CardStartStandIn, EnhancedOcrStandard, LayoutReaderGliner,
		TatrTableFormer, TableCardProcessor, SelmetecCardProcessor, TableImageTable,
		SeparationSecondOpinion, SeparationSourceFiles, TemplateRetry, ReaderAnswerUnusable,
		ProcessorModelFastReaders, PageOrientationUnchecked, SetupTypeSecondLook, ReasonerByDesign,
		AiReviewHeldPastLimit, AiReviewByDesign, SelfTestFailed, VulkanDemoted,
		BarcodesUnread, RescoreUnmeasured, NoPrintedStart, AskAiNotAnswered,
	];

	/// <summary>The register entries that are not fallbacks: by-design departures with no
	/// remediation to change. They are taken EVERY desktop scan, so counting them would
	/// drown the genuinely harmful cases.</summary>
	public static IReadOnlyList<string> NotFallbacks { get; } =
	[
		ByDesignProcessor,
		ReasonerByDesign,
		AiReviewByDesign,
	];

	/// <summary>The cause of ANY thrown value, by the ENGINE-FAULT vocabulary: the typed
	/// engine cause when ComponentFailureCause gives one, "timeout" for a timeout or a
	/// canceled task, else the value's own type name - never a bare "fault" (t573).</summary>
	public static string CauseOf(Exception failure) =>
		ComponentFailureCause.Of(failure) ?? (failure is TimeoutException or TaskCanceledException ? "timeout" : failure?.GetType().Name ?? "unknown");

	/// <summary>THE ROW IS ENROLLED, or its count and last sighting refreshed. The first
	/// sighting per (fallback, component, cause) is written to the engine log, once per
	/// process.</summary>
	public static void Take(string registerId, string component, string cause)
	{
		// The key joins the three parts with '|', so a part containing '|' could share a row with
		// a different triple.
		var k = $"{registerId}|{component}|{cause}";
		// Refreshed on EVERY sighting: (Last-First) is the fallback's exposure - its
		// lifetime in this process. A fallback taken once has First==Last, so its
		// exposure is zero.
		DateTimeOffset now = ComponentHealth.Clock();
		bool fresh;
		lock (Gate)
		{
			// Checking and writing under one lock lets exactly one thread see the sighting as
			// fresh, so the first-sighting log line is written once.
			fresh = !Taken_.TryGetValue(k, out FallbackTaken prior);
			Taken_[k] = fresh
				? new FallbackTaken(registerId, component, cause, now, now, 1)
				: prior with { Last = now, Times = prior.Times + 1 };
		}
		// Logging happens outside the lock so a slow log write never holds other takers.
		if (fresh)
		{
			EngineLog.Write($"Fallback taken: fallback={EngineLogTerm.Word(registerId)} component={EngineLogTerm.Word(component)} cause={EngineLogTerm.Word(cause)}.");
		}
	}

	/// <summary>The typed engine cause when the failure carries one; a timeout joins the
	/// shared vocabulary by the same test <see cref="CauseOf"/> uses.</summary>
	public static void Take(string registerId, string component, Exception failure) =>
		Take(registerId, component, CauseOf(failure));

	/// <summary>The fallbacks taken so far, first taken first.</summary>
	public static IReadOnlyList<FallbackTaken> Taken()
	{
		// Rows sharing the same First time are ordered by fallback id so the listing is stable.
		lock (Gate) return Taken_.Values.OrderBy(taken => taken.First).ThenBy(taken => taken.Fallback, StringComparer.Ordinal).ToArray();
	}

	internal static void ResetForTests() { lock (Gate) Taken_.Clear(); }
}
