using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using Microsoft.Win32;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The Windows implementation of <see cref="IGraphicsProbe"/>. It reads the PCI
/// device registry, checks whether the device arbiter still holds each
/// instance, looks at the driving service Windows pairs it with, and takes the
/// usable card names from the nvidia-smi query.
///
/// WHY THE INSTANCE CHECK: a PCI key keeps its last driver binding after the
/// device leaves. Only an instance the arbiter currently holds is taken as a
/// live adapter; a ghost left in the registry is not.
/// </summary>
internal sealed class WindowsGraphicsAdapters : IGraphicsProbe
{
    /// <summary>The GUID Windows files every display class device under.</summary>
    private const string DisplayClassGuid =
        "{4d36e968-e325-11ce-bfc1-08002be10318}";

    private const string EnumPciKey = "SYSTEM\\CurrentControlSet\\Enum\\PCI";

    private const string DriverClassKey =
        "SYSTEM\\CurrentControlSet\\Control\\Class\\" + DisplayClassGuid;

    /// <summary>
    /// Asks whether the Plug and Play arbiter holds this device instance. Any
    /// failure to load the library reads as "not present".
    /// </summary>
    [System.Runtime.InteropServices.DllImport("cfgmgr32.dll", EntryPoint = "CM_Locate_DevNodeW",
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int CM_Locate_DevNodeW(out uint deviceInstance, string deviceInstanceId, uint flags);

    /// <inheritdoc />
    /// <param name="atStartup">
    /// True only from the first survey the service takes after it comes up. It
    /// is passed on to the nvidia-smi query.
    /// </param>
    public GraphicsAdapterSurvey Detect(bool atStartup = false)
    {
        // Test seam: lets the chain be exercised without touching a real PCI tree.
        if (Environment.GetEnvironmentVariable(
                "ZALDAREN_SIMULATE_NO_GPU") == "1")
        {
            return new GraphicsAdapterSurvey(Array.Empty<GraphicsAdapter>(), true, Array.Empty<string>());
        }

        // With card queries switched off, the PCI registry is still read, but no
        // card is asked anything, and CardsTurnedOff says so explicitly.
        if (ResourceBudget.CardQueriesOff)
        {
            return new GraphicsAdapterSurvey(ReadAdapters(out bool cardsHeard), cardsHeard, Array.Empty<string>())
            {
                CardsTurnedOff = true
            };
        }

        IReadOnlyList<string> cards = ReadUsableCards(
            atStartup, out bool driverAnswered);

        return new GraphicsAdapterSurvey(
                ReadAdapters(out bool enumerated), enumerated, cards)
        {
            DriverToolUnanswered = driverAnswered && cards.Count == 0
        };
    }

    /// <summary>
    /// The cards this build can actually use, in the driver's own spelling. Two
    /// routes: the answer of the nvidia-smi query, then, where it gave none and a
    /// non-NVIDIA adapter is selected, the accelerator survey's devices matched
    /// by LUID.
    /// </summary>
    private static IReadOnlyList<string> ReadUsableCards(
        bool atStartup, out bool unanswered)
    {
        // The vendor query runs first. The accelerator route below is tried only when this gives
        // no answer, so a non-empty answer always wins.
        string? answer = ResourceBudget.RunNvidiaSmiQuery(
            "--query-gpu=name", atStartup, out unanswered);

        // The LUID route needs a selected non-NVIDIA adapter and one of the two environment
        // switches set to a non-empty value. Otherwise a missing answer yields an empty list.
        if (answer is null && ResourceBudget.SelectedNonNvidiaAdapter() is { } luid
            && (
            !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ZALDAREN_LLAMA_VULKAN"))
            || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(
                "ZALDAREN_OCR_DIRECTML_SITE"))))
        {
            // Only accelerator devices whose LUID equals the selected adapter's are kept. No match
            // gives an empty list, not a fallback to every device.
            return [.. AcceleratorSurvey.Detect().Devices
                .Where(device => device.Luid == luid)
                .Select(device => device.Name)];
        }

        if (answer is null)
        {
            return Array.Empty<string>();
        }

        // The answer is one name per line. Blank lines and lines of only whitespace are dropped,
        // and CRLF endings split cleanly because both characters are separators.
        return [.. answer.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)];
    }

    private static IReadOnlyList<GraphicsAdapter> ReadAdapters(out bool enumerated)
    {
        // The flag stays false on every early exit, so callers can tell an unreadable or missing
        // PCI tree from a machine with no adapters.
        enumerated = false;

        try
        {
            using RegistryKey? pci = Registry.LocalMachine.OpenSubKey(EnumPciKey);
            // A missing PCI key also leaves the flag false.
            if (pci is null)
            {
                return Array.Empty<GraphicsAdapter>();
            }

            var adapters = new List<GraphicsAdapter>();

            foreach (string vendor in pci.GetSubKeyNames())
            {
                using RegistryKey? devices = OpenOrNull(pci, vendor);
                if (devices is null)
                {
                    continue;
                }

                foreach (string device in devices.GetSubKeyNames())
                {
                    using RegistryKey? instance = OpenOrNull(devices, device);
                    if (instance is null)
                    {
                        continue;
                    }

                    // This is the instance path the arbiter knows: bus, vendor/device key and
                    // instance key. Present() looks up this exact string.
                    string hardwareId = "PCI\\" + vendor + "\\" + device;
                    string? service = instance.GetValue("Service") as string;

                    bool basicOnly;
                    string? classGuid = instance.GetValue("ClassGUID") as string;

                    // The class GUID is compared without regard to case because the registry value
                    // may not match the constant's casing.
                    if (classGuid is not null
                        && classGuid.Equals(DisplayClassGuid, StringComparison.OrdinalIgnoreCase))
                    {
                        // A display-class device is listed only while it is present, and
                        // counts as basic-only when it runs on the generic display driver.
                        if (!Present(hardwareId))
                        {
                            continue;
                        }

                        basicOnly = OnBasicDisplayDriver(service);
                    }
                    else if (NoDriverGraphics(
                        instance.GetValue("CompatibleIDs") as string[], service)
                        && Present(hardwareId))
                    {
                        // A present video controller with no driving service at all.
                        basicOnly = true;
                    }
                    else
                    {
                        // A non-display device that has a driving service is not an adapter here
                        // and is skipped entirely.
                        continue;
                    }

                    // An adapter whose name cannot be read at all is dropped rather than listed
                    // unnamed.
                    GraphicsAdapter? adapter = Describe(instance, vendor, basicOnly);
                    if (adapter is not null)
                    {
                        adapters.Add(adapter);
                    }
                }
            }

            // The flag is set only after every vendor and device key was walked without a read
            // failure.
            enumerated = true;
            return adapters;
        }
        catch (Exception ex) when (ex is SecurityException
            || ex is UnauthorizedAccessException || ex is IOException)
        {
            // Unreadable to this process. Reported as an abstention rather than
            // as a machine with no adapters.
            return Array.Empty<GraphicsAdapter>();
        }
    }

    /// <summary>
    /// A single unreadable subkey is skipped so it does not abort the whole walk.
    /// </summary>
    private static RegistryKey? OpenOrNull(RegistryKey parent, string name)
    {
        try
        {
            return parent.OpenSubKey(name);
        }
        catch (Exception ex) when (ex is SecurityException
            || ex is UnauthorizedAccessException || ex is IOException)
        {
            return null;
        }
    }

    private static GraphicsAdapter? Describe(
        RegistryKey instance, string hardwareId, bool withoutVendorDriver)
    {
        (string? label, long? memoryBytes) = ReadDriverFacts(instance);

        if (string.IsNullOrWhiteSpace(label))
        {
            return null;
        }

        // Bytes are floored to whole MiB; for example, 4294967296 bytes gives 4096. A missing,
        // zero or negative size becomes null.
        int? memoryMebibytes = memoryBytes is > 0
            ? (int)(memoryBytes.Value / (1024 * 1024))
            : null;

        // The vendor ID is parsed from the vendor key name, which carries the VEN_ token.
        return new GraphicsAdapter(label, memoryMebibytes, PciVendorId(hardwareId), withoutVendorDriver);
    }

    /// <summary>
    /// True when an instance carries no driving service AND offers itself under
    /// a video-controller class code. Class 0x03 0x00..0x02 covers VGA, XGA and
    /// 3D controllers, and 0x03 0x80 is "Display controller/Other".
    /// </summary>
    internal static bool NoDriverGraphics(
        IReadOnlyList<string>? compatibleIds, string? service)
    {
        // Any driving service at all, including the generic one, rules this route out. That case
        // is judged through OnBasicDisplayDriver instead.
        if (!string.IsNullOrEmpty(service))
        {
            return false;
        }

        // A null list counts as empty and yields false. Entries are trimmed and compared exactly,
        // so a longer ID that only starts with these codes does not match.
        return (compatibleIds ?? Array.Empty<string>()).Any(id =>
        {
            string normalized = id.Trim();
            return normalized.Equals("PCI\\CC_0300", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("PCI\\CC_0301", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("PCI\\CC_0302", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("PCI\\CC_0380", StringComparison.OrdinalIgnoreCase);
        });
    }

    /// <summary>
    /// True when the driving service is the generic one Windows ships
    /// for a display device it has no vendor driver for.
    /// </summary>
    internal static bool OnBasicDisplayDriver(string? service)
    {
        // A null service gives false.
        return string.Equals(service, "BasicDisplay", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when the device arbiter currently enumerates this instance. <c>CR_SUCCESS</c>
    /// is the only yes; a library that cannot be loaded reads as not present.
    /// </summary>
    internal static bool Present(string deviceInstanceId)
    {
        try
        {
            // Flags 0 ask for a device that is currently present, so a ghost instance left in the
            // registry returns a non-zero code.
            return CM_Locate_DevNodeW(out _, deviceInstanceId, 0) == 0;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    /// <summary>The PCI vendor ID from a hardware ID, or null where the ID carries none.</summary>
    internal static int? PciVendorId(string hardwareId)
    {
        int at = hardwareId.IndexOf("VEN_", StringComparison.OrdinalIgnoreCase);
        // Exactly four hex digits after VEN_ are read; for example, "VEN_10DE&DEV_..." gives
        // 0x10DE, which is 4318. If fewer than four characters follow, or they are not hex, the
        // result is null.
        return at >= 0
                && hardwareId.Length >= at + 8
                && int.TryParse(
                    hardwareId.AsSpan(at + 4, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture,
                    out int vendor)
            ? vendor
            : null;
    }

    /// <summary>
    /// The device's user-facing name and total memory, read from the installed
    /// display driver's registry record.
    /// </summary>
    private static (string? Label, long? MemoryBytes) ReadDriverFacts(RegistryKey instance)
    {
        string? fallback = instance.GetValue("DeviceDesc") as string;
        if (fallback is { Length: > 0 } && fallback.StartsWith('@'))
        {
            // PnP's indirect-string form points into a resource library a plain
            // registry read cannot resolve; keep only the literal tail.
            fallback = fallback[(fallback.LastIndexOf(';') + 1)..];
        }

        string? driver = instance.GetValue("Driver") as string;
        if (driver is not { Length: > 0 })
        {
            return (Trimmed(fallback), null);
        }

        // Driver holds "{class guid}\NNNN". Only the index after the last backslash is joined onto
        // the display class key.
        int tail = driver.LastIndexOf('\\');
        if (tail < 0)
        {
            return (Trimmed(fallback), null);
        }

        using RegistryKey? driverKey = Registry.LocalMachine.OpenSubKey(
            DriverClassKey + "\\" + driver[(tail + 1)..]);
        if (driverKey is null)
        {
            return (Trimmed(fallback), null);
        }

        string? displayName = driverKey.GetValue("DriverDesc") as string;

        // The size may be stored as a QWORD or as an 8-byte binary value. Any other type or length
        // gives no size.
        long? memory = driverKey.GetValue("HardwareInformation.qwMemorySize") switch
        {
            long qword => qword,
            byte[] { Length: 8 } bytes => BitConverter.ToInt64(bytes, 0),
            _ => (long?)null
        };

        // The driver's own description is preferred, and the device description is used only when
        // it is blank.
        return (Trimmed(displayName) ?? Trimmed(fallback),
            memory is > 0 ? memory : null);
    }

    /// <summary>
    /// The installed display driver's version, matched to <paramref name="adapterName"/>
    /// through each display-class instance's <c>DriverDesc</c>.
    /// </summary>
    public string? DriverVersion(string adapterName)
    {
        if (string.IsNullOrWhiteSpace(adapterName))
        {
            return null;
        }

        try
        {
            using RegistryKey? root = Registry.LocalMachine.OpenSubKey(DriverClassKey);
            if (root is null)
            {
                return null;
            }

            // Only all-digit subkeys are driver instances. Non-numeric siblings under the class
            // key are skipped.
            foreach (string instance in root.GetSubKeyNames())
            {
                if (!instance.All(char.IsAsciiDigit))
                {
                    continue;
                }

                using RegistryKey? key = OpenOrNull(root, instance);
                string? desc = key?.GetValue("DriverDesc") as string;
                // The first instance whose trimmed description matches, ignoring case, wins. Two
                // cards with the same name share one version.
                if (desc is not null
                    && desc.Trim().Equals(adapterName.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    // A matching instance without a string DriverVersion still ends the search
                    // with null.
                    return key!.GetValue("DriverVersion") as string;
                }
            }
        }
        catch (Exception ex) when (ex is SecurityException
            || ex is UnauthorizedAccessException || ex is IOException)
        {
        }

        // A read failure ends the search with null, the same as no match.
        return null;
    }

    private static string? Trimmed(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
