namespace ZaldaRen.DocumentEngine;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// One point on the validation curve: the learning the cell had made when
/// it judged itself. Step and epochs for the x axis, score for the y: the
/// curve the operator watches is the same curve the run optimised.
/// </summary>
public sealed record LayoutReaderValidationPoint(
    int Step,
    double Epochs,
    double Seconds,
    double Score,
    IReadOnlyDictionary<string, LayoutReaderValidationTally> Types);

/// <summary>
/// The live signs of a reader cell run: phase, step, how fast others yield.
/// The cell writes these between epochs — out-of-band, so the chair reads
/// progress promptly and cold starts (re-staging, weights downloading) show
/// as a phase instead of a frozen bar. The stream closing settles the run.
/// <para>
/// The fields past LastYieldAt are the run thinking out loud, not its
/// posture: which device it runs on (cuda, mkl, …), the validation curve so
/// far, and how the patience countdown reads. A run that does not say a field
/// simply has none to say.
/// </para>
/// </summary>
public sealed record LayoutReaderRunState(
    string Phase,
    string StartedAt,
    string UpdatedAt,
    int TrainingDocuments,
    int Step,
    int Steps,
    int Judged,
    int ToJudge,
    int Yields,
    string LastYieldAt,
    string? Device = null,
    IReadOnlyList<LayoutReaderValidationPoint>? Curve = null,
    int? BestStep = null,
    double? BestScore = null,
    int? Patience = null,
    int? SinceGain = null,
    bool? SharingMachine = null);
