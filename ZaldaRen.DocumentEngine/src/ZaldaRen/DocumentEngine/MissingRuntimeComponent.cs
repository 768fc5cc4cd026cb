namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Tells a worker that could not load part of its runtime (a native library, a module of its
/// Python environment) from one that failed on the page, by its exit code or its own message,
/// and says what the operator can do about it.
/// </summary>
internal static class MissingRuntimeComponent
{
    // The loader's own exit statuses: a library not found, an entry point not found, a library
    // built for another machine, and a side-by-side configuration that cannot start.
    private static readonly int[] LoaderExitCodes =
    [
        unchecked((int)0xC0000135),
        unchecked((int)0xC0000139),
        unchecked((int)0xC000007B),
        unchecked((int)0xC0150002),
        127,
    ];

    private static readonly string[] LoaderPhrases =
    [
        "DLL load failed",
        "The specified module could not be found",
        "The specified procedure could not be found",
        "cannot open shared object file",
        "Library not loaded",
        "error while loading shared libraries",
        "ImportError: DLL",
        "OSError: [WinError 126]",
        "OSError: [WinError 127]",
    ];

    internal static bool IsLoaderExit(int? exitCode) => exitCode is { } code && LoaderExitCodes.Contains(code);

    internal static bool IsLoaderMessage(string? message) =>
        !string.IsNullOrEmpty(message)
        && LoaderPhrases.Any(phrase => message.Contains(phrase, StringComparison.OrdinalIgnoreCase));

    /// <summary>The sentence put before a failure that a missing runtime component explains.</summary>
    internal static string Explain(string component) =>
        $"A runtime component that {component} needs could not be loaded on this computer; repair the ZaldaRen installation (it carries the runtime libraries) and try again.";
}
