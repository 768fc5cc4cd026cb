/*
 * Reports and restarts the Windows service named by Name, behind ISupportServiceControl. State
 * turns its status into a lowercase word, or "absent" when the lookup yields null. Restart stops
 * the service if it is not already stopped, then starts it, waiting up to the given span at each
 * step. Both return "unknown" or false for the listed failures instead of throwing.
 */
#pragma warning disable IDE0130

using System.Security.Principal;
using System.ServiceProcess;

using static ZaldaRen.Service.SupportSwitch;

namespace ZaldaRen.Service;

/// <summary>
///     The one real stop-restart-start of the support service.
/// </summary>
internal sealed class WindowsSupportService : ISupportServiceControl
{
    internal const string Name = "AdmCPSupportSvc";

    public string State()
    {
        try
        {
            // Paused and pending states also read "unknown".
            return ServiceHost.WindowsServices.State(Name) is { } s
                ? s switch { ServiceControllerStatus.Running => "running", ServiceControllerStatus.Stopped => "stopped", _ => "unknown" }
                : "absent";
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or UnauthorizedAccessException)
        {
            return "unknown";
        }
    }

    public bool Restart(TimeSpan each)
    {
        try
        {
            using var controller = new ServiceController(Name);

            controller.Refresh();

            if (controller.Status != ServiceControllerStatus.Stopped)
            {
                // A service already stopping is only waited on, not stopped again.
                if (controller.Status != ServiceControllerStatus.StopPending)
                {
                    controller.Stop();
                }

                controller.WaitForStatus(ServiceControllerStatus.Stopped, each);
            }

            controller.Start();
            // The span bounds each wait separately, so a stop and start with 30 seconds each can
            // take up to 60 seconds.
            controller.WaitForStatus(ServiceControllerStatus.Running, each);

            return true;
        }
        catch (Exception exception) when (exception is System.ServiceProcess.TimeoutException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }
}
