namespace ZaldaRen.Service;

/// <summary>
/// A child process the service started: its id, its exit code once it has exited, a line sent to
/// it, and ending it.
/// </summary>
internal interface IChild : IDisposable
{
    /// <summary>
    /// The process id of the child.
    /// </summary>
    int Id { get; }
    /// <summary>
    /// Completes with the exit code once the child has exited.
    /// </summary>
    Task<int> Exited { get; }
    void SendLine(string line);
    /// <summary>
    /// Ends the child without waiting for it to exit on its own.
    /// </summary>
    void Terminate();
}

/// <summary>
/// Looking at and restarting the machine's support service.
/// </summary>
internal interface ISupportServiceControl
{
    /// <summary>
    /// The support service's current state.
    /// </summary>
    string State();

    /// <summary>
    /// Restarts the support service, waiting up to the given time for each step. False when it
    /// does not come back in time.
    /// </summary>
    bool Restart(TimeSpan each);
}

/// <summary>
/// Installing the support service.
/// </summary>
internal interface ISupportServiceInstaller
{
    /// <summary>
    /// Installs the support service for the given executable and handoff file, waiting up to the
    /// given time. Returns the exit status.
    /// </summary>
    int Install(string executable, string handoffFile, TimeSpan wait);
}
