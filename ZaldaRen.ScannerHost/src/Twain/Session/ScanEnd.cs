namespace ZaldaRen.ScannerHost.Twain.Session;

/// <summary>How a scan ended, as the session saw it.</summary>
public sealed record ScanEnd(ScanOutcome Outcome, int Pages, TwainReply Reply, string Detail = "")
{
    /// <summary>True when the scan ended normally: it completed, the scanner stopped by itself or the stop was asked for.</summary>
    public bool IsSuccess => Outcome is ScanOutcome.Completed or ScanOutcome.StoppedByScanner or ScanOutcome.Cancelled;
}
