using System.Runtime.InteropServices;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Has Windows hand critical errors (a missing disk, a failed DLL load) back to this process as
/// error codes instead of stopping it on a dialog that nobody may be there to close. Other
/// systems report such errors to the process already.
/// </summary>
internal static class ProcessErrorMode
{
    const uint FailCriticalErrors = 0x0001;      // SEM_FAILCRITICALERRORS
    const uint NoGeneralFaultBox = 0x0002;       // SEM_NOGPFAULTERRORBOX
    const uint NoOpenFileErrorBox = 0x8000;      // SEM_NOOPENFILEERRORBOX

    internal static void ReturnCriticalErrorsToCaller()
    {
        if (!OperatingSystem.IsWindows()) return;
        // The mode is inherited by the children the engine starts, so they behave the same.
        SetErrorMode(FailCriticalErrors | NoGeneralFaultBox | NoOpenFileErrorBox);
    }

    [DllImport("kernel32.dll")]
    static extern uint SetErrorMode(uint mode);
}
