namespace ZaldaRen.CloudExport.Storage;

/// <summary>
/// The origins of every service a session or a sign-in talks to. <see cref="Production"/> holds the
/// services' own; a test points every one of them at one server on this machine.
/// </summary>
public sealed record CloudEndpoints(
    string MicrosoftLogin,
    string MicrosoftGraph,
    string GoogleAccounts,
    string GoogleOAuth,
    string GoogleDrive,
    string DropboxWeb,
    string DropboxApi,
    string DropboxContent,
    string NucleusOne)
{
    public static readonly CloudEndpoints Production = new(
        "https://login.microsoftonline.com",
        "https://graph.microsoft.com",
        "https://accounts.google.com",
        "https://oauth2.googleapis.com",
        "https://www.googleapis.com",
        "https://www.dropbox.com",
        "https://api.dropboxapi.com",
        "https://content.dropboxapi.com",
        "https://client-api.nucleus.one");

    /// <summary>The hosts a browser is sent to for a sign-in.</summary>
    public IReadOnlyList<string> SignInHosts =>
        new[] { MicrosoftLogin, GoogleAccounts, DropboxWeb }.Select(o => new Uri(o).Authority).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}
