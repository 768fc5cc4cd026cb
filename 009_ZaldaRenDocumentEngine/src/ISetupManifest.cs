namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A job's saved setup entries, each a set of named strings under a key (the setup plan under
/// "setup-plan", each type's schema decision under its prefix and type), so a resumed setup can
/// reuse what was already decided.
/// </summary>
internal interface ISetupManifest
{
    /// <summary>The entry stored under the key, or null when there is none.</summary>
    IReadOnlyDictionary<string, string>? TryLoad(string key);

    /// <summary>Stores the entry under the key, replacing any earlier one.</summary>
    void Store(string key, IReadOnlyDictionary<string, string> values);
}
