namespace ZaldaRen.ScannerHost.Twain.Native;

#pragma warning disable CA1515
/// <summary>
/// The TWAIN specification's capability codes, named once.
/// </summary>
/// <remarks>
/// Keep these and the codes below numerically identical to the specification's
/// headers; everything else reads them by name.
/// </remarks>
public static class Cap
{
    /// <summary>How many images a scan will offer.</summary>
    public const ushort XferCount = 0x0001;
    /// <summary>Compression applied on the wire.</summary>
    public const ushort Compression = 0x0100;
    /// <summary>Monochrome, grayscale or color.</summary>
    public const ushort PixelType = 0x0101;
    /// <summary>Measurement unit for frames and offsets.</summary>
    public const ushort Units = 0x0102;
    /// <summary>Native, file or memory transfer.</summary>
    public const ushort XferMech = 0x0103;
    /// <summary><c>TRUE</c> while the ADF is switched on.</summary>
    public const ushort FeederEnabled = 0x1002;
    /// <summary><c>TRUE</c> while paper sits in the feeder.</summary>
    public const ushort FeederLoaded = 0x1003;
    /// <summary>Feed pages from the ADF without prompting for each one.</summary>
    public const ushort AutoFeed = 0x1007;
    /// <summary>Show the driver's own progress window.</summary>
    public const ushort Indicators = 0x100b;
    /// <summary>The driver can tell when a page is actually in the feeder.</summary>
    public const ushort PaperDetectable = 0x100d;
    /// <summary>The driver draws its own user interface.</summary>
    public const ushort UiControllable = 0x100e;
    /// <summary>Whether the device is powered and connected.</summary>
    public const ushort DeviceOnline = 0x100f;
    /// <summary>Automatic scanning with no operator present.</summary>
    public const ushort AutoScan = 0x1010;
    /// <summary><c>TRUE</c> when the unit can scan both sides.</summary>
    public const ushort Duplex = 0x1012;
    /// <summary>Scan both sides of every sheet.</summary>
    public const ushort DuplexEnabled = 0x1013;
    /// <summary>Which extended image properties the driver will return.</summary>
    public const ushort ExtImageInfo = 0x112f;
    /// <summary>Drop blank pages from a feeder run.</summary>
    public const ushort AutoDiscardBlankPages = 0x1134;
    /// <summary>Horizontal resolution, dots per inch.</summary>
    public const ushort XResolution = 0x1118;
    /// <summary>Vertical resolution, dots per inch.</summary>
    public const ushort YResolution = 0x1119;
    /// <summary>Bits per sample.</summary>
    public const ushort BitDepth = 0x112b;
}

/// <summary>Condition codes the driver may return.</summary>
public static class Cc
{
    /// <summary>Operation succeeded.</summary>
    public const ushort Success = 0x0000;
    /// <summary>Unspecified failure with no better code available.</summary>
    public const ushort Bummer = 0x0001;
    /// <summary>Not enough memory for the operation.</summary>
    public const ushort LowMemory = 0x0002;
    /// <summary>The data source is unavailable or busy serving someone else.</summary>
    public const ushort NoDs = 0x0003;
    /// <summary>The source has no connection slots left.</summary>
    public const ushort MaxConnections = 0x0004;
    /// <summary>An unexpected internal fault in the data source.</summary>
    public const ushort OperationError = 0x0005;
    /// <summary>The capability is not recognised.</summary>
    public const ushort BadCap = 0x0006;
    /// <summary>Value out of the capability's supported range.</summary>
    public const ushort BadValue = 0x000a;
    /// <summary>Messages arrived in the wrong order.</summary>
    public const ushort SeqError = 0x000b;
    /// <summary>The capability is not supported by the data source.</summary>
    public const ushort CapUnsupported = 0x000d;
    /// <summary>Access was denied.</summary>
    public const ushort Denied = 0x0010;
    /// <summary>Paper jammed in the feeder.</summary>
    public const ushort PaperJam = 0x0014;
    /// <summary>Two pages fed at once from a paper-detectable feeder.</summary>
    public const ushort PaperDoubleFeed = 0x0015;
    /// <summary>The device is no longer answering the host.</summary>
    public const ushort CheckDeviceOnline = 0x0017;
    /// <summary>A cover or door is open.</summary>
    public const ushort Interlock = 0x0018;
    /// <summary>A page corner is dog-eared or torn off.</summary>
    public const ushort DamagedCorner = 0x0019;
    /// <summary>The optic path lost focus mid-page.</summary>
    public const ushort FocusError = 0x001a;
    /// <summary>Page too light to read.</summary>
    public const ushort DocTooLight = 0x001b;
    /// <summary>Page too dark to read.</summary>
    public const ushort DocTooDark = 0x001c;
    /// <summary>No paper in the feeder.</summary>
    public const ushort NoMedia = 0x001d;
}

/// <summary>Data argument types the driver names in its commands.</summary>
internal static class Dat
{
    /// <summary>No data item at all.</summary>
    public const ushort Null = 0x0000;
    /// <summary>A <c>TW_CAPABILITY</c> container.</summary>
    public const ushort Capability = 0x0001;
    /// <summary>Parameter block for an event command.</summary>
    public const ushort Event = 0x0002;
    /// <summary>A <c>TW_IDENTITY</c> naming applications and sources.</summary>
    public const ushort Identity = 0x0003;
    /// <summary>The host application's own window handle.</summary>
    public const ushort Parent = 0x0004;
    /// <summary>Remaining and completed image counts.</summary>
    public const ushort PendingXfers = 0x0005;
    /// <summary>Buffer sizing negotiated for memory transfers.</summary>
    public const ushort SetupMemXfer = 0x0006;
    /// <summary>A <c>TW_STATUS</c> from the last refused operation.</summary>
    public const ushort Status = 0x0008;
    /// <summary>Show or hide the driver's user interface.</summary>
    public const ushort UserInterface = 0x0009;

    /// <summary>The source manager's memory-management entry points.</summary>
    public const ushort EntryPoint = 0x0403;

    /// <summary>Metadata about the next available image.</summary>
    public const ushort ImageInfo = 0x0101;

    /// <summary>Extended metadata about the transferred image.</summary>
    public const ushort ExtImageInfo = 0x010b;

    /// <summary>One band of a memory transfer.</summary>
    public const ushort ImageMemXfer = 0x0103;

    /// <summary>The whole image as a single <c>DIB</c>.</summary>
    public const ushort ImageNativeXfer = 0x0104;
}

/// <summary>Destination groups a call is addressed to.</summary>
internal static class Dg
{
    /// <summary>Capabilities, identities and session control.</summary>
    public const uint Control = 0x0001;

    /// <summary>Image transfer operations.</summary>
    public const uint Image = 0x0002;
}

/// <summary>Message codes the driver understands.</summary>
internal static class Msg
{
    /// <summary>Read the current value.</summary>
    public const ushort Get = 0x0001;

    /// <summary>Read the value a capability will apply now, given the others.</summary>
    public const ushort GetCurrent = 0x0002;

    /// <summary>Set a capability's value; the driver may coerce what it cannot honour.</summary>
    public const ushort Set = 0x0006;

    /// <summary>First of a list's items.</summary>
    public const ushort GetFirst = 0x0004;

    /// <summary>Next item after <see cref="GetFirst"/>.</summary>
    public const ushort GetNext = 0x0005;

    /// <summary>Restore a capability to its power-up value.</summary>
    public const ushort Reset = 0x0007;

    /// <summary>A page is ready to transfer.</summary>
    public const ushort XferReady = 0x0101;

    /// <summary>The source wants to be released.</summary>
    public const ushort CloseDsReq = 0x0102;

    /// <summary>The source has released itself.</summary>
    public const ushort CloseDsOk = 0x0103;

    /// <summary>The device raised a hardware event.</summary>
    public const ushort DeviceEvent = 0x0104;

    /// <summary>Open the gateway.</summary>
    public const ushort OpenDsm = 0x0301;

    /// <summary>Close the gateway.</summary>
    public const ushort CloseDsm = 0x0302;

    /// <summary>Open a data source.</summary>
    public const ushort OpenDs = 0x0401;

    /// <summary>Release a data source.</summary>
    public const ushort CloseDs = 0x0402;

    /// <summary>Hide the driver UI.</summary>
    public const ushort DisableDs = 0x0501;

    /// <summary>Show the driver UI.</summary>
    public const ushort EnableDs = 0x0502;

    /// <summary>Pass a native Windows message to the source.</summary>
    public const ushort ProcessEvent = 0x0601;

    /// <summary>End the current transfer.</summary>
    public const ushort EndXfer = 0x0701;

    /// <summary>Stop feeding pages.</summary>
    public const ushort StopFeeder = 0x0702;
}
/// <summary>The language an identity is written in (TWLG_).</summary>
internal static class TwLanguage
{
    public const ushort EnglishUsa = 13;
}

/// <summary>The country an identity is written for (TWCY_).</summary>
internal static class TwCountry
{
    public const ushort UnitedStates = 1;
}
#pragma warning restore CA1515
