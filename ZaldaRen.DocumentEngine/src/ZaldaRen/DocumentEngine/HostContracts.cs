/*
 * Declares host-supplied services: a job's filing use, a release ledger working inside the
 * caller's SQLite transaction, a process exit code, and a stoppable database snapshot.
 */
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

public interface IFilingUse
{
    JobFilingUse FilingUseOf(JobDefinition job);
}

public interface IReleaseLedger
{
    ProcessResult KeepReleased(SqliteTransaction transaction, string jobId, ProcessResult settled);
}

internal interface IProcessExitFailure
{
    int ExitCode { get; }
}

internal interface ISupportDatabaseSnapshot
{
    Task<object> RunAsync(string dataRoot, string target);

    bool Stop();

    void StopForShutdown();
}
