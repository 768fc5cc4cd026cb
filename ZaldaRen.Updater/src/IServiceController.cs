namespace ZaldaRen.Updater;

/// <summary>The product service as the updater controls it.</summary>
internal interface IServiceController
{
    bool IsInstalled { get; }

    bool IsRunning { get; }

    void Stop(TimeSpan timeout);

    void Start();

    /// <summary>What the running service answers, or null when it does not.</summary>
    CoordinatorAnswer? Answering(string dataRoot);

    /// <summary>
    /// Apply calls this only after the new version answered healthy.
    /// </summary>
    void RecordVersion(string version);
}
