using System.Security.AccessControl;

namespace ZaldaRen.Service;

/// <summary>
/// The permissions on DataRoot and the folders beneath it.
///
/// The service, the local administrators and the system account have full
/// control throughout.
///
/// Each participating computer may:
///
///   - pass through DataRoot and the coordinator folder;
///   - read the files directly inside the coordinator folder;
///   - read the work, backup copy and break sheet folders;
///   - create folders in the client inbox, and keep control of what it
///     creates there.
///
/// The state, updates and credentials folders are for the owners alone.
/// </summary>
static partial class DataRootAccess;
