using System.Diagnostics;
using System.ServiceProcess;
using Microsoft.Win32;

namespace ZaldaRen.ServiceHost;

/// <summary>
/// The Windows services this product installs, as the service control manager sees them. Where
/// there is no service control manager (not Windows), no service is installed, and starting or
/// stopping one is refused with a message.
/// </summary>
internal static class WindowsServices
{
    /// <summary>The service's state, or null when it is not installed.</summary>
    internal static ServiceControllerStatus? State(string name)
    {
        if (!OperatingSystem.IsWindows()) return null;
        using var service = new ServiceController(name);
        try { return service.Status; }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>Starts the service unless it runs already; does not wait for it.</summary>
    internal static void Start(string name)
    {
        using var service = Controller(name);
        if (service.Status is not (ServiceControllerStatus.Running or ServiceControllerStatus.StartPending))
            service.Start();
    }

    /// <summary>Stops the service and waits, at most the timeout, until it has stopped.</summary>
    internal static void Stop(string name, TimeSpan timeout)
    {
        if (State(name) is null or ServiceControllerStatus.Stopped) return;
        using var service = Controller(name);
        if (service.Status != ServiceControllerStatus.StopPending) service.Stop();
        service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
    }

    /// <summary>The account the service runs as, as registered.</summary>
    internal static string? Account(string name) =>
        OperatingSystem.IsWindows()
            ? Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\" + name, "ObjectName", null) as string
            : null;

    /// <summary>Whether a process with this id is running.</summary>
    internal static bool ProcessIsRunning(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    private static ServiceController Controller(string name) =>
        OperatingSystem.IsWindows()
            ? new ServiceController(name)
            : throw new InvalidOperationException($"The service {name} is a Windows service; this computer has no service control manager to start or stop it.");
}
