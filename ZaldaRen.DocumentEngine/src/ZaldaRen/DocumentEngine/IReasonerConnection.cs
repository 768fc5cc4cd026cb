namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A reasoner the host runs and hands the engine: whether it is up, whether its model reads page
/// images, the identity its answers are stamped with, and one completion of a prompt against a
/// JSON schema. With one bound, the engine asks it instead of any reasoner on this machine.
/// </summary>
internal interface IReasonerConnection
{
    bool Available { get; }

    bool ReadsPageImages { get; }

    string ReasonerIdentity { get; }

    Task<MeteredChoice> CompleteHostAsync(ReasonerUse use, string prompt, string? schemaJson,
        int maxTokens, int minTokens, bool reasoning, CancellationToken cancellationToken);
}

/// <summary>One answer from the host's reasoner.</summary>
internal sealed record MeteredChoice(string Content);
