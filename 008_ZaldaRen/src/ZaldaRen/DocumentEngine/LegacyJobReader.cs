namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Stands in for the reader of an earlier ZaldaRen installation's database (its server/database
/// connection). No such database, and no driver for it, is on this machine: discovery finds no
/// connection, and opening one refuses with the reason, so the import commands answer plainly
/// instead of failing to build. Only the members the operator commands call are here.
/// </summary>
internal sealed class LegacyJobReader : IAsyncDisposable
{
    private const string NoneVisible =
        "No earlier ZaldaRen database is visible on this machine, so there is no earlier job to bring over.";

    private LegacyJobReader() { }

    /// <summary>Warnings gathered while examples were copied.</summary>
    internal IReadOnlyList<string> CopyWarnings { get; } = [];

    /// <summary>Every earlier-installation connection visible here: none on this machine.</summary>
    internal static IReadOnlyList<LegacyConnectionChoice> DiscoverConnections() => [];

    internal static Task<LegacyJobReader> OpenAsync(CancellationToken cancellationToken, string? connectionSource)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var choices = DiscoverConnections();
        if (connectionSource is not null && choices.All(choice => choice.Id != connectionSource))
            throw new InvalidOperationException("That earlier database connection is not visible on this machine.");
        throw new InvalidOperationException(NoneVisible);
    }

    internal Task<LegacyInstallation> ListAsync(CancellationToken cancellationToken) =>
        throw new InvalidOperationException(NoneVisible);

    internal Task<LegacyPreparedSetup> ReadSetupAsync(Guid sourceJobId, string importId, CancellationToken cancellationToken) =>
        throw new InvalidOperationException(NoneVisible);

    internal Task<IReadOnlyList<LegacyExample>> CopyExamplesAsync(
        Guid sourceJobId, string directory, int recentPages, CancellationToken cancellationToken) =>
        throw new InvalidOperationException(NoneVisible);

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
