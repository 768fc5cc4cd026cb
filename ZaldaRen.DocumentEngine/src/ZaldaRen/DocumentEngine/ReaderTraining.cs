using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One validation measurement taken during training. Each measurement carries its own time
/// cost, and the budget and the report are in seconds.
/// </summary>
/// <param name="Step">Training steps completed when the measurement was taken.</param>
/// <param name="Seconds">Wall-clock training time at that point.</param>
/// <param name="Epochs">Passes over the training documents completed.</param>
/// <param name="Types">Validation hits and scored entities per type at that moment.</param>
/// <param name="Budget">True when this final measurement stopped the run because the time
/// budget ran out. Recorded rather than inferred, because a run that stopped the moment the
/// budget elapsed looks exactly like one that was cut off while still climbing.</param>
/// <param name="EvalSeconds">Wall-clock time spent measuring inside <paramref name="Seconds"/>.</param>
/// <param name="Replay">True when the measurement was read from a finished run's final metrics
/// rather than measured by the training loop.</param>
internal sealed record ReaderEvaluation(
int Step,
double Seconds,
double Epochs,
IReadOnlyDictionary<string, (int Hits, int Scored)> Types,
bool Budget = false,
double EvalSeconds = 0,
bool Replay = false)
{
/// <summary>Average of the per-type hit rates over every type that has any validation occurrence.</summary>
internal double Score
{
get
{
var scored = Types.Values.Where(t => t.Scored > 0).ToList();
// Types with no scored entities are left out so they neither count as zero nor divide by zero, and
// an empty set scores 0. For example, 3/4 and 1/2 average to 0.625.
return scored.Count == 0 ? 0 : scored.Average(t => (double)t.Hits / t.Scored);
}
}

/// <summary>
/// The smallest change in <see cref="Score"/> that a single answer can make — the resolution
/// of a score on this set, which is why it is the floor of the noise estimate.
/// </summary>
internal double OneAnswer
{
get
{
var scored = Types.Values.Where(t => t.Scored > 0).ToList();
// One answer on type t moves the average by 1/(types × t.Scored), so the type with the most scored
// entities gives the smallest step. For example, two types with 4 and 10 scored give 1/20 = 0.05.
// With nothing scored this returns 1.
return scored.Count == 0 ? 1 : scored.Min(t => 1.0 / (scored.Count * t.Scored));
}
}
}

/// <summary>
/// What to do next, with the measured quantities behind it. Exists so the loop records the
/// numbers it acted on instead of recomputing them later from state that has since changed.
/// </summary>
internal sealed record ReaderTrainingDecision(
bool Stop,
bool Keep,
double LearningRate,
string? StoppedBy,
double Noise,
int Patience,
int SinceGain);

/// <summary>
/// Decides, from the validation score curve, when continuing stops paying — lower the rate,
/// keep waiting, or stop.
///
/// Two decisions, deliberately separate:
/// <list type="bullet">
/// <item><description><b>Which model is kept</b> is the step with the highest validation score
/// so far.</description></item>
/// <item><description><b>When to stop</b> is judged against the noise band: a gain counts only
/// when the score rises above the last gain by more than the measured noise. The patience is
/// twice the longest gap between such gains observed, so a run that climbs slowly is not cut
/// off at the first wobble. Halfway through the patience the learning rate is halved (down to
/// <see cref="LowestRate"/>); when the whole patience has passed without a gain, the run stops.
/// The time budget stops the run regardless.</description></item>
/// </list>
///
/// The noise estimate is the measured roughness of the recent curve, floored at the resolution
/// of a single answer on the validation set.
/// </summary>
internal sealed class ReaderTrainingControl
{
internal const double StartingRate = 2e-5;
internal const double LowestRate = 3.125e-7;
internal const int MinimumPatience = 3;
internal const int NoiseWindow = 12;
private readonly TimeSpan _budget;
private readonly List<ReaderEvaluation> _curve = new();
private int _best = -1;
private int _lastGain = 0;
private int _lastHalving = 0;
private int _patience = MinimumPatience;
private double _anchor;
private double _rate = StartingRate;

public ReaderTrainingControl(TimeSpan budget) => _budget = budget;

internal IReadOnlyList<ReaderEvaluation> Curve => _curve;

/// <summary>The peak over the whole curve, not over the window the noise is estimated from.</summary>
internal ReaderEvaluation? Best => _best >= 0 ? _curve[_best] : null;

/// <summary>The decision taken on the most recent measurement.</summary>
internal ReaderTrainingDecision? Last { get; private set; }

internal ReaderTrainingDecision Observe(ReaderEvaluation evaluation)
{
_curve.Add(evaluation);
var step = _curve.Count - 1;
var score = evaluation.Score;
// The comparison is strict, so a tie keeps the earlier step as best.
var kept = _best < 0 || score > _curve[_best].Score;
if (kept) _best = step;
// The new measurement is already in the curve here, so it counts toward its own noise estimate.
var noise = Noise(evaluation.OneAnswer);
if (step == 0)
{
// The first measurement only sets the anchor. It can never count as a gain, and patience stays at
// its minimum.
_anchor = score;
_lastGain = 0;
_lastHalving = 0;
}
else if (score > _anchor + noise)
{
// The patience is twice the longest gap between gains observed, which keeps a slow
// climb from ending the run while it is still improving.
_patience = Math.Max(_patience, 2 * (step - _lastGain));
// Later gains are measured against this score, not against the best score, so a small rise
// followed by a dip does not move the anchor.
_lastGain = step;
_anchor = score;
}
var sinceGain = step - _lastGain;
// This is half the patience, rounded up: a patience of 4 gives 2 and a patience of 5 gives 3.
var cooldown = (_patience + 1) / 2;
string? stop = null;
// The budget is checked on the measurement: either the run flagged that the budget ran
// out, or the elapsed time has reached it.
if (evaluation.Budget || evaluation.Seconds >= _budget.TotalSeconds) stop = "budget";
else if (sinceGain >= _patience && step - _lastHalving >= cooldown)
{
// The whole patience has elapsed without a gain, and at least a cooldown has passed
// since the learning rate was last lowered.
stop = "plateau";
}
else if (sinceGain >= cooldown && step - _lastHalving >= cooldown && _rate > LowestRate)
{
// Starting from 2e-5, six halvings reach 3.125e-7 exactly. After that the rate never moves and
// only the plateau or the budget ends the run.
_rate = Math.Max(LowestRate, _rate / 2);
_lastHalving = step;
}
// Stopping leaves the rate as it was, so the decision reports the rate the final step ran at.
return Last = new ReaderTrainingDecision(stop != null, kept, _rate, stop, noise, _patience, sinceGain);
}

/// <summary>
/// Median absolute second difference over the tail of the curve, times 1.4826 (the consistency
/// constant that turns MAD into a sigma for normal data) over sqrt(6), floored at the resolution
/// of a single answer. The last <see cref="NoiseWindow"/> measurements are used, not the monotone
/// run since the best point: on a noisy curve that run is only a few points long, and measuring
/// local roughness over it reads resolution as signal.
/// </summary>
private double Noise(double floor)
{
var tail = _curve.Skip(Math.Max(0, _curve.Count - NoiseWindow)).Select(e => e.Score).ToList();
// With fewer than 5 points there are at most two second differences, too few for a median worth
// trusting, so only the single-answer floor is used.
if (tail.Count < 5) return floor;
// Index j runs from 2 to the end of the tail, and each value is the curvature at point j-1. A full
// window of 12 gives 10 values.
var secondDifferences = Enumerable.Range(2, tail.Count - 2)
.Select(j => Math.Abs(tail[j] - 2 * tail[j - 1] + tail[j - 2])).Order().ToList();
// For an even count this takes the mean of the two middle values, for example 10 values gives the
// mean of indices 4 and 5.
var median = secondDifferences.Count % 2 == 1 ? secondDifferences[secondDifferences.Count / 2] : (secondDifferences[secondDifferences.Count / 2 - 1] + secondDifferences[secondDifferences.Count / 2]) / 2;
// Sqrt(6) is there because the second difference of independent noise has six times the variance
// of a single point.
return Math.Max(floor, 1.4826 * median / Math.Sqrt(6));
}

/// <summary>The line printed and stored for why a run stopped, in those words.</summary>
internal static string Describe(string? stoppedBy, ReaderEvaluation? best, ReaderEvaluation? first, ReaderEvaluation? last) => stoppedBy switch
{
"budget" => $"stopped by budget while still improving (best validation {Percent(best)} at step {best?.Step ?? 0}, from {Percent(first)}; {last?.Epochs ?? 0:0.##} epochs in {Minutes(last)})",
"plateau" => $"stopped when validation stopped improving (best {Percent(best)} at step {best?.Step ?? 0}, {best?.Epochs ?? 0:0.##} epochs, from {Percent(first)}; {last?.Step ?? 0} steps in {Minutes(last)})",
"fixed" => "the fixed schedule (no validation documents could be set aside)",
_ => "training ended",
};

/// <summary>
/// A missing measurement prints "n/a" rather than 0%, so it cannot be read as a real score of zero.
/// </summary>
private static string Percent(ReaderEvaluation? e) => e == null ? "n/a" : $"{e.Score * 100:0.0}%";

private static string Minutes(ReaderEvaluation? e) => e == null ? "0 min" : $"{e.Seconds / 60:0.#} min";
}
