using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The graphics adapter inventory that the acceleration decision is made from. The adapter's
/// LUID is kept so the chosen card can be named in the report and its free video memory read
/// later. Absence (detection throws, or the platform is not Windows) is reported as not
/// enumerated rather than as a machine without cards.
/// </summary>
internal sealed record AcceleratorSurvey(
    IReadOnlyList<AcceleratorDevice> Devices,
    bool Enumerated)
{
    /// <summary>
    /// When the operating system gives no memory-architecture answer, a card with at least this
    /// much dedicated video memory is treated as discrete.
    /// </summary>
    internal const long UnknownArchitectureDiscreteFloorBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>
    /// The memory floor: at least 7.5 GiB of dedicated memory. An AMD or Intel card below it
    /// is not offered.
    /// </summary>
    internal const long MinimumDedicatedBytes = 8053063680L;

    /// <summary>Microsoft's Basic Render Driver: DXGI reports it like any other adapter.</summary>
    internal const uint MicrosoftBasicRenderVendorId = 0x1414;

    /// <summary>
    /// Shared, empty and not enumerated. Callers can tell it apart from an empty but enumerated
    /// survey only by the flag.
    /// </summary>
    public static AcceleratorSurvey NotEnumerated { get; } = new(Array.Empty<AcceleratorDevice>(), false);

    /// <summary>
    /// Picks the renderer for this machine, in order:
    /// 1. The NVIDIA card with the most dedicated memory, unless its driver was answered as missing.
    /// 2. The usable discrete AMD or Intel card (see <see cref="IsUsableAmdIntelCard"/>) with the
    ///    most dedicated memory, the lower DXGI index breaking ties.
    /// 3. Otherwise the processor, with a reason naming why.
    /// </summary>
    public static (AcceleratorFamily Family, AcceleratorDevice? Card, string Reason) Choose(
        IReadOnlyList<AcceleratorDevice> devices, bool? NvidiaDriverAnswered)
    {
        // The basic render driver is reported like a card and is never one.
        var cards = devices.Where(device => device.VendorId != MicrosoftBasicRenderVendorId).ToList();

        var nvidia = cards
            .Where(device => device.Vendor == AcceleratorVendor.Nvidia)
            .OrderByDescending(device => device.DedicatedVideoMemoryBytes)
            .FirstOrDefault();
        // Both null (not asked) and true keep the NVIDIA card. Only an explicit false drops it to
        // the AMD or Intel check, and later to a CPU reason naming the missing driver.
        if (nvidia is not null && NvidiaDriverAnswered != false)
        {
            return (AcceleratorFamily.Nvidia, nvidia, "NVIDIA card with its driver");
        }

        var dedicated = cards
            .Where(IsUsableAmdIntelCard)
            .OrderByDescending(device => device.DedicatedVideoMemoryBytes)
            .ThenBy(device => device.DxgiIndex)
            .FirstOrDefault();
        if (dedicated is not null)
        {
            return dedicated.Vendor == AcceleratorVendor.Amd
                ? (AcceleratorFamily.Amd, dedicated, "discrete card with memory of its own")
                : (AcceleratorFamily.Intel, dedicated, "discrete card with memory of its own");
        }

        // This only shapes the reason text. Any AMD or Intel adapter that reaches here failed
        // IsUsableAmdIntelCard, so its presence means the processor is chosen over a card that is
        // too small or shared.
        var otherGpu = cards.FirstOrDefault(device => device.Vendor is AcceleratorVendor.Amd
            or AcceleratorVendor.Intel);
        return (AcceleratorFamily.Cpu, null,
            otherGpu is not null ? "processor graphics only: stays on the processor until measured faster"
            : nvidia is not null ? "NVIDIA card without a working driver"
            : "no graphics card this product can use");
    }

    /// <summary>
    /// An AMD or Intel card this product can offer: discrete (memory of its own) and at or
    /// above the dedicated memory floor.
    /// </summary>
    internal static bool IsUsableAmdIntelCard(AcceleratorDevice device) =>
        (device.Vendor is AcceleratorVendor.Amd or AcceleratorVendor.Intel)
        && IsDiscrete(device)
        && device.DedicatedVideoMemoryBytes >= MinimumDedicatedBytes;

    public static bool IsDiscrete(AcceleratorDevice device)
    {
        // A D3D12 answer always wins over the memory-size heuristic, even for a card with plenty
        // of dedicated memory that reports UMA.
        if (device.UnifiedMemory is bool unified)
        {
            return !unified;
        }

        // DXGI's architecture query can be unsupported on old drivers. A card with several
        // gigabytes of its own memory is still clearly not the processor's shared graphics unit.
        return device.DedicatedVideoMemoryBytes >= UnknownArchitectureDiscreteFloorBytes;
    }

    /// <summary>
    /// AMD is matched under two PCI vendor IDs. Any other ID, including the basic render driver's,
    /// maps to Other and is never offered.
    /// </summary>
    public static AcceleratorVendor VendorOf(uint vendorId) => vendorId switch
    {
        0x10DE => AcceleratorVendor.Nvidia,
        0x1002 or 0x1022 => AcceleratorVendor.Amd,
        0x8086 => AcceleratorVendor.Intel,
        _ => AcceleratorVendor.Other,
    };

    public static string FamilyName(AcceleratorFamily family) => family switch
    {
        AcceleratorFamily.Nvidia => "nvidia",
        AcceleratorFamily.Amd => "amd",
        AcceleratorFamily.Intel => "intel",
        _ => "cpu",
    };

    public static AcceleratorSurvey Detect()
    {
        // With the variable set to "1", Enumerated stays true, so the report reads as a card-less
        // machine rather than an unmeasured one.
        if (Environment.GetEnvironmentVariable("ZALDAREN_SIMULATE_NO_GPU") == "1")
        {
            // Simulates a machine on which enumeration succeeded but found no adapter.
            return new AcceleratorSurvey(Array.Empty<AcceleratorDevice>(), true);
        }

        if (!OperatingSystem.IsWindows())
        {
            // Absence of the platform is unmeasurable, not card-less.
            return NotEnumerated;
        }

        try
        {
            return new AcceleratorSurvey(Dxgi.Enumerate(), true);
        }
        catch (Exception ex) when (ex is COMException or DllNotFoundException
            or EntryPointNotFoundException or InvalidOperationException or SEHException)
        {
            return NotEnumerated;
        }
    }

    /// <summary>
    /// The OS's current free video memory (megabytes) for the adapter with this LUID, or
    /// absence when the adapter is gone from the enumeration or DXGI refused the query.
    /// </summary>
    public static int? FreeVideoMemoryMegabytes(long luid)
    {
        // Off Windows the answer is absence, matching Detect's not-enumerated result.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            return Dxgi.FreeLocalMemoryMegabytes(luid);
        }
        catch (Exception ex) when (ex is COMException or DllNotFoundException
            or EntryPointNotFoundException or InvalidOperationException or SEHException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the survey JSON: schema_version 1 with family, enumerated, reason, the selected
    /// card and the per-device identity. A non-empty testAdapter that matches an adapter's name
    /// selects that adapter instead.
    /// </summary>
    public string ToJson(bool? nvidiaDriverAnswered, string? testAdapter = null)
    {
        var (family, card, reason) = Choose(Devices, nvidiaDriverAnswered);

        if (testAdapter is { Length: > 0 })
        {
            // The name is trimmed because Enumerate stores trimmed names. A name matching no
            // adapter leaves the automatic choice in place.
            var named = Devices.FirstOrDefault(adapter =>
                adapter.Name.Equals(testAdapter.Trim(), StringComparison.OrdinalIgnoreCase));
            if (named is not null)
            {
                (family, card, reason) = (
                    named.Vendor == AcceleratorVendor.Amd ? AcceleratorFamily.Amd : AcceleratorFamily.Intel,
                    named,
                    "test adapter");
            }
        }

        var document = new SurveyJson(
            SchemaVersion: 1,
            Enumerated: Enumerated,
            Family: FamilyName(family),
            Reason: reason,
            SelectedLuid: card?.Luid.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Devices: [.. Devices.Select(adapter => new DeviceJson(
                Name: adapter.Name,
                Vendor: adapter.Vendor.ToString().ToLowerInvariant(),
                VendorId: "0x" + adapter.VendorId.ToString("X4"),
                DeviceId: "0x" + adapter.DeviceId.ToString("X4"),
                Luid: adapter.Luid.ToString(System.Globalization.CultureInfo.InvariantCulture),
                DxgiIndex: adapter.DxgiIndex,
                DedicatedVideoMemoryMb: adapter.DedicatedVideoMemoryMegabytes,
                SharedSystemMemoryMb: adapter.SharedSystemMemoryBytes / (1024 * 1024),
                UnifiedMemory: adapter.UnifiedMemory,
                Discrete: IsDiscrete(adapter),
                CardClass: CardClasses.Word(CardClasses.Qualifying(adapter))))],
            SelectedCardClass: CardClasses.Word(card is null
                ? CardClass.None
                : CardClasses.Qualifying(card)));

        return JsonSerializer.Serialize(document, SurveyJsonContext.Default.SurveyJson);
    }

    internal sealed record SurveyJson(
        int SchemaVersion,
        bool Enumerated,
        string Family,
        string Reason,
        string? SelectedLuid,
        IReadOnlyList<DeviceJson> Devices,
        /// <summary>The selected card's class word, or the word for no card.</summary>
        string SelectedCardClass);

    internal sealed record DeviceJson(
        string Name,
        string Vendor,
        string VendorId,
        string DeviceId,
        string Luid,
        int DxgiIndex,
        long DedicatedVideoMemoryMb,
        long SharedSystemMemoryMb,
        bool? UnifiedMemory,
        bool Discrete,
        string CardClass);

    /// <summary>
    /// The DXGI slice: COM methods reached through raw vtable reads, with layouts following
    /// dxgi.h / dxgi1_4.h / d3d12.h. UnifiedMemory comes from the D3D12 feature probe
    /// (D3D12_FEATURE_ARCHITECTURE on a throwaway device), since DXGI_ADAPTER_DESC1 carries no
    /// UMA answer; the field is null exactly where the OS did not answer.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static class Dxgi
    {
        private static readonly Guid IidFactory1 = new("770aae78-f26f-4dba-a829-253c83d1b387");
        private static readonly Guid IidAdapter3 = new("645967a4-1392-4310-a798-8053ce3e93fd");
        private static readonly Guid IidD3D12Device = new("189819f1-1db6-4b57-be54-1821339b85f7");

        private const int DxgiErrorNotFound = unchecked((int)0x887A0002);
        private const uint DxgiAdapterFlagSoftware = 2;
        private const int D3DFeatureLevel11_0 = 0xB000;
        private const int D3D12FeatureArchitecture = 1;

        [DllImport("dxgi.dll", EntryPoint = "CreateDXGIFactory1", ExactSpelling = true)]
        private static extern int CreateDXGIFactory1(in Guid riid, out nint factory);

        [DllImport("d3d12.dll", EntryPoint = "D3D12CreateDevice", ExactSpelling = true)]
        private static extern int D3D12CreateDevice(nint adapter, int minimumFeatureLevel, in Guid riid, out nint device);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct AdapterDesc1
        {
            /// <summary>
            /// DXGI_ADAPTER_DESC1 holds the description as a fixed 128-WCHAR array, so this size
            /// must match dxgi.h exactly or every later field is misread.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string Description;
            public uint VendorId;
            public uint DeviceId;
            public uint SubSysId;
            public uint Revision;
            public nuint DedicatedVideoMemory;
            public nuint DedicatedSystemMemory;
            public nuint SharedSystemMemory;
            /// <summary>
            /// LUID is declared as DWORD LowPart then LONG HighPart, so the signed high part
            /// carries into the sign of the combined long.
            /// </summary>
            public uint LuidLow;
            public int LuidHigh;
            public uint Flags;
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int EnumAdapters1Fn(nint self, uint index, out nint adapter);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GetDesc1Fn(nint self, out AdapterDesc1 desc);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CheckFeatureSupportFn(nint self, int feature, ref FeatureArchitecture data, int size);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint ReleaseFn(nint self);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int QueryInterfaceFn(nint self, in Guid riid, out nint result);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int QueryVideoMemoryInfoFn(
            nint self, uint node, int segmentGroup, out VideoMemoryInfo info);

        private struct VideoMemoryInfo
        {
            public ulong Budget;
            public ulong CurrentUsage;
            public ulong AvailableForReservation;
            public ulong CurrentReservation;
        }

        private struct FeatureArchitecture
        {
            public uint NodeIndex;
            public int TileBasedRenderer;
            public int Uma;
            public int CacheCoherentUma;
        }

        /// <summary>
        /// This reads the object's vtable pointer, then the function pointer at that slot. Slot
        /// numbers must follow the interface's declared method order including inherited methods,
        /// or the wrong method is called.
        /// </summary>
        private static T Slot<T>(nint self, int slot) where T : Delegate =>
            Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(self), slot * nint.Size));

        // Every COM object this file holds lives no longer than the scope that creates it:
        // the factory, each adapter, the probe device and the queried interface.
        private static void Release(nint self)
        {
            if (self != nint.Zero)
            {
                // Release is slot 2, after QueryInterface and AddRef. A zero pointer is skipped so
                // failed creations can share the same finally blocks.
                Slot<ReleaseFn>(self, 2)(self); // IUnknown::Release
            }
        }

        // The adapter's identity: high<<32 | low.
        private static long Luid(in AdapterDesc1 desc) =>
            ((long)desc.LuidHigh << 32) | desc.LuidLow;

        public static IReadOnlyList<AcceleratorDevice> Enumerate()
        {
            Marshal.ThrowExceptionForHR(CreateDXGIFactory1(IidFactory1, out var factory));
            try
            {
                var devices = new List<AcceleratorDevice>();
                // Slot 12 counts IUnknown's 3, IDXGIObject's 4 and IDXGIFactory's 5 methods before
                // EnumAdapters1.
                var enumAdapters = Slot<EnumAdapters1Fn>(factory, 12); // IDXGIFactory1::EnumAdapters1
                for (uint index = 0; ; index++)
                {
                    var hr = enumAdapters(factory, index, out var adapter);
                    // DXGI_ERROR_NOT_FOUND past the last index is the normal end of enumeration,
                    // not a failure. Any other failing HRESULT throws, and Detect turns that into
                    // not enumerated.
                    if (hr == DxgiErrorNotFound)
                    {
                        break;
                    }
                    Marshal.ThrowExceptionForHR(hr);
                    // Each adapter is released before the next index is fetched, including on
                    // continue and on a throw from GetDesc1.
                    try
                    {
                        Marshal.ThrowExceptionForHR(
                            Slot<GetDesc1Fn>(adapter, 10)(adapter, out var desc)); // IDXGIAdapter1::GetDesc1
                        // Software adapters are skipped here. The vendor-ID filter in Choose also
                        // covers inventories built elsewhere.
                        if ((desc.Flags & DxgiAdapterFlagSoftware) != 0)
                        {
                            continue; // DXGI_ADAPTER_FLAG_SOFTWARE: the Microsoft Basic Render Driver
                        }
                        devices.Add(new AcceleratorDevice(
                            Name: (desc.Description ?? "").Trim(),
                            Vendor: VendorOf(desc.VendorId),
                            VendorId: desc.VendorId,
                            DeviceId: desc.DeviceId,
                            Luid: Luid(desc),
                            DxgiIndex: (int)index,
                            DedicatedVideoMemoryBytes: (long)desc.DedicatedVideoMemory,
                            SharedSystemMemoryBytes: (long)desc.SharedSystemMemory,
                            UnifiedMemory: UnifiedMemory(adapter)));
                    }
                    finally
                    {
                        Release(adapter);
                    }
                }
                return devices;
            }
            finally
            {
                Release(factory);
            }
        }

        /// <summary>
        /// Free local video memory in megabytes for the adapter with this LUID. Returns null when
        /// the adapter is not found or a memory query is refused; failures to create the factory,
        /// enumerate or describe an adapter throw.
        /// </summary>
        public static int? FreeLocalMemoryMegabytes(long luid)
        {
            Marshal.ThrowExceptionForHR(CreateDXGIFactory1(IidFactory1, out var factory));
            try
            {
                var enumAdapters = Slot<EnumAdapters1Fn>(factory, 12);
                for (uint index = 0; ; index++)
                {
                    var hr = enumAdapters(factory, index, out var adapter);
                    if (hr == DxgiErrorNotFound)
                    {
                        return null;
                    }
                    Marshal.ThrowExceptionForHR(hr);
                    try
                    {
                        Marshal.ThrowExceptionForHR(
                            Slot<GetDesc1Fn>(adapter, 10)(adapter, out var desc));
                        // Adapters are matched by LUID, not by DXGI index. Indexes can shift
                        // between enumerations when adapters come or go, while the LUID names the
                        // same adapter for the session.
                        if (Luid(desc) != luid)
                        {
                            continue;
                        }
                        // QueryInterface takes a reference on success only. A failure here leaves
                        // adapter3 unset, so no Release is owed for it.
                        if (Slot<QueryInterfaceFn>(adapter, 0)(adapter, IidAdapter3, out var adapter3) < 0)
                        {
                            return null; // IDXGIAdapter3 is Windows 10+ — absent is "no answer"
                        }
                        try
                        {
                            // group 0 = local: the dedicated segment.
                            const int localSegmentGroup = 0;
                            // The vtable slot is 14 on IDXGIAdapter3, counting the inherited
                            // IUnknown, IDXGIObject, IDXGIAdapter, IDXGIAdapter1 and IDXGIAdapter2
                            // methods. Node 0 is the first physical node.
                            if (Slot<QueryVideoMemoryInfoFn>(adapter3, 14)(
                                adapter3, 0, localSegmentGroup, out var info) < 0)
                            {
                                return null;
                            }
                            // Usage can exceed the budget when the OS shrinks the budget under
                            // load. Clamping to zero keeps the unsigned subtraction from wrapping
                            // to a huge free figure.
                            var freeBytes = (ulong)(info.Budget > info.CurrentUsage
                                ? info.Budget - info.CurrentUsage
                                : 0);

                            // Budget minus usage counts only this process's view. When the whole
                            // card's dedicated usage is known, the free figure is also capped by
                            // the dedicated memory that no process on the card holds.
                            var dedicated = (long)desc.DedicatedVideoMemory;
                            if (dedicated > 0
                                && WholeCard.DedicatedUsageBytes(desc.LuidHigh, desc.LuidLow, dedicated) is { } usedBytes)
                            {
                                // Used bytes above the card's dedicated memory would make the
                                // difference negative. Math.Max keeps it at zero before the
                                // unsigned cast, so the result is the smaller of the two free
                                // figures.
                                freeBytes = Math.Min(
                                    freeBytes,
                                    (ulong)Math.Max(0L, dedicated - usedBytes));
                            }
                            // Shifting by 20 divides by 1024 * 1024, so whole megabytes are
                            // rounded down. For example, 3,221,225,472 free bytes give 3072. The
                            // cast to int overflows only past about 2 PiB.
                            return (int)(freeBytes >> 20);
                        }
                        finally
                        {
                            Release(adapter3);
                        }
                    }
                    finally
                    {
                        Release(adapter);
                    }
                }
            }
            finally
            {
                Release(factory);
            }
        }

        /// <summary>
        /// Null when the OS does not answer: no D3D12 runtime, or either call refusing.
        /// </summary>
        private static bool? UnifiedMemory(nint adapter)
        {
            try
            {
                // Creating a throwaway device is the only way here to ask about memory
                // architecture. Feature level 11_0 is the lowest D3D12 accepts, so any
                // D3D12-capable adapter can answer.
                var hr = D3D12CreateDevice(adapter, D3DFeatureLevel11_0, IidD3D12Device, out var device);
                if (hr < 0)
                {
                    return null;
                }
                try
                {
                    var data = new FeatureArchitecture { NodeIndex = 0 };
                    // Slot 13 is ID3D12Device::CheckFeatureSupport. The size argument must match
                    // D3D12_FEATURE_DATA_ARCHITECTURE, which is four 4-byte fields, or the call
                    // fails and the answer stays null.
                    return Slot<CheckFeatureSupportFn>(device, 13)(
                               device, D3D12FeatureArchitecture, ref data, Marshal.SizeOf<FeatureArchitecture>()) >= 0
                        ? data.Uma != 0
                        : null;
                }
                finally
                {
                    Release(device);
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                return null;
            }
        }
    }
}
