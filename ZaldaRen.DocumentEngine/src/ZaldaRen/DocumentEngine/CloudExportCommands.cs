using System.Text.Json;

using ZaldaRen.CloudExport.Delivery;
using ZaldaRen.CloudExport.Desktop;
using ZaldaRen.CloudExport.Storage;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The engine's part of the desktop's cloud sending user interface (Feature 17.5).
///
/// The engine owns the one cloud-export service (and so one background driver)
/// for its data folder. The desktop reaches it through these commands over the
/// engine's pipe and never holds a token.
/// </summary>
internal static class CloudExportCommands
{
    /// <summary>
    /// Every command this part answers starts with this, so the engine's command
    /// switches hand the whole range to one place.
    /// </summary>
    public const string Prefix = "cloud-export-";

    /// <summary>
    /// The service for a data folder, and the commands to reach it - or, when the
    /// service cannot start, commands that say why (Feature 19.25).
    ///
    /// The cause is logged and marked against the component's health, and the
    /// engine goes on without the service.
    /// </summary>
    /// <remarks>
    /// <paramref name="recordJobs"/> is how the engine keeps a readable record of
    /// every job whose export store it opens. A dry run leaves its list untouched.
    /// </remarks>
    public static (CloudExportService? Service, ICloudExportCommands Commands) Open(
        DocumentStore store, string dataRoot, bool recordJobs = true)
    {
        CloudExportService service;
        try
        {
            service = Create(store, dataRoot);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            var cause = CauseOf(ex);
            EngineLog.Write((EngineLogLine)$"Cloud export: could not start ({EngineLogTerm.Word(ex.GetType().Name)}, {EngineLogTerm.Word(cause)}); the engine runs without it.");
            ComponentHealth.MarkNotWorking("cloud-export", cause);
            // The unavailable commands still get the recorded job list, so the desktop can show
            // which jobs had exports even while the service is down.
            return (null, new UnavailableCloudExportCommands(cause, CloudExportJobList.Read(dataRoot)));
        }
        // A dry run passes false here, so opening the store leaves the job list as it was.
        if (recordJobs)
        {
            CloudExportJobList.Record(dataRoot, service);
        }
        return (service, new DesktopCloudExportCommands(service, dataRoot));
    }

    /// <summary>
    /// A short, stable name for why the service could not start: a file from a
    /// newer version, a folder the engine's account cannot write, or anything else
    /// (Feature 19.25).
    /// </summary>
    internal static string CauseOf(Exception ex) => ex switch
    {
        // A fact of the files: another version's.
        InvalidDataException => "newer-version",
        // The folder is there but the engine's account cannot use it.
        UnauthorizedAccessException or IOException => "data-root-unwritable",
        _ => "damaged"
    };

    /// <summary>
    /// The real service: the foundation's database, the Dpapi token store, the
    /// providers and the engine's own document source.
    /// </summary>
    public static CloudExportService Create(DocumentStore store, string dataRoot)
    {
        var time = TimeProvider.System;
        var client = new HttpClient(new SocketsHttpHandler
        {
            // The foundation rejects redirects anyway; declining them here keeps the
            // refusal from depending on every call site's check.
            AllowAutoRedirect = false,
            UseProxy = true
        })
        {
            // Two minutes bounds any single provider call; the three-minute command budget in
            // HandleAsync can still cut a longer sequence of calls short.
            Timeout = TimeSpan.FromMinutes(2)
        };
        // A key the desktop's window could not hand over is no one's to keep.
        var intake = new ApiKeyIntake(dataRoot);
        // Keys handed over more than an hour ago and never claimed are swept before the service
        // starts using the intake.
        intake.Sweep(TimeSpan.FromHours(1));
        return new CloudExportService(
            new CloudExportStore(Path.Combine(dataRoot, "cloud-exports.db")),
            new DpapiCloudTokenStore(dataRoot),
            new CloudProviders(client, Endpoints(), time),
            new OAuthClient(client, time),
            // The engine's own database gives every job's document, test results,
            // destinations and attempts (Features 17.5/17.7/17.14/17.15).
            new EngineCloudExportSource(store),
            time,
            // A provider's trouble is a word the engine's own log vocabulary admits,
            // so what it says agrees with every other line (Feature 19.25).
            code => EngineLog.Write((EngineLogLine)$"Cloud export: {EngineLogTerm.Word(code)}."),
            intake);
    }

    /// <summary>
    /// The test may redirect the sites to a local server through an environment
    /// variable. Accepting only a loopback address keeps leaked test state from
    /// pointing an installed engine at another host.
    /// </summary>
    private static CloudEndpoints Endpoints()
    {
        const string variable = "ZALDAREN_CLOUD_EXPORT_TEST_ORIGIN";
        // Only plain http to a literal loopback IP passes; a host name such as "localhost" fails
        // the address parse and falls back to production.
        if (Uri.TryCreate(Environment.GetEnvironmentVariable(variable), UriKind.Absolute, out var origin)
            && origin.Scheme == Uri.UriSchemeHttp
            && System.Net.IPAddress.TryParse(origin.Host, out var address)
            && System.Net.IPAddress.IsLoopback(address))
        {
            var local = origin.GetLeftPart(UriPartial.Authority);
            return new CloudEndpoints(local, local, local, local, local, local, local, local, local);
        }
        return CloudEndpoints.Production;
    }

    public static async Task<object?> HandleAsync(CloudExportService service, EngineRequest request)
    {
        // A missing or JSON-null payload yields no request; the next line then substitutes one
        // with every field null, so each case reports its own "required" message instead of
        // failing on a null input.
        var input = request.CloudExport is { ValueKind: not JsonValueKind.Null } element
            ? JsonSerializer.Deserialize<CloudExportRequest>(element, RequestJson)
            : null;
        input ??= new CloudExportRequest(null, null, null, null, null, null, null, null);
        // A sweep the provider does not answer cannot hold the engine's worker forever.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        // Only commands that start with Prefix are routed here, so slicing off its length leaves
        // the bare name, e.g. "cloud-export-browse" becomes "browse".
        switch (request.Command[Prefix.Length..])
        {
            case "providers":
                return new { providers = service.Providers(), accounts = service.Accounts(), signInHosts = service.SignInHosts };
            case "sign-in":          return service.StartSignIn(Required(input.Kind, "provider"));
            case "sign-in-status":   return service.SignInStatus(SignInId(input.SignInId));
            case "sign-in-cancel":   return service.CancelSignIn(SignInId(input.SignInId));
            // The account id is optional for a key connection; only when one is given must it be a
            // well-formed account id.
            case "connect-key":      return await service.ConnectKeyAsync(Required(input.Kind, "service"), CredentialReference(input.CredentialReference), input.AccountId is null ? null : AccountId(input.AccountId), cancellation.Token);
            // The place id is capped at 2048 characters before the required check, so an overlong
            // one is reported as too long rather than passed on.
            case "fields":           return await service.FieldsAsync(AccountId(input.AccountId), Required(Bounded(input.ParentId, 2048), "place"), cancellation.Token);
            // How many tokens the sign-out deleted (Feature 19.10).
            case "sign-out":         return new { forgotten = await service.SignOutAsync(AccountId(input.AccountId), cancellation.Token) };
            // Both the parent and the query may be null here, unlike in "fields" and "new-folder",
            // where a parent is required.
            case "browse":           return await service.BrowseAsync(AccountId(input.AccountId), Bounded(input.ParentId, 2048), Bounded(input.Query, 200), cancellation.Token);
            case "new-folder":       return await service.CreateFolderAsync(AccountId(input.AccountId), Required(input.ParentId, "folder"), Required(Bounded(input.FolderName, 200), "folder name"), cancellation.Token);
            case "destination":      return service.Destination(JobId(request));
            // The job id always comes from the request itself, overwriting any JobId the desktop
            // put inside the destination, so a destination can only be saved for the job named.
            case "save-destination": return service.SaveDestination((input.Destination ?? throw new InvalidDataException("The destination is required.")) with { JobId = JobId(request) });
            case "remove-destination": return Removed(service, JobId(request));
            case "test":             return await service.TestDeliveryAsync(JobId(request), cancellation.Token);
            // Each reports how many deliveries it re-queued (Features 17.9 / 17.15), so
            // a button press that re-queued nothing can say "there were none" rather
            // than looking broken.
            case "send-earlier":     return new { queued = service.SendEarlier(JobId(request)) };
            case "send-unsent":      return new { queued = service.SendUnsent(JobId(request)) };
            case "retry":            return new { queued = service.Retry(JobId(request)) };
            case "resend-unconfirmed": return new { queued = service.ResendUnconfirmed(JobId(request)) };
            case "save-route-destination": return service.SaveRouteDestination((input.Destination ?? throw new InvalidDataException("The destination is required.")) with { JobId = JobId(request) });
            case "route-destinations": return service.RouteDestinations(JobId(request)).Select(item => new { destination = item.Item1, account = item.Item2 }).ToList();
            case "delivery-paused":  return NotPaused(JobId(request));
            default:
                throw new InvalidDataException($"Unknown command: {request.Command}");
        }
    }

    /// <summary>
    /// This always answers "not paused", whatever the job.
    /// </summary>
    private static object NotPaused(string jobId) => new { paused = false, reason = (string?)null };

    private static object Removed(CloudExportService service, string jobId)
    {
        service.RemoveDestination(jobId);
        return new { removed = true };
    }

    internal static string JobId(EngineRequest request)
    {
        // The job id must be non-blank and at most 200 characters; a longer or missing one is
        // refused as a word the desktop can show rather than passed to the service.
        if (!string.IsNullOrWhiteSpace(request.JobId) && request.JobId.Length <= 200)
        {
            return request.JobId;
        }
        throw new InvalidDataException("The job is required.");
    }

    /// <summary>
    /// A request names connected services with the foundation's own ids, so a
    /// malformed one is refused here with a word the desktop can show, rather than
    /// as a failure of the engine.
    /// </summary>
    private static string AccountId(string? id)
    {
        if (!CloudIds.IsAccountId(id)) throw new InvalidDataException("Choose a signed-in account.");
        return id!;
    }

    private static string SignInId(string? id)
    {
        if (!CloudIds.IsSignInId(id)) throw new InvalidDataException("That sign-in is not known.");
        return id!;
    }

    /// <summary>
    /// The line only ever carries content-free handles.
    /// </summary>
    private static string CredentialReference(string? reference)
    {
        if (!ApiKeyIntake.IsReference(reference))
        {
            throw new InvalidDataException("The API key window did not hand over a key.");
        }
        return reference!;
    }

    /// <summary>
    /// Blank or whitespace-only values count as missing, and the message names the field, e.g. "The
    /// folder name is required."
    /// </summary>
    private static string Required(string? value, string what) =>
        !string.IsNullOrWhiteSpace(value) ? value : throw new InvalidDataException($"The {what} is required.");

    /// <summary>
    /// Null passes through unchanged, so a bound never makes a field required by itself.
    /// </summary>
    private static string? Bounded(string? value, int length) =>
        value is null || value.Length <= length ? value : throw new InvalidDataException("The request is too long.");

    private static readonly JsonSerializerOptions RequestJson = new(JsonSerializerDefaults.Web);
}
