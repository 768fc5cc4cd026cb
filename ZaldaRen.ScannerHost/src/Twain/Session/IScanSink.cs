using ZaldaRen.ScannerHost.Twain.Images;

namespace ZaldaRen.ScannerHost.Twain.Session;

/// <summary>Receives what a scan produces; the runner only writes.</summary>
public interface IScanSink
{
    /// <summary>What the session negotiated, reported once before the first page.</summary>
    void Applied(AppliedSettings settings);

    /// <summary>A finished page and how long the transfer took.</summary>
    void Page(TwainImage image, int number, TimeSpan took);

    /// <summary>
    /// A free-form line about the scan for the operator's log, such as a refused disable or a
    /// duplex change; it carries no outcome of its own.
    /// </summary>
    void Note(string line);

    /// <summary>
    /// The scan is waiting for the first page to arrive; called on every pass of that wait.
    /// </summary>
    void Waiting() { }

    /// <summary>
    /// The scanner's duplex state at the first page differs from what was negotiated - it was changed in
    /// the driver's window.
    /// </summary>
    void DuplexChanged(bool duplex) { }
}
