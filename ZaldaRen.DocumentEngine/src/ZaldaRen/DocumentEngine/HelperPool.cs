using System.Linq;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>One reader owned by another machine on the shared folder, as this computer understands it.</summary>
internal sealed record HelperEndpoint(string Name, Uri BaseUri, string Token, string Fingerprint, int Capacity,
    int? PageCapacity = null, bool ReadsDocuments = true, bool ReadsPages = false, bool? Gpu = null,
    string? ReaderIdentity = null, long TransportGeneration = 0)
{
    /// <summary>Whether sending this helper a unit of the given kind is sensible.</summary>
    internal bool Does(HelperWorkKind kind) => kind == HelperWorkKind.Ocr ? ReadsPages : ReadsDocuments;

    /// <summary>How many units of this kind the helper earns when its gate is empty.</summary>
    internal int CeilingFor(HelperWorkKind kind) =>
        kind == HelperWorkKind.Ocr && PageCapacity is > 0 ? PageCapacity.Value : Capacity;
}

/// <summary>An immutable read of which helpers may be sent work of one kind.</summary>
internal sealed record HelperPoolSnapshot(long Revision, IReadOnlyList<HelperEndpoint> Endpoints);

/// <summary>
/// The helpers this computer knows about, proven the same build and the same reader before anything is
/// sent to them.
/// </summary>
/// <remarks>
/// <para>
/// A helper that does not read identically is rejected; it is never sent work and never trusted.
/// </para>
/// <para>
/// A helper's own id is the fingerprint of its TLS certificate. Two addresses for one machine therefore
/// cannot double the capacity.
/// </para>
/// </remarks>
internal sealed class HelperPool
{
    /// <summary>
    /// Guards the pairing of _revision, _endpoints and _changed. Readers of _endpoints alone go
    /// without the lock, because Replace publishes a new array rather than changing one in place.
    /// </summary>
    private readonly object _sync = new();
    private readonly string _readerIdentity;
    private readonly Func<string>? _recognizerIdentity;
    private string _appVersion;
    private HelperEndpoint[] _endpoints = [];
    private long _revision;
    /// <summary>
    /// -1 means no backend has been reported yet, so OwnSemanticReaderIsCpu stays false until a
    /// report of "no graphics card" arrives.
    /// </summary>
    private int _ownGpu = -1;
    private TaskCompletionSource<long> _changed = NewChangeSource();

    internal HelperPool(string appVersion, string readerIdentity, Func<string>? recognizerIdentity = null)
    {
        _appVersion = appVersion;
        _readerIdentity = readerIdentity;
        _recognizerIdentity = recognizerIdentity;
    }

    internal string AppVersion => Volatile.Read(ref _appVersion);

    internal string ReaderIdentity => _readerIdentity;

    /// <summary>
    /// The delegate is asked on every read, so the recogniser's identity can appear after
    /// construction. With no delegate the identity is empty.
    /// </summary>
    internal string RecognizerIdentity => _recognizerIdentity?.Invoke() ?? string.Empty;

    internal int Count => Volatile.Read(ref _endpoints).Length;

    /// <summary>
    /// Sums document Capacity only. PageCapacity does not count here.
    /// </summary>
    internal int TotalCapacity => Volatile.Read(ref _endpoints).Sum(endpoint => endpoint.Capacity);

    /// <summary>
    /// Whether this computer's own semantic reader is running on its processor rather than on a graphics
    /// card.
    /// </summary>
    internal bool OwnSemanticReaderIsCpu => Volatile.Read(ref _ownGpu) == 0;

    /// <summary>
    /// What this computer's own reader runs on, as reported. An unknown answer leaves the last known value
    /// untouched.
    /// </summary>
    internal void RecordOwnSemanticBackend(bool? usesGpu)
    {
        if (usesGpu is not null) Volatile.Write(ref _ownGpu, usesGpu.Value ? 1 : 0);
    }

    internal IReadOnlyList<HelperEndpoint> Endpoints => Volatile.Read(ref _endpoints);

    /// <summary>Helpers able to do work of one kind.</summary>
    internal IReadOnlyList<HelperEndpoint> EndpointsFor(HelperWorkKind kind) =>
        Volatile.Read(ref _endpoints).Where(endpoint => endpoint.Does(kind)).ToList();

    /// <summary>
    /// The helpers able to do work of one kind, with the revision that produced them.
    /// </summary>
    internal HelperPoolSnapshot SnapshotFor(HelperWorkKind kind)
    {
        // Taken under the lock so the revision always belongs to the endpoints returned with it.
        lock (_sync)
            return new HelperPoolSnapshot(_revision, _endpoints.Where(endpoint => endpoint.Does(kind)).ToArray());
    }

    internal async Task WaitForChangeAsync(long observedRevision, CancellationToken cancellationToken)
    {
        Task<long> changed;
        // The task is captured under the same lock that Replace uses to swap it. A Replace between
        // the revision check and the await therefore cannot be missed.
        lock (_sync)
        {
            // The caller's view is already stale, so it returns at once instead of waiting for a
            // later change.
            if (_revision != observedRevision) return;
            changed = _changed.Task;
        }
        // Cancelling ends only this wait. The shared completion source is left untouched.
        await changed.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Replaces the pool from a fresh resolution, admitting only helpers that are safe to use.
    /// </summary>
    internal HelperAdmission Replace(IReadOnlyList<HelperEndpointDescriptor> descriptors, bool? ownGpu = null,
        string? ownerAppVersion = null)
    {
        // A blank owner version keeps the version already held.
        if (!string.IsNullOrWhiteSpace(ownerAppVersion)) Volatile.Write(ref _appVersion, ownerAppVersion.Trim());
        RecordOwnSemanticBackend(ownGpu);
        var accepted = new List<HelperEndpoint>();
        var refusals = new List<HelperRefusal>();
        var notes = new List<HelperNote>();
        // Duplicates are matched case-insensitively. The first acceptable descriptor in list order
        // wins.
        var seenFingerprints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenAddresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var descriptor in descriptors)
        {
            var name = string.IsNullOrWhiteSpace(descriptor.Name) ? descriptor.BaseUrl ?? "An unnamed helper" : descriptor.Name;
            var refusal = Examine(descriptor, seenFingerprints, seenAddresses, out var endpoint);
            if (refusal is not null || endpoint is null)
            {
                refusals.Add(new HelperRefusal(name, descriptor.BaseUrl ?? string.Empty, refusal ?? "This helper could not be read."));
                continue;
            }
            // Only accepted helpers are recorded, so a refused descriptor never blocks a later one
            // at the same fingerprint or address.
            seenFingerprints.Add(endpoint.Fingerprint);
            seenAddresses.Add(endpoint.BaseUri.Authority);
            accepted.Add(endpoint);
            if (!endpoint.ReadsDocuments)
                notes.Add(new HelperNote(endpoint.Name, $"This helper reads pages the same way but answers questions with {Describe(descriptor.SemanticModel)} while this workstation reads with {_readerIdentity}. It will be sent pages to recognise and no documents to understand."));
            else if (!endpoint.ReadsPages && !string.IsNullOrWhiteSpace(descriptor.StatedRecognizer))
                notes.Add(new HelperNote(endpoint.Name, $"This helper recognises pages with {Describe(descriptor.StatedRecognizer)} while this workstation recognises with {DescribeOwnRecognizer()}. It will be sent documents to understand and no pages to recognise."));
            // The note is added only when both sides have reported a backend.
            if (ownGpu is not null && descriptor.Gpu is not null && descriptor.Gpu != ownGpu)
                notes.Add(new HelperNote(endpoint.Name, $"This helper reads on {(descriptor.Gpu.Value ? "a graphics card" : "its processor")} while this workstation reads on {(ownGpu.Value ? "a graphics card" : "its processor")}. It is the same reader and the same instructions, but the two machines can differ on a word here and there."));
        }

        TaskCompletionSource<long> released;
        long revision;
        lock (_sync)
        {
            // Snapshots taken earlier keep the old array. The new one is never changed after this.
            Volatile.Write(ref _endpoints, [.. accepted]);
            revision = ++_revision;
            released = _changed;
            _changed = NewChangeSource();
        }
        // Completed outside the lock. With RunContinuationsAsynchronously, waiters do not run
        // inside Replace.
        released.TrySetResult(revision);
        return new HelperAdmission(accepted.Select(endpoint => endpoint.Name).ToList(), refusals, accepted.Sum(endpoint => endpoint.Capacity), notes);
    }

    private static TaskCompletionSource<long> NewChangeSource() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    private static readonly Regex HexFingerprint = new("^[0-9A-F]{64}$", RegexOptions.Compiled);

    /// <summary>
    /// Checks run in a fixed order and the first failure is the reason given. The duplicate checks
    /// come last, so a helper that is refused for any other reason reports that reason.
    /// </summary>
    private string? Examine(HelperEndpointDescriptor descriptor, HashSet<string> seenFingerprints, HashSet<string> seenAddresses, out HelperEndpoint? endpoint)
    {
        endpoint = null;
        if (string.IsNullOrWhiteSpace(descriptor.BaseUrl) || !Uri.TryCreate(descriptor.BaseUrl, UriKind.Absolute, out var baseUri))
            return "This helper did not give a usable address.";
        if (!baseUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return $"This helper offered a plain {baseUri.Scheme}:// address. Documents are only sent over an encrypted connection to a certificate this workstation has pinned, so it was not accepted.";
        if (string.IsNullOrWhiteSpace(descriptor.Token))
            return "This helper has no pairing token, so nothing can prove to it that this workstation is the one it was paired with.";

        var fingerprint = NormalizeFingerprint(descriptor.Fingerprint);
        if (fingerprint is null)
            return "This helper did not give a SHA-256 certificate fingerprint to pin, so its identity could not be fixed and it was not accepted.";
        if (!string.Equals(descriptor.AppVersion?.Trim(), AppVersion, StringComparison.OrdinalIgnoreCase))
            return $"This helper runs ZaldaRen {Describe(descriptor.AppVersion)} and this workstation runs {AppVersion}. A different build reads documents differently, so it was not accepted.";
        var matchesOwnSemantic = string.Equals(descriptor.SemanticModel?.Trim(), _readerIdentity, StringComparison.OrdinalIgnoreCase);
        var ownRecognizer = RecognizerIdentity;
        // While this workstation's recogniser identity is blank, no helper can match on
        // recognition. Such a helper is then admitted only if its semantic reader matches.
        var matchesOwnRecognizer = !string.IsNullOrWhiteSpace(ownRecognizer)
            && string.Equals(descriptor.StatedRecognizer?.Trim(), ownRecognizer, StringComparison.OrdinalIgnoreCase);
        if (!matchesOwnSemantic && !matchesOwnRecognizer)
            return "This helper reads documents differently from this workstation, so its answers would not match and it was not accepted. That usually means one of the two has a part-finished update.";
        if (descriptor.Capacity <= 0) return "This helper offered no free capacity, so there is nothing to send it.";
        if (seenFingerprints.Contains(fingerprint))
            return "This is the same machine as another accepted helper, reached by a second address. Its capacity is already counted once.";
        if (seenAddresses.Contains(baseUri.Authority)) return "Another accepted helper is already at this address.";

        // A helper sent only documents or only pages keeps its kinds through these two flags:
        // ReadsDocuments follows the semantic match and ReadsPages the recogniser match.
        endpoint = new HelperEndpoint(string.IsNullOrWhiteSpace(descriptor.Name) ? baseUri.Authority : descriptor.Name.Trim(),
            baseUri, descriptor.Token, fingerprint, descriptor.Capacity, descriptor.PageCapacity, matchesOwnSemantic, matchesOwnRecognizer, descriptor.Gpu);
        return null;
    }

    private static string Describe(string? version) =>
        string.IsNullOrWhiteSpace(version) ? "an unstated version" : version.Trim();

    /// <summary>How this computer's own recogniser is named in a note.</summary>
    private string DescribeOwnRecognizer()
    {
        var identity = RecognizerIdentity;
        return string.IsNullOrWhiteSpace(identity) ? "a recogniser that has not started" : identity;
    }

    /// <summary>
    /// Whitespace, colons and dashes are dropped and the rest is upper-cased. It must then be
    /// exactly 64 hex digits. For example, 32 colon-separated byte pairs (95 characters) become 64.
    /// </summary>
    internal static string? NormalizeFingerprint(string? fingerprint)
    {
        if (string.IsNullOrWhiteSpace(fingerprint)) return null;
        var normalized = new string(fingerprint.Where(character => !char.IsWhiteSpace(character) && character != ':' && character != '-').ToArray()).ToUpperInvariant();
        return HexFingerprint.IsMatch(normalized) ? normalized : null;
    }
}
