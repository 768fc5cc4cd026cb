namespace ZaldaRen.Service;
/// <summary>What a first machine service start did about the data directory.</summary>
internal sealed record AdoptionResult(string State, string? From, string? To, string? Mode, string Message)
{
    /// <summary>
    /// Shared result for a start that brought nothing in: State is "none", and From, To and Mode
    /// are always null.
    /// </summary>
    internal static readonly AdoptionResult None = new("none", null, null, null, "No existing data was brought in.");
}
/// <summary>
/// An adoption that was refused; the message says why.
/// </summary>
internal sealed class AdoptionRefusedException(string message) : Exception(message);
/// <summary>
/// Machine is a get-only expression-bodied property, so every read builds new SecurityIdentifier
/// objects and a new list instead of returning a cached instance.
/// </summary>
internal sealed record AdoptionAccounts(System.Security.Principal.SecurityIdentifier Owner, IReadOnlyList<System.Security.Principal.SecurityIdentifier> Administrators)
{
    /// <summary>
    /// The machine directory's accounts: Administrators as owner, with Administrators and
    /// LocalSystem as administrators.
    /// </summary>
    internal static AdoptionAccounts Machine => new(
        new System.Security.Principal.SecurityIdentifier("S-1-5-32-544"),
        [new System.Security.Principal.SecurityIdentifier("S-1-5-32-544"), new System.Security.Principal.SecurityIdentifier("S-1-5-18")]);
}
