namespace ZaldaRen.ScannerHost.Twain.Session;

/// The TW_STATUS pair of a TWAIN reply: result code and condition code.
public readonly record struct TwainReply(ushort Rc, ushort Cc = 0)
{
    public static TwainReply Success { get; } = new(0);

    /// <summary>
    /// Result codes 0 and 2 both count as success; the Success instance carries 0.
    /// </summary>
    public bool IsSuccess => Rc is 0 or 2;

    public override string ToString() => $"rc={Rc} cc={Cc}";
}
