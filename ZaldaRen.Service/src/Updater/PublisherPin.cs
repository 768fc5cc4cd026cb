namespace ZaldaRen.Updater;

/// <summary>
/// Whose signature the executables that ride every install must carry,
/// and which certificates are theirs: the subject pin and the chain pin.
/// </summary>
/// <remarks>
/// The subject pin alone is what a signer says it is; when an entry
/// names a root, the chain is checked too, and a certificate issued by
/// anything but Trusted Signing is refused whatever it says it is.
/// Neither pin restates the trust question the platform answered; they
/// name which eligible signer these specific executables answer to.
/// </remarks>
internal sealed record PublisherPin(
    string Subject,
    string? RootThumbprint,
    IReadOnlyList<string> IntermediateThumbprints,
    string? ProfileEku)
{
    /// <summary>The subject pin — Dravobex, Inc., as Trusted Signing names it.</summary>
    internal const string DravobexSubject = "Dravobex, Inc.";

    /// <summary>
    /// The Trusted Signing root the pin is anchored in: a certificate's
    /// chain must end here to pass.
    /// </summary>
    internal const string TrustedSigningRoot = "F40042E2E5F7E8EF8189FED15519AECE42C3BFA2";

    /// <summary>The Trusted Signing PCA the certificates are issued under.</summary>
    internal const string TrustedSigningPca = "8E750F459DAF9A79D6370DB747AD2226866AD818";

    /// <summary>The signing profile's own code-signing EKU.</summary>
    internal const string DravobexProfileEku = "1.3.6.1.4.1.311.97.472127509.884245062.803107911.980427094";

    /// <summary>
    /// This product's publisher pin: the subject, the Trusted Signing
    /// root, the PCA it issues through, and the profile's EKU.
    /// </summary>
    internal static readonly PublisherPin Dravobex = new(
        DravobexSubject,
        TrustedSigningRoot,
        [
            TrustedSigningPca,
        ],
        DravobexProfileEku);

    /// <summary>
    /// The verdict a valid signature supplies as being this product's own
    /// publisher — used to hold the self-update's own signer to the same
    /// pin the files it replaces answer to.
    /// </summary>
    internal SignatureVerdict AsVerdict(string detail) => new(
        true,
        this.Subject,
        detail,
        [.. this.IntermediateThumbprints, .. this.RootThumbprint is null ? Array.Empty<string>() : [this.RootThumbprint]],
        this.ProfileEku is null ? [] : [this.ProfileEku]);

    /// <summary>
    /// The refusal a valid signature is met with when it is not this
    /// pin's publisher, the message's reason phrase — the subject first,
    /// then the chain, then the profile; <c>null</c> where it is.
    /// </summary>
    internal string? Mismatch(SignatureVerdict verdict)
    {
        // The subject is compared case-sensitively, unlike the thumbprints below, which ignore
        // case.
        if (!string.Equals(verdict.Publisher, this.Subject, StringComparison.Ordinal))
        {
            return $"signed by \"{verdict.Publisher}\", not by \"{this.Subject}\"";
        }

        // A verdict with no chain counts as an empty one, so any pinned root or intermediate then
        // fails.
        var chain = verdict.Chain ?? [];
        // The root must be the chain's last certificate, not merely somewhere in it.
        if (this.RootThumbprint is not null
            && !string.Equals(chain.LastOrDefault(), this.RootThumbprint, StringComparison.OrdinalIgnoreCase))
        {
            return $"signed as \"{this.Subject}\" by a certificate that does not chain to the " +
                   "Trusted Signing root";
        }

        // Every pinned intermediate must appear somewhere in the chain; order and position are not
        // checked.
        if (this.IntermediateThumbprints.Any(pinned =>
                !chain.Contains(pinned, StringComparer.OrdinalIgnoreCase)))
        {
            return $"signed as \"{this.Subject}\" by a certificate that was not issued through Trusted Signing";
        }

        // A verdict with no EKUs fails whenever a profile EKU is pinned; the EKU is compared
        // exactly, case-sensitively.
        if (this.ProfileEku is not null
            && !(verdict.Ekus ?? []).Contains(this.ProfileEku, StringComparer.Ordinal))
        {
            return $"signed as \"{this.Subject}\" by a certificate outside Dravobex's Trusted Signing profile";
        }

        // Null means every pinned part matched; a pin with no root, intermediates or EKU checks
        // the subject alone.
        return null;
    }
}
