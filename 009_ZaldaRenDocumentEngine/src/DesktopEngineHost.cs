namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The desktop engine's host services, registered once at start before anything reads
/// <see cref="EngineHostDefaults"/>: page imaging, the sandboxed barcode reader, the Content
/// Central key store, the graphics probe (Windows only), the support database snapshot and the
/// executable that worker processes are started from.
/// </summary>
internal static class DesktopEngineHost
{
    internal static void Register()
    {
        EngineHostDefaults.PageRaster = DesktopPageRaster.Instance;
        EngineHostDefaults.BarcodeReader = lanes => new SandboxedBarcodeReader(lanes);
        EngineHostDefaults.ContentCentralCredentials = dataRoot => new ContentCentralCredentialStore(dataRoot);
        EngineHostDefaults.SupportSnapshot = new DesktopSupportDatabaseSnapshot();
        EngineHostDefaults.WorkerExecutable = () => Environment.ProcessPath ?? string.Empty;
        if (OperatingSystem.IsWindows())
        {
            EngineHostDefaults.Graphics = new WindowsGraphicsAdapters();
        }
    }
}
