/*
 * Bridges a TWAIN session to the host's JSON protocol. List opens a manager from the supplied
 * factory, returns the distinct non-blank source names tagged with this process's architecture,
 * and closes the manager. Acquire prepares the output folder and runs a TwainScan. Its PageSink
 * writes each page as PNG, emits event lines and tracks the duplex state. Afterwards Acquire may
 * set aside the front of an unfinished duplex sheet, then reports the folder's published pages
 * with the outcome's message and wire text. Page numbers are offset by the value PrepareForScan
 * returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using ZaldaRen.ScannerHost.Twain;
using ZaldaRen.ScannerHost.Twain.Session;

namespace ZaldaRen.ScannerHost;

internal sealed class ScanHost
{
    /// <summary>
    /// Fixed resolution passed to every scan job.
    /// </summary>
    public const int Dpi = 300;

    /// <summary>
    /// Web defaults write camelCase property names, so the anonymous event objects serialise with
    /// lower-case keys such as "type".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);

    /// <summary>
    /// Factory for the manager; it may return null, which List and Acquire both handle.
    /// </summary>
    private readonly Func<IDsm> open;
    private readonly Action<string> writeLine;
    private readonly Action<string> note;

    public ScanHost(Func<IDsm> open, Action<string> writeLine, Action<string> note)
    {
        this.open = open;
        this.writeLine = writeLine;
        this.note = note;
        // Bitness comes from the pointer size (4 bytes means x86). It and the two timings below
        // can be overridden through init.
        Is32Bit = IntPtr.Size == 4;
        Heartbeat = TimeSpan.FromSeconds(5);
        FirstPageWait = TimeSpan.FromMinutes(2);
    }

    public bool Is32Bit { get; init; }

    /// <summary>
    /// When left null, each Acquire creates its own StopwatchClock.
    /// </summary>
    public IScanClock Clock { get; init; }

    public TimeSpan Heartbeat { get; init; }

    public TimeSpan FirstPageWait { get; init; }

    public string Architecture => Is32Bit ? "x86" : "x64";

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Json);

    public ScannerHostResult List()
    {
        using IDsm dsm = open();
        if (dsm == null)
        {
            return new ScannerHostResult(false, Array.Empty<ScannerSource>(), "The TWAIN scanner software could not be loaded on this computer.");
        }

        TwainReply reply = dsm.OpenManager();
        if (!reply.IsSuccess)
        {
            return new ScannerHostResult(false, Array.Empty<ScannerSource>(), $"The TWAIN data source manager did not open ({reply}).");
        }

        try
        {
            // Blank names are dropped and ordinal duplicates collapse into one entry, sorted
            // case-insensitively; for example "Scan B", "Scan A", "Scan A" and " " become "Scan A"
            // then "Scan B".
            ScannerSource[] sources = dsm.Sources()
                .Where(source => !string.IsNullOrWhiteSpace(source.Name))
                .GroupBy(source => source.Name, StringComparer.Ordinal)
                .Select(group => new ScannerSource(group.Key, Architecture))
                .OrderBy(source => source.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            return new ScannerHostResult(true, sources, null);
        }
        finally
        {
            // Runs even if enumeration throws, before the using statement disposes the manager.
            dsm.CloseManager();
        }
    }

    public ScannerAcquireResult Acquire(string sourceName, string outputDirectory, CancellationToken cancel)
    {
        int before;
        try
        {
            // Only the four exception types caught below become a Failed result with zero pages;
            // any other exception propagates to the caller.
            before = ScanPages.PrepareForScan(outputDirectory);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            note($"end {ScanOutcome.Failed} pages=0 page folder could not be prepared ({e.GetType().Name})");
            return new ScannerAcquireResult(false, Array.Empty<string>(), ScanOutcomes.Message(ScanOutcome.Failed, sourceName), ScanOutcomes.Wire(ScanOutcome.Failed), 0, "page folder could not be prepared (" + e.GetType().Name + ")");
        }

        IScanClock clock = Clock ?? new StopwatchClock();
        var sink = new PageSink(this, outputDirectory, before, clock);

        ScanEnd end;
        try
        {
            using IDsm dsm = open();
            if (dsm != null)
            {
                var scan = new TwainScan(dsm, new ScanJob(sourceName, Dpi, null, null, true) { FirstPageWait = FirstPageWait }, sink, cancel)
                {
                    Is32Bit = Is32Bit,
                    Clock = clock,
                };
                end = scan.Run();
            }
            else
            {
                // A null manager from the factory is reported as NoManager with zero pages.
                end = new ScanEnd(ScanOutcome.NoManager, 0, TwainReply.Success, "no TWAIN data source manager for this bitness");
            }
        }
        catch (Exception e)
        {
            // Any exception during the scan becomes Failed, but it keeps the count of pages the
            // sink had already saved.
            end = new ScanEnd(ScanOutcome.Failed, sink.Saved, TwainReply.Success, e.GetType().Name + ": " + e.Message);
        }

        bool frontLeft = false;
        // Runs only when the outcome is not the enum's default value and TwainScan.UnpairedFront
        // judges the last saved page a front without its back. When SetAsideLast returns true, the
        // reported page count drops by one and the detail records why.
        if (end.Outcome != default(ScanOutcome) && TwainScan.UnpairedFront(sink.Duplex, sink.LastSide, sink.Saved))
        {
            try
            {
                if (ScanPages.SetAsideLast(outputDirectory))
                {
                    note($"page {before + sink.Saved} is the front of an unfinished duplex sheet; set aside");
                    end = end with
                    {
                        Pages = end.Pages - 1,
                        Detail = (end.Detail + " (front of the unfinished sheet set aside)").Trim(),
                    };
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // The page stays in the folder, and UnfinishedFrontLeft tells the caller so.
                frontLeft = true;
                note($"page {before + sink.Saved} could not be set aside ({e.GetType().Name}); left in place");
            }
        }

        note($"end {end.Outcome} pages={end.Pages} {end.Reply} {end.Detail}");

        IReadOnlyList<string> published;
        try
        {
            published = ScanPages.Published(outputDirectory);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            note("published pages could not be listed (" + e.GetType().Name + ")");
            published = Array.Empty<string>();
        }

        // Trimmed so that an empty reply or detail leaves no stray space.
        return new ScannerAcquireResult(end.IsSuccess, published, ScanOutcomes.Message(end.Outcome, sourceName), ScanOutcomes.Wire(end.Outcome), end.Pages, $"{end.Reply} {end.Detail}".Trim())
        {
            UnfinishedFrontLeft = frontLeft,
        };
    }

    private void Event(object payload)
    {
        // Serialising as object uses the runtime type, so the anonymous type's properties are
        // written rather than an empty object.
        writeLine(Serialize<object>(payload));
    }

    private void Log(string line)
    {
        note(line);
    }

    /// <summary>
    /// Receives scan callbacks. It keeps the saved count, the duplex flag and the last page side
    /// for the unfinished-sheet check in Acquire.
    /// </summary>
    private sealed class PageSink : IScanSink
    {
        private readonly ScanHost host;
        private readonly string directory;
        private readonly int before;
        private readonly IScanClock clock;
        private TimeSpan lastBeat;

        public PageSink(ScanHost host, string directory, int before, IScanClock clock)
        {
            this.host = host;
            this.directory = directory;
            this.before = before;
            this.clock = clock;
            // MinValue means no heartbeat has been sent yet, so the first Waiting call always
            // emits an event.
            lastBeat = TimeSpan.MinValue;
        }

        public int Saved { get; private set; }

        public bool Duplex { get; private set; }

        public PageSide LastSide { get; private set; }

        public void Applied(AppliedSettings settings)
        {
            Duplex = settings.Duplex;
            string paper = settings.PaperLoaded?.ToString() ?? "unknown";
            string blank = settings.BlankPagesKept switch
            {
                true => "kept",
                false => "driver's own",
                null => "no setting",
            };
            host.Log($"applied dpi={settings.Dpi} pixel={settings.Pixel} feeder={settings.Feeder} duplex={settings.Duplex} "
                + $"mechanism={settings.Mechanism} paper={paper} ui={settings.UiControllable} "
                + $"blank={blank} sides={settings.PageSides}");
            // The event carries only a subset of the applied settings; the full set goes to the
            // log line above.
            host.Event(new
            {
                Type = "applied",
                settings.Dpi,
                Pixel = settings.Pixel.ToString(),
                settings.Feeder,
                settings.Duplex,
                settings.UiControllable,
            });
        }

        public void DuplexChanged(bool duplex)
        {
            // A duplex change during the scan updates the flag that the unfinished-sheet check
            // reads.
            Duplex = duplex;
            host.Event(new { Type = "duplex", Duplex = duplex });
        }

        public void Note(string line)
        {
            host.Log(line);
        }

        public void Waiting()
        {
            // With a 5-second Heartbeat and the last beat at 12s, a call at 15s is skipped (3s is
            // less than 5s), while a call at 17s emits.
            if (lastBeat != TimeSpan.MinValue && clock.Elapsed - lastBeat < host.Heartbeat)
            {
                return;
            }

            lastBeat = clock.Elapsed;
            host.Event(new { Type = "waiting" });
        }

        public void Page(TwainImage image, int number, TimeSpan took)
        {
            // For example, with before = 4 the first scanned page, number 1, is written and
            // reported as page 5.
            int page = before + number;
            ScanPages.WriteComplete(directory, page, file => PageImages.WritePng(image.Bmp, file));
            // Saved and LastSide update only after WriteComplete returns, so a write that throws
            // leaves them at the previous page.
            Saved = number;
            LastSide = image.Side;

            string side = image.Side switch
            {
                PageSide.Front => "front",
                PageSide.Back => "back",
                _ => null,
            };

            object payload;
            // Pages whose side is neither front nor back are reported without a Side field.
            if (side != null)
            {
                payload = new { Type = "page", Number = page, image.Width, image.Height, Milliseconds = (long)took.TotalMilliseconds, Side = side };
            }
            else
            {
                payload = new { Type = "page", Number = page, image.Width, image.Height, Milliseconds = (long)took.TotalMilliseconds };
            }

            host.Event(payload);
        }
    }
}
