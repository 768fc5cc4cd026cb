using System.Diagnostics;

namespace ZaldaRen.DocumentEngine;

// Running the setup reasoner on a non-NVIDIA graphics card.
internal static class AmdIntelSetupOnCard
{
    internal const string LabSwitch = "ZALDAREN_LAB_AMDINTEL_SETUP_ON_CARD";
    internal const int QwenVulkanMeasuredMegabytes = 3454;
    internal const int QwenVulkanMarginMegabytes = 512;
    /// <summary>
    /// 3454 measured plus a 512 margin gives 3966 MB budgeted for the reasoner.
    /// </summary>
    internal const int QwenVulkanMegabytes = QwenVulkanMeasuredMegabytes + QwenVulkanMarginMegabytes; // 3966
    internal const string WidenAfterSetupLabSwitch = "ZALDAREN_LAB_AMDINTEL_WIDEN_AFTER_SETUP";
    internal const string DesignFirstLabSwitch = "ZALDAREN_LAB_AMDINTEL_DESIGN_FIRST";

    // True when the machine has a non-NVIDIA card plus the Vulkan loader Qwen
    // runs through. Pure so the flag can be tested without a card present.
    internal static bool Enabled(string? lab, long? nonNvidiaAdapter, string? vulkanLibrary)
        => lab?.Trim() != "0" && nonNvidiaAdapter is not null && (vulkanLibrary?.Length > 0);

    /// <summary>
    /// The lab switch is on unless set to "0", and the card class must also allow the setup
    /// reasoner on the card.
    /// </summary>
    internal static bool Enabled()
        => Enabled(Environment.GetEnvironmentVariable(LabSwitch),
                   ResourceBudget.SelectedNonNvidiaAdapter(),
                   Environment.GetEnvironmentVariable("ZALDAREN_LLAMA_VULKAN"))
           && CardClassSettings.ForVendorPath(CardClasses.VendorBackendCard).SetupReasonerOnCard;

    // Qwen and its context fit beside what is free, and only once measured.
    internal static bool ReasonerFits(int freeMegabytes, bool measured)
        => measured && freeMegabytes - QwenVulkanMegabytes >= 1024;

    // How many readers, and whether the OCR lane, fit on the card beside the
    // resident reasoner.
    internal static OverlapPlan Plan(int freeMegabytesWithReasonerResident, bool measured, int accountSlots)
    {
        const int Rail = 4400;
        const int OcrLane = 3800;
        const int HeadroomPerStrip = 1280;
        const int ContextMegabytes = 1024;
        const int MostAccountSlots = 4;
        int ReadyOn(int slots) => Rail + slots * HeadroomPerStrip;
        if (!measured)
            return new OverlapPlan(0, false, freeMegabytesWithReasonerResident);
        // Account slots are clamped to 0–4 and then capped by what the reader budget says fits.
        int readerSlots = Math.Min(Math.Clamp(accountSlots, 0, MostAccountSlots), ResourceBudget.WidestReaderSlotsThatFit(freeMegabytesWithReasonerResident));
        // Each slot needs 4400 + 1280 per slot, plus 1024 of context, and slots are dropped until
        // that total fits. For example, with 8000 MB free: 2 slots need 7984 and fit, while 3 need
        // 9264 and do not.
        while (readerSlots > 0 && (ReadyOn(readerSlots) + ContextMegabytes) > freeMegabytesWithReasonerResident)
            readerSlots--;
        if (readerSlots == 0)
            return new OverlapPlan(0, false, freeMegabytesWithReasonerResident);
        // The OCR lane needs 3800 plus one strip of headroom beyond what the readers use.
        bool ocr = freeMegabytesWithReasonerResident - ReadyOn(readerSlots) - OcrLane >= HeadroomPerStrip;
        return new OverlapPlan(readerSlots, ocr, freeMegabytesWithReasonerResident);
    }

    /// <summary>
    /// For example, an 8192 MB card gives 8192 - 2000 - 3966 = 2226 MB free.
    /// </summary>
    internal static int ExampleFreeWithReasoner(int cardMegabytes, int desktopMegabytes = 2000)
        => cardMegabytes - desktopMegabytes - QwenVulkanMegabytes;

    internal static bool WidenAfterSetupEnabled(string? lab) => lab?.Trim() != "0";

    internal static bool DesignFirstEnabled(string? lab) => lab?.Trim() != "0";

    internal sealed record OverlapPlan(int ReaderSlots, bool OcrLaneOnCard, int FreeMegabytes)
    {
        internal bool Overlaps => ReaderSlots > 0;
    }

    // Holds reads back while a design holds the card, beyond the reads allowed
    // alongside it.
    internal sealed class DesignFirst
    {
        internal const int ReadsWhileDesigning = 1;

        private readonly object _sync = new();
        private int _designs;
        private int _reads;
        private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);

        internal IDisposable Designing()
        {
            lock (_sync)
                _designs++;
            return new Turn(() =>
            {
                lock (_sync)
                {
                    _designs--;
                    Pulse();
                }
            });
        }

        // Waits while designs hold the card and the reads allowed with them are
        // used; a read that had to wait is counted once admitted.
        internal async ValueTask<IDisposable> ReadAsync(CancellationToken cancellationToken)
        {
            long? waitStarted = null;
            while (true)
            {
                Task waiting;
                lock (_sync)
                {
                    // When no design holds the card, any number of reads pass; while a design
                    // holds it, only one read at a time is let through.
                    if (_designs == 0 || _reads < ReadsWhileDesigning)
                    {
                        _reads++;
                        if (waitStarted is { } since)
                        {
                            _held++;
                            _heldTicks += Stopwatch.GetTimestamp() - since;
                        }
                        return new Turn(() =>
                        {
                            lock (_sync)
                            {
                                _reads--;
                                Pulse();
                            }
                        });
                    }
                    // The wait is timed from the first blocked attempt, across repeated wakeups,
                    // and counted once admitted.
                    waitStarted ??= Stopwatch.GetTimestamp();
                    waiting = _changed.Task;
                }
                // Cancellation throws out of the wait; since no read slot was taken, there is
                // nothing to release.
                await waiting.WaitAsync(cancellationToken);
            }
        }

        private int _held;
        private long _heldTicks;

        // Reads held back for a design, and the time they waited.
        internal (int Held, double WaitedSeconds) Held
        {
            get { lock (_sync) return (_held, _heldTicks / (double)Stopwatch.Frequency); }
        }

        /// <summary>
        /// The old task is replaced under the lock before it is completed, so waiters woken by it
        /// wait on the new task next; continuations run asynchronously, away from the lock.
        /// </summary>
        private void Pulse()
        {
            var previous = _changed;
            _changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            previous.TrySetResult();
        }

        private sealed class Turn(Action release) : IDisposable
        {
            public void Dispose()
                => Interlocked.Exchange(ref release, null)?.Invoke();
        }
    }
}
