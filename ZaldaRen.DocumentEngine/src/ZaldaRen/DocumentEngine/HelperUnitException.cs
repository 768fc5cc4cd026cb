namespace ZaldaRen.DocumentEngine;

/// <summary>A helper unit that failed or that the remote machine declined.</summary>
internal sealed class HelperUnitException : Exception
{
    /// <summary>
    /// Declined and InvalidateLane are false here.
    /// </summary>
    internal HelperUnitException(string message, Exception? inner = null) : base(message, inner)
    {
    }

    internal HelperUnitException(string message, bool declined) : base(message) => Declined = declined;

    /// <summary>
    /// InvalidateLane is set only through this constructor. The other two leave it false.
    /// </summary>
    internal HelperUnitException(string message, bool declined, bool invalidateLane)
        : base(message) { Declined = declined; InvalidateLane = invalidateLane; }

    /// <summary>Whether the remote machine declined the unit.</summary>
    internal bool Declined { get; }

    internal bool InvalidateLane { get; }
}
