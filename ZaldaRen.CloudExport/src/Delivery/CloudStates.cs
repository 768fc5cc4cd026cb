/*
 * String codes for an account's connection state, a delivery's progress and a sign-in attempt,
 * plus the text shown after an interrupted filing.
 */
namespace ZaldaRen.CloudExport.Delivery;


public static class CloudAccountStates
{
    public const string Connected = "connected";
    public const string Reconnect = "reconnect";
}


public static class CloudDeliveryStates
{
    public const string Waiting = "waiting";
    public const string Sending = "sending";
    public const string Sent = "sent";
    public const string Failed = "failed";
    public const string Unconfirmed = "unconfirmed";

    /// <summary>
    /// After such a close, arrival cannot be known, so the person checks the destination first,
    /// since sending again blindly could file two copies.
    /// </summary>
    public const string ClosedWhileFiling =
        "ZaldaRen closed while this document was being added, so it cannot tell whether it arrived. Look for it there before sending it again.";
}


public static class CloudSignInStates
{
    public const string Waiting = "waiting";
    public const string Connected = "connected";
    public const string Failed = "failed";
    public const string Canceled = "canceled";
}
