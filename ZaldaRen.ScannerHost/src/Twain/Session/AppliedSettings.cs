namespace ZaldaRen.ScannerHost.Twain.Session;

/// <summary>
/// What the session negotiated with the source before enabling it, reported once before the first page.
/// </summary>
public sealed record AppliedSettings(
    int Dpi,
    PixelKind Pixel,
    bool Feeder,
    bool Duplex,
    TransferMechanism Mechanism)
{
    /// <summary>Whether the feeder reports paper loaded; null when the source does not say.</summary>
    public bool? PaperLoaded { get; init; }

    /// <summary>
    /// Whether the scan can run without the driver's own interface. When false the source is enabled with
    /// its window shown and the first page is given the longer wait.
    /// </summary>
    public bool UiControllable { get; init; } = true;

    /// <summary>
    /// Whether blank pages are kept, as the scanner reported it; null on a driver that does not answer the capability.
    /// </summary>
    public bool? BlankPagesKept { get; init; }

    /// <summary>Whether the side of each page is read from the driver after its transfer.</summary>
    public bool PageSides { get; init; }
}
