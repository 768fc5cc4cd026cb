/*
 * Maps a ScanOutcome to the sentence shown to the user and to the name written on the wire.
 * Message returns null for Completed and Cancelled, so neither one writes any error text. Wire
 * turns the enum's own name into its lower-camel form.
 */
using ZaldaRen.ScannerHost.Twain.Session;

namespace ZaldaRen.ScannerHost;

/// The reason words the host writes into <c>Error</c>/<c>Outcome</c> at a TWAIN seam.
internal static class ScanOutcomes
{
    /// <summary>
    /// NotFound is the only message that includes the source name. The default arm covers Failed
    /// and any value not listed above, and gives a generic retry message.
    /// </summary>
    public static string? Message(ScanOutcome outcome, string sourceName) => outcome switch
    {
        ScanOutcome.Completed or ScanOutcome.Cancelled => null,
        ScanOutcome.NoPaper => "The feeder is empty. Load the paper and scan again.",
        ScanOutcome.PaperJam => "The paper jammed. Clear the jam, then scan again starting with the sheet that jammed.",
        ScanOutcome.DoubleFeed => "Two sheets went through together. Scan again starting with those sheets.",
        ScanOutcome.CoverOpen => "The scanner's cover is open. Close it and scan again.",
        ScanOutcome.Offline => "The scanner is off or unplugged. Check it and scan again.",
        ScanOutcome.Busy => "The scanner is in use by another program. Close that program and scan again.",
        ScanOutcome.NotFound => "Scanner not found: " + sourceName,
        ScanOutcome.NoManager => "The TWAIN scanner software could not be loaded on this computer.",
        ScanOutcome.StoppedByScanner => "The scanner closed before scanning a page.",
        ScanOutcome.TimedOut => "The scanner did not start. Check it is on and has paper, then scan again.",
        ScanOutcome.PageNotSaved => "A scanned page could not be saved. Scan again starting with the last sheet.",
        _ => "The scanner reported a problem. Scan again starting with the last sheet.",
    };

    /// The outcome's wire name: <see cref="ScanOutcome"/> with its first letter lower-cased.
    public static string Wire(ScanOutcome outcome)
    {
        var name = outcome.ToString();
        // For example, PaperJam becomes "PaperJam", then "paperJam". An undefined numeric value
        // prints as digits, and lower-casing leaves digits unchanged.
        return char.ToLowerInvariant(name[0]) + name[1..];
    }
}
