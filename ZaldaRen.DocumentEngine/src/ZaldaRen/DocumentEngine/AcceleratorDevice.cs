namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One graphics adapter as DXGI lists it: its name and vendor, its PCI vendor and device ids,
/// the adapter LUID, its index in the enumeration, its memory, and whether D3D12 reports it as
/// unified-memory (null when D3D12 gave no answer).
/// </summary>
internal sealed record AcceleratorDevice(
    string Name,
    AcceleratorVendor Vendor,
    uint VendorId,
    uint DeviceId,
    long Luid,
    int DxgiIndex,
    long DedicatedVideoMemoryBytes,
    long SharedSystemMemoryBytes,
    bool? UnifiedMemory)
{
    /// <summary>The dedicated video memory in whole megabytes.</summary>
    public long DedicatedVideoMemoryMegabytes => DedicatedVideoMemoryBytes / (1024 * 1024);
}
