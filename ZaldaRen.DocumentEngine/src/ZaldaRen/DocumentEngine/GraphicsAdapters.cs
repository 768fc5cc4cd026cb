using System.Globalization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A piece of graphics hardware, for modelling which accelerator to hand the semantic work.
/// </summary>
/// <param name="VendorId">
/// The card maker's PCI vendor identifier, when the listing provider can supply one.
/// </param>
/// <param name="WithoutVendorDriver">
/// Whether the card is present without its vendor's driver installed.
/// </param>
internal sealed record GraphicsAdapter(string Name, int? DedicatedMemoryMegabytes, int? VendorId = null, bool WithoutVendorDriver = false)
{
    /// <summary>The PCI vendor identifier for NVIDIA.</summary>
    internal const int NvidiaVendorId = 0x10DE;

    /// <summary>Whether the vendor identifier marks this card as NVIDIA, falling back to the name when none is supplied.</summary>
    public bool IsNvidia => VendorId is { } vendor
        ? vendor == NvidiaVendorId
        : Name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The maker by PCI vendor identifier, so a card the provider names no driver
    /// for still stands where the hardware's own identity says it does; the
    /// name-match fallback remains only where the identifier is absent. Null where
    /// the card cannot be named.
    /// </summary>
    public string? Maker => VendorId is { } vendor ? AcceleratorSurvey.VendorOf((uint)vendor) switch
    {
        AcceleratorVendor.Nvidia => "NVIDIA",
        AcceleratorVendor.Amd => "AMD",
        AcceleratorVendor.Intel => "Intel",
        _ => null,
    } : IsNvidia ? "NVIDIA" : null;
}

/// <summary>The graphics adapters found on this computer and which of them are usable.</summary>
internal sealed record GraphicsAdapterSurvey(
    IReadOnlyList<GraphicsAdapter> Adapters,
    bool Enumerated,
    IReadOnlyList<string> UsableCards)
{
    /// <summary>
    /// Whether the vendor driver tool gave no answer. What it omits may still be
    /// present, so the machine is not condemned on its silence.
    /// </summary>
    public bool DriverToolUnanswered { get; init; }

    /// <summary>
    /// Whether cards are present but switched off, which proves nothing either way.
    /// </summary>
    public bool CardsTurnedOff { get; init; }

    /// <summary>The survey for a computer whose adapters were not enumerated.</summary>
    public static GraphicsAdapterSurvey NotEnumerated { get; } = new([], Enumerated: false, []);

    /// <summary>Whether a usable card is present, from any vendor.</summary>
    public bool AnyUsableCard => UsableCards.Count > 0;

    /// <summary>
    /// Whether the adapters were enumerated, none is usable and the driver tool answered.
    /// </summary>
    public bool KnownNoUsableCard => Enumerated && !AnyUsableCard && !DriverToolUnanswered;

    /// <summary>
    /// Whether the enumeration found no adapter at all. Stronger than
    /// <see cref="KnownNoUsableCard"/>.
    /// </summary>
    public bool AbsenceEstablished => Enumerated && Adapters.Count == 0;

    /// <summary>
    /// NVIDIA cards present with their vendor driver but not usable. Empty when a
    /// card stands usable or when the cards are turned off instead.
    /// </summary>
    public IReadOnlyList<GraphicsAdapter> SupportedButUnreachable =>
        AnyUsableCard || CardsTurnedOff ? [] :
        [.. Adapters.Where(adapter => adapter.IsNvidia && !adapter.WithoutVendorDriver)];

    /// <summary>
    /// Cards of a known maker whose vendor driver is not installed. Empty when a
    /// card stands usable or when the cards are turned off instead.
    /// </summary>
    public IReadOnlyList<GraphicsAdapter> MissingVendorDriver =>
        AnyUsableCard || CardsTurnedOff ? [] :
        [.. Adapters.Where(adapter => adapter.WithoutVendorDriver && adapter.Maker is not null)];
}

/// <summary>
/// Reads what the host reports about this computer's graphics hardware.
/// </summary>
internal static class GraphicsAdapters
{
    /// <summary>The survey of this computer's video adapters through the host's seam; <c>NotEnumerated</c> when no seam is installed.</summary>
    public static GraphicsAdapterSurvey Detect(bool atStartup = false) =>
        EngineHostDefaults.Graphics?.Detect(atStartup) ?? GraphicsAdapterSurvey.NotEnumerated;

    /// <summary>The vendor driver's version for the named card; null where unreadable or when no seam is installed.</summary>
    internal static string? DriverVersion(string adapterName) =>
        EngineHostDefaults.Graphics?.DriverVersion(adapterName);

    /// <summary>The adapter's name with its dedicated video memory where one was reported, for messages.</summary>
    public static string Describe(GraphicsAdapter adapter) =>
        adapter.DedicatedMemoryMegabytes is { } megabytes
            ? $"{adapter.Name} ({megabytes.ToString("#,##0", CultureInfo.InvariantCulture)} MB)"
            : adapter.Name;
}
