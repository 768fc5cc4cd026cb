namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The contract between a setup's learner and this driver. The learner stamps the version its
/// training set was built under. An absent stamp reads as 0.
/// </summary>
public static class LearnerContract
{
    /// <summary>The version this driver and its learner speak.</summary>
    public const int Version = 1;

    /// <summary>
    /// A test-only hook: the version this process reads as its own. Outside a test that sets it,
    /// the process reads <see cref="Version"/> exactly.
    /// </summary>
    internal static int? VersionForTests { get; set; }

    /// <summary>This process's own version — <see cref="Version"/> outside a test.</summary>
    internal static int Current => VersionForTests ?? Version;

    /// <summary>The version that was sent, read the way the contract reads it. An absent one reads as 0.</summary>
    internal static int Of(int? sent) => sent ?? 0;

    /// <summary>
    /// The message for a setup learned with an older learner than this driver: it is re-learned here.
    /// </summary>
    internal static string Older(int sent) =>
        $"This setup was learned with an older learner (version {sent}; this {EngineText.ProductName}'s is {Current}); re-learning here.";

    /// <summary>
    /// The message for a training set learned by a newer learner than this driver: its documents were
    /// not brought in, but the setup itself was.
    /// </summary>
    internal static string Newer(int sent) => $"This setup's training set was learned with a newer learner (version {sent}) than this {EngineText.ProductName}'s (version {Current}), " +
        $"so its documents were not brought in; the setup itself was. Update {EngineText.ProductName}, then apply it again.";

    /// <summary>
    /// The message for a setup learned by a newer learner than this driver: its settings and
    /// learning were brought in as they are.
    /// </summary>
    internal static string NewerSetup(int sent) => $"This setup was learned with a newer learner (version {sent}) than this {EngineText.ProductName}'s (version {Current}); " +
        $"its settings and learning were brought in as they are. Update {EngineText.ProductName} to learn with it as it was made.";
}
