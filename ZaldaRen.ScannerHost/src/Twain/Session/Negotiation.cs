using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldaRen.ScannerHost.Twain.Session;

/// <summary>
/// The scan's settings, negotiated as a set on the open DSM session. Each
/// setter reports what was actually obtained, because a source may keep a
/// setting of its own.
/// </summary>
public static class Negotiation
{
    /// <summary>
    /// The largest a native-mode image may be on a 32-bit driver: above 2^26
    /// bytes the transfer goes through memory instead.
    /// </summary>
    public const long NativeLimit32 = 67108864;

    // Capabilities (TWAIN.h).
    private const ushort CapXferCount = 0x0001;
    private const ushort IcapCompression = 0x0100;
    private const ushort IcapPixelType = 0x0101;
    private const ushort IcapUnits = 0x0102;
    private const ushort IcapXferMech = 0x0103;
    private const ushort CapFeederEnabled = 0x1002;
    private const ushort CapFeederLoaded = 0x1003;
    private const ushort CapAutoFeed = 0x1007;
    private const ushort CapIndicators = 0x100B;
    private const ushort CapPaperDetectable = 0x100D;
    private const ushort CapUiControllable = 0x100E;
    private const ushort CapAutoScan = 0x1010;
    private const ushort CapDuplex = 0x1012;
    private const ushort CapDuplexEnabled = 0x1013;
    private const ushort IcapXResolution = 0x1118;
    private const ushort IcapYResolution = 0x1119;
    private const ushort IcapBitDepth = 0x112B;
    private const ushort IcapExtImageInfo = 0x112F;
    private const ushort IcapAutoDiscardBlankPages = 0x1134;

    // Item types (TWTY_*).
    private const ushort TypeInt16 = 1;
    private const ushort TypeInt32 = 2;
    private const ushort TypeUInt16 = 4;
    private const ushort TypeBool = 6;
    private const ushort TypeFix32 = 7;

    /// <summary>
    /// Negotiates the session to <paramref name="job"/>'s settings and reports
    /// what was obtained.
    /// </summary>
    public static AppliedSettings Apply(IDsm dsm, ScanJob job, bool is32Bit, Action<string> note)
    {
        // The driver's progress indicators stay off.
        TrySet(dsm, CapIndicators, TypeBool, 0, note);
        // The mechanism is set before resolution and pixel type, so its estimate uses the asked
        // dpi and the asked or current pixel type; a kept setting is checked again below.
        var mechanism = SetMechanism(dsm,
            job.Mechanism ?? ChooseMechanism(job.Dpi, job.Pixel ?? CurrentPixel(dsm), is32Bit),
            note);
        TrySet(dsm, IcapUnits, TypeUInt16, 0, note); // TWUN_INCHES
        var pixel = SetPixel(dsm, job.Pixel, note);
        var dpi = SetResolution(dsm, job.Dpi, note);
        var feeder = SetFeeder(dsm, job.Feeder, note);
        // Duplex is only asked for with the feeder engaged; on the flatbed it is asked off.
        var duplex = SetDuplex(dsm, feeder && job.Duplex, note);
        // Null means the source reports no blank-page setting at all, not that pages are
        // discarded.
        var blank = KeepBlankPages(dsm, note);
        // Extended image information tells the sides of a sheet apart; most
        // sources don't keep it, and a refusal is quiet.
        var sides = TrySet(dsm, IcapExtImageInfo, TypeBool, 1, note)
            && Current(dsm, IcapExtImageInfo) is not (null or 0);

        // Every page the feeder holds, or a single page from the flatbed.
        TrySet(dsm, CapXferCount, TypeInt16, feeder ? -1 : 1, note);

        // The resolution and pixel type the source kept may make the page too
        // big for the native transfer chosen beforehand.
        if (job.Mechanism is null && mechanism == TransferMechanism.Native
            && ChooseMechanism(dpi, pixel, is32Bit) == TransferMechanism.Memory)
        {
            // SetMechanism may still fall back to native where memory is refused, so the note
            // reports what was obtained.
            mechanism = SetMechanism(dsm, TransferMechanism.Memory, note);
            note($"pages at {dpi} dpi {pixel} are too big for a native transfer here; mechanism {mechanism}");
        }

        // UiControllable is true when the source cannot be asked, since null is not 0.
        return new AppliedSettings(dpi, pixel, feeder, duplex, mechanism)
        {
            PaperLoaded = feeder ? PaperLoaded(dsm) : null,
            UiControllable = Current(dsm, CapUiControllable) is not 0,
            BlankPagesKept = blank,
            PageSides = sides,
        };
    }

    /// <summary>
    /// Whether the source is set to scan both sides of a sheet right now
    /// (CAP_DUPLEXENABLED), or null where it cannot be asked.
    /// </summary>
    public static bool? CurrentDuplex(IDsm dsm)
    {
        // Sources without duplex hardware report null, not false, so callers can tell "can't" from
        // "off".
        if (Current(dsm, CapDuplex) is null or 0)
            return null;
        return Current(dsm, CapDuplexEnabled) is { } enabled ? enabled != 0 : null;
    }

    /// <summary>
    /// Asks the source not to discard pages it considers blank, and reports what
    /// was obtained (null where the source offers nothing to say).
    /// </summary>
    private static bool? KeepBlankPages(IDsm dsm, Action<string> note)
    {
        // A source with no current value is left untouched rather than set blind.
        if (Current(dsm, IcapAutoDiscardBlankPages) is not { } before)
            return null;
        TrySet(dsm, IcapAutoDiscardBlankPages, TypeInt32, -2, note); // TWBP_DISABLE
        // A failed read after the set falls back on the value before it, so a refusal reads as the
        // old setting.
        var setting = Current(dsm, IcapAutoDiscardBlankPages) ?? before;
        var kept = setting == -2;
        note(kept
            ? "blank pages: the driver keeps every page"
            : $"blank pages: the driver kept its own setting ({setting})");
        return kept;
    }

    // ---- the pieces -------------------------------------------------------

    /// <summary>
    /// The transfer mechanism for a capture's settings.
    /// </summary>
    /// <remarks>
    /// The estimate is the uncompressed size of a legal page; a 32-bit driver
    /// gets memory mode above <see cref="NativeLimit32"/>.
    /// </remarks>
    public static TransferMechanism ChooseMechanism(int dpi, PixelKind pixel, bool is32Bit)
    {
        // Any kind other than RGB or gray counts as one bit per pixel.
        var bytesPerPixel = pixel == PixelKind.Rgb ? 3 : pixel == PixelKind.Gray ? 1 : 0.125;
        // A legal page is 8.5 by 14 inches; at 300 dpi RGB that is 2550 * 4200 * 3 = 32,130,000
        // bytes, under the limit, while 600 dpi RGB gives 128,520,000 and goes to memory.
        var estimated = 8.5 * dpi * 14 * dpi * bytesPerPixel;
        // A 64-bit driver always gets native, whatever the size.
        return is32Bit && estimated > NativeLimit32 ? TransferMechanism.Memory : TransferMechanism.Native;
    }

    /// <summary>
    /// The resolution closest to <paramref name="wanted"/> that the source
    /// offers; between two equally close ones, the higher.
    /// </summary>
    public static int NearestResolution(CapReading? offered, int wanted)
    {
        // With nothing offered the wanted value is passed through unchanged.
        if (offered is null || (!offered.IsRange && offered.Items.Count == 0))
            return wanted;
        if (offered.IsRange)
            return (int)Math.Round(Math.Min(Math.Max(wanted, offered.Min!.Value), offered.Max!.Value));
        // Non-positive items are ignored; if none remain the wanted value is returned.
        return (int)Math.Round(offered.Items
            .Where(v => v > 0)
            .OrderBy(v => Math.Abs(v - wanted))
            .ThenByDescending(v => v)
            .DefaultIfEmpty(wanted)
            .First());
    }

    /// <summary>
    /// The offered pixel type for <paramref name="wanted"/>: exact where the
    /// source offers it, otherwise the deepest the source offers, and left
    /// alone where it offers nothing.
    /// </summary>
    public static PixelKind ClosestPixel(IReadOnlyList<PixelKind> offered, PixelKind wanted)
    {
        // An empty list means the source said nothing, so the wish stands.
        if (offered.Count == 0 || offered.Contains(wanted))
            return wanted;
        // The deepest kind is the highest enum value, so PixelKind's order must stay black-white,
        // gray, RGB.
        return offered.Max();
    }

    /// <summary>The pixel kinds a negotiable (enumeration) capability offers.</summary>
    public static IReadOnlyList<PixelKind> Pixels(CapReading? reading)
        => reading is null
            ? []
            : reading.Items.Select(v => (int)v).Where(v => v >= 0 && v <= 2)
                .Select(v => (PixelKind)v).Distinct().ToList();

    /// <summary>
    /// Set the transfer mechanism, falling back on the other one where the
    /// source refuses, and on native where it refuses both.
    /// </summary>
    private static TransferMechanism SetMechanism(IDsm dsm, TransferMechanism wanted, Action<string> note)
    {
        if (TrySetMechanism(dsm, wanted, note))
            return wanted;
        var other = wanted == TransferMechanism.Memory ? TransferMechanism.Native : TransferMechanism.Memory;
        // Native is returned even when both were refused, so the caller's mechanism may not be one
        // the source accepted.
        return TrySetMechanism(dsm, other, note) ? other : TransferMechanism.Native;
    }

    private static bool TrySetMechanism(IDsm dsm, TransferMechanism mechanism, Action<string> note)
    {
        // Compression is only touched for memory; a native transfer keeps whatever compression the
        // source has.
        var code = mechanism == TransferMechanism.Memory ? 2 : 0; // TWSX_MEMORY / TWSX_NATIVE
        if (!TrySet(dsm, IcapXferMech, TypeUInt16, code, note))
            return false;
        // Memory strips are asked for uncompressed.
        if (mechanism == TransferMechanism.Memory)
            TrySet(dsm, IcapCompression, TypeUInt16, 0, note); // TWCP_NONE
        return true;
    }

    /// <summary>
    /// An unreadable or out-of-range pixel type is taken as RGB, the largest estimate.
    /// </summary>
    private static PixelKind CurrentPixel(IDsm dsm)
        => Current(dsm, IcapPixelType) is { } pixel && pixel is >= 0 and <= 2
            ? (PixelKind)pixel
            : PixelKind.Rgb;

    /// <summary>
    /// The pixel type the session will produce, as close to what was asked as
    /// the source offers - which is what it is when nothing is asked for, and
    /// what the source keeps where it has no way to say.
    /// </summary>
    private static PixelKind SetPixel(IDsm dsm, PixelKind? asked, Action<string> note)
    {
        if (asked is not PixelKind wanted)
            return CurrentPixel(dsm);

        dsm.Get(IcapPixelType, out var offered);
        var pixel = ClosestPixel(Pixels(offered), wanted);
        TrySet(dsm, IcapPixelType, TypeUInt16, (int)pixel, note);
        // 24 bits is assumed for RGB; other depths a source may offer are not tried.
        var depth = pixel switch
        {
            PixelKind.BlackWhite => 1,
            PixelKind.Gray => 8,
            _ => 24,
        };
        var reply = dsm.Get(IcapBitDepth, out var offeredDepths);
        // The depth is set only where the source offers it and isn't already there, so a source
        // without the capability is left alone.
        if (reply.IsSuccess && offeredDepths is not null && offeredDepths.Offers(depth)
            && offeredDepths.Current != depth)
        {
            TrySet(dsm, IcapBitDepth, TypeUInt16, depth, note);
        }
        // What the page will be: what the source kept, falling back on the
        // chosen type where it can't say.
        return Current(dsm, IcapPixelType) is { } kept && kept is >= 0 and <= 2
            ? (PixelKind)kept : pixel;
    }

    private static int SetResolution(IDsm dsm, int wanted, Action<string> note)
    {
        dsm.Get(IcapXResolution, out var offered);
        var dpi = NearestResolution(offered, wanted);
        // Y follows X so both axes share one dpi; only X is read back.
        TrySet(dsm, IcapXResolution, TypeFix32, dpi, note);
        TrySet(dsm, IcapYResolution, TypeFix32, dpi, note);
        return Current(dsm, IcapXResolution) is > 0 and var kept
            ? (int)Math.Round(kept) : dpi;
    }

    /// <summary>
    /// Use the feeder? As asked, otherwise as the source is set. Returns what
    /// the source is set to.
    /// </summary>
    private static bool SetFeeder(IDsm dsm, bool? asked, Action<string> note)
    {
        var reply = dsm.Get(CapFeederEnabled, out var offered);
        // A source that cannot report the feeder capability is treated as flatbed only.
        if (!reply.IsSuccess)
            return false;
        // With nothing asked, a missing reading counts as feeder on; a current of zero as off.
        var feeder = asked ?? (offered is null || offered.Current != 0);
        if (asked is not null)
            TrySet(dsm, CapFeederEnabled, TypeBool, feeder ? 1 : 0, note);
        // The returned value is what the source reports after the set, which may differ from what
        // was asked.
        var engaged = Current(dsm, CapFeederEnabled) is { } enabled ? enabled != 0 : feeder;
        // With a feeder the source pulls sheets by itself until it is empty.
        if (engaged)
        {
            // Auto-feed and auto-scan refusals are only noted; the feeder stays engaged either
            // way.
            TrySet(dsm, CapAutoFeed, TypeBool, 1, note);
            TrySet(dsm, CapAutoScan, TypeBool, 1, note);
        }
        return engaged;
    }

    /// <summary>
    /// Both sides of a sheet where the source can scan them (CAP_DUPLEX).
    /// </summary>
    private static bool SetDuplex(IDsm dsm, bool wanted, Action<string> note)
    {
        // CAP_DUPLEX of zero means the hardware has no second side; nothing is set then.
        if (Current(dsm, CapDuplex) is null or 0)
            return false;
        TrySet(dsm, CapDuplexEnabled, TypeBool, wanted ? 1 : 0, note);
        // What the source kept; where it offers no way to ask, what was
        // asked is what it did.
        return Current(dsm, CapDuplexEnabled) is { } enabled ? enabled != 0 : wanted;
    }

    /// <summary>
    /// Whether the feeder has paper loaded right now (CAP_FEEDERLOADED),
    /// where the source can detect paper at all.
    /// </summary>
    private static bool? PaperLoaded(IDsm dsm)
    {
        // Without paper detection the loaded flag is meaningless, so null is returned instead of
        // false.
        if (Current(dsm, CapPaperDetectable) is null or 0)
            return null;
        return Current(dsm, CapFeederLoaded) is { } loaded ? loaded != 0 : null;
    }

    /// <summary>
    /// The current value of a capability, or null where the source doesn't
    /// report one.
    /// </summary>
    private static double? Current(IDsm dsm, ushort cap)
        => dsm.Get(cap, out var reading).IsSuccess && reading is not null ? reading.Current : null;

    /// <summary>
    /// Sets a capability, noting - never throwing - a refusal: negotiation
    /// continues with whatever the source offers.
    /// </summary>
    private static bool TrySet(IDsm dsm, ushort cap, ushort itemType, double value, Action<string> note)
    {
        var reply = dsm.Set(cap, itemType, value);
        if (!reply.IsSuccess)
            note($"cap 0x{cap:x4}={value} refused ({Conditions.Name(reply.Cc)})");
        return reply.IsSuccess;
    }
}
