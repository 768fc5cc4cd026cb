using System.Runtime.InteropServices;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Whether a person is using this computer, read from the time since their last keyboard or mouse
/// input, and so whether the engine should share the machine. A host that runs where nobody can be
/// (a service, a server) declares so, and the engine then never waits on a person.
/// </summary>
internal static class WorkstationCourtesy
{
    /// <summary>Input within this window means a person is here.</summary>
    internal static readonly TimeSpan PersonHereWithin = TimeSpan.FromMinutes(5);

    /// <summary>Sharing, once begun, holds until the person has been away this long, so it does not flap.</summary>
    internal static readonly TimeSpan SharingHoldsFor = TimeSpan.FromMinutes(10);

    static int noOperatorHere;
    static int machineShared;

    internal static bool NoOperatorHere => Volatile.Read(ref noOperatorHere) == 1;

    internal static void DeclareNoOperatorHere() => Volatile.Write(ref noOperatorHere, 1);

    /// <summary>Time since the last input at this computer; null where none can be seen.</summary>
    internal static TimeSpan? SinceLastInput()
    {
        if (NoOperatorHere || !OperatingSystem.IsWindows()) return null;
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        try
        {
            if (!GetLastInputInfo(ref info)) return null;
        }
        catch (DllNotFoundException) { return null; }
        catch (EntryPointNotFoundException) { return null; }
        // Both counts are milliseconds since start-up that wrap together, so the unsigned
        // difference stays right across a wrap.
        return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.Time));
    }

    /// <summary>
    /// The performance profile never shares and the quiet one always does; otherwise the machine is
    /// shared while a person is here, and stays shared a while after they leave.
    /// </summary>
    internal static bool ShouldShare(string profile, TimeSpan? sinceInput, bool sharing) => profile switch
    {
        "performance" => false,
        "quiet" => true,
        _ => sinceInput is { } since && since < (sharing ? SharingHoldsFor : PersonHereWithin),
    };

    /// <summary>Whether the machine is shared now, holding the answer from one call to the next.</summary>
    internal static bool MachineIsShared(string profile)
    {
        var shared = ShouldShare(profile, SinceLastInput(), Volatile.Read(ref machineShared) == 1);
        Volatile.Write(ref machineShared, shared ? 1 : 0);
        return shared;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    static extern bool GetLastInputInfo(ref LastInputInfo info);
}
