using System.ComponentModel;
using System.Diagnostics;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Whether the process that a claim names is still running. A claim row that names a dead
/// process is a lock that a crashed run left behind.
///
/// A pid alone does not identify a run, because Windows reuses pids. Each claim therefore
/// records the process's start tick as well, and every check compares the pid and the start
/// tick together.
/// </summary>
internal static class OwnerProcessLiveness
{
    // ERROR_ACCESS_DENIED from the host's process query.
    private const int ErrorAccessDenied = 5;

    // The session that Windows services run in.
    private const int ServicesSessionId = 0;

    /// <summary>
    /// How far a claim's start may fall before the host's computed boot time and still not
    /// count as older than the boot.
    /// </summary>
    internal static readonly long BootMarginTicks = TimeSpan.FromMinutes(2).Ticks;

    // The session of this process, read once.
    private static readonly int CurrentSessionId = ReadCurrentSessionId();

    internal enum Answer
    {
        Gone,
        Running,
        AccessDenied,
        Unknown,
    }

    internal readonly record struct Reading(Answer Answer, long StartedUtcTicks = 0, int? SessionId = null);

    internal readonly record struct Verdict(bool Alive, bool Unverifiable);

    /// <summary>
    /// The liveness rule applied to a reading and nothing else. The method reads no clock, no
    /// process and no session, so a test can drive it with any reading.
    /// </summary>
    internal static Verdict Decide(Reading reading, long startedAtUtcTicks, long bootUtcTicks, int currentSessionId) =>
        reading.Answer switch
        {
            // The pid names no process, or the process has exited.
            Answer.Gone => new(Alive: false, Unverifiable: false),

            // The process counts as the claim's run only when its start tick equals the one the
            // claim recorded.
            Answer.Running => new(reading.StartedUtcTicks == startedAtUtcTicks, false),

            // A denied process in the services session is not the claim's run when this host
            // runs in another session. Nor is it the run when the claim started before the
            // host's last boot. Every other denial counts as alive, but it cannot be verified.
            Answer.AccessDenied when reading.SessionId == ServicesSessionId
                && currentSessionId != ServicesSessionId => new(false, false),
            Answer.AccessDenied when startedAtUtcTicks < bootUtcTicks - BootMarginTicks => new(false, false),
            Answer.AccessDenied => new(true, true),

            // The host gave no answer either way.
            _ => new(true, true),
        };

    /// <summary>
    /// The session of the current process. The value is 0 when the session cannot be read.
    /// </summary>
    private static int ReadCurrentSessionId()
    {
        try
        {
            using var own = Process.GetCurrentProcess();
            return own.SessionId;
        }
        catch
        {
            // Zero is the services session, so an unread session makes a denied process in session
            // 0 fall through to the boot check.
            return 0;
        }
    }

    /// <summary>
    /// Whether the claim's process is still running. A verdict that cannot be verified is
    /// logged against the claim.
    /// </summary>
    internal static bool IsAlive(int processId, long startedAtUtcTicks, string claim)
    {
        var reading = Read(processId);
        var verdict = Decide(reading, startedAtUtcTicks, BootUtcTicks(), CurrentSessionId);
        if (verdict.Unverifiable)
        {
            // An unknown reading is logged as a failed query, and only an access denial is logged
            // as access-denied.
            EngineFailureLog.OwnerClaimUnverifiable(
                claim,
                reading.Answer == Answer.AccessDenied ? "access-denied" : "query-failed");
        }

        return verdict.Alive;
    }

    internal static Reading Read(int processId)
    {
        try
        {
            using var proc = Process.GetProcessById(processId);
            try
            {
                return proc.HasExited
                    ? new(Answer.Gone)
                    : new(Answer.Running, proc.StartTime.ToUniversalTime().Ticks);
            }
            catch (Win32Exception denied) when (denied.NativeErrorCode == ErrorAccessDenied)
            {
                int? session = null;
                try
                {
                    // The session is read so that Decide can rule out a services-session process.
                    session = proc.SessionId;
                }
                catch
                {
                    // The process may have exited in the meantime; the session stays unknown.
                }

                return new(Answer.AccessDenied, 0, session);
            }
        }
        catch (ArgumentException)
        {
            // GetProcessById throws this when no process has the pid.
            return new(Answer.Gone);
        }
        catch (InvalidOperationException)
        {
            // This is thrown when the process exits between lookup and query.
            return new(Answer.Gone);
        }
        catch
        {
            // Any other failure of the query.
            return new(Answer.Unknown);
        }
    }

    /// <summary>
    /// The host's boot time, worked out from the current UTC time less the system's uptime.
    /// </summary>
    internal static long BootUtcTicks() =>
        DateTime.UtcNow.Ticks - Environment.TickCount64 * TimeSpan.TicksPerMillisecond;
}
