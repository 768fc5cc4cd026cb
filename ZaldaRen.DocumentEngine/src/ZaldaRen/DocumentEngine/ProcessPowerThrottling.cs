using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Keeps Windows from slowing a worker that reads on the processor: a background child is
/// otherwise a candidate for execution-speed throttling (EcoQoS), which stretches every page.
/// Elsewhere there is no such throttling, and nothing is done.
/// </summary>
internal static class ProcessPowerThrottling
{
    private const int ProcessPowerThrottlingClass = 4;
    private const uint CurrentVersion = 1;
    private const uint ExecutionSpeed = 0x1;

    [StructLayout(LayoutKind.Sequential)]
    private struct PowerThrottlingState
    {
        public uint Version;
        public uint ControlMask;
        public uint StateMask;
    }

    /// <summary>Turns execution-speed throttling off for the child; a refusal is logged, never thrown.</summary>
    internal static void OptOut(Process process, string worker)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            // The control bit says the engine decides; a clear state bit says "never throttle".
            var state = new PowerThrottlingState { Version = CurrentVersion, ControlMask = ExecutionSpeed, StateMask = 0 };
            if (!SetProcessInformation(process.Handle, ProcessPowerThrottlingClass, ref state, (uint)Marshal.SizeOf<PowerThrottlingState>()))
                EngineLog.Write($"Power throttling stays on for the {EngineLogTerm.Word(worker)} worker: Windows refused the request (error {Marshal.GetLastPInvokeError()}).");
        }
        catch (Exception exception) when (exception is InvalidOperationException or DllNotFoundException or EntryPointNotFoundException)
        {
            EngineLog.Write($"Power throttling stays on for the {EngineLogTerm.Word(worker)} worker ({EngineLogTerm.Kind(exception)}).");
        }
    }

    /// <summary>Opts the child out only where no graphics card can take the work, so it all runs on the processor.</summary>
    internal static void OptOutOnProcessorMachine(Process process, string worker)
    {
        if (!OperatingSystem.IsWindows()) return;
        if (GraphicsCards.Read(false, out _) is { Count: > 0 }) return;
        OptOut(process, worker);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessInformation(IntPtr process, int informationClass, ref PowerThrottlingState information, uint size);
}
