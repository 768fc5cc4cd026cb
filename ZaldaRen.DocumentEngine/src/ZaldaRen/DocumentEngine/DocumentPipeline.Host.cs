using System.Reflection;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline
{
    /// <summary>The product version this engine was built as, from its own version text.</summary>
    internal static string ProductVersion { get; } =
        typeof(DocumentPipeline).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? EngineVersion;

    /// <summary>The engine assembly's own version.</summary>
    internal static string EngineVersion =>
        typeof(DocumentPipeline).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

    /// <summary>The zone the company's dates are read in; the machine's own until a host names one.</summary>
    internal TimeZoneInfo CompanyTimeZone { get; private set; } = TimeZoneInfo.Local;

    /// <summary>Whether this pipeline started the local readers it reads with, and so may retire and restart them.</summary>
    internal bool OwnsLocalReaders { get; private set; } = true;

    /// <summary>How many documents a re-read reads at once; at least one.</summary>
    internal int DocumentRereadsAtOnce { get; private set; } = 1;

    // Free graphics memory as the host measures it; not measured unless the host says.
    private Func<(int Free, bool Measured)> _freeCardMemory = NotMeasured;

    // One finite OCR capacity phase opens or closes at a time.
    private readonly SemaphoreSlim _finiteOcrGate = new(1, 1);

    // The account of this pipeline's reader turns that could not reach the reader.
    private readonly ModelReachabilityLedger _reachability = new();

    /// <summary>Whether the supplemental table reader is running, and how many documents it reads at once.</summary>
    internal bool SupplementalAvailable => _supplemental?.IsAvailable == true;

    internal int SupplementalCapacity => _supplemental?.Capacity ?? 0;

    /// <summary>The lease of a turn that needed no local device: the reasoner runs elsewhere.</summary>
    private sealed class NoDeviceBorrowed : IDisposable
    {
        internal static readonly NoDeviceBorrowed Instance = new();

        public void Dispose()
        {
        }
    }
}
