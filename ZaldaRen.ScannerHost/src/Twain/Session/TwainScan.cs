using System.Globalization;
using System.Runtime.InteropServices;
using ZaldaRen.ScannerHost.Twain.Images;
using ZaldaRen.ScannerHost.Twain.Native;

namespace ZaldaRen.ScannerHost.Twain.Session;

/// <summary>
/// Runs one scan against one TWAIN source: opens the manager and the source, negotiates what the job asks
/// for, enables the source and takes pages until it reports its end.
/// </summary>
public sealed class TwainScan
{
    /// <summary>
    /// How long the first page is awaited when the feeder reported no paper. Capped rather than the full
    /// ScanJob.FirstPageWait, so an empty feeder is reported soon.
    /// </summary>
    public static readonly TimeSpan EmptyFeederWait = TimeSpan.FromSeconds(20);

    private static readonly TimeSpan Slice = TimeSpan.FromMilliseconds(250);

    private IDsm dsm;
    private ScanJob job;
    private IScanSink sink;
    private CancellationToken cancel;
    private bool stopping;
    private bool resetAfterSheet;
    private bool feederReportedEmpty;
    private bool duplex;
    private PageSide lastSide;

    public TwainScan(IDsm dsm, ScanJob job, IScanSink sink, CancellationToken cancel)
    {
        this.dsm = dsm;
        this.job = job;
        this.sink = sink;
        this.cancel = cancel;
        Clock = new StopwatchClock();
        Is32Bit = IntPtr.Size == 4;
    }

    /// <summary>The monotonic clock the scan is timed against; injectable so the timing paths run without sleeping.</summary>
    public IScanClock Clock { get; init; }

    /// <summary>
    /// Whether the host process is 32-bit; handed to the negotiation. Injectable so that path is tested
    /// without a 32-bit run.
    /// </summary>
    public bool Is32Bit { get; init; }

    /// <summary>The sheets captured so far; the terminal state's Pages.</summary>
    public int Pages { get; private set; }

    /// <summary>
    /// Whether the last page captured can still have a face missing behind it: under duplex, a front without
    /// its back. Under a one-sided scan every page is one whole sheet.
    /// </summary>
    public bool LastPageIsUnpairedFront => UnpairedFront(duplex, lastSide, Pages);

    /// <summary>
    /// Decided on the side the scanner reported for the last page when it reported one, otherwise on the
    /// count: an odd count under duplex ends on a front.
    /// </summary>
    public static bool UnpairedFront(bool duplex, PageSide lastSide, int pages) => duplex && (lastSide switch
    {
        PageSide.Front => true,
        PageSide.Back => false,
        _ => pages % 2 == 1,
    });

    /// <summary>
    /// Opens the manager and one source, negotiates what was asked for, then takes pages until the
    /// source reports its end. Every path out closes what it opened.
    /// </summary>
    public ScanEnd Run()
    {
        // The manager is opened first and closed last; the source and its enabled state are nested
        // inside it so each finally undoes only what succeeded.
        TwainReply manager = dsm.OpenManager();
        if (!manager.IsSuccess)
        {
            return End(ScanOutcome.NoManager, manager, "the data source manager did not open");
        }

        try
        {
            return WithManager();
        }
        finally
        {
            dsm.CloseManager();
        }
    }

    /// <summary>
    /// Runs with the manager open; the source opened here is closed before the manager.
    /// </summary>
    private ScanEnd WithManager()
    {
        TwainReply source = dsm.OpenSource(job.Source);
        if (!source.IsSuccess)
        {
            return End(Conditions.ClassifyOpen(source), source, "the source did not open");
        }

        try
        {
            return WithSource();
        }
        finally
        {
            dsm.CloseSource();
        }
    }

    /// <summary>
    /// Runs with the source open: negotiates, then enables and takes pages, always stepping the
    /// source down before it is closed.
    /// </summary>
    private ScanEnd WithSource()
    {
        AppliedSettings applied = Negotiation.Apply(
            dsm, job, Is32Bit, message => sink.Note(message));
        duplex = applied.Duplex;
        sink.Applied(applied);

        // An empty feeder is only noted, not refused: a sheet may be loaded during the wait, and
        // the wait is shortened instead.
        if (applied.Feeder && applied.PaperLoaded == false)
        {
            feederReportedEmpty = true;
            sink.Note("the feeder reports no paper; enabling anyway with a short first-page wait");
        }

        if (cancel.IsCancellationRequested)
        {
            return End(ScanOutcome.Cancelled, TwainReply.Success, "stopped before the scanner started");
        }

        // The driver's window is shown only when the scan cannot be run without it.
        TwainReply enabled = dsm.Enable(!applied.UiControllable);
        if (!enabled.IsSuccess)
        {
            return End(Conditions.ClassifyOpen(enabled), enabled, "the source did not enable");
        }

        try
        {
            return AwaitTransfers(applied);
        }
        finally
        {
            // Runs on every exit from the transfer loop, including exceptions, so the source is
            // never closed while still enabled.
            StepDown();
        }
    }

    /// <summary>
    /// Disables the source; when it refuses, ends and resets its transfers and asks once more.
    /// </summary>
    private void StepDown()
    {
        TwainReply disabled = dsm.Disable();
        if (disabled.IsSuccess)
        {
            return;
        }

        sink.Note($"the source refused to disable ({disabled}); ending its transfers first");
        // The transfer count is discarded; ending and resetting are only there so the second
        // disable can succeed.
        dsm.EndTransfer(out _);
        dsm.ResetTransfers();
        TwainReply retried = dsm.Disable();
        if (!retried.IsSuccess)
        {
            sink.Note($"the source still refused to disable ({retried})");
        }
    }

    private ScanEnd AwaitTransfers(AppliedSettings applied)
    {
        // With the driver's window shown the operator has to act before any page comes, hence the
        // separate, usually longer wait.
        TimeSpan firstPageWait = applied.UiControllable ? job.FirstPageWait : job.FirstPageWaitWithDriverWindow;
        // The cap applies only without the driver's window; with it shown, the operator may still
        // be loading paper. For example, a 60 s wait becomes 20 s when the feeder reported empty.
        if (feederReportedEmpty && applied.UiControllable && firstPageWait > EmptyFeederWait)
        {
            firstPageWait = EmptyFeederWait;
        }

        // The deadline is fixed once, so passes that return on non-transfer events do not extend
        // the wait.
        TimeSpan deadline = Clock.Elapsed + firstPageWait;
        while (true)
        {
            // Announced on every pass, so a long wait still shows signs of life.
            sink.Waiting();
            if (cancel.IsCancellationRequested)
            {
                return End(ScanOutcome.Cancelled, TwainReply.Success, "stopped while the scanner was starting");
            }

            // The wait is sliced into 250 ms steps so a stop request is seen within about a
            // quarter second.
            DsEvent ev = dsm.WaitForEvent(Slice);
            switch (ev)
            {
                case DsEvent.XferReady:
                    return Transfers(applied);
                case DsEvent.CloseDsRequest:
                case DsEvent.CloseDsOk:
                    return End(ScanOutcome.StoppedByScanner, TwainReply.Success, "the source asked to close before any page");
                default:
                    break;
            }

            // Checked after the event, so a page arriving in the last slice still wins over the
            // timeout.
            if (Clock.Elapsed > deadline)
            {
                return feederReportedEmpty
                    ? End(ScanOutcome.NoPaper, TwainReply.Success, $"the feeder reported no paper and no page came within {firstPageWait.TotalSeconds:0} s")
                    : End(ScanOutcome.TimedOut, TwainReply.Success, $"no page within {firstPageWait.TotalSeconds:0} s");
            }
        }
    }

    /// <summary>
    /// Takes pages until the source reports none pending, a stop resolves, or a transfer or its end
    /// fails.
    /// </summary>
    private ScanEnd Transfers(AppliedSettings applied)
    {
        bool cancelled = false;
        while (true)
        {
            // A stop is looked at before each transfer is asked for, since a transfer only returns once
            // there is a page to return.
            if (resetAfterSheet && !LastPageIsUnpairedFront)
            {
                // The sheet inside is whole now and the source could not stop its feeder: drop what is pending.
                dsm.ResetTransfers();
                // Reached only after a stop set resetAfterSheet, once the back of the sheet in
                // hand has been taken.
                return End(ScanOutcome.Cancelled, TwainReply.Success,
                    "stopped after the sheet inside (the source has no stop-feeder; pending dropped)");
            }

            if (StopRequested(applied, out ScanEnd? stopped))
            {
                return stopped!;
            }

            // Timed from just before the request, so a page's duration includes the scanner
            // feeding and imaging it.
            TimeSpan transferStartedAt = Clock.Elapsed;
            TwainReply image;
            TwainImage? file;
            try
            {
                image = dsm.Transfer(applied.Mechanism, out file);
            }
            catch (Exception ex) when (IsPageFault(ex))
            {
                // The page number is Pages + 1 because Pages counts only pages handed to the sink.
                return PageNotSaved($"page {Pages + 1} not received: {ex.GetType().Name}: {ex.Message}");
            }

            if (image.Rc == Rc.XferDone)
            {
                if (file is null)
                {
                    return PageNotSaved($"page {Pages + 1} not received: the source finished a transfer without an image");
                }

                // Fills in the resolution the negotiation applied when the bitmap lacks it.
                Dib.FillResolution(file.Bmp, applied.Dpi, 14);

                // A scanner can have its duplex state changed in the driver's window after negotiation, so
                // it is asked once, at the first page.
                if (Pages == 0 && Negotiation.CurrentDuplex(dsm) is { } current && current != duplex)
                {
                    duplex = current;
                    sink.Note($"duplex is {(current ? "on" : "off")} at the first page (changed in the driver's window)");
                    sink.DuplexChanged(current);
                }

                // The side of the page in hand is asked of the driver between the transfer and its end.
                if (applied.PageSides)
                {
                    // Read before EndTransfer, because ending the transfer moves the driver on to
                    // the next page.
                    file = file with { Side = dsm.ReadPageSide() };
                }

                try
                {
                    sink.Page(file, Pages + 1, Clock.Elapsed - transferStartedAt);
                    // Counted only after the sink accepted the page, so a page the sink fails on
                    // is not counted.
                    Pages++;
                    // Kept for LastPageIsUnpairedFront; Unknown makes the pairing fall back to the
                    // page count.
                    lastSide = file.Side;
                }
                catch (Exception ex) when (IsPageFault(ex))
                {
                    return PageNotSaved($"page {Pages + 1} not saved: {ex.GetType().Name}: {ex.Message}");
                }
            }
            else if (image.Rc == Rc.Cancel)
            {
                // The transfer was cancelled; the pages so far count.
                cancelled = true;
            }
            else
            {
                return Failed(image);
            }

            // Ended for every transfer that returned, including a cancelled one, before the
            // pending count is trusted.
            TwainReply ended = dsm.EndTransfer(out int more);
            if (!ended.IsSuccess)
            {
                // Pending transfers are dropped so the source can still be disabled in StepDown.
                dsm.ResetTransfers();

                // The condition decides what the operator sees: a jam, a double feed, an empty feeder, a busy
                // or offline device are reported as such; anything else is the scan having failed, unless
                // pages were already collected.
                var outcome = Conditions.Classify(ended, Pages);
                // Offline counts as recoverable only for the device-online condition code; other
                // offline replies fall through to failed or stopped.
                bool recoverable = outcome is ScanOutcome.PaperJam or ScanOutcome.DoubleFeed or ScanOutcome.NoPaper or ScanOutcome.Busy
                    || outcome == ScanOutcome.Offline && ended.Cc == Cc.CheckDeviceOnline;
                // With pages in hand, an unrecognised refusal is reported as the scanner stopping,
                // so the captured pages stand.
                return End(recoverable ? outcome : Pages > 0 ? ScanOutcome.StoppedByScanner : ScanOutcome.Failed, ended,
                    "the source refused to end the transfer");
            }

            // TWRC_CANCEL on the transfer explains itself: the sheets captured stand, the rest go.
            if (cancelled && more != 0)
            {
                dsm.ResetTransfers();
                return End(ScanOutcome.Cancelled, TwainReply.Success, "the scanner cancelled a transfer; pending dropped");
            }

            if (more == 0)
            {
                // A stop that drained the feeder to zero still reports as cancelled, not as the
                // scanner stopping.
                return End(stopping || cancelled ? ScanOutcome.Cancelled : ScanOutcome.StoppedByScanner, TwainReply.Success,
                    cancelled ? "the scanner cancelled a transfer" : "");
            }
        }
    }

    /// <summary>
    /// True for faults that lose a page but leave the session able to end cleanly: disk, image and
    /// interop errors.
    /// </summary>
    private static bool IsPageFault(Exception error) => error is IOException or UnauthorizedAccessException
        or InvalidDataException or OutOfMemoryException or OverflowException or ArgumentException
        or ExternalException;

    /// <summary>
    /// Ends a scan whose page was lost while leaving the source able to disable; the outcome's
    /// reply is Success because the fault was on this side.
    /// </summary>
    private ScanEnd PageNotSaved(string detail)
    {
        // The page's transfer is ended too, and the pending ones reset when the source refuses or has
        // more, so the source is left able to disable.
        TwainReply ended = dsm.EndTransfer(out int remaining);
        if (!ended.IsSuccess || remaining != 0)
        {
            dsm.ResetTransfers();
        }

        return End(ScanOutcome.PageNotSaved, TwainReply.Success, detail);
    }

    /// <summary>
    /// Requests a stop once and resolves it as far as the source allows: a stopped feeder drains the
    /// sheets still inside; a source without that control finishes the sheet in hand or drops what is
    /// pending. Returns true with the final outcome when the scan is over.
    /// </summary>
    private bool StopRequested(AppliedSettings applied, out ScanEnd? ended)
    {
        ended = null;
        // Acted on only once: later passes with the token still set return false so a feeder drain
        // can finish.
        if (stopping || !cancel.IsCancellationRequested)
        {
            return false;
        }

        stopping = true;
        // A pending count below zero means the source does not know how many sheets remain.
        TwainReply stopped = dsm.StopFeeder(out int pending);
        if (stopped.IsSuccess && pending != 0)
        {
            // The sheets still inside are taken until the source reports none left.
            sink.Note("feeder stopped; " + (pending < 0 ? "unknown" : pending.ToString(CultureInfo.InvariantCulture)) + " sheet(s) still inside");
            // The loop keeps taking transfers until EndTransfer reports none left, then ends as
            // cancelled because stopping is set.
            return false;
        }

        // Without a stop-feeder the back of a sheet whose front is already in hand is still taken, so the
        // sheet stays whole; the rest is dropped after it.
        if (!stopped.IsSuccess && LastPageIsUnpairedFront)
        {
            // Checked before each later transfer; the reset happens once the back has arrived.
            resetAfterSheet = true;
            sink.Note("no stop-feeder; finishing the back of the sheet inside before dropping the rest");
            return false;
        }

        // Reached when the feeder stopped with nothing inside, or there is no stop-feeder and no
        // half sheet is in hand.
        dsm.ResetTransfers();
        ended = End(ScanOutcome.Cancelled, TwainReply.Success,
            stopped.IsSuccess ? "stopped" : "stopped (the source has no stop-feeder; pending dropped)");
        return true;
    }

    private ScanEnd Failed(TwainReply reply)
    {
        // Pending pages are dropped so the source can be disabled.
        dsm.ResetTransfers();
        return End(Conditions.Classify(reply, Pages), reply, "the transfer failed");
    }

    private ScanEnd End(ScanOutcome outcome, TwainReply reply, string detail)
        => new(outcome, Pages, reply, detail);
}
