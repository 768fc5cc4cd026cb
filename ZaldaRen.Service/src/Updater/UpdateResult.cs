namespace ZaldaRen.Updater;

/// <summary>What one stage says to the coordinator.</summary>
internal sealed record UpdateResult(UpdateOutcome Outcome, string Message);

/// <summary>Thrown when an update is refused; the message says why.</summary>
internal sealed class UpdateRefusedException(string message) : Exception(message);
