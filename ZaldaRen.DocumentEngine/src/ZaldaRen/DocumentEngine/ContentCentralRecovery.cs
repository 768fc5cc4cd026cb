/*
 * Names, as closed enums, the phases of a Content Central request, the action a recovery step
 * settles on, and the outcome of a cancel attempt; this code only declares them.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>Exhaustive Content Central phases.</summary>
internal enum ContentCentralRequestPhase
{
    None,
    Capabilities,
    Reserve,
    Recovery,
    Upload,
    Commit
}

/// <summary>Exhaustive recovery actions.</summary>
internal enum ContentCentralRecoveryAction
{
    UploadThenCommit,
    Commit,
    Wait,
    Complete,
    Failed,
    Canceled
}

/// <summary>Exhaustive cancellation result.</summary>
internal enum ContentCentralCancelOutcome
{
    Canceled,
    Failed,
    Committed
}
