/*
 * Caps how much processor this process's Windows job may use while the governor's posture holds a
 * ceiling, and learns that level as the machine behaves. Start takes one of three paths. It does
 * nothing under the performance profile or when WorkstationCourtesy.NoOperatorHere is set. In
 * session 0 it sets one fixed ceiling. Otherwise it creates a job, a probe, a level controller and
 * a governor, then starts the Watch thread. Every pass, Watch feeds load, probe readings and the
 * page rate into the controller and then the governor. It publishes the result through volatile
 * fields and a MachineLevelState snapshot, and it saves the learned level per machine key and
 * lean. WhileMeasuring lets callers lift the ceiling until the handle it returns is disposed.
 */
using System.Diagnostics;
using System.Globalization;
using ZaldaRen.CloudSemanticProtocol;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

internal static class WorkstationCeiling
{
    internal const int NoCapAbovePercent = 97;

    /// <summary>
    /// ConfiguredBias reads this variable: "less-lag" or "faster" after trimming, and anything else
    /// means automatic.
    /// </summary>
    internal const string BiasVariable = "ZALDAREN_MACHINE_BIAS";

    /// <summary>
    /// Read only on the service path, where a trimmed "1" counts as choosing machine sharing.
    /// </summary>
    internal const string ChosenVariable = "ZALDAREN_MACHINE_SHARING_CHOSEN";

    /// <summary>
    /// If it parses as an invariant-culture number, Start pins both remembered figures to it, and
    /// Watch neither ticks nor saves the level.
    /// </summary>
    internal const string LabPinVariable = "ZALDAREN_LAB_MACHINE_LEVEL";

    /// <summary>
    /// Watch sleeps this long after each pass, so a pass starts about every half second plus the
    /// time the work takes.
    /// </summary>
    private static readonly TimeSpan Every = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// This is also the first save time, because Watch's deadline starts at this value, one minute
    /// in.
    /// </summary>
    private static readonly TimeSpan RememberEvery = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The minimum gap between level log lines, unless the controller has just cut.
    /// </summary>
    private static readonly TimeSpan LevelLineEvery = TimeSpan.FromMinutes(1);

    /// <summary>
    /// PagesRate drops observations older than this, but always keeps at least two.
    /// </summary>
    private static readonly TimeSpan RateWindow = TimeSpan.FromSeconds(12);

    /// <summary>
    /// Ints used as flags so other threads can read them with Volatile.
    /// </summary>
    private static int _held;

    private static int _binding;

    /// <summary>
    /// Watch sets this, and TakeJustCut clears it, so each cut is reported to only one taker.
    /// </summary>
    private static int _justCut;

    /// <summary>
    /// The count of WhileMeasuring handles still open; while it is above zero, the governor's
    /// measuring callback returns true.
    /// </summary>
    private static int _measuring;

    private static string _machine = "";

    /// <summary>
    /// Set only on the workstation path; once it is set, Start returns at once.
    /// </summary>
    private static CeilingGovernor? _governor;

    private static MachineLevelController? _level;

    private static ResponsivenessProbeClient? _probe;

    private static WindowsCeilingJob? _job;

    private static MachineBias _bias;

    private static bool _pinned;

    /// <summary>
    /// Replaced whole on each update and read through State, so readers never see a half-built
    /// snapshot.
    /// </summary>
    private static MachineLevelState? _state;

    internal static bool Held => Volatile.Read(ref _held) == 1;

    internal static bool Binding => Volatile.Read(ref _binding) == 1;

    internal static bool TakeJustCut() => Interlocked.Exchange(ref _justCut, 0) == 1;

    /// <summary>
    /// Null when no ceiling is held, or when there is no controller, as before Start or under a
    /// service.
    /// </summary>
    internal static double? LevelPercent => Held ? _level?.Processor.Level : null;

    /// <summary>
    /// Falls back to half the lanes when no controller exists.
    /// </summary>
    internal static double LaneShare => _level?.LaneShare ?? 0.5;

    internal static MachineLevelState? State => Volatile.Read(ref _state);

    internal static bool InService
    {
        get
        {
            using var process = Process.GetCurrentProcess();
            // Session 0 is where Windows services run; interactive sessions are numbered from 1.
            return process.SessionId == 0;
        }
    }

    /// <summary>
    /// An explicit value wins over the variable. Matching is case-sensitive, so "Faster" gives
    /// Automatic.
    /// </summary>
    internal static MachineBias ConfiguredBias(string? value = null) => (value ?? Environment.GetEnvironmentVariable(BiasVariable))?.Trim() switch
    {
        "less-lag" => MachineBias.LessLag,
        "faster" => MachineBias.Faster,
        _ => MachineBias.Automatic,
    };

    /// <summary>
    /// A non-automatic lean counts as chosen by itself; for example, a null chosen with Faster
    /// gives true.
    /// </summary>
    internal static bool Chosen(string? chosen, MachineBias bias) => chosen?.Trim() == "1" || bias != MachineBias.Automatic;

    internal static IDisposable WhileMeasuring()
    {
        Interlocked.Increment(ref _measuring);
        return new MeasurementEnd();
    }

    /// <summary>
    /// Measuring or the performance profile gives the default posture. Otherwise the ceiling
    /// follows the configured profile, and low priority follows "balanced" against its current
    /// state.
    /// </summary>
    internal static CeilingPosture Decide(string profile, TimeSpan? sinceInput, CeilingPosture current, bool measuring) => measuring || profile == "performance"
        ? default
        : new CeilingPosture(WorkstationCourtesy.ShouldShare(profile, sinceInput, current.Ceiling), WorkstationCourtesy.ShouldShare("balanced", sinceInput, current.LowPriority));

    internal static void Start()
    {
        if (!OperatingSystem.IsWindows() || WorkstationCourtesy.NoOperatorHere || _governor != null) return;
        var profile = ResourceBudget.ConfiguredProfile();
        if (profile == "performance") return;
        if (InService)
        {
            StartForService();
            return;
        }

        // The probe starts first so that it can be disposed if the job cannot be entered.
        var probe = ResponsivenessProbeClient.Start();
        var job = WindowsCeilingJob.Create();
        if (job == null || !job.EnterThisProcess())
        {
            EngineLog.Write($"The processor ceiling could not be set up on this computer; reading runs without it.");
            job?.Dispose();
            probe?.Dispose();
            return;
        }

        var fingerprint = MachineFingerprint.Detect();
        // The last flag is false here and true on the service path.
        var facts = new MachineFacts(fingerprint.LogicalProcessors, fingerprint.MemoryGiB, ScreensOnReadingCards.Any(), false);
        _bias = ConfiguredBias();
        _machine = fingerprint.Key;
        var remembered = MachineLevelStore.Load(_machine, _bias);
        // A pinned value overrides whatever was loaded for this machine and lean.
        if (double.TryParse(Environment.GetEnvironmentVariable(LabPinVariable), CultureInfo.InvariantCulture, out var pinned))
        {
            _pinned = true;
            remembered = new RememberedLevel(pinned, pinned, 0, 0, 0, DateTimeOffset.UtcNow);
        }

        var level = new MachineLevelController(facts, _bias, remembered);
        _level = level;
        _probe = probe;
        _job = job;
        // The profile is fixed at its start value, while measuring and the level are read live;
        // the level is rounded to a whole percent.
        _governor = new CeilingGovernor(job, () => profile, WorkstationCourtesy.SinceLastInput, () => Volatile.Read(ref _measuring) > 0, () => (int)Math.Round(level.Processor.Level));
        // A background thread does not keep the process alive. Above-normal priority helps it keep
        // ticking when the machine is busy.
        new Thread(Watch) { IsBackground = true, Name = "Processor ceiling", Priority = ThreadPriority.AboveNormal }.Start();
        EngineLog.Write($"Processor ceiling ready: with a person here, this engine and everything it starts begin at {(int)level.Processor.Level}% of this computer ({EngineLogTerm.Word(level.Why)}, lean {EngineLogTerm.Word(_bias.ToString())}); responsiveness probe running {probe is not null}.");
    }

    /// <summary>
    /// Lists the names of figures the reading lacks, adding "silent" at the end; for example, a
    /// silent reading missing only disk gives ["disk", "silent"].
    /// </summary>
    internal static IReadOnlyList<string> NotRead(ResponsivenessReading reading) => [.. new (string Name, double? Value)[]
    {
        ("wake", reading.WakeMilliseconds), ("window", reading.WindowMilliseconds), ("compositor", reading.ComposeMilliseconds),
        ("pages-in", reading.PagesInPerSecond), ("dpc", reading.DpcPercent), ("disk", reading.DiskMilliseconds),
    }.Where(figure => figure.Value is null).Select(figure => figure.Name), .. reading.Silent ? ["silent"] : Array.Empty<string>()];

    /// <summary>
    /// Rounds to one decimal in invariant culture, so 12.345 becomes "12.3"; null becomes
    /// "not-read".
    /// </summary>
    internal static EngineLogTerm Figure(double? value) => EngineLogTerm.Word(value is { } figure ? Math.Round(figure, 1).ToString(CultureInfo.InvariantCulture) : "not-read");

    /// <summary>The cards the engine may read on that drive a screen.</summary>
    private static IEnumerable<GraphicsCard> ScreensOnReadingCards =>
        GraphicsCards.Read(atStartup: true, out _)?.Where(card => card.Allowed && card.DisplayActive == true) ?? [];

    private static void StartForService()
    {
        var bias = ConfiguredBias();
        var facts = MachineFingerprint.Detect();
        // A null ceiling from the controller means the service reads at full speed, with no job at
        // all.
        if (MachineLevelController.ServiceCeiling(new MachineFacts(facts.LogicalProcessors, facts.MemoryGiB, false, true), bias, Chosen(Environment.GetEnvironmentVariable(ChosenVariable), bias)) is not int percent)
        {
            EngineLog.Write($"Running as a service: nobody can be at this machine, so it reads at full speed.");
            return;
        }

        var job = WindowsCeilingJob.Create();
        // Any failure, including SetCeiling, disposes the job and leaves reading uncapped.
        if (job == null || !job.EnterThisProcess() || !job.SetCeiling(percent))
        {
            EngineLog.Write($"Running as a service: the chosen machine sharing could not be set up as a processor ceiling; reading runs without it.");
            job?.Dispose();
            return;
        }

        _job = job;
        _bias = bias;
        // Gives nobody present, a lane share of 100 and no probe figures, since no probe runs on
        // this path.
        Volatile.Write(ref _state, new MachineLevelState(bias.ToString(), false, percent, 100, "chosen-under-service", null, null, null, 0, null, null));
        EngineLog.Write($"Running as a service with machine sharing chosen (lean {EngineLogTerm.Word(bias.ToString())}): this engine and everything it starts stay at {percent}% of this computer.");
    }

    private static void Watch()
    {
        var clock = Stopwatch.StartNew();
        var measured = new TreeMeter();
        var pages = new PagesRate(RateWindow);
        var remembered = RememberEvery;
        var lineAt = TimeSpan.Zero;
        var lastLineLevel = double.NaN;
        var wasHeld = false;
        while (true)
        {
            try
            {
                // The probe is told whether the ceiling is held before its reading is taken.
                var posture = _governor!.Posture;
                var ceiling = posture.Ceiling;
                _probe?.Want(ceiling);
                var (tree, machine) = measured.Read(_job!);
                var reading = _probe?.Take();
                var rate = pages.Read(clock.Elapsed, EngineProgress.Pages);
                // While a ceiling is held and a probe exists, a pass with no reading skips the
                // controller tick; tree and page figures still update.
                if (!_pinned && (reading is not null || !ceiling || _probe is null)) _level!.Tick(new LevelTick(clock.Elapsed.TotalSeconds, ceiling, reading, tree, machine, rate));
                if (_level!.JustCut) Volatile.Write(ref _justCut, 1);
                // The governor ticks after the controller so that it applies the new level, which
                // is why the posture is read again afterwards.
                _governor.Tick();
                posture = _governor.Posture;
                ceiling = posture.Ceiling;
                Volatile.Write(ref _held, ceiling ? 1 : 0);
                Volatile.Write(ref _binding, ceiling && _level.Binding ? 1 : 0);
                Volatile.Write(ref _state, new MachineLevelState(_bias.ToString(), ceiling, Math.Round(_level.Processor.Level), Math.Round(_level.LaneShare * 100), _level.Why, reading?.WakeMilliseconds, reading?.WindowMilliseconds, reading?.ComposeMilliseconds, Math.Round(tree), rate is null ? null : Math.Round(rate.Value, 1), reading is null ? null : NotRead(reading)));
                // True on the first line, or after a move of at least one point; for example, 40.4
                // then 41.0 is only 0.6, so no line is written.
                var changed = double.IsNaN(lastLineLevel) || Math.Abs(_level.Processor.Level - lastLineLevel) >= 1;
                // A fresh cut skips the minute gap, but a line still needs a held ceiling and a
                // change.
                if (ceiling && changed && (clock.Elapsed >= lineAt || _level.JustCut))
                {
                    lineAt = clock.Elapsed + LevelLineEvery;
                    lastLineLevel = _level.Processor.Level;
                    if (reading is null) EngineLog.Write($"Machine level {(int)_level.Processor.Level}% with {(int)(_level.LaneShare * 100)}% of the lanes ({EngineLogTerm.Word(_level.Why)}): tree at {(int)tree}%, machine at {(int)machine}%, no reading from the probe this tick, {Math.Round(rate.GetValueOrDefault(), 1)} pages/min.");
                    else if (reading.Silent) EngineLog.Write($"Machine level {(int)_level.Processor.Level}% with {(int)(_level.LaneShare * 100)}% of the lanes ({EngineLogTerm.Word(_level.Why)}): tree at {(int)tree}%, machine at {(int)machine}%, the probe silent for seconds (the machine is stuck), {Math.Round(rate.GetValueOrDefault(), 1)} pages/min.");
                    else EngineLog.Write($"Machine level {(int)_level.Processor.Level}% with {(int)(_level.LaneShare * 100)}% of the lanes ({EngineLogTerm.Word(_level.Why)}): tree at {(int)tree}%, machine at {(int)machine}%, wake {Figure(reading.WakeMilliseconds)} ms, window {Figure(reading.WindowMilliseconds)} ms, compositor {Figure(reading.ComposeMilliseconds)} ms, pages in {Figure(reading.PagesInPerSecond)}/s, DPC {Figure(reading.DpcPercent)}%, disk {Figure(reading.DiskMilliseconds)} ms, {Math.Round(rate.GetValueOrDefault(), 1)} pages/min.");
                }

                // Saves on the interval, and also right when the ceiling is released (held last
                // pass but not now), so the learned level is not lost.
                if (!_pinned && (clock.Elapsed >= remembered || (wasHeld && !ceiling)))
                {
                    remembered = clock.Elapsed + RememberEvery;
                    MachineLevelStore.Save(_machine, _bias, _level.Remember(DateTimeOffset.UtcNow));
                }

                wasHeld = ceiling;
            }
            catch (Exception throwable) when (throwable is not OutOfMemoryException)
            {
                // The loop goes on to the next pass. OutOfMemoryException is not caught, so it
                // ends the thread.
                EngineLog.Write($"The processor ceiling could not be changed ({EngineLogTerm.Kind(throwable)}); it is tried again.");
            }

            Thread.Sleep(Every);
        }
    }

    /// <summary>
    /// Ends one WhileMeasuring scope.
    /// </summary>
    private sealed class MeasurementEnd : IDisposable
    {
        private int _ended;

        public void Dispose()
        {
            // The exchange makes a second Dispose a no-op, so the count drops only once per
            // handle.
            if (Interlocked.Exchange(ref _ended, 1) == 0) Interlocked.Decrement(ref _measuring);
        }
    }
}
