/*
 * Holds a barcode failure exception that records retry details, plus process-wide host settings.
 * Required services throw a descriptive InvalidOperationException when read before the host sets
 * them. Optional services are nullable, and feature flags default to on.
 */
namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Raised when a barcode page stays undecodable, carrying how many attempts were made and the last
/// exit code seen.
/// </summary>
internal sealed class BarcodePageUndecodableException : InvalidOperationException
{
    internal BarcodePageUndecodableException(
        string message,
        int attempts,
        int? lastExitCode,
        Exception? innerException)
        : base(message, innerException)
    {
        Attempts = attempts;
        LastExitCode = lastExitCode;
    }

    internal int Attempts { get; }

    /// <summary>
    /// Null when no exit code was observed.
    /// </summary>
    internal int? LastExitCode { get; }
}

internal static class EngineHostDefaults
{
    /// <summary>
    /// Backing fields for the required services; they stay null until the host assigns them.
    /// </summary>
    private static IPageRaster? _pageRaster;
    private static Func<int, IBarcodeReader>? _barcodeReader;
    private static Func<string, IContentCentralCredentialStore>? _contentCentralCredentials;
    private static Func<ResourceBudget, string, ILocalPageReader>? _localPageReader;

    internal static IPageRaster PageRaster
    {
        // Reading before assignment throws, and the setter rejects null, so once set a required
        // service cannot be cleared.
        get => _pageRaster ?? throw Missing("page imaging");
        set => _pageRaster = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>
    /// Optional services such as this are plain nullable properties with no guard, so callers must
    /// handle null themselves.
    /// </summary>
    internal static IGraphicsProbe? Graphics { get; set; }

    internal static Func<int, IBarcodeReader> BarcodeReader
    {
        get => _barcodeReader ?? throw Missing("a barcode reader");
        set => _barcodeReader = value ?? throw new ArgumentNullException(nameof(value));
    }

    internal static Func<string, IContentCentralCredentialStore> ContentCentralCredentials
    {
        get => _contentCentralCredentials ?? throw Missing("a Content Central key store");
        set => _contentCentralCredentials = value ?? throw new ArgumentNullException(nameof(value));
    }

    internal static Func<string>? WorkerExecutable { get; set; }

    internal static ISupportDatabaseSnapshot? SupportSnapshot { get; set; }

    internal static Func<ResourceBudget, string, ILocalPageReader> LocalPageReader
    {
        get => _localPageReader ?? throw Missing("a page recogniser on this computer");
        set => _localPageReader = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>
    /// Builds the shared "has not supplied" message used by every required getter.
    /// </summary>
    internal static InvalidOperationException Missing(string part) =>
        new("This engine host has not supplied " + part + ".");

    /// <summary>
    /// These switches are static for the whole process and default to true until the host changes
    /// them.
    /// </summary>
    internal static bool PageLedger { get; set; } = true;

    internal static bool ReadsLayoutFields { get; set; } = true;

    internal static bool SendsGrammar { get; set; } = true;

    internal static bool HasExceptionsFolder { get; set; } = true;

    internal static UnderstandingStageHostOptions UnderstandingStages { get; set; } = new();

    internal static CaseRouteHostOptions CaseRoutes { get; set; } = new();

    internal static SharedLayoutLearnHostOptions SharedLayoutLearn { get; set; } = new();
}

internal sealed record SharedLayoutLearnHostOptions
{
    /// <summary>
    /// 2147483648 bytes is 2^31, that is 2 GiB.
    /// </summary>
    public long KeptBytes { get; init; } = 2147483648L;
}
