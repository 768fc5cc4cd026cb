/*
 * Declares page reservation outcomes and reviewed reprocess frame states.
 */
namespace ZaldaRen.DocumentEngine;

internal enum PageReservation
{
    AlreadyCounted,
    Reserved,
    AllowanceUsed,
    CheckinOverdue
}

internal enum ReviewedReprocessFrameState
{
    Active,
    Terminal,
    Removed,
    OutsideScope
}
