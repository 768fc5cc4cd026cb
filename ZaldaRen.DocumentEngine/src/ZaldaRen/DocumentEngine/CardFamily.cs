namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One display card, classified from its name.
/// </summary>
internal enum CardClass
{
    /// <summary>
    /// Zero means no card was classified, so a default-initialized value reads as no card.
    /// </summary>
    None = 0,
    Nvidia = 1,
    Amd = 2,
    IntelA = 3,
    IntelBPlus = 4
}

/// <summary>
/// Cpu is the first member, so a default value of this enum means the CPU.
/// </summary>
internal enum AcceleratorFamily
{
    Cpu, Nvidia, Amd, Intel
}

internal enum AcceleratorVendor { Other, Nvidia, Amd, Intel }

internal enum FocusedScale4Decision
{
    Required,
    ProvenRedundant
}
