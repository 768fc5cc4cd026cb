namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Puts the Visual C++ runtime libraries shipped beside the engine into the native runtime packs
/// (the semantic, OCR and extraction runtimes), where a pack's programs load them from their own
/// folder. A pack that lacks them fails to start with a missing-DLL exit
/// (<see cref="ComponentFailureCause.MissingVcRuntime"/>). Only Windows loads these libraries;
/// elsewhere nothing is done. A file already in place is left as it is.
/// </summary>
internal static class VcRuntimeDeployment
{
    private static readonly string[] Libraries =
        ["vcruntime140.dll", "vcruntime140_1.dll", "msvcp140.dll", "msvcp140_1.dll", "concrt140.dll"];

    /// <summary>The pack folders whose programs load the runtime.</summary>
    private static readonly string[] PackFolders =
        [Path.Combine("semantic-runtime", "cpu"), Path.Combine("semantic-runtime", "cuda"), "ocr-runtime",
         "extraction-runtime", "layout-trainer-cuda"];

    internal static void EnsureForRuntimePacks()
    {
        if (!OperatingSystem.IsWindows()) return;
        EnsureIn(AppContext.BaseDirectory, ZaldaRenPaths.RuntimePackRoot);
    }

    internal static int EnsureIn(string sourceFolder, string packRoot)
    {
        var copied = 0;
        foreach (var pack in PackFolders.Select(folder => Path.Combine(packRoot, folder)).Where(Directory.Exists))
            foreach (var library in Libraries)
            {
                var source = Path.Combine(sourceFolder, library);
                var target = Path.Combine(pack, library);
                if (!File.Exists(source) || File.Exists(target)) continue;
                try
                {
                    File.Copy(source, target, overwrite: false);
                    copied++;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    EngineLog.Write($"A runtime library could not be placed in {EngineLogTerm.Path(pack)} ({EngineLogTerm.Kind(exception)}).");
                }
            }
        return copied;
    }
}
