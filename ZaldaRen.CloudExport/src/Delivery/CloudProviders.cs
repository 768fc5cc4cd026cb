using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using ZaldaRen.CloudExport.Desktop;
using ZaldaRen.CloudExport.Dropbox;
using ZaldaRen.CloudExport.GoogleDrive;
using ZaldaRen.CloudExport.Microsoft365;
using ZaldaRen.CloudExport.NucleusOne;
using ZaldaRen.CloudExport.Storage;

namespace ZaldaRen.CloudExport.Delivery;


/// <summary>
/// The services ZaldaRen knows how to send a document to, and the client for each — the one place
/// that mapping lives, so the one who sends and the app that lists the accounts cannot disagree about
/// which is which. Which services there are is the app's: <see cref="DeliveryOptions"/> cannot say.
/// </summary>
public sealed class CloudProviders
{
    private readonly Dictionary<string, IStorageProvider> _byKind;
    private readonly Func<string, StorageClient> _client;
    private readonly Func<string, bool> _shown;


    /// <param name="client">Finds a service's client; un-stored only here, in tests that stand up one service.</param>
    public CloudProviders(HttpClient http, CloudEndpoints endpoints, TimeProvider clock,
        Func<string, StorageClient> client = null, DropboxUploadLimits dropboxLimits = null,
        Func<string, bool> shown = null)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(endpoints);

        Endpoints = endpoints;
        // Without an injected finder, clients come from the app registrations, so a kind with no
        // registration yields null.
        _client = client ?? CloudAppRegistrations.Client;

        // Whether a service is put before the person — deliberately not the same as whether its key is
        // set, because setting the key is how ZaldaRen publishes it and publishing it puts nothing on
        // the person's screen. Tests that stand up one service answer about that one.
        _shown = shown ?? CloudAppRegistrations.Shown;

        // Keyed by each provider's own kind with ordinal comparison, so a lookup must match case
        // exactly; two providers reporting the same kind would make ToDictionary throw here.
        _byKind = new IStorageProvider[]
        {
            new MicrosoftStorage(new GraphClient(http, endpoints, clock), endpoints),
            new GoogleDriveStorage(new DriveClient(http, endpoints, clock), endpoints),
            new DropboxStorage(new DropboxClient(http, endpoints, clock), endpoints)
                { Limits = dropboxLimits ?? DropboxUploadLimits.Default },
            new NucleusOneStorage(new NucleusOneClient(http, endpoints, clock), endpoints, clock),
        }.ToDictionary(p => p.Info.Kind, StringComparer.Ordinal);
    }


    public CloudEndpoints Endpoints { get; }

    /// <summary>All of them, showing or not (<see cref="CloudAppRegistrations.Shown"/>): the helpers that
    /// look one up are shared with the code that sends and the code that lists the accounts, which act
    /// only on a service that is shown — so none of them reports one as available when it is not.</summary>
    public IReadOnlyCollection<IStorageProvider> All => _byKind.Values;

    /// <summary>The provider for its kind — not for where a document lands, which is its own.</summary>
    public IStorageProvider Find(string kind) =>
        kind is not null && _byKind.TryGetValue(kind, out var provider) ? provider : null;

    /// <summary>Its client, or null before it is both turned on (<see cref="DeliveryOptions.Enabled"/>)
    /// and registered — the condition the finder, the send and the disconnect all need the same way.</summary>
    public StorageClient Client(string kind) => _client(kind);

    /// <summary><see cref="Client"/> is not enough on its own: a key a person configured is enough without
    /// one — the app holds it, and publishing it puts nothing on the person's screen.</summary>
    public bool IsAvailable(string kind)
    {
        // A null or unknown kind finds no provider and is never available.
        var provider = Find(kind);
        // An API-key service needs no client to count as available, yet it still must be shown; a
        // hidden service is unavailable even with a key or client.
        return provider is not null && (provider.Info.ApiKey || Client(kind) is not null)
            && _shown(kind);
    }
}
