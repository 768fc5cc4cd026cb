namespace ZaldaRen.DocumentEngine;

/// <summary>
/// What one night's confirmation recovery amounted to: of the slips a media move
/// had sealed as unconfirmed, how many needed nothing, how many carried proof and
/// were confirmed, and how many were swept aside for want of it.
/// </summary>
public sealed record MovedConfirmationRecovery(int Sealed, int AlreadyConfirmed, int Verified, int Recovered, int NotVerified);
