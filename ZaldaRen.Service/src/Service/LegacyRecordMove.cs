using Microsoft.Win32;

namespace ZaldaRen.Service;

/// <summary>
/// The support tool's earlier machine record, which the service (not allowed to change HKLM)
/// has the updater move when it starts.
/// </summary>
internal static class LegacyRecordMove
{
    private const string LegacyKeyPath = @"SOFTWARE\Dravobex\ZaldaRen\Service";

    /// <summary>Whether the earlier key is still there.</summary>
    internal static bool EarlierKeyThere
    {
        get
        {
            if (Registry.LocalMachine is not { } machine)
                return Stubs.Windows.MachineRecordFolder.Read(LegacyKeyPath) is not null;
            using var key = machine.OpenSubKey(LegacyKeyPath);
            return key is not null;
        }
    }

    /// <summary>Starts the updater, which moves the earlier key as it starts, when the key is there.</summary>
    internal static void AskUpdater(bool earlierKeyThere, Action<string> startService, Action<string> report)
    {
        if (!earlierKeyThere) return;
        try
        {
            startService("ZaldaRenUpdater");
            report(@"The earlier machine record (HKLM\" + LegacyKeyPath + ") is there; the updater was started to move it.");
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            report("The updater could not be started to move the earlier machine record (" + exception.Message + ").");
        }
    }
}
