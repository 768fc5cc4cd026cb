namespace ZaldaRen.ScannerHost.Twain.Session;

/// Classifies failures per TWAIN 2.4 Appendix B.
public static class Conditions
{
    /// <summary>
    /// Maps a failing reply to an outcome; pagesSoFar only matters for an empty feeder.
    /// </summary>
    public static ScanOutcome Classify(TwainReply reply, int pagesSoFar)
    {
        // These result codes are reported as busy whatever the condition code says.
        if (reply.Rc is 10 or 11)
        {
            return ScanOutcome.Busy;
        }
        return reply.Cc switch
        {
            ConditionCode.PaperJam => ScanOutcome.PaperJam,
            ConditionCode.DoubleFeed => ScanOutcome.DoubleFeed,
            ConditionCode.Interlock => ScanOutcome.CoverOpen,
            ConditionCode.CheckDeviceOnline or ConditionCode.OperationError => ScanOutcome.Offline,
            ConditionCode.MaxConnections => ScanOutcome.Busy,
            ConditionCode.NoDs => ScanOutcome.NotFound,
            // Before the first page an empty feeder means no paper was loaded; after it, the feeder simply ran out.
            ConditionCode.NoMedia => pagesSoFar == 0 ? ScanOutcome.NoPaper : ScanOutcome.Completed,
            _ => ScanOutcome.Failed,
        };
    }

    /// <summary>
    /// Used while opening a source, where no page can have been taken, so an empty feeder always
    /// means no paper.
    /// </summary>
    public static ScanOutcome ClassifyOpen(TwainReply reply)
    {
        var outcome = Classify(reply, pagesSoFar: 0);
        // A general failure at open is reported as offline rather than a generic problem; every
        // other outcome passes through.
        return outcome == ScanOutcome.Failed && reply.Cc == ConditionCode.Bummer
            ? ScanOutcome.Offline
            : outcome;
    }

    /// Condition code names for log messages.
    public static string Name(ushort cc) => cc switch
    {
        ConditionCode.Success => "success",
        ConditionCode.Bummer => "bummer",
        ConditionCode.LowMemory => "low_memory",
        ConditionCode.NoDs => "no_ds",
        ConditionCode.MaxConnections => "max_connections",
        ConditionCode.OperationError => "operation_error",
        ConditionCode.BadCap => "bad_cap",
        ConditionCode.SeqError => "seq_error",
        ConditionCode.CapUnsupported => "cap_unsupported",
        ConditionCode.Denied => "denied",
        ConditionCode.PaperJam => "paper_jam",
        ConditionCode.DoubleFeed => "double_feed",
        ConditionCode.CheckDeviceOnline => "check_device_online",
        ConditionCode.Interlock => "interlock",
        ConditionCode.DamagedCorner => "damaged_corner",
        ConditionCode.FocusError => "focus_error",
        ConditionCode.DocTooLight => "doc_too_light",
        ConditionCode.DocTooDark => "doc_too_dark",
        ConditionCode.NoMedia => "no_media",
        _ => $"cc_{cc}"
    };
}
