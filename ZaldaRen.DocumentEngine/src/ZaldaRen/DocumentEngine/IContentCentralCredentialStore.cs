/*
 * Declares a Content Central credential store keyed by reference: adopt or read against a base
 * URL, delete, and list candidates older than a cutoff.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>Owns Content Central engine credentials.</summary>
internal interface IContentCentralCredentialStore
{
    public string AdoptReference(string reference, string baseUrl);

    public string Read(string reference, string baseUrl);

    public void Delete(string reference);

    public IReadOnlyList<string> ListCleanupCandidates(DateTimeOffset olderThanUtc);
}
