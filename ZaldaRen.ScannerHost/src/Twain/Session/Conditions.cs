/*
 * Turns a TWAIN reply's result and condition codes into a ScanOutcome, and turns condition codes
 * into names for logs. Classify reads replies during acquisition and weighs the pages taken so
 * far. ClassifyOpen reuses it for opening a source with pages fixed at zero, and reads a generic
 * Bummer failure as offline. Name falls back to "cc_" plus the number for codes it does not know.
 */
using ZaldaRen.ScannerHost.Twain.Native;

namespace ZaldaRen.ScannerHost.Twain.Session;

/// Classifies failures per TWAIN 2.4 Appendix B.
public static class Conditions
{
    public static ScanOutcome Classify(TwainReply reply, int pagesSoFar)
    {
        // Result codes 10 and 11 return Busy without checking the condition code.
        if (reply.Rc is 10 or 11)
        {
            return ScanOutcome.Busy;
        }
        // Any condition code not listed here, including Success and Bummer, becomes Failed.
        return reply.Cc switch
        {
            Cc.PaperJam => ScanOutcome.PaperJam,
            Cc.PaperDoubleFeed => ScanOutcome.DoubleFeed,
            Cc.Interlock => ScanOutcome.CoverOpen,
            Cc.CheckDeviceOnline or Cc.OperationError => ScanOutcome.Offline,
            Cc.MaxConnections => ScanOutcome.Busy,
            Cc.NoDs => ScanOutcome.NotFound,
            // Before the first page an empty feeder means no paper was loaded; after it, the feeder simply ran out.
            Cc.NoMedia => pagesSoFar == 0 ? ScanOutcome.NoPaper : ScanOutcome.Completed,
            _ => ScanOutcome.Failed,
        };
    }

    public static ScanOutcome ClassifyOpen(TwainReply reply)
    {
        // With zero pages, NoMedia maps to NoPaper: an empty feeder at open means no paper was
        // loaded.
        var outcome = Classify(reply, pagesSoFar: 0);
        // A Bummer reply with result code 10 or 11 stays Busy, because Classify already returned
        // Busy rather than Failed.
        return outcome == ScanOutcome.Failed && reply.Cc == Cc.Bummer
            ? ScanOutcome.Offline
            : outcome;
    }

    /// Condition code names for log messages.
    public static string Name(ushort cc) => cc switch
    {
        Cc.Success => "success",
        Cc.Bummer => "bummer",
        Cc.LowMemory => "low_memory",
        Cc.NoDs => "no_ds",
        Cc.MaxConnections => "max_connections",
        Cc.OperationError => "operation_error",
        Cc.BadCap => "bad_cap",
        Cc.SeqError => "seq_error",
        Cc.CapUnsupported => "cap_unsupported",
        Cc.Denied => "denied",
        Cc.PaperJam => "paper_jam",
        Cc.PaperDoubleFeed => "double_feed",
        Cc.CheckDeviceOnline => "check_device_online",
        Cc.Interlock => "interlock",
        Cc.DamagedCorner => "damaged_corner",
        Cc.FocusError => "focus_error",
        Cc.DocTooLight => "doc_too_light",
        Cc.DocTooDark => "doc_too_dark",
        Cc.NoMedia => "no_media",
        _ => $"cc_{cc}"
    };
}
