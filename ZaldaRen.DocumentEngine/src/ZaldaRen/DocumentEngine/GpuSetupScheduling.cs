namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Scheduling decisions for setup work on the accelerator, readable from the
/// environment or given explicitly so tests can exercise them directly.
/// </summary>
internal static class GpuSetupScheduling
{
    /// <summary>The lab setting for setup on the accelerator.</summary>
    internal const string LabSwitch = "ZALDAREN_LAB_GPU_SETUP";
    /// <summary>The lab setting that allows a reader beside the resident reasoner.</summary>
    internal const string OverlapSwitch = "ZALDAREN_LAB_GPU_SETUP_OVERLAP";
    /// <summary>The reader slots the overlap reserves memory for.</summary>
    internal const int OverlapReaderSlots = 2;

    /// <summary>
    /// Whether this setup may ask only its representatives the type of a named field:
    /// never without a recipe, and not where the lab setting for the chosen
    /// processor is "full".
    /// </summary>
    internal static bool AsksTypeOfRepresentatives(bool? processorRecipe, string? processorLab, string? gpuLab)
    {
        // The lab value follows the chosen processor: true reads the processor setting (the CPU
        // switch in the environment overload), false the accelerator setting, and null reads none.
        string? lab = processorRecipe switch { true => processorLab, false => gpuLab, null => null };
        // Without a recipe this never asks, whatever the settings say. Only the exact value "full"
        // blocks asking; an unset or any other value allows it.
        return processorRecipe is not null && lab != "full";
    }

    /// <summary>Free memory the overlap needs: the readers' reserve, the reasoner's footprint and a margin.</summary>
    internal static int OverlapRequiredFreeMegabytes =>
        ResourceBudget.ReaderReserveMegabytesFor(OverlapReaderSlots) + 1024 + 1280;

    /// <summary>
    /// Whether a reader may share the accelerator with the resident reasoner: only
    /// with the overlap setting on and the lab setting not "full", with both on the
    /// accelerator, and with free memory measured and large enough.
    /// </summary>
    internal static bool AdmitsReaderBesideReasoner(bool reasonerOnGpu, bool readerOnGpu,
        int freeMegabytesWithReasonerResident, bool measured, string? overlapLab, string? gpuLab) =>
        overlapLab == "1"
        && gpuLab != "full"
        && reasonerOnGpu
        && readerOnGpu
        && measured
        && freeMegabytesWithReasonerResident >= OverlapRequiredFreeMegabytes;

    /// <summary>
    /// The environment is read on every call, so a changed switch takes effect on the next
    /// decision.
    /// </summary>
    internal static bool AsksTypeOfRepresentatives(bool? processorRecipe) =>
        AsksTypeOfRepresentatives(processorRecipe, Environment.GetEnvironmentVariable("ZALDAREN_LAB_CPU_SETUP"), Environment.GetEnvironmentVariable(LabSwitch));

    /// <summary>
    /// The overlap opens only on the exact value "1"; "true" or any other value keeps it off.
    /// </summary>
    internal static bool AdmitsReaderBesideReasoner(bool reasonerOnGpu, bool readerOnGpu, int freeMegabytesWithReasonerResident, bool measured) =>
        AdmitsReaderBesideReasoner(
            reasonerOnGpu, readerOnGpu, freeMegabytesWithReasonerResident, measured,
            Environment.GetEnvironmentVariable(OverlapSwitch),
            Environment.GetEnvironmentVariable(LabSwitch));
}
