namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Gives the graphics driver a cache folder it is allowed to use.
///
/// <para>The driver compiles its kernels the first time it meets them and keeps the result;
/// without a cache folder it has nowhere to keep that result and recompiles every run. Only
/// Windows is served.</para>
///
/// <para><b>The folder lives under <c>LocalApplicationData</c>, which belongs to the current
/// user.</b> A folder shared by every user of the computer, or one named from a process id,
/// is not used. The name is a fixed word.</para>
/// </summary>
internal static class CardKernelCache
{
    /// <summary>
    /// The variable the driver reads for its cache folder.
    /// </summary>
    internal const string PathVariable = "CUDA_CACHE_PATH";

    /// <summary>
    /// The size limit the driver reads beside the folder.
    /// </summary>
    internal const string SizeVariable = "CUDA_CACHE_MAXSIZE";

    /// <summary>
    /// Two gibibytes.
    /// </summary>
    internal const long MaxBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>
    /// Every user gets a folder of their own because the root is the per-user LocalApplicationData
    /// path handed in, never a shared or process-named one.
    /// </summary>
    internal static string DefaultFolder(string localApplicationData)
        => Path.Combine(localApplicationData, "Dravobex", "ZaldaRen", "card-kernel-cache");

    /// <summary>
    /// What this program would set, given what is already set.
    ///
    /// <para>A caller that names a folder has said where kernels go and that is taken at
    /// its word: nothing is set. Neither set and this program sets both the folder and the
    /// size. Naming only a size keeps that size, and the folder is set.</para>
    ///
    /// <para>Every name that is set is absent from the result.</para>
    /// </summary>
    internal static IReadOnlyList<(string Name, string Value)> Plan(string? pathSet,
        string? sizeSet, string folder)
    {
        // A folder the caller chose wins outright; the size is then left alone too, even if it is
        // unset.
        if (!string.IsNullOrWhiteSpace(pathSet))
        {
            return [];
        }
        // The size is written with the invariant culture so the driver always reads plain digits,
        // here 2147483648.
        return string.IsNullOrWhiteSpace(sizeSet)
            ? [
                (PathVariable, folder),
                (SizeVariable, MaxBytes.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ]
            : [(PathVariable, folder)];
    }

    /// <summary>
    /// Creates the folder and points this process and, through it, what it starts next,
    /// at it. Safe to call where the platform offers no folder: it does nothing and the
    /// driver is unchanged.
    /// </summary>
    internal static void Use()
    {
        // Other platforms return before anything is read or created, so their environment is never
        // touched.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            var localApplicationData =
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Some accounts have no local application data folder; then nothing is set and the
            // driver keeps its own behaviour.
            if (string.IsNullOrWhiteSpace(localApplicationData))
            {
                return;
            }

            var folder = DefaultFolder(localApplicationData);
            var plan = Plan(Environment.GetEnvironmentVariable(PathVariable),
                Environment.GetEnvironmentVariable(SizeVariable), folder);
            // An empty plan means the caller already named the folder, so nothing is created for a
            // folder that will not be used.
            if (plan.Count == 0)
            {
                return;
            }

            // The folder is made before the variables name it, so a started process never finds a
            // path that does not exist.
            Directory.CreateDirectory(folder);
            foreach (var (name, value) in plan)
            {
                // Only this process's environment changes; processes started after this inherit
                // it, and ones already running do not.
                Environment.SetEnvironmentVariable(name, value);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Security.SecurityException or NotSupportedException)
        {
            // A cache that cannot be made is a cache that is simply absent; the driver compiles
            // for itself exactly as it did before this existed.
            EngineLog.Write($"The graphics kernel cache folder could not be made " +
                $"({EngineLogTerm.Kind(ex)}); the driver's own cache is used.");
        }
    }
}
