using System.Runtime.InteropServices;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The <c>--event-log</c> switch: writes one entry to the Application event log under the source
/// ZaldaRen (the source the service's install registers) and exits: 0 written, 2 the arguments
/// are not a level and a message, 3 the log refused the entry. Where there is no event log (not
/// Windows) the entry goes to standard error instead, as the service's own reporter does.
/// </summary>
internal static class EventLogWrite
{
    internal const string Switch = "--event-log";

    internal const string Source = "ZaldaRen";

    private const string Usage = "Usage: ZaldaRen.DocumentEngine.exe --event-log information|warning|error <message>";

    /// <summary>The longest message the event log takes in one entry.</summary>
    internal const int MaximumMessageLength = 31839;

    internal static bool IsRequested(string[] args) =>
        args.Length > 0 && args[0].Equals(Switch, StringComparison.OrdinalIgnoreCase);

    internal static int Run(string[] args) => Run(args, Console.Error);

    internal static int Run(string[] args, TextWriter error)
    {
        ushort? type = args.Length == 3 && IsRequested(args) ? args[1].ToLowerInvariant() switch
        {
            "information" => 0x0004,
            "warning" => 0x0002,
            "error" => 0x0001,
            _ => null,
        } : null;
        if (type is null || args[2].Length == 0)
        {
            error.WriteLine(Usage);
            return 2;
        }
        var message = args[2].Length > MaximumMessageLength ? args[2][..MaximumMessageLength] : args[2];
        if (!OperatingSystem.IsWindows())
        {
            error.WriteLine($"{Source} {args[1].ToLowerInvariant()}: {message}");
            return 0;
        }
        var source = RegisterEventSourceW(null, Source);
        if (source == IntPtr.Zero) return 3;
        try
        {
            return ReportEventW(source, type.Value, 0, 0, IntPtr.Zero, 1, 0, [message], IntPtr.Zero) ? 0 : 3;
        }
        finally { DeregisterEventSource(source); }
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr RegisterEventSourceW(string? machine, string source);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ReportEventW(IntPtr source, ushort type, ushort category, uint eventId, IntPtr user,
        ushort strings, uint dataSize, string[] messages, IntPtr data);

    [DllImport("advapi32.dll")]
    private static extern bool DeregisterEventSource(IntPtr source);
}
