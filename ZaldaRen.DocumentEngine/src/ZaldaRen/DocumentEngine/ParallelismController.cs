/*
 * Adjusts how many workers each registered stage may run while a batch is in progress. Every three
 * seconds a timer tick reads the machine's processor use, free memory, whether a person is present
 * and the workstation ceiling state. Decide then shrinks processor stages under pressure, or grows
 * one waiting stage after sustained slack. DecideCard moves each busy card stage by one lane,
 * using free graphics memory and reported lane failures. Gates, card sets and failure records are
 * shared under _sync, while slack counters live on the instance between ticks and reach the static
 * deciders by ref. Each tick goes into a bounded history and, optionally, a JSON-lines trace file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Raises and lowers per-stage worker limits from observed pressure while a batch runs.
/// </summary>
internal sealed class ParallelismController : IDisposable
{
    /// <summary>
    /// Guards _gates, _cardStages, _cardFailurePending, _cardFailureAt and _capacity; _history is
    /// locked separately.
    /// </summary>
    private readonly object _sync = new();
    private readonly string _profile;
    private readonly System.Threading.Timer _timer;
    private readonly Dictionary<string, StageGate> _gates = new(StringComparer.Ordinal);
    private readonly Queue<TraceTick> _history = new();
    private readonly string? _trace;
    private readonly HashSet<string> _cardStages = new(StringComparer.Ordinal);
    private readonly HashSet<string> _cardFailurePending = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> _cardFailureAt = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _capacity = new(StringComparer.Ordinal);
    /// <summary>
    /// Previous GetSystemTimes reading; processor use needs two readings, so the first tick yields
    /// no percentage.
    /// </summary>
    private (long Idle, long Kernel, long User)? _lastTimes;
    private int _slackTicks;
    private int _idleTicks;
    /// <summary>
    /// Starts at 2, so after Decide's increment it already meets TicksBetweenGrowth and the first
    /// growth waits only for slack ticks.
    /// </summary>
    private int _ticksSinceGrowth = GrowAfterSlackTicks;
    /// <summary>
    /// Presence seen on the last decided tick; a change from absent to present counts as pressure.
    /// </summary>
    private bool _personWasPresent;
    private int _cardSlackTicks;
    /// <summary>
    /// Starts at CardTicksBetweenGrowth for the same reason: the first card growth is not held by
    /// spacing.
    /// </summary>
    private int _cardTicksSinceGrowth = CardTicksBetweenGrowth;

    internal static readonly TimeSpan Period = TimeSpan.FromSeconds(3);
    internal const string ModeVariable = "ZALDAREN_PARALLELISM_CONTROLLER", TargetVariable = "ZALDAREN_PARALLELISM_TARGET_CPU";
    internal const string TraceVariable = "ZALDAREN_LAB_PARALLELISM_TRACE";
    internal const int GrowAfterSlackTicks = 2, TicksBetweenGrowth = 2;
    /// <summary>
    /// Created on first access to Instance, so resource detection runs once per process.
    /// </summary>
    private static readonly Lazy<ParallelismController> Shared = new(() =>
    {
        var resources = ResourceBudget.Detect();
        // The controller starts at profile-chosen widths; the profile's range is the maximum it may use.
        return new ParallelismController(resources.Profile);
    });

    internal static ParallelismController Instance { get => Shared.Value; }

    internal ParallelismController(string profile, bool start = true)
    {
        _profile = profile;
        string? trace = Environment.GetEnvironmentVariable(TraceVariable);
        _trace = string.IsNullOrEmpty(trace) ? null : trace;
        // With start false, both due time and period are infinite and the timer never fires; Tick
        // must then be called directly.
        _timer = new System.Threading.Timer(_ => Tick(), null, start ? Period : Timeout.InfiniteTimeSpan, start ? Period : Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Read on every call; only the trimmed value "off", in any case, disables the controller, and
    /// an unset variable leaves it on.
    /// </summary>
    internal static bool Enabled => !string.Equals(Environment.GetEnvironmentVariable(ModeVariable)?.Trim(), "off", StringComparison.OrdinalIgnoreCase);

    // ----- run-time width for card-agent stages (decide every controller tick) -------------------
    internal const string AttendedVariable = "ZALDAREN_PARALLELISM_ATTENDED_CPU";
    internal const string CeilingVariable = "ZALDAREN_PARALLELISM_CPU_CEILING";
    internal const double DefaultCeiling = 100;

    /// <summary>Register a worker surface. capacity caps the maximum; card marks stages that run on the graphics card.</summary>
    internal StageGate Register(string stage, int min, int start, int max, Func<(int Waiting, int Active)>? external = null, int capacity = int.MaxValue, bool card = false)
    {
        lock (_sync)
        {
            // Capacity caps max and is treated as at least 1: max 8 with capacity 3 gives 3, and
            // capacity 0 gives 1.
            max = Math.Min(max, Math.Max(1, capacity));
            // With the controller off, processor stages open straight at max; card stages always
            // open at start.
            int initial = Enabled || card ? start : max;
            if (card) _cardStages.Add(stage);
            _capacity[stage] = Math.Max(1, capacity);
            // Registering a name again reconfigures and returns the existing gate, and the new
            // external load function is not used.
            if (_gates.TryGetValue(stage, out var existing))
            {
                existing.Configure(min, initial, max);
                return existing;
            }
            var gate = new StageGate(stage, min, initial, max, external);
            _gates[stage] = gate;
            EngineLog.Write($"Run-time parallelism for {EngineLogTerm.Word(stage)}: starts at {gate.Allowed} worker(s), may move between {gate.Min} and {gate.Max}, controller on {Enabled}.");
            return gate;
        }
    }

    internal StageGate? Gate(string stage) { lock (_sync) return _gates.GetValueOrDefault(stage); }

    /// <summary>A card lane failed; the next decide tick shrinks that stage by one lane and
    /// holds its growth while the failure cools.</summary>
    internal void ReportCardFailure(string stage)
    {
        lock (_sync)
        {
            // Failures for stages not registered as card stages are ignored.
            if (!_cardStages.Contains(stage)) return;
            _cardFailurePending.Add(stage);
            // Overwrites any earlier time, so cooling runs from the latest failure.
            _cardFailureAt[stage] = DateTimeOffset.UtcNow;
        }
    }

    internal sealed record CardSample(int? FreeMegabytes, int LaneMegabytes, bool ReaderOnCard, int ReaderReserveMegabytes, bool RecentFailure, bool FailureCooling);

    /// <summary>
    /// Returns the new lane count, or null for no change. The first matching pressure wins and
    /// shrinks by exactly one lane. Growth needs a probed free-memory figure with room for another
    /// lane, no cooling, processor and memory slack on two consecutive calls, at least five calls
    /// since the last growth, waiting pages, and every allowed lane busy below Max.
    /// </summary>
    internal static (int? Level, string Reason) DecideCard(string profile, MachineSample sample, CardSample card, StageLoad stage, bool personWasPresent, ref int slackTicks, ref int ticksSinceGrowth, ControllerSettings? settings = null)
    {
        settings ??= ControllerSettings.FromEnvironment();
        // Incremented before any early return, so every call counts toward growth spacing.
        ticksSinceGrowth++;
        double target = TargetCpu(profile, sample.PersonPresent, settings);
        long floor = MemoryFloor(sample.TotalMemoryBytes);
        // The person-started and processor checks apply only when no workstation level is set;
        // with a level, LevelCut takes their place.
        string? pressure = card.RecentFailure ? "a card lane failed"
            : card.FreeMegabytes is int free && free < 1024 ? "graphics memory is low"
            : (sample.Level is null && sample.PersonPresent && !personWasPresent) ? "a person started using the machine"
            : sample.AvailableMemoryBytes < floor ? "memory is low"
            : sample.LevelCut ? "a person would notice the delay"
            : (sample.Level is null && sample.CpuPercent > ShrinkAbove(target, settings)) ? "processor over target"
            : null;
        if (pressure is not null)
        {
            slackTicks = 0;
            // At Min, pressure yields no change and an empty reason.
            return stage.Allowed <= stage.Min ? (null, "") : (stage.Allowed - 1, pressure);
        }
        // When the probe gave no figure, FreeMegabytes is null and growth is blocked, though
        // shrinking still works.
        bool roomForAnother = card.FreeMegabytes is { } freeMb
            && ResourceBudget.CardHasRoomForAnotherLane(freeMb, card.LaneMegabytes, card.ReaderOnCard, card.ReaderReserveMegabytes);
        if (!roomForAnother || card.FailureCooling || !HasSlack(sample, target, floor))
        {
            slackTicks = 0;
            return (null, "");
        }
        slackTicks++;
        if (slackTicks < GrowAfterSlackTicks || ticksSinceGrowth < CardTicksBetweenGrowth) return (null, "");
        if (stage.Waiting <= 0 || stage.Active < stage.Allowed || stage.Allowed >= stage.Max) return (null, "");
        slackTicks = 0; ticksSinceGrowth = 0;
        return (stage.Allowed + 1, "the card and processor have room and pages are waiting");
    }

    internal const int CardTicksBetweenGrowth = 5; // 15 s at the controller period

    /// <summary>
    /// Applies new tunings to already registered gates; stages the profile does not name keep their
    /// settings. The maximum is the lower of the profile's maximum and the registered capacity.
    /// With the controller off, every stage starts at that maximum, card stages included.
    /// </summary>
    internal void Reconfigure(ParallelismProfile profile)
    {
        lock (_sync) foreach (var (stage, gate) in _gates)
        {
            var tuning = profile.Stage(stage);
            if (tuning is null) continue;
            int capacity = Math.Min(tuning.MaxWorkers, _capacity.GetValueOrDefault(stage, int.MaxValue));
            gate.Configure(tuning.MinWorkers, Enabled ? Math.Min(tuning.Start.Workers, capacity) : capacity, capacity);
        }
    }

    /// <summary>The processor target: the performance profile always uses the unattended level,
    /// the quiet profile the attended level capped at 50, and otherwise the lower of both while a
    /// person uses the machine and the unattended level when nobody does; never above the ceiling.</summary>
    internal static double TargetCpu(string profile, bool personPresent, ControllerSettings? settings = null)
    {
        settings ??= ControllerSettings.FromEnvironment();
        double raw = profile switch
        {
            "performance" => settings.UnattendedTarget,
            "quiet" => Math.Min(50, settings.AttendedTarget),
            _ => personPresent ? Math.Min(settings.AttendedTarget, settings.UnattendedTarget) : settings.UnattendedTarget
        };
        return Math.Min(raw, settings.Ceiling);
    }

    /// <summary>
    /// Target 60 shrinks above 65. With target 100 the threshold is 100, which the clamped reading
    /// can never exceed.
    /// </summary>
    internal static double ShrinkAbove(double target, ControllerSettings settings) => Math.Min(target + 5, settings.Ceiling);

    /// <summary>At least 1.5 GiB, or a tenth of total memory when that is more.</summary>
    internal static long MemoryFloor(long totalMemoryBytes) => Math.Max(1610612736L, totalMemoryBytes / 10);

    /// <summary>
    /// Under pressure, stages above their start are cut back first, never below start; only when
    /// none is above start do stages shrink toward Min. Each cut is a quarter of the current width,
    /// rounded up and at least one. Allowed 10 with start 4 goes 10 to 7, then 5, then 4. Growth
    /// adds one worker to a single stage per decision.
    /// </summary>
    internal static (Dictionary<string, int> Targets, string Reason) Decide(string profile, MachineSample sample, IReadOnlyList<StageLoad> stages, bool personWasPresent, ref int slackTicks, ref int ticksSinceGrowth, ControllerSettings? settings = null)
    {
        var targets = new Dictionary<string, int>(StringComparer.Ordinal);
        settings ??= ControllerSettings.FromEnvironment();
        double target = TargetCpu(profile, sample.PersonPresent, settings);
        long floor = MemoryFloor(sample.TotalMemoryBytes);
        ticksSinceGrowth++;
        bool personStarted = sample.Level is null && sample.PersonPresent && !personWasPresent;
        bool memoryLow = sample.AvailableMemoryBytes < floor;
        // With a workstation level set, pressure is the level's cut signal rather than processor
        // use against the target.
        bool processorPressure = sample.Level is null ? sample.CpuPercent > ShrinkAbove(target, settings) : sample.LevelCut;
        if (personStarted || memoryLow || processorPressure)
        {
            slackTicks = 0;
            var above = stages.Where(s => s.Allowed > s.Start).ToList();
            foreach (var stage in above.Count > 0 ? above : stages.Where(s => s.Allowed > s.Min))
            {
                int reduced = Math.Max(above.Count > 0 ? stage.Start : stage.Min, stage.Allowed - Math.Max(1, (int)Math.Ceiling(stage.Allowed / 4.0)));
                if (reduced != stage.Allowed) targets[stage.Stage] = reduced;
            }
            string reason = personStarted ? "a person started using the machine" : memoryLow ? "memory is low"
                : sample.Level is null ? "processor over target" : "a person would notice the delay";
            // The reason is empty when no stage actually changed.
            return (targets, targets.Count > 0 ? reason : "");
        }
        // Without slack the counter resets, so growth needs consecutive slack ticks.
        if (!HasProcessorSlack(sample, target)) { slackTicks = 0; return (targets, ""); }
        slackTicks++;
        if (slackTicks < GrowAfterSlackTicks || ticksSinceGrowth < TicksBetweenGrowth) return (targets, "");
        // Picks the most backed-up stage: waiting 6 over allowed 2 scores 3, waiting 4 over
        // allowed 1 scores 4 and wins; ties go to the ordinal-first name.
        var grow = stages.Where(s => s.Waiting > 0 && s.Active >= s.Allowed && s.Allowed < s.Max && HasMemoryForAnotherWorker(sample, floor, s.Stage))
                         .OrderByDescending(s => (double)s.Waiting / Math.Max(1, s.Allowed)).ThenBy(s => s.Stage, StringComparer.Ordinal).FirstOrDefault();
        if (grow is null) return (targets, "");
        targets[grow.Stage] = grow.Allowed + 1;
        slackTicks = 0; ticksSinceGrowth = 0;
        return (targets, "processor has slack and work is waiting");
    }

    /// <summary>Processor slack and free memory above twice the floor.</summary>
    private static bool HasSlack(MachineSample sample, double target, long memoryFloor)
        => HasProcessorSlack(sample, target) && sample.AvailableMemoryBytes > 2 * memoryFloor;

    /// <summary>
    /// A held ceiling blocks slack. With a level, use must be below min(level, 95); otherwise below
    /// target minus 10, e.g. under 80 for target 90.
    /// </summary>
    private static bool HasProcessorSlack(MachineSample sample, double target)
        => !sample.CeilingHeld && sample.CpuPercent < (sample.Level is double level ? Math.Min(level, 95) : target - 10);

    /// <summary>
    /// With 16 GiB total the floor is 1.6 GiB; a worker estimate under 1 GiB then needs more than
    /// 3.6 GiB free.
    /// </summary>
    internal static bool HasMemoryForAnotherWorker(MachineSample sample, long memoryFloor, string stage)
        => sample.AvailableMemoryBytes > memoryFloor + 2 * Math.Max(ParallelismProfile.WorkerMemoryBytes(stage), MinimumWorkerRoomBytes);

    internal const long MinimumWorkerRoomBytes = 1L << 30; // 1 GiB

    /// <summary>
    /// Runs on the timer or when called directly; any failure except out-of-memory is logged and
    /// leaves widths unchanged.
    /// </summary>
    internal void Tick()
    {
        try
        {
            StageGate[] gates;
            List<StageLoad> loads;
            // Gates are copied under the lock, so loads and gate changes below run without holding
            // _sync.
            lock (_sync) gates = [.. _gates.Values];
            if (gates.Length == 0) return;
            loads = gates.Select(g => { var (waiting, active) = g.Load; return new StageLoad(g.Stage, g.Min, g.Start, g.Max, g.Allowed, active, waiting); }).ToList();
            // Read before the idle check, so _lastTimes stays current and the next busy tick
            // measures only the last period.
            double? cpu = ReadCpuPercent();
            if (!loads.Any(l => l.Active > 0 || l.Waiting > 0))
            {
                // After a minute idle the starting widths are restored for the next batch.
                if (++_idleTicks == 20) foreach (var gate in gates) gate.SetAllowed(gate.Start);
                return;
            }
            _idleTicks = 0;
            // Off, non-Windows or first reading: the tick is only recorded, and _personWasPresent
            // is not updated.
            if (!Enabled || cpu is null) { Record(cpu, null, loads, ""); return; }
            var (available, total) = SystemMemory.Read();
            bool personPresent = WorkstationCourtesy.MachineIsShared(_profile);
            var sample = new MachineSample(cpu.Value, total, available, personPresent, WorkstationCeiling.Binding, WorkstationCeiling.LevelPercent, WorkstationCeiling.TakeJustCut());
            // Processor stages are decided together first; card stages then each from their own card sample.
            HashSet<string> cardStages;
            lock (_sync) { cardStages = new HashSet<string>(_cardStages); }
            var (targets, reason) = Decide(_profile, sample, loads.Where(l => !cardStages.Contains(l.Stage)).ToList(), _personWasPresent, ref _slackTicks, ref _ticksSinceGrowth);
            foreach (var (stage, target) in targets)
            {
                // Always found, because targets come only from loads built from these gates.
                var gate = gates.First(g => g.Stage == stage);
                int previous = gate.Allowed;
                gate.SetAllowed(target);
                EngineLog.Write($"Run-time parallelism: {EngineLogTerm.Word(stage)} {previous} -> {gate.Allowed} worker(s) at {Math.Round(sample.CpuPercent)}% processor, {sample.AvailableMemoryBytes / 1048576} MiB free ({EngineLogTerm.Word(reason.Replace(' ', '-'))}).");
            }
            // Idle card stages are skipped, so their pending failure stays queued and they do not
            // advance the card counters.
            foreach (var load in loads.Where(l => cardStages.Contains(l.Stage) && (l.Active > 0 || l.Waiting > 0)))
            {
                var card = ReadCard(load.Stage);
                // All card stages share one pair of counters, so two busy card stages advance them
                // twice per tick.
                var (level, cardReason) = DecideCard(_profile, sample, card, load, _personWasPresent, ref _cardSlackTicks, ref _cardTicksSinceGrowth);
                if (level is int target)
                {
                    var gate = gates.First(g => g.Stage == load.Stage);
                    int previous = gate.Allowed;
                    gate.SetAllowed(target);
                    if (gate.Allowed != previous) EngineLog.Write($"Run-time parallelism: {EngineLogTerm.Word(load.Stage)} {previous} -> {gate.Allowed} card lane(s) at {Math.Round(sample.CpuPercent)}% processor, {card.FreeMegabytes ?? -1} MiB graphics memory free, reader on card {card.ReaderOnCard} ({EngineLogTerm.Word(cardReason.Replace(' ', '-'))}).");
                    // A processor-stage reason takes precedence over a card reason in the recorded
                    // tick.
                    if (cardReason.Length > 0) reason = reason.Length > 0 ? reason : cardReason;
                }
            }
            _personWasPresent = personPresent;
            Record(cpu, sample, loads, reason);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            EngineLog.Write($"Run-time parallelism tick failed ({EngineLogTerm.Kind(ex)}); widths are unchanged.");
        }
    }

    internal static readonly TimeSpan CardFailureCooling = TimeSpan.FromMinutes(5);

    private CardSample ReadCard(string stage)
    {
        bool failure; bool cooling;
        lock (_sync)
        {
            // Remove consumes the pending flag, so one failure causes exactly one shrink; cooling
            // then holds growth for five minutes.
            failure = _cardFailurePending.Remove(stage);
            cooling = _cardFailureAt.TryGetValue(stage, out var at) && DateTimeOffset.UtcNow - at < CardFailureCooling;
        }
        // A probe that reports probed as false gives a null free figure.
        int? free = ResourceBudget.GpuLaneProbe() is var (megabytes, probed) && probed ? megabytes : null;
        return new CardSample(free, ResourceBudget.LaneMegabytes, ResourceBudget.ReaderOnCard, ResourceBudget.ReaderReserveMegabytes, failure, cooling);
    }

    private void Record(double? cpu, MachineSample? sample, IReadOnlyList<StageLoad> loads, string reason)
    {
        var now = DateTimeOffset.UtcNow;
        // Each stage records [allowed, active, waiting, completed]; allowed is read again from the
        // gate so changes made this tick show.
        var tick = new TraceTick(now, cpu is null ? null : Math.Round(cpu.Value, 1), sample?.AvailableMemoryBytes, sample?.PersonPresent,
            loads.ToDictionary(l => l.Stage, l => { var gate = Gate(l.Stage); return new[] { gate?.Allowed ?? l.Allowed, l.Active, l.Waiting, (int)(gate?.Completed ?? 0) }; }, StringComparer.Ordinal),
            reason.Length > 0 ? reason : null);
        lock (_history)
        {
            _history.Enqueue(tick);
            while (_history.Count > 400) _history.Dequeue();
        }
        if (_trace is null) return;
        // One JSON object per line, with inner line endings turned into spaces; I/O errors are
        // ignored so tracing never stops a tick.
        try { File.AppendAllText(_trace, JsonSerializer.Serialize(tick, ParallelismProfileStore.Json).ReplaceLineEndings(" ") + Environment.NewLine); }
        catch (IOException) { }
    }

    internal sealed record ControllerSettings(double UnattendedTarget = 90, double AttendedTarget = 60, double Ceiling = 100)
    {
        internal static ControllerSettings FromEnvironment() => new(
            Read(TargetVariable, 90, 10, DefaultCeiling), Read(AttendedVariable, 60, 10, DefaultCeiling), Read(CeilingVariable, DefaultCeiling, 20, DefaultCeiling));
        /// <summary>
        /// Parsed with invariant culture; unparsable or out-of-range values fall back, so targets
        /// accept 10–100 and the ceiling 20–100, e.g. "5" for the target gives 90.
        /// </summary>
        private static double Read(string variable, double fallback, double min, double max)
            => double.TryParse(Environment.GetEnvironmentVariable(variable), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) && value >= min && value <= max ? value : fallback;
    }
    internal sealed record TraceTick(DateTimeOffset At, double? CpuPercent, long? AvailableMemoryBytes, bool? PersonPresent, Dictionary<string, int[]> Stages, string? Reason);
    /// <summary>
    /// Returns a copy taken under the lock.
    /// </summary>
    internal IReadOnlyList<TraceTick> History { get { lock (_history) return [.. _history]; } }

    /// <summary>
    /// Kernel time from GetSystemTimes includes idle time. Kernel delta 800 plus user 200 with idle
    /// 600 gives 100 × (1 − 600/1000) = 40%.
    /// </summary>
    private double? ReadCpuPercent()
    {
        if (!OperatingSystem.IsWindows() || !GetSystemTimes(out var idle, out var kernel, out var user)) return null;
        var now = (idle, kernel, user);
        var last = _lastTimes; _lastTimes = now;
        if (last is null) return null;
        long total = kernel - last.Value.Kernel + (user - last.Value.User);
        // No elapsed time yields null rather than a division by zero.
        return total <= 0 ? null : Math.Clamp(DefaultCeiling * (1 - (double)(idle - last.Value.Idle) / total), 0, DefaultCeiling);
    }

    [DllImport("kernel32.dll", SetLastError = true), SupportedOSPlatform("windows")]
    private static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);

    /// <summary>The whole machine's processor use since this meter was created.</summary>
    internal sealed class CpuMeter
    {
        /// <summary>
        /// Null off Windows or when the first reading fails; Percent then returns null.
        /// </summary>
        private readonly (long Idle, long Kernel, long User)? _start;
        internal CpuMeter() => _start = OperatingSystem.IsWindows() && GetSystemTimes(out var i, out var k, out var u) ? (i, k, u) : null;
        internal double? Percent()
        {
            if (_start is null || !OperatingSystem.IsWindows() || !GetSystemTimes(out var idle, out var kernel, out var user)) return null;
            long total = kernel - _start.Value.Kernel + (user - _start.Value.User);
            // Same formula as ReadCpuPercent, but measured from construction rather than from the
            // previous tick.
            return total <= 0 ? null : Math.Clamp(DefaultCeiling * (1 - (double)(idle - _start.Value.Idle) / total), 0, DefaultCeiling);
        }
    }
    /// <summary>
    /// Stops further ticks; gates keep their last widths.
    /// </summary>
    public void Dispose() => _timer.Dispose();
}
