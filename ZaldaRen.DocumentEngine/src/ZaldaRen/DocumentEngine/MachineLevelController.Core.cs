using System.Linq;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One tick to the loop, everything it needs in one pass.
/// </summary>
/// <remarks>
/// Two counters, two shares. <paramref name="TreeCpuPercent"/> is our own tree's CPU, the
/// one the loop reads. <paramref name="MachineCpuPercent"/> is the whole machine's: a machine
/// below half busy gets the larger raise step. <paramref name="PagesPerMinute"/> is the rate
/// a raise is judged by once the limit binds; null means not measured.
/// </remarks>
internal sealed record LevelTick(double NowSeconds, bool PersonHere, ResponsivenessReading? Reading, double TreeCpuPercent, double MachineCpuPercent, double? PagesPerMinute);

/// <summary>
/// What is remembered for this machine: the level and each signal's floor, plus when, so the
/// next run starts where this one ended and a changed machine can be told apart from one
/// that has not changed.
/// </summary>
internal sealed record RememberedLevel(double Level, double CardLevel, double WakeFloor, double WindowFloor, double ComposeFloor, System.DateTimeOffset At);

/// <summary>
/// Drives the processor and card levels from the desktop's responsiveness readings.
/// </summary>
internal sealed class MachineLevelController
{
    internal const double WakeBudgetMilliseconds = 10;
    internal const double WindowBudgetMilliseconds = 40;
    internal const double ComposeBudgetMilliseconds = 33;
    private const double MostOfOwnDelayMilliseconds = 20;
    private const double MostOfOwnFrameMilliseconds = 34;
    private const double TreeTooSmallToBlame = 5;
    private const double BindingWithin = 3;

    private readonly MachineBias _bias;
    private readonly SignalFloor _wake;
    private readonly SignalFloor _window;
    private readonly SignalFloor _compose;

    internal MachineLevelController(MachineFacts facts, MachineBias bias, RememberedLevel? remembered = null)
    {
        _bias = bias;
        double start = FirstGuess(facts, bias);
        Processor = new LevelLoop(what: "processor", Floor(facts.LogicalProcessors),
            start: remembered?.Level ?? start);
        Card = new LevelLoop("card-lanes", CardFloor,
            start: remembered?.CardLevel ?? (facts.ScreenOnReadingCard ? 50 : 100));
        // No starting value: a machine new to this has no reading of its own yet, so a first
        // measured work setting inflates nothing before there is a real reading to use.
        _wake = new SignalFloor(remembered?.WakeFloor, MostOfOwnDelayMilliseconds);
        _window = new SignalFloor(remembered?.WindowFloor, MostOfOwnDelayMilliseconds);
        _compose = new SignalFloor(remembered?.ComposeFloor, MostOfOwnFrameMilliseconds);
        Why = remembered is null ? "first-guess" : "learned-last-time";
    }

    internal LevelLoop Processor { get; }
    internal LevelLoop Card { get; }
    internal string Why { get; private set; }
    internal bool Binding { get; private set; }
    internal bool JustCut { get; private set; }

    /// <summary>
    /// How much of a whole processor our work actually gets, for turning a reading of the
    /// desktop's CPU into a reading of pages per second.
    /// </summary>
    internal double LaneShare => System.Math.Min(Processor.Level, Card.Level) / 100.0;

    /// <summary>
    /// The level a machine with nothing remembered starts from.
    /// </summary>
    /// <remarks>
    /// A service keeps its whole machine. Less memory and an open card each take a fixed
    /// amount off the level, and a bias moves it by a fixed amount.
    /// </remarks>
    internal static double FirstGuess(MachineFacts facts, MachineBias bias)
    {
        if (facts.Service)
        {
            return 100;
        }
        int processors = System.Math.Max(1, facts.LogicalProcessors);
        // Example: 16 processors give a share of 1 + 4/2 = 3, so the level is 100 × (1 − 3/16) =
        // 81.25 before the memory, card and bias adjustments.
        double ourShare = 1 + System.Math.Sqrt(processors) / 2;
        double level = 100 * (1 - ourShare / processors);
        if (facts.MemoryGiB < 8)
        {
            // These constants are used here as fixed point amounts off the level: 20 below 8 GiB
            // and 10 below 16 GiB, not as milliseconds.
            level -= MostOfOwnDelayMilliseconds;
        }
        else if (facts.MemoryGiB < 16)
        {
            level -= WakeBudgetMilliseconds;
        }
        if (facts.ScreenOnReadingCard)
        {
            level -= WakeBudgetMilliseconds;
        }

        level += bias switch
        {
            MachineBias.LessLag => -15,
            MachineBias.Faster => 15,
            _ => 0,
        };
        return System.Math.Clamp(level, Floor(processors), 100);
    }

    /// <summary>
    /// The most a service is ever asked, when the caller picked that level for it rather
    /// than the level choosing one.
    /// </summary>
    internal static int? ServiceCeiling(MachineFacts facts, MachineBias bias, bool chosen)
    {
        if (!chosen)
        {
            return null;
        }
        // The ceiling is worked out as if this were not a service and no card were open, so only
        // processor count, memory and bias shape it.
        int ourShare = (int)System.Math.Round(FirstGuess(
            facts with { Service = false, ScreenOnReadingCard = false }, bias));
        // A share above 97 is close enough to the whole machine that no ceiling is returned.
        return ourShare > 97 ? null : ourShare;
    }

    /// <summary>
    /// The lowest the processor lane is allowed to fall: enough for a useful fraction of a
    /// whole processor, never too small to reserve against.
    /// </summary>
    internal static double Floor(int logicalProcessors) =>
        System.Math.Min(50, System.Math.Max(15, 200.0 / System.Math.Max(1, logicalProcessors)));

    /// <summary>
    /// The lowest the card lane is allowed to fall.
    /// </summary>
    internal const double CardFloor = 25;

    /// <summary>
    /// The budget each signal is measured against is scaled here: halved under LessLag, so pressure
    /// doubles and cuts come sooner; multiplied by 2.5 under Faster.
    /// </summary>
    internal double BudgetFactor => _bias switch
    {
        MachineBias.LessLag => 0.5,
        MachineBias.Faster => 2.5,
        _ => 1.0,
    };

    /// <summary>
    /// One reading of the desktop's responsiveness per refresh interval, while the limiter
    /// is engaged; a missing reading means the signal is quiet this tick rather than that a
    /// person is gone, and never raises the setting on its own.
    /// </summary>
    /// <remarks>
    /// A limit on background work that never waits on the person it protects must not be
    /// able to raise itself just because nobody is looking, so the absence of a reading is
    /// only ever a reason to stay: raising exists when there is no evidence the person is
    /// feeling one of these losses, and an empty measurement is not that evidence.
    /// </remarks>
    internal void Tick(LevelTick tick)
    {
        JustCut = false;
        ResponsivenessReading? reading = tick.Reading;
        // Binding means our tree is within 3 points of the processor level, so the limit is what
        // holds the work back; raising is only tried while it binds.
        Binding = tick.TreeCpuPercent >= Processor.Level - BindingWithin;

        if (reading is null)
        {
            if (tick.PersonHere)
            {
                Why = "no-reading";
            }
            Processor.Hold();
            Card.Hold();
            return;
        }

        if (!reading.Silent)
        {
            if (reading.WakeMilliseconds is { } wake)
            {
                _wake.Add(tick.NowSeconds, wake);
            }
            if (reading.WindowMilliseconds is { } window)
            {
                _window.Add(tick.NowSeconds, window);
            }
            if (reading.ComposeMilliseconds is { } compose)
            {
                _compose.Add(tick.NowSeconds, compose);
            }
        }

        if (!tick.PersonHere)
        {
            // Nobody is looking, so a pressure after this is not evidence about enough; the
            // setting stays, and the next read that shows somebody present is the right
            // moment to act.
            Processor.Hold();
            Card.Hold();
            return;
        }
        bool ourselvesBusy = tick.TreeCpuPercent >= TreeTooSmallToBlame;
        (double? pressure, double? lanePressure) = Pressures(reading);
        double cutting = Processor.Level;
        string processorStep = pressure is double measured ? Processor.Step(
            tick.NowSeconds, pressure: measured, pressing: ourselvesBusy, Binding,
            tick.MachineCpuPercent, tick.PagesPerMinute) : "";
        // When the last tick had no foreground reading and this one has one but the loop stayed
        // quiet, the status says the reading is back instead of keeping the stale reason.
        if (processorStep.Length == 0 && Why == "processor-not-read")
        {
            processorStep = "processor-read-again";
        }
        if (pressure is null)
        {
            Processor.Hold();
            processorStep = "processor-not-read";
        }
        double opening = Card.Level;
        string cardStep = "";
        if (lanePressure is double laneMeasured)
        {
            // The card lane counts as binding whenever our tree is busy, because no card usage
            // figure comes in the tick.
            cardStep = Card.Step(tick.NowSeconds, pressure: laneMeasured, pressing: ourselvesBusy,
                binding: ourselvesBusy, tick.MachineCpuPercent, tick.PagesPerMinute);
        }
        else
        {
            Card.Hold();
        }
        // JustCut is judged on the processor lane only; a card cut alone leaves it false.
        JustCut = Processor.Level < cutting;
        // A change in the card level names the reason first; otherwise the processor's step does,
        // and an empty step keeps the previous reason.
        Why = Card.Level != opening ? cardStep : processorStep.Length > 0 ? processorStep : Why;
        // A cut gets a second word naming its cause when the reading gives one.
        if (JustCut && Cause(reading) is { Length: > 0 } cause)
        {
            Why = processorStep + "-" + cause;
        }
    }

    /// <summary>
    /// Each signal's lateness, as a fraction of its own budget, with a silent reading
    /// counting as its feared figure rather than as nothing (which judging it 0 would
    /// amount to).
    /// </summary>
    internal (double? Foreground, double? Card) Pressures(ResponsivenessReading reading)
    {
        if (reading.Silent)
        {
            // A silent reading counts as the severe figure for the processor lane, so with someone
            // present and our own work busy it cuts at once rather than waiting for a second bad
            // tick; the card lane gets nothing to judge and holds.
            return (3.0, null);
        }
        // Only lateness above the signal's own best recent figure counts. Example: a wake of 18 ms
        // over a floor of 6 ms with a factor of 1 gives (18 − 6) / 10 = 1.2, which is noticed.
        double? foreground = reading.WakeMilliseconds is double wake
            ? System.Math.Max(0, wake - _wake.Value) / (WakeBudgetMilliseconds * BudgetFactor)
            : null;
        double? windowPressure = reading.WindowMilliseconds is double window
            ? System.Math.Max(0, window - _window.Value) / (WindowBudgetMilliseconds * BudgetFactor)
            : null;
        double? composePressure = reading.ComposeMilliseconds is double compose
            ? System.Math.Max(0, compose - _compose.Value) / (ComposeBudgetMilliseconds * BudgetFactor)
            : null;
        // The foreground pressure is the worse of wake and window; when only one was read, it
        // stands in for the other, and when neither was read the foreground pressure is null and
        // the processor lane holds.
        return (foreground is null && windowPressure is null
            ? (double?)null
            : System.Math.Max(foreground ?? windowPressure ?? 0, windowPressure ?? foreground ?? 0), composePressure);
    }

    /// <summary>
    /// What a cut is attributed to, named once.
    /// </summary>
    /// <remarks>
    /// Paging first, then a slow disk, then driver interrupts. When none of these is over
    /// its mark and one of them was not read, that is said instead; empty when all were read
    /// and none is to blame.
    /// </remarks>
    internal static string Cause(ResponsivenessReading reading)
    {
        return reading.PagesInPerSecond is > 1000
            ? "paging"
            : reading.DiskMilliseconds is > 50
                ? "slow-disk"
                : reading.DpcPercent is > 10
                    ? "driver-interrupts"
                    : reading.PagesInPerSecond is null || reading.DiskMilliseconds is null || reading.DpcPercent is null
                        ? "causes-not-read"
                        : "";
    }

    /// <summary>
    /// What to write down for the next run: the levels, this machine's floors, and when, so
    /// a run that does not stop cleanly still leaves the best estimate it had at the time
    /// rather than the guess it began with.
    /// </summary>
    internal RememberedLevel Remember(System.DateTimeOffset at) =>
        new(Processor.Level, Card.Level, _wake.Value, _window.Value, _compose.Value, at);
}

/// <summary>
/// One signal's setting, holding to a steady level unless the signal says either to come
/// back off (a cut, straight away) or that the last push landed, and then pushes again only
/// after the pause.
/// </summary>
internal sealed class LevelLoop
{
    internal const double Severe = 3;
    private const double Noticed = 1;
    private const double Calm = 1.0 / 3;
    private const double CutTo = 0.75;

    /// <summary>
    /// The share of the pressure a chain of cuts began at that must still remain after two
    /// cuts for those cuts to count as not having helped.
    /// </summary>
    private const double Reliefs = 0.7;
    private const double SettleSeconds = 2;
    private const double RaiseAfterSeconds = 6;
    private const double RateSettleSeconds = 12;
    private const double Step5 = 5;
    private const double NotOursSeconds = 60;
    private const double MarkRelaxEverySeconds = 30;
    private const double MarkMargin = 2;
    private const double RateGain = 0.03;
    private const double KneeHoldSeconds = 120;

    private readonly string _what;
    private readonly double _floor;
    private double? _mark;
    private double? _rateBefore;
    private double? _raisedAt;
    private double? _calmSince;
    private double? _lastCutAt;
    private double? _chainPressure;
    private double _chainStart;
    private double _markRelaxedAt;
    private double _notOursUntil;
    private double _kneeUntil;
    private int _brokenTicks;
    private int _chainCuts;
    private int _flatRaises;

    public LevelLoop(string what, double floor, double start)
    {
        _what = what;
        _floor = floor;
        Level = System.Math.Clamp(start, _floor, 100);
    }

    internal double Level { get; private set; }

    /// <summary>
    /// The amount the next push is allowed to go up to, exposed only so the status line can
    /// show a level and the level it is held below, each on its own; it is never compared
    /// against as though it were the level.
    /// </summary>
    internal double? Mark => _mark;

    internal void Hold()
    {
        _calmSince = null;
        _brokenTicks = 0;
    }

    internal string Step(double now, double pressure, bool pressing, bool binding, double machineCpu, double? rate)
    {
        if (_mark is double remembered)
        {
            if (now - _markRelaxedAt >= MarkRelaxEverySeconds)
            {
                _markRelaxedAt = now;
                // Every 30 seconds the mark a cut left is eased up by one point; once it would
                // reach 100 it is dropped and raises are capped only at 100.
                _mark = remembered + 1 < 100 ? remembered + 1 : null;
            }
        }

        bool broken = pressure >= Noticed;
        // A cut needs either a severe pressure of 3 or more, or two noticed ticks in a row; Hold
        // resets this count, so a tick with no reading or no person breaks the run.
        _brokenTicks = broken ? _brokenTicks + 1 : 0;
        if (pressure > Calm)
        {
            _calmSince = null;
        }
        else
        {
            // The calm period starts at the first tick at or below one third and is kept across
            // later calm ticks, so six calm seconds in a row are needed before a raise.
            _calmSince ??= now;
        }

        if (now < _notOursUntil)
        {
            return _what + "-not-this-work";
        }

        if (_lastCutAt is double cut)
        {
            // Within two seconds of a cut nothing is judged, not even relief, since the cut could
            // not have taken effect yet.
            if (now - cut < SettleSeconds)
            {
                return ""; // Asking again before the last push could have landed says nothing new.
            }
            if (!broken)
            {
                _lastCutAt = null;
                _chainCuts = 0;
                return _what + "-cut-relieved";
            }
            // After two cuts in one chain, a pressure still at 70% or more of where the chain
            // began means lowering did not help, so the level returns to the chain's start and
            // cutting stops for a minute. Example: a chain starting at 2.0 is undone when pressure
            // is still at or above 1.4.
            if (_chainCuts >= 2 && pressure >= _chainPressure!.Value * Reliefs)
            {
                Level = _chainStart;
                _lastCutAt = null;
                _chainCuts = 0;
                _mark = null;
                _notOursUntil = now + NotOursSeconds;
                return _what + "-cuts-undone-not-this-work";
            }
            return Cut(now, pressure);
        }

        if (broken && (pressure >= Severe || _brokenTicks >= 2))
        {
            if (!pressing)
            {
                return _what + "-slow-without-this-work"; // We are not what is slow; lowering our share cannot help them.
            }
            return Cut(now, pressure);
        }

        if (pressing && binding && _calmSince is double since && now - since >= RaiseAfterSeconds)
        {
            return Raise(now, machineCpu, rate);
        }
        return "";
    }

    private string Cut(double now, double pressure)
    {
        if (Level <= _floor)
        {
            return _what + "-at-floor";
        }
        if (_chainCuts == 0)
        {
            _chainStart = Level;
            _chainPressure = pressure;
        }
        // The level before the cut becomes the mark, so later raises stop 2 points below the level
        // where the trouble showed.
        _mark = Level;
        _markRelaxedAt = now;
        _chainCuts++;
        _lastCutAt = now;
        _raisedAt = _rateBefore = null;
        _flatRaises = 0;
        // Each cut keeps 75% of the level, never going below the floor. Example: 80 becomes 60,
        // then 45.
        Level = System.Math.Max(_floor, Level * CutTo);
        return _what + "-cut";
    }

    private string Raise(double now, double machineCpu, double? rate)
    {
        if (Level >= 100 || now < _kneeUntil)
        {
            return "";
        }
        if (_raisedAt is double raised && rate is double afterSeconds
            && _rateBefore is double beforeSeconds)
        {
            if (now - raised < RateSettleSeconds)
            {
                return "";
            }
            // A raise counts as flat when pages per minute grew by less than 3% over the rate
            // before it; two flat raises in a row stop raising for two minutes.
            _flatRaises = afterSeconds < beforeSeconds * (1 + RateGain) ? _flatRaises + 1 : 0;
            if (_flatRaises >= 2)
            {
                _flatRaises = 0;
                _raisedAt = _rateBefore = null;
                _kneeUntil = now + KneeHoldSeconds;
                return _what + "-held-no-more-pages";
            }
        }
        double allowed = 100;
        if (_mark is double limit)
        {
            allowed = limit - MarkMargin;
        }
        // A machine under half busy gets the raise step of 10; a busier one gets 5.
        double replacement = System.Math.Min(allowed, Level + (machineCpu < 50 ? 10 : Step5));
        if (replacement <= Level)
        {
            return "";
        }
        Level = replacement;
        _rateBefore = rate;
        _raisedAt = now;
        // Restarting the calm period makes the next raise wait another six calm seconds.
        _calmSince = now;
        return _what + "-raised";
    }
}

/// <summary>
/// The best (lowest) reading of a signal's cost over its own recent past.
/// </summary>
/// <remarks>
/// The past is kept in small buckets rather than one running Min so a one-off reading does
/// not hold the floor down forever after the moment it was about has passed.
/// </remarks>
internal sealed class SignalFloor
{
    private double _most;
    private const double BucketSeconds = 30;
    private const int Buckets = 20;
    private readonly System.Collections.Generic.Queue<double> _past = new();
    private double _current = double.MaxValue;
    private double _bucketEnds = double.MinValue;
    private double? _start;

    public SignalFloor(double? start, double most)
    {
        _most = most;
        _start = start;
    }

    /// <summary>
    /// 0 before any reading at all: a machine that is new to this has no prior reading of
    /// its own yet, so a first measured work setting inflates nothing before there
    /// is a real reading to use.
    /// </summary>
    internal double Value
    {
        get
        {
            // The floor is the lowest of the finished buckets, the open bucket and the remembered
            // start, capped at this signal's most; it is 0 only when none of them exists yet.
            double floor = _past.Count > 0 ? _past.Min() : double.MaxValue;
            if (_current < floor)
            {
                floor = _current;
            }
            if (_start is double start && start < floor)
            {
                floor = start;
            }
            return floor == double.MaxValue ? 0 : System.Math.Min(floor, _most);
        }
    }

    internal void Add(double now, double value)
    {
        if (now >= _bucketEnds)
        {
            if (_current != double.MaxValue)
            {
                // The open bucket is only kept if it saw a reading; an empty 30 second stretch
                // adds nothing.
                _past.Enqueue(_current);
            }
            // At most 20 buckets are kept, about ten minutes of readings, so a low reading older
            // than that stops holding the floor down.
            while (_past.Count > Buckets)
            {
                _past.Dequeue();
            }
            if (_past.Count >= Buckets)
            {
                // Once the buckets are full, the remembered start is dropped and the floor
                // comes from what this run has seen.
                _start = null;
            }
            _current = double.MaxValue;
            _bucketEnds = now + BucketSeconds;
        }
        if (value < _current)
        {
            _current = value;
        }
    }
}
