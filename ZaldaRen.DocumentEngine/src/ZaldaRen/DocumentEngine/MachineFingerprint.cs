using System.Security.Cryptography;
using System.Text;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// What makes a machine this machine for its parallelism profile: its processor, its processor
/// counts and its memory. The key changes when any of them does, so a profile measured elsewhere
/// is never applied here.
/// </summary>
internal sealed record MachineFingerprint(string Key, string Processor, int LogicalProcessors, int PhysicalCores, int MemoryGiB)
{
    internal static MachineFingerprint Detect()
    {
        var processor = ProcessorName();
        var logical = Environment.ProcessorCount;
        var physical = PhysicalCoreCount();
        var memoryGiB = (int)Math.Round(SystemMemory.Read().Total / (1024.0 * 1024 * 1024), MidpointRounding.AwayFromZero);
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{processor}|{logical}|{physical}|{memoryGiB}")))[..16].ToLowerInvariant();
        return new MachineFingerprint(key, processor, logical, physical, memoryGiB);
    }

    /// <summary>Physical cores: the distinct cores the system lists, or the logical count when it lists none.</summary>
    internal static int PhysicalCoreCount()
    {
        try
        {
            if (File.Exists("/proc/cpuinfo"))
            {
                string? package = null;
                var cores = new HashSet<string>(StringComparer.Ordinal);
                foreach (var line in File.ReadLines("/proc/cpuinfo"))
                {
                    var (name, value) = Field(line);
                    if (name == "physical id") package = value;
                    else if (name == "core id") cores.Add(package + ":" + value);
                }
                if (cores.Count > 0) return cores.Count;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return Environment.ProcessorCount;
    }

    static string ProcessorName()
    {
        if (Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") is { Length: > 0 } identifier)
            return identifier;
        try
        {
            if (File.Exists("/proc/cpuinfo"))
                foreach (var line in File.ReadLines("/proc/cpuinfo"))
                    if (Field(line) is ("model name", var value)) return value;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
    }

    static (string Name, string Value) Field(string line)
    {
        var colon = line.IndexOf(':');
        return colon < 0 ? ("", "") : (line[..colon].Trim(), line[(colon + 1)..].Trim());
    }
}
