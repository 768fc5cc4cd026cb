using System.Collections.Concurrent;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Says which class of graphics card an adaptor belongs to.
/// </summary>
internal static class CardClasses
{
    /// <summary>
    /// The class of each adaptor, memoised per LUID for the life of the process.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<
        long, CardClass> ClassByLuid = new();

    /// <summary>
    /// The class of one adaptor. Intel device ids 22016-22271 are the A range;
    /// every other Intel id is B and newer. A vendor outside NVIDIA, AMD and
    /// Intel, or no device at all, is none.
    /// </summary>
    internal static CardClass Of(AcceleratorDevice? device) => device?.Vendor switch
    {
        AcceleratorVendor.Nvidia => CardClass.Nvidia,
        AcceleratorVendor.Amd => CardClass.Amd,
        AcceleratorVendor.Intel
            when device.DeviceId is >= 0x5600 and <= 0x56FF => CardClass.IntelA,
        AcceleratorVendor.Intel => CardClass.IntelBPlus,
        _ => CardClass.None,
    };

    /// <summary>The same decision, declining what cannot be backed.</summary>
    internal static CardClass Qualifying(AcceleratorDevice device) =>
        device.Vendor == AcceleratorVendor.Nvidia
            || AcceleratorSurvey.IsUsableAmdIntelCard(device)
            ? Of(device) : CardClass.None;

    /// <summary>
    /// The class of the non-NVIDIA adaptor the budget selected, none when
    /// there is none.
    /// </summary>
    internal static CardClass VendorBackendCard
        => ResourceBudget.SelectedNonNvidiaAdapter() is { } luid
            ? ClassByLuid.GetOrAdd(luid,
                id => Of(AcceleratorSurvey.Detect().Devices.FirstOrDefault(
                    device => device.Luid == id)))
            : CardClass.None;

    /// <summary>The word that takes this class's rules from a card stream.</summary>
    internal static string Word(CardClass cardClass) => cardClass switch
    {
        CardClass.Nvidia => "nvidia",
        CardClass.Amd => "amd",
        CardClass.IntelA => "intel-a",
        CardClass.IntelBPlus => "intel-b-plus",
        _ => "none",
    };
}

/// <summary>
/// The five rules a card's class decides. NVIDIA cards and the processor get
/// none of them; AMD and Intel B+ cards reuse rasterised pages, open reader
/// slots by lane start and run the setup reasoner on the card; Intel A cards
/// also turn flash attention off outside setup and use rolling preparation.
/// </summary>
internal sealed record CardClassSettings(
    bool PageImageReuse,
    bool ReaderSlotsByLaneStart,
    bool SetupReasonerOnCard,
    bool FlashAttentionOffOutsideSetup,
    bool RollingPreparation)
{
    /// <summary>
    /// The processor path and NVIDIA cards share an all-false rule set, but they are kept as two
    /// objects so either can change without touching the other.
    /// </summary>
    private static readonly CardClassSettings Processor = new(false, false, false, false, false);
    /// <summary>
    /// NVIDIA cards get none of the five rules; only the AMD and Intel families turn any of them
    /// on.
    /// </summary>
    private static readonly CardClassSettings Cuda = new(false, false, false, false, false);
    /// <summary>
    /// The first three rules are shared by every AMD and Intel card; the last two stay off here and
    /// are switched on only for Intel A.
    /// </summary>
    private static readonly CardClassSettings AmdOrIntel = new(true, true, true, false, false);

    /// <summary>
    /// Derived with a `with` expression so Intel A always inherits the family's first three rules.
    /// A change to AmdOrIntel reaches Intel A too, and only the two rules named here differ.
    /// </summary>
    private static readonly CardClassSettings IntelA = AmdOrIntel with
    {
        FlashAttentionOffOutsideSetup = true,
        RollingPreparation = true,
    };

    /// <summary>
    /// Any class not listed, including None, falls through to the processor rules, so an unknown
    /// adaptor never gets card-side rules.
    /// </summary>
    internal static CardClassSettings For(CardClass cardClass) => cardClass switch
    {
        CardClass.IntelA => IntelA,
        CardClass.Amd or CardClass.IntelBPlus => AmdOrIntel,
        CardClass.Nvidia => Cuda,
        _ => Processor,
    };

    /// <summary>
    /// The rules for the card on the vendor-backend path: AMD and Intel classes
    /// get their own rules, any other class gets the AMD/Intel family's.
    /// </summary>
    internal static CardClassSettings ForVendorPath(CardClass cardClass)
        => cardClass is CardClass.Amd or CardClass.IntelA
            or CardClass.IntelBPlus
                ? For(cardClass) : AmdOrIntel;

    /// <summary>
    /// The rules of the whole process: the vendor card's rules on the
    /// vendor-backend path, the processor's rules off it.
    /// </summary>
    internal static CardClassSettings ForAnyMachine(bool vendorPath, CardClass vendorCard)
        => vendorPath ? ForVendorPath(vendorCard) : Processor;
}
