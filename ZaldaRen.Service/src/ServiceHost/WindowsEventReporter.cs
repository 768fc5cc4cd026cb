using System.Diagnostics;

namespace ZaldaRen.ServiceHost;

/// <summary>
/// Writes to the Application event log under the source ZaldaRen. Where there is no event log
/// (not Windows), the line goes to standard error instead.
/// </summary>
internal sealed class WindowsEventReporter : IEventReporter
{
    internal const string Source = "ZaldaRen";

    public void Information(string message) => Write(message, EventLogEntryType.Information);

    public void Warning(string message) => Write(message, EventLogEntryType.Warning);

    public void Error(string message) => Write(message, EventLogEntryType.Error);

    private static void Write(string message, EventLogEntryType type)
    {
        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine($"{Source} {type}: {message}");
            return;
        }
        EventLog.WriteEntry(Source, message, type);
    }
}
