namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Hands the engine the desktop's own parts before anything else runs: page imaging, the local
/// page recogniser, the graphics adapter survey (where Windows can answer it), the support
/// database copy, and the executable the engine's helper processes start.
/// </summary>
internal static class DesktopEngineHost
{
    internal static void Register()
    {
        EngineHostDefaults.PageRaster = DesktopPageRaster.Instance;
        EngineHostDefaults.LocalPageReader = (budget, requestedProvider) => new PaddleOcrClient(budget, requestedProvider);
        EngineHostDefaults.SupportSnapshot = new DesktopSupportDatabaseSnapshot();
        EngineHostDefaults.BarcodeReader = lanes => new SandboxedBarcodeReader(lanes);
        EngineHostDefaults.ContentCentralCredentials = dataRoot => new ContentCentralCredentialStore(dataRoot);
        // The engine's apphost sits beside its assemblies; it has no .exe outside Windows.
        EngineHostDefaults.WorkerExecutable = () => Path.Combine(AppContext.BaseDirectory,
            OperatingSystem.IsWindows() ? "ZaldaRen.DocumentEngine.exe" : "ZaldaRen.DocumentEngine");
        if (OperatingSystem.IsWindows())
        {
            EngineHostDefaults.Graphics = new WindowsGraphicsAdapters();
        }
    }
}
