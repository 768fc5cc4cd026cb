using ZaldaRen.CloudExport.Desktop;
using ZaldaRen.CloudExport.Egress;
using ZaldaRen.CloudExport.Pdf;
using ZaldaRen.CloudExport.Storage;
using System.Collections.Concurrent;
using System.Text;

namespace ZaldaRen.CloudExport.Delivery;

/// <summary>
/// Delivers each document the host exports to the cloud storage the person chose for its job.
/// </summary>
public sealed partial class CloudExportService : IDisposable
{
    public static readonly TimeSpan SignInWindow = TimeSpan.FromMinutes(40);
    public static readonly TimeSpan RenewMargin = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan DiscoveryOverlap = TimeSpan.FromMinutes(2);
    private const int DiscoveryPage = 100;
    private const int RecentLimit = 8;

    private readonly CloudExportStore _store;
    private readonly ICloudTokenStore _tokens;
    private readonly CloudProviders _providers;
    private readonly OAuthClient _oauth;
    private readonly ICloudExportSource _source;
    private readonly ApiKeyIntake? _keys;
    private readonly TimeProvider _clock;
    private readonly Action<string> _log;
    /// <summary>
    /// Ids are compared ordinally, exactly as issued.
    /// </summary>
    private readonly ConcurrentDictionary<string, SignIn> _signIns = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _renewals = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _runGate = new(1, 1);
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// Starts empty, with a maximum of one, so at most one nudge is held.
    /// </summary>
    private readonly SemaphoreSlim _nudge = new(0, 1);
    private Task? _loop;
    private bool _recovered;

    public CloudExportService(
        CloudExportStore store,
        ICloudTokenStore tokens,
        CloudProviders providers,
        OAuthClient oauth,
        ICloudExportSource source,
        TimeProvider? clock = null,
        Action<string>? log = null,
        ApiKeyIntake? keys = null)
    {
        _store = store;
        _tokens = tokens;
        _providers = providers;
        _oauth = oauth;
        _source = source;
        _keys = keys;
        _clock = clock ?? TimeProvider.System;
        _log = log ?? (_ => { });
    }

    /// <summary>The only hosts this client will send a browser to: the storage provider's sign-in pages.</summary>
    public IReadOnlyList<string> SignInHosts => _providers.Endpoints.SignInHosts;

    public IReadOnlyList<CloudProviderView> Providers() =>
        StorageKinds.All.Select(kind => new CloudProviderView(kind, _providers.Find(kind).Info.Product, _providers.IsAvailable(kind))).ToList();

    public IReadOnlyList<CloudAccount> Accounts() => _store.Accounts();

    /// <summary>Jobs with somewhere to file their documents, so the host can be asked to tell us about them.</summary>
    public IReadOnlyList<string> DeliveringJobIds() =>
        _store.Destinations().Concat(_store.RouteDestinations()).Where(destination => destination.Enabled)
            .Select(destination => destination.JobId).Distinct(StringComparer.Ordinal).ToList();

    // Sign-in

    /// <summary>Start signing in to one service; finish the wait on a background task.</summary>
    public CloudSignInView StartSignIn(string kind)
    {
        var provider = _providers.Find(kind) ?? throw new InvalidDataException("Choose SharePoint/OneDrive, Google Drive or Dropbox.");
        if (provider.Info.ApiKey)
        {
            throw new InvalidOperationException($"{provider.Info.Product} connects with an API key, not a sign-in.");
        }
        if (!_providers.IsAvailable(kind))
        {
            throw new InvalidOperationException($"{provider.Info.Product} is not available in this version of ZaldaRen.");
        }

        var client = _providers.Client(kind);

        // One sign-in at a time.
        foreach (var stale in _signIns.Values.Where(s => s.State == "waiting"))
        {
            stale.Cancel();
        }
        PruneSignIns();

        // Without a fixed redirect from the provider, the listener takes any free IPv4 loopback
        // port.
        var listener = LoopbackListener.Start(provider.Info.Redirect ?? LoopbackRedirect.AnyPortIPv4);

        var verifier = Pkce.NewVerifier();
        var state = Pkce.NewState();
        var address = OAuthClient.AuthorizeUrl(provider.Info, client.ClientId, listener.RedirectUri, state, Pkce.Challenge(verifier));

        var signIn = new SignIn(CloudIds.New("csgn_"), kind, address.ToString(), listener, _clock.GetUtcNow());
        _signIns[signIn.Id] = signIn;
        signIn.Task = Task.Run(() => CompleteSignInAsync(signIn, provider, client, verifier, state));
        return signIn.View();
    }

    /// <summary>Whether a sign-in has finished. Reading it again changes nothing.</summary>
    public CloudSignInView SignInStatus(string signInId) =>
        _signIns.TryGetValue(signInId, out var signIn)
            ? signIn.View()
            : new CloudSignInView(signInId, string.Empty, "failed", null, null, "That sign-in is no longer open. Start again.");

    public CloudSignInView CancelSignIn(string signInId)
    {
        if (_signIns.TryGetValue(signInId, out var signIn))
        {
            signIn.Cancel();
            return signIn.View();
        }
        return SignInStatus(signInId);
    }

    private async Task CompleteSignInAsync(SignIn signIn, IStorageProvider provider, StorageClient client, string verifier, string state)
    {
        var product = provider.Info.Product;
        try
        {
            // The sign-in's own token only stops this wait. Once the browser has answered,
            // cancelling it no longer stops the exchange, which runs on the service's stopping
            // token.
            var answer = await signIn.Listener.WaitAsync(state, SignInWindow, signIn.Canceled.Token);
            // No code means the browser came back with an error. access_denied is the person
            // declining, and anything else reports the service's reason when it gave one.
            if (answer.Code is null)
            {
                signIn.Finish("failed", null,
                    answer.Error == "access_denied"
                        ? $"{product} sign-in was cancelled."
                        : $"{product} did not finish the sign-in ({answer.ErrorDescription ?? answer.Error ?? "no reason given"}).");
                return;
            }

            var tokens = await _oauth.ExchangeAsync(provider.Info, client,
                new AuthorizationCode(answer.Code, verifier, signIn.Listener.RedirectUri), _stopping.Token);
            var account = await provider.Open(tokens.AccessToken).AccountAsync(_stopping.Token);

            // A service that gives no account id is keyed by the account's name.
            var accountId = CloudIds.Account(provider.Info.Kind, account.Id ?? account.Name);
            _tokens.Save(accountId, tokens);
            var named = new CloudAccount(accountId, provider.Info.Kind, account.Name, "connected", _clock.GetUtcNow());
            _store.UpsertAccount(named);
            _store.WakeAccount(accountId, _clock.GetUtcNow());

            signIn.Finish("connected", named, null);
            _log($"signed-in:{provider.Info.Kind}");
            Nudge();
        }
        catch (OperationCanceledException)
        {
            signIn.Finish("canceled", null, null);
        }
        catch (TimeoutException)
        {
            signIn.Finish("failed", null, $"The {product} sign-in was not finished in time. Start again when you are ready.");
        }
        catch (EgressException ex)
        {
            signIn.Finish("failed", null, ex.Message);
            _log($"sign-in-failed:{provider.Info.Kind}:{ex.Failure}");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            signIn.Finish("failed", null, $"The {product} sign-in could not be finished. Try again.");
            _log($"sign-in-failed:{provider.Info.Kind}:{ex.GetType().Name}");
        }
        finally
        {
            // The loopback listener is closed on every outcome, success, failure or cancellation.
            signIn.Listener.Dispose();
        }
    }

    /// <summary>
    /// Sign in to an API-key storage service: prove the key is real, then remember it, encrypted, the way
    /// a token is. Re-entering a key that belongs to an account already known renames that account; a key
    /// we have not seen before is a new account (two Dropbox accounts, possibly from the same email).
    /// The key is read from disk here and then, and only here.
    /// </summary>
    public async Task<CloudAccount> ConnectKeyAsync(string kind, string credentialReference, string? accountId, CancellationToken cancellationToken)
    {
        var provider = _providers.Find(kind) ?? throw new InvalidDataException("Choose a service.");
        if (!provider.Info.ApiKey || !_providers.IsAvailable(kind) || _keys is null)
        {
            throw new InvalidOperationException($"{provider.Info.Product} is not available in this version of ZaldaRen.");
        }
        // Take reads the key by reference once. Every later step uses this in-memory copy.
        var key = _keys.Take(credentialReference);
        StorageAccount account;
        try
        {
            account = await provider.Open(key).AccountAsync(cancellationToken);
        }
        catch (EgressException ex) when (ex.Failure == EgressFailure.AuthFailed)
        {
            _log($"key-refused:{kind}");
            throw new InvalidDataException(
                $"{provider.Info.Product} did not accept this API key. Copy it again from API Keys in {provider.Info.Product}.");
        }

        var existing = accountId is null ? null : _store.Account(accountId);
        // A null existing account also compares unequal, so any unknown id, or an id from another
        // kind of service, is dropped and the key's own hash names the account.
        if (existing?.Kind != kind)
        {
            accountId = null;
        }

        // The account id is an opaque salted hash: a different key for a known account names that account,
        // and we must not be able to tell whether a given key is the one on file.
        accountId ??= CloudIds.Account(kind, "api-key\n" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(key))));

        // An API key never expires here. MaxValue keeps Fresh true, and the null refresh token
        // means it is never sent for renewal.
        _tokens.Save(accountId, new StorageTokens(key, null, DateTimeOffset.MaxValue));
        var named = new CloudAccount(accountId, kind, account.Name, "connected", _clock.GetUtcNow());
        _store.UpsertAccount(named);
        _store.WakeAccount(accountId, _clock.GetUtcNow());
        _log($"key-connected:{kind}");
        Nudge();
        return named;
    }

    /// <summary>Forget every finished sign-in older than two hours, so the sign-in page cannot fill with dead flows.</summary>
    private void PruneSignIns()
    {
        var horizon = _clock.GetUtcNow() - TimeSpan.FromHours(2);
        foreach (var (id, signIn) in _signIns)
        {
            // A waiting sign-in is kept however old it is. Only finished ones older than two hours
            // are dropped.
            if (signIn.State != "waiting" && signIn.StartedAt < horizon)
            {
                _signIns.TryRemove(id, out _);
            }
        }
    }

    /// <summary>
    /// Forget an account: revoke its refresh token at the cloud (best effort), delete the ZaldaRen
    /// copy, and drop its destinations. Files already in the cloud are left untouched.
    /// </summary>
    public async Task<int> SignOutAsync(string accountId, CancellationToken cancellationToken)
    {
        var account = _store.Account(accountId) ?? throw new InvalidDataException("That account is not signed in.");
        // Sign-out holds the same per-account gate as renewal, so a renewal cannot save tokens
        // after they are deleted below.
        var gate = RenewalGate(accountId);
        await gate.WaitAsync(cancellationToken);
        try
        {
            var tokens = _tokens.Read(accountId);
            if (tokens is not null)
            {
                var provider = _providers.Find(account.Kind);
                if (provider is not null)
                {
                    try
                    {
                        // Some services revoke with a fresh access token rather than the refresh token.
                        if (provider.RevokeNeedsAccessToken && !Fresh(tokens) && tokens.RefreshToken is { } refreshKey && _providers.Client(account.Kind) is { } client)
                        {
                            tokens = await _oauth.RefreshAsync(provider.Info, client, refreshKey, cancellationToken);
                        }
                        await provider.RevokeAsync(tokens, cancellationToken);
                    }
                    catch (EgressException ex)
                    {
                        _log($"sign-out-unconfirmed:{provider.Info.Kind}:{ex.Failure}");
                    }
                }
            }

            _tokens.Delete(accountId);
            _store.RemoveAccount(accountId);
        }
        finally
        {
            gate.Release();
        }
        // Destinations that still name the removed account, so the caller can tell the person how
        // many are left without an account.
        return _store.Destinations().Count(d => d.AccountId == accountId);
    }

    private SemaphoreSlim RenewalGate(string accountId) => _renewals.GetOrAdd(accountId, _ => new SemaphoreSlim(1, 1));

    // Choosing a place

    public async Task<IReadOnlyList<StorageEntry>> BrowseAsync(string accountId, string? parentId, string? query, CancellationToken cancellationToken)
    {
        var (_, session) = await OpenAsync(accountId, cancellationToken);
        return await session.BrowseAsync(string.IsNullOrWhiteSpace(parentId) ? null : parentId, string.IsNullOrWhiteSpace(query) ? null : query, cancellationToken);
    }

    /// <summary>
    /// Make a folder where the person is browsing and use it as the destination, so filing into a folder
    /// that does not exist yet is one step. A place the cloud itself will not keep a folder at (an empty
    /// library list, the drive root) has nowhere to make one.
    /// </summary>
    public async Task<StorageEntry> CreateFolderAsync(string accountId, string? parentId, string name, CancellationToken cancellationToken)
    {
        var (provider, session) = await OpenAsync(accountId, cancellationToken);
        var clean = provider.Info.NameRules.Clean(name);
        // A name that cleans down to nothing is refused before any call to the service.
        if (clean.Length == 0)
        {
            throw new InvalidDataException("Name the new folder.");
        }

        var parent = await session.FolderAsync(parentId, cancellationToken)
            ?? throw new EgressException(EgressFailure.Invalid, "Open a folder, library or drive to add a folder in it.");
        var made = await session.EnsureFolderAsync(parent, clean, cancellationToken);
        // The stable id is preferred, so a later rename of the folder does not lose it.
        return new StorageEntry(made.StableId ?? made.Id, clean, "folder", true);
    }

    /// <summary>
    /// The SharePoint list columns a place holds, so mapping a job's fields can offer what is really there.
    /// Only SharePoint has a list to write metadata to, so every other kind returns nothing and the folder path
    /// stays the only metadata in those clouds.
    /// </summary>
    /// <exception cref="EgressException">When the account is not connected or the list is no longer there.</exception>
    public async Task<IReadOnlyList<RepositoryField>> FieldsAsync(string accountId, string locationId, CancellationToken cancellationToken)
    {
        var (provider, session) = await OpenAsync(accountId, cancellationToken);
        // Sessions without a repository have no columns, so mapping offers nothing.
        if (session is not IRepositorySession repository)
        {
            return Array.Empty<RepositoryField>();
        }

        var folder = await session.FolderAsync(locationId, cancellationToken)
            ?? throw new EgressException(EgressFailure.Invalid, $"{provider.Info.Product} no longer shows that place. Choose it again.");
        return await repository.FieldsAsync(folder, cancellationToken);
    }

    // Destinations

    /// <summary>Where this job's documents go, with what is signed in and how it is doing.</summary>
    public CloudDestinationView Destination(string jobId)
    {
        var destination = _store.Destination(jobId);
        if (destination is not null)
        {
            // Discover first so the counts and recent list include exports made since the last
            // pass.
            SafeDiscover(destination);
        }

        var (unsent, lastKind) = _store.Unsent(jobId);
        // A kind with no known provider is shown by its kind.
        var lastProduct = lastKind is null ? null : _providers.Find(lastKind)?.Info.Product ?? lastKind;

        if (destination is null)
        {
            return new CloudDestinationView(null, null, new CloudDeliveryCounts(0, 0, 0, 0), Array.Empty<CloudDeliveryView>(), 0, unsent, lastProduct);
        }

        var account = _store.Account(destination.AccountId);
        var recent = _store.Recent(destination.DestinationId, RecentLimit).Select(View).ToList();
        // Exports made before the send-from choice that have not been delivered. With no send-from
        // time, there are none.
        var beforeChoice = destination.SendFromUtc is { } from ? SafeCountBefore(jobId, from) : 0;

        return new CloudDestinationView(destination, account, _store.Counts(destination.DestinationId), recent, beforeChoice, unsent, lastProduct);
    }

    public CloudDestinationView SaveDestination(CloudDestinationSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A job id must be non-blank and at most 200 characters. A location id is limited to 2048
        // characters and a path to 400.
        if (string.IsNullOrWhiteSpace(settings.JobId) || settings.JobId.Length > 200)
        {
            throw new InvalidDataException("The job is required.");
        }

        var account = _store.Account(settings.AccountId) ?? throw new InvalidDataException("Sign in first.");
        if (FieldMap.Check(settings.FieldMap) is { } mapFault)
        {
            throw new InvalidDataException(mapFault);
        }
        if (string.IsNullOrWhiteSpace(settings.LocationId) || settings.LocationId.Length > 2048 || (settings.LocationPath?.Length ?? 0) > 400)
        {
            throw new InvalidDataException("Choose the folder documents go to.");
        }

        var earlier = _store.Destination(settings.JobId);
        if (earlier is not null)
        {
            SafeDiscover(earlier);
        }

        // A missing path is stored as empty, so later code can split and join it without null
        // checks.
        var destination = _store.SaveDestination(settings with { LocationPath = settings.LocationPath ?? string.Empty }, account.Kind, _clock.GetUtcNow());

        // Changing the cloud or the folder leaves the documents already filed where they were filed. Take a
        // decision on them now, or the next pass that looks will ask about each one afresh.
        if (earlier is not null && destination.DestinationId != earlier.DestinationId)
        {
            // When the new destination has no send-from time, the cut-off is now.
            SafeKeepUnseen(earlier, destination.SendFromUtc ?? _clock.GetUtcNow());
        }

        Nudge();
        return Destination(settings.JobId);
    }

    public void RemoveDestination(string jobId)
    {
        var destination = _store.Destination(jobId);
        if (destination is not null)
        {
            SafeDiscover(destination);
        }
        _store.RemoveDestination(jobId);
        if (destination is not null)
        {
            SafeKeepUnseen(destination, _clock.GetUtcNow());
        }
    }

    //Record the old destination's exports from before the change that no row has answered for yet, so the
    //next look does not queue them again.
    private void SafeKeepUnseen(CloudDestination old, DateTimeOffset before)
    {
        try
        {
            var from = Later(old.SendFromUtc, old.DiscoveredThroughUtc);
            // Reads from the same starting point discovery would use, so these rows are exactly
            // what the next look would otherwise queue.
            for (var skip = 0; ; skip += DiscoveryPage)
            {
                var page = _source.Exported(old.JobId, from, skip, DiscoveryPage);
                // Only exports made before the change are recorded. Later ones belong to the new
                // destination.
                foreach (var candidate in page.Where(candidate => candidate.ExportedUtc < before))
                {
                    _store.KeepUnseen(old, candidate.ExportId, candidate.DocumentLabel, candidate.ExportedUtc, _clock.GetUtcNow());
                }

                if (page.Count < DiscoveryPage)
                {
                    return;
                }
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log($"keep-unseen-skipped:{ex.GetType().Name}");
        }
    }

    public int SendUnsent(string jobId)
    {
        var destination = _store.Destination(jobId) ?? throw new InvalidDataException("Set up the destination first.");
        var retried = _store.SendUnsent(destination, _clock.GetUtcNow());
        Nudge();
        return retried;
    }

    public int SendEarlier(string jobId)
    {
        var destination = _store.Destination(jobId) ?? throw new InvalidDataException("Set up the destination first.");
        var count = destination.SendFromUtc is { } from ? SafeCountBefore(jobId, from) : 0;
        _store.SendFromBeginning(jobId);
        Nudge();
        return count;
    }

    public int Retry(string jobId)
    {
        var retried = _store.RetryFailed(jobId, _clock.GetUtcNow());
        Nudge();
        return retried;
    }

    /// <summary>Send again what the cloud has not confirmed, in case the answer was lost rather than the file.</summary>
    public int ResendUnconfirmed(string jobId)
    {
        var resent = _store.ResendUnconfirmed(jobId, _clock.GetUtcNow());
        _log("unconfirmed-resent");
        Nudge();
        return resent;
    }

    // Delivery loop

    /// <summary>Start the background work loop. Harmless to start twice. Call Dispose to stop it.</summary>
    public void Start(TimeSpan period)
    {
        _loop ??= Task.Run(async () =>
        {
            while (!_stopping.IsCancellationRequested)
            {
                try
                {
                    // Any failure other than shutdown is logged and the loop carries on to the
                    // next pass.
                    await RunOnceAsync(_stopping.Token);
                }
                catch (OperationCanceledException) when (_stopping.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _log($"pass-stopped:{ex.GetType().Name}");
                }

                try
                {
                    // Returns early on a nudge. Otherwise the wait lasts one period, and
                    // cancellation ends the loop.
                    await _nudge.WaitAsync(period, _stopping.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        });
    }

    /// <summary>Ask for a prompt pass without waiting for the next scheduled one.</summary>
    public void Nudge()
    {
        try
        {
            // The semaphore holds at most one release, so several nudges before a pass collapse
            // into one prompt pass. The catch covers two callers that both saw zero.
            if (_nudge.CurrentCount == 0)
            {
                _nudge.Release();
            }
        }
        catch (SemaphoreFullException)
        {
            // Already waiting to run.
        }
    }

    /// <summary>
    /// One pass: pick up new exports for every destination, then send what is owed. Passes never overlap,
    /// so they never send or change the same queued row twice.
    /// </summary>
    public async Task<int> RunOnceAsync(CancellationToken cancellationToken)
    {
        await _runGate.WaitAsync(cancellationToken);
        try
        {
            // Interrupted rows are recovered once per service lifetime, inside the gate, before
            // anything is claimed.
            if (!_recovered)
            {
                _store.RecoverInterrupted();
                _recovered = true;
            }

            Discover();

            var attempted = 0;
            // Claim and send one delivery at a time until none is due or the pass is cancelled.
            while (!cancellationToken.IsCancellationRequested)
            {
                var delivery = _store.ClaimNext(_clock.GetUtcNow());
                if (delivery is null)
                {
                    break;
                }
                attempted++;
                await DeliverAsync(delivery, cancellationToken);
            }
            return attempted;
        }
        finally
        {
            _runGate.Release();
        }
    }

    private void Discover()
    {
        foreach (var destination in _store.Destinations().Where(d => d.Enabled))
        {
            // A failure here is not caught per destination, so it ends the whole pass. Route
            // failures below are skipped one route at a time.
            DiscoverFor(destination);
        }

        foreach (var route in _store.RouteDestinations().Where(d => d.Enabled))
        {
            try
            {
                DiscoverRoute(route);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _log($"discover-route-skipped:{ex.GetType().Name}");
            }
        }
    }

    private void DiscoverRoute(CloudDestination route)
    {
        // The pass time is taken before any page is read, so exports filed while the pages are
        // read fall inside the overlap of the next look.
        var passStarted = _clock.GetUtcNow();
        for (var skip = 0; ; skip += DiscoveryPage)
        {
            var page = _source.RoutedExports(route.JobId, route.DestinationId, route.DiscoveredThroughUtc, skip, DiscoveryPage);
            foreach (var candidate in page)
            {
                _store.Enqueue(route, candidate.ExportId, candidate.DocumentLabel, candidate.ExportedUtc, passStarted);
            }

            if (page.Count < DiscoveryPage)
            {
                break;
            }
        }
        // Mark two minutes before the pass began. For a pass at 10:00 the mark is 9:58, so exports
        // stamped between 9:58 and 10:00 are read again next time.
        _store.MarkRouteDiscovered(route, passStarted - DiscoveryOverlap);
    }

    /// <summary>One rule file per type that files somewhere. Another cloud from the one the job files to.</summary>
    public CloudDestination SaveRouteDestination(CloudDestinationSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (string.IsNullOrWhiteSpace(settings.JobId) || settings.JobId.Length > 200)
        {
            throw new InvalidDataException("The job is required.");
        }

        var account = _store.Account(settings.AccountId) ?? throw new InvalidDataException("Sign in first.");
        if (!_providers.IsAvailable(account.Kind))
        {
            throw new InvalidDataException("This cloud service is not offered on this computer.");
        }
        if (FieldMap.Check(settings.FieldMap) is { } mapFault)
        {
            throw new InvalidDataException(mapFault);
        }
        if (string.IsNullOrWhiteSpace(settings.LocationId) || settings.LocationId.Length > 2048 || (settings.LocationPath?.Length ?? 0) > 400)
        {
            throw new InvalidDataException("Choose the folder documents go to.");
        }

        var saved = _store.SaveRouteDestination(settings with { LocationPath = settings.LocationPath ?? string.Empty }, account.Kind, _clock.GetUtcNow());
        Nudge();
        return saved;
    }

    /// <summary>The customer's rule files, with the account for each, so the screen can show one line per type.</summary>
    public IReadOnlyList<(CloudDestination Destination, CloudAccount? Account)> RouteDestinations(string jobId) =>
        _store.RouteDestinations().Where(d => d.JobId == jobId).Select(d => (d, _store.Account(d.AccountId))).ToList();

    /// <summary>A one-tap check for one document type's route. Throws if anything is wrong, with what to do.</summary>
    public void CheckRoute(string jobId, string destinationId)
    {
        var destination = _store.RouteDestination(destinationId);
        if (destination is null || destination.JobId != jobId)
        {
            throw new IOException("This type's cloud folder is no longer set up here. Choose it again in Export.");
        }

        var product = _providers.Find(destination.Kind)?.Info.Product ?? destination.Kind;
        if (!_providers.IsAvailable(destination.Kind))
        {
            throw new IOException($"{product} is not offered on this computer, so documents for {Place(destination.LocationPath)} wait.");
        }
        var account = _store.Account(destination.AccountId);
        if (account is null || account.State != "connected")
        {
            throw new IOException($"Sign in to {product} again in Export to send documents to {Place(destination.LocationPath)}.");
        }
    }

    /// <summary>What the last attempt on a given document did, for the controls that offer the job's cloud again.</summary>
    public (bool Sent, string? Problem)? RouteDelivery(string exportId)
    {
        var delivery = _store.RouteDelivery(exportId);
        if (delivery is null)
        {
            return null;
        }
        if (delivery.State == "sent")
        {
            return (true, null);
        }

        var destination = _store.RouteDestination(delivery.DestinationId);
        var product = destination is null ? "the cloud" : _providers.Find(destination.Kind)?.Info.Product ?? destination.Kind;
        var place = destination is null ? "its folder" : Place(destination.LocationPath);
        // Anything not failed, including sending and queued rows, is reported as still waiting.
        var waiting = delivery.State != "failed";
        var problem = waiting
            ? $"Waiting to be sent to {product} ({place}).{(delivery.Failure is null ? "" : " " + delivery.Failure)}"
            : delivery.Failure ?? $"This document could not be sent to {product}.";
        return (false, problem);
    }

    private void SafeDiscover(CloudDestination destination)
    {
        if (!destination.Enabled)
        {
            return;
        }
        try
        {
            DiscoverFor(destination);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log($"discover-skipped:{ex.GetType().Name}");
        }
    }

    /// <summary>Queue this destination's new exports, then move the discovery point forward.</summary>
    private void DiscoverFor(CloudDestination destination)
    {
        var passStarted = _clock.GetUtcNow();
        // Start from whichever is later, the send-from choice or the last discovery point. If
        // neither is set, from is null and the whole export history is read.
        var from = Later(destination.SendFromUtc, destination.DiscoveredThroughUtc);

        // When the look ran past one page and newly queued something exported before the overlap
        // window, the discovery point is left where it was, so the next look starts again from the
        // same place. Enqueue skips what is already queued, so reading those pages again adds
        // nothing twice.
        var look = EnqueueExported(destination, from, passStarted);
        if (look.Pages > 1
            && look.EarliestSeen is { } earliest
            && earliest < passStarted - DiscoveryOverlap)
        {
            _log("discover-moving");
            return;
        }

        // A look interrupted before reaching here is begun exactly once, from the same place: Enqueue
        // ignores what is already queued, and the overlap puts any export filed while this one ran into
        // the look after this.
        _store.MarkDiscovered(destination, passStarted - DiscoveryOverlap);
    }

    private (int Pages, DateTimeOffset? EarliestSeen) EnqueueExported(CloudDestination destination, DateTimeOffset? from, DateTimeOffset passStarted)
    {
        DateTimeOffset? earliest = null;
        for (var skip = 0; ; skip += DiscoveryPage)
        {
            var page = _source.Exported(destination.JobId, from, skip, DiscoveryPage);
            foreach (var candidate in page)
            {
                if (!_store.Enqueue(destination, candidate.ExportId, candidate.DocumentLabel, candidate.ExportedUtc, passStarted))
                {
                    continue;
                }
                if (earliest is null || candidate.ExportedUtc < earliest)
                {
                    earliest = candidate.ExportedUtc;
                }
            }

            // A page shorter than 100 ends the look. When the last full page holds exactly 100,
            // one more read comes back empty and ends it.
            if (page.Count < DiscoveryPage)
            {
                // Pages read so far. When the short page is found at skip 200, that is the third
                // page (200 / 100 + 1).
                return (skip / DiscoveryPage + 1, earliest);
            }
        }
    }

    private static DateTimeOffset? Later(DateTimeOffset? a, DateTimeOffset? b) => (a, b) switch
    {
        ({ } x, { } y) => x > y ? x : y,
        ({ } x, null) => x,
        (null, var y) => y,
    };

    private async Task AddToRepositoryAsync(IRepositorySession repository, CloudDelivery delivery, CloudDestination destination,
        StorageFolder folder, CloudExportDocument document, FiledName name, byte[] pdf, string? warning, Action committed, CancellationToken cancellationToken)
    {
        var receipt = await repository.AddAsync(
            new RepositoryDocument(folder, name, pdf, document.Fields, destination.FieldMap ?? []),
            () =>
            {
                // Recorded as committing before the caller's callback, so an interrupted delivery
                // can be told apart from one never started.
                _store.MarkCommitting(delivery.DeliveryId, _clock.GetUtcNow());
                committed();
            },
            cancellationToken);
        // Subfolders from the filed name hang under the chosen path. For example, "Site / Docs"
        // with folders A and B becomes "Site / Docs / A / B".
        var path = name.Folders.Count == 0 ? destination.LocationPath : destination.LocationPath + " / " + string.Join(" / ", name.Folders);
        var messages = new List<string>();
        if (warning is not null)
        {
            messages.Add(warning);
        }
        messages.AddRange(name.Problems);
        messages.AddRange(receipt.Notes);
        // The document is recorded as queued at the service, with any warning, naming problems and
        // service notes joined by "; ".
        _store.MarkSent(delivery.DeliveryId, path, receipt.FileName, null,
            "queued", messages.Count == 0 ? null : string.Join("; ", messages), _clock.GetUtcNow());
        _log("queued:" + destination.Kind);
    }

    private static bool TokenFileTrouble(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException;

    /// <summary>What to tell the person: an API key is pasted again, anything else is signed in again.</summary>
    private static string Again(IStorageProvider? provider) =>
        provider is not null && provider.Info.ApiKey
            ? $"Enter your {provider.Info.Product} API key again to keep sending documents."
            : $"Sign in to {provider?.Info.Product ?? "the service"} again to keep sending documents.";

    /// <summary>Follow a renamed folder: its path in the job's queued documents and in this record, under the same id.</summary>
    private CloudDestination Follow(CloudDestination destination, StorageFolder folder)
    {
        // Prefer the service's stable id when it gives one.
        var id = folder.StableId ?? destination.LocationId;
        var parts = destination.LocationPath.Split(" / ", StringSplitOptions.None);
        // Only the last segment is replaced. "Site / Docs / Old" with folder path "New" becomes
        // "Site / Docs / New". A single-segment path is kept as it is.
        var path = folder.Path.Length > 0 && parts.Length > 1 && parts[^1] != folder.Path
            ? string.Join(" / ", parts[..^1].Append(folder.Path))
            : destination.LocationPath;
        if (id == destination.LocationId && path == destination.LocationPath)
        {
            return destination;
        }

        _store.FollowLocation(destination.DestinationId, destination.LocationId, id, path);
        return destination with { LocationId = id, LocationPath = path };
    }

    /// <summary>
    /// Wait before the next attempt. Attempts 0 or 1 wait 1 minute, 2 wait 5, 3 wait 15, and 4 or
    /// more wait an hour.
    /// </summary>
    public static TimeSpan Backoff(int attempts) => attempts switch
    {
        <= 1 => TimeSpan.FromMinutes(1),
        2 => TimeSpan.FromMinutes(5),
        3 => TimeSpan.FromMinutes(15),
        _ => TimeSpan.FromHours(1),
    };

    /// <summary>
    /// Write a filed document's values into its PDF. A PDF that cannot take them is filed as it was
    /// written, with a note saying so.
    /// </summary>
    private static (byte[] Pdf, string? Note) Embed(CloudExportDocument document, string title)
    {
        try
        {
            var pdf = PdfValueEmbedder.Embed(document.Pdf, new PdfValues(title, document.DocumentType, document.Fields, document.FrozenUtc, document.PdfA, "ZaldaRen"));
            return (pdf, null);
        }
        catch (InvalidDataException)
        {
            return (document.Pdf, "Sent without its values inside the PDF: this PDF's layout could not take them.");
        }
    }

    // Opening sessions

    private async Task<(IStorageProvider Provider, IStorageSession Session)> OpenAsync(string accountId, CancellationToken cancellationToken)
    {
        var (provider, session, _) = await OpenRenewingAsync(accountId, cancellationToken);
        return (provider, session);
    }

    /// <summary>
    /// Opens a session with a valid access token, renewing it when it is close to expiring, and saves the
    /// tokens the account now holds before the caller sends anything. Renewals of one account never run
    /// at once, and a renewal that cannot happen because of a network error is not a sign-in the person
    /// must redo. The third answer says whether the account was renewed here.
    /// </summary>
    private async Task<(IStorageProvider Provider, IStorageSession Session, bool Renewed)> OpenRenewingAsync(string accountId, CancellationToken cancellationToken)
    {
        var account = _store.Account(accountId) ?? throw new EgressException(EgressFailure.AuthFailed, "Sign in first.");
        var provider = _providers.Find(account.Kind) ?? throw new EgressException(EgressFailure.Invalid, "This kind of storage is not available in this version of ZaldaRen.");
        var product = provider.Info.Product;

        // An account already marked for reconnection fails at once, without reading tokens or
        // calling the service.
        if (account.State == "reconnect")
        {
            throw new EgressException(EgressFailure.AuthFailed, Again(provider));
        }

        var tokens = _tokens.Read(accountId) ?? throw Reconnect(accountId, Again(provider));

        var renewed = false;
        if (!Fresh(tokens))
        {
            var gate = RenewalGate(accountId);
            await gate.WaitAsync(cancellationToken);
            try
            {
                // Another operation may have renewed while this one was waiting to enter.
                tokens = _tokens.Read(accountId) ?? throw Reconnect(accountId, $"Sign in to {product} again to keep sending documents.");
                if (!Fresh(tokens))
                {
                    var client = _providers.Client(account.Kind) ?? throw new EgressException(EgressFailure.Invalid, $"{product} is not available in this version of ZaldaRen.");
                    var refresh = tokens.RefreshToken ?? throw Reconnect(accountId, $"{product} gave ZaldaRen no way to stay signed in. Sign in again.");
                    try
                    {
                        tokens = await _oauth.RefreshAsync(provider.Info, client, refresh, cancellationToken);
                    }
                    catch (EgressException ex) when (ex.Failure == EgressFailure.AuthFailed)
                    {
                        throw Reconnect(accountId, ex.Message);
                    }

                    // The person may have cleared this account's sign-in while the renewal was in flight;
                    // read the answer back rather than writing the old one over the deletion.
                    if (_store.Account(accountId) is null)
                    {
                        throw new EgressException(EgressFailure.AuthFailed, "Sign in first.");
                    }
                    _tokens.Save(accountId, tokens);
                    renewed = true;
                }
            }
            finally
            {
                gate.Release();
            }
        }

        return (provider, provider.Open(tokens.AccessToken), renewed);
    }

    /// <summary>
    /// Mark this account's access token as expired, so the next session renews it. One attempt at a time
    /// per account.
    /// </summary>
    private async Task<bool> RenewNextAsync(string accountId, CancellationToken cancellationToken)
    {
        var gate = RenewalGate(accountId);
        await gate.WaitAsync(cancellationToken);
        try
        {
            if (_store.Account(accountId) is null || _tokens.Read(accountId) is not { RefreshToken: not null } tokens)
            {
                return false;
            }
            // Setting the expiry to the Unix epoch makes Fresh false, so the next
            // OpenRenewingAsync refreshes. An account with no refresh token cannot be renewed this
            // way, so the answer is false and nothing is written.
            _tokens.Save(accountId, tokens with { ExpiresAt = DateTimeOffset.UnixEpoch });
            return true;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Record that this account needs a new sign-in, and report it. The reason is the cloud's own words
    /// when it gave one ("Tenant does not have a Microsoft 365 license"), because "sign in again" cannot be
    /// what the person must do when signing in again would fail the same way.
    /// </summary>
    private EgressException Reconnect(string accountId, string message)
    {
        _store.SetAccountState(accountId, "reconnect");
        return new EgressException(EgressFailure.AuthFailed, message);
    }

    /// <summary>Whether an access token can be used for another two minutes.</summary>
    private bool Fresh(StorageTokens tokens) => tokens.ExpiresAt - RenewMargin > _clock.GetUtcNow();

    // Small helpers

    private int SafeCountBefore(string jobId, DateTimeOffset before)
    {
        try
        {
            var eligible = _source.CountExportedBefore(jobId, before);
            // Clamped at zero. With 10 exported and 12 counted as delivered before the same time,
            // the answer is 0.
            return Math.Max(0, eligible - _store.DeliveredBefore(jobId, before));
        }
        catch (InvalidOperationException)
        {
            return 0;
        }
    }

    private static string Place(string? path) => string.IsNullOrWhiteSpace(path) ? "the chosen folder" : path;

    /// <summary>
    /// A row being sent is shown as waiting. Its message is the warning once sent and the failure
    /// otherwise.
    /// </summary>
    private static CloudDeliveryView View(CloudDelivery delivery) =>
        new(delivery.ExportId, delivery.DocumentLabel,
            delivery.State == "sending" ? "waiting" : delivery.State,
            delivery.FiledPath, delivery.FileName, delivery.WebUrl,
            delivery.State == "sent" ? delivery.Warning : delivery.Failure,
            delivery.UpdatedUtc);

    public void Dispose()
    {
        _stopping.Cancel();
        foreach (var signIn in _signIns.Values)
        {
            signIn.Cancel();
        }
        try
        {
            // Waits at most five seconds for the loop to leave before the token source is
            // disposed.
            _loop?.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
            // The loop is leaving anyway.
        }
        _stopping.Dispose();
    }

    private sealed class SignIn
    {
        private string _url;
        private readonly object _gate = new();
        private CloudAccount? _account;
        private string? _message;

        public SignIn(string id, string kind, string url, LoopbackListener listener, DateTimeOffset startedAt)
        {
            Id = id;
            Kind = kind;
            _url = url;
            Listener = listener;
            StartedAt = startedAt;
            Canceled = new CancellationTokenSource();
            State = "waiting";
        }

        public string Id { get; }
        public string Kind { get; }
        public LoopbackListener Listener { get; }
        public DateTimeOffset StartedAt { get; }
        public CancellationTokenSource Canceled { get; }
        public Task? Task { get; set; }
        public string State { get; private set; }

        public void Finish(string state, CloudAccount? account, string? message)
        {
            lock (_gate)
            {
                // The first Finish wins. A cancel that arrives after a sign-in completed, or a
                // completion after a cancel, changes nothing.
                if (State != "waiting")
                {
                    return;
                }
                State = state;
                _account = account;
                _message = message;
            }
        }

        public void Cancel()
        {
            Finish("canceled", null, null);
            try
            {
                // The token source can already be disposed, and cancelling it then has nothing
                // left to do.
                Canceled.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Nothing to cancel.
            }
        }

        public CloudSignInView View()
        {
            lock (_gate)
            {
                // The address is offered only while waiting, so a finished sign-in cannot be
                // opened again in the browser.
                return new CloudSignInView(Id, Kind, State, State == "waiting" ? _url : null, _account, _message);
            }
        }
    }
}
