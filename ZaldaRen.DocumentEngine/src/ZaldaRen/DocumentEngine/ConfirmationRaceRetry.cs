namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Retries a confirmation whose job or batch was changed by a background write while it was being
/// proved. Up to three attempts.
/// </summary>
internal static class ConfirmationRaceRetry
{
    internal const string Message = "The job or batch changed while its document confirmations were being proved";

    internal static T Retrying<T>(Func<T> save)
    {
        ArgumentNullException.ThrowIfNull(save);
        // Attempts are numbered from 1; the filter lets the third failure propagate to the caller.
        var attempt = 1;
        while (true)
        {
            try
            {
                return save();
            }
            catch (InvalidOperationException ex) when (attempt < 3 && ex.Message.StartsWith(Message, StringComparison.Ordinal))
            {
                // Only a message starting with the race text is retried; any other
                // InvalidOperationException passes straight through.
                EngineLog.Write(new($"A confirmation raced a background write; proving it again (attempt {attempt + 1})."));
                attempt++;
            }
        }
    }
}
