using System.Security.Cryptography;
using ZaldaRen.ServiceHost;

namespace ZaldaRen.Updater;

/// <summary>
/// The two checks a release package passes before it is applied: the
/// hash that names it, and its own assertion of what it holds.
/// </summary>
/// <remarks>
/// The hash proves the bytes are the release's. What it names, the
/// file list proves piece by piece. Neither names which program
/// installs it: that is the signature's job.
/// </remarks>
internal sealed class PackageVerification(ISignatureChecker signatures, PublisherPin? pin = null)
{
    private readonly ISignatureChecker signatures = signatures;
    /// <summary>
    /// With no pin given, the product's own publisher pin applies.
    /// </summary>
    private readonly PublisherPin pin = pin ?? PublisherPin.Dravobex;

    /// <summary>The publisher the always-replaced executables must carry.</summary>
    internal const string PinnedPublisher = PublisherPin.DravobexSubject;

    /// <summary>Whether a package signed by no one is applied.</summary>
    internal const bool AcceptsUnsigned = false;

    /// <summary>The verification this build of the Updater applies.</summary>
    /// <remarks>
    /// Verification is Windows's Authenticode path
    /// (see <see cref="AuthenticodeChecker"/>), held to this product's
    /// publisher pin.
    /// </remarks>
    internal static PackageVerification ForThisBuild() => new(new AuthenticodeChecker());

    /// <summary>
    /// Checks the downloaded package against the digest the update entry
    /// names for it.
    /// </summary>
    internal static void VerifyHash(Stream package, string expectedSha256)
    {
        package.Position = 0;
        // The whole stream is hashed from position 0; the hex is uppercase and compared ignoring
        // case, so either case in the expected digest passes.
        var actual = Convert.ToHexString(SHA256.HashData(package));
        if (!actual.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new UpdateRefusedException(
                $"The package is not the release it claims to be: its SHA-256 is {actual.ToLowerInvariant()}, not {expectedSha256.ToLowerInvariant()}.");
        }
    }

    /// <summary>
    /// Checks the release's own claims: its file list against what is
    /// on disk, then its signatures.
    /// </summary>
    internal void Verify(string folder, string version)
    {
        // The file list is checked before the signatures, so a refusal over the inventory comes
        // first.
        ReleaseFileList.Verify(folder, version, this.signatures, this.pin);
        this.VerifySignatures(folder);
    }

    /// <summary>
    /// Checks every program in <paramref name="folder"/> — each one's own
    /// signature, and the publisher of this product's own ones — without
    /// involving the list.
    /// </summary>
    internal void VerifySignatures(string folder)
    {
        // Each product executable must be present before any signature is checked; a package
        // lacking one is refused even if everything it holds is signed.
        foreach (var own in OwnExecutables)
        {
            if (!File.Exists(Path.Combine(folder, own)))
            {
                throw new UpdateRefusedException("The package does not hold " + own + ".");
            }
        }

        // Every file in every subfolder is examined, not just those the list or the product names.
        foreach (var path in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
        {
            // Files are picked by their MZ header rather than their extension, so a renamed
            // executable is still checked.
            if (!IsProgram(path))
            {
                continue;
            }

            var verdict = this.signatures.Check(path);
            var relative = Path.GetRelativePath(folder, path);
            // Any program, from this product or not, must carry a valid signature.
            if (!verdict.Valid)
            {
                throw new UpdateRefusedException(relative + " has no valid signature (" + verdict.Detail + ").");
            }

            // Only this product's own programs are held to the publisher pin; others only need a
            // valid signature from anyone.
            if (IsOwn(relative))
            {
                var refusal = this.pin.Mismatch(verdict);
                if (refusal is not null)
                {
                    throw new UpdateRefusedException(relative + " is " + refusal + ".");
                }
            }
        }
    }

    /// <summary>
    /// The programs of this product, rooted at the application folder.
    /// A package must hold each of them.
    /// </summary>
    internal static readonly string[] OwnExecutables =
    [
        "ZaldaRen.Service.exe",
        "ZaldaRen.Updater.exe",
        @"document-engine\ZaldaRen.DocumentEngine.exe",
    ];

    /// <summary>Whether this entry belongs to this product, in the root or an inner folder.</summary>
    internal static bool IsOwn(string relativePath) =>
        OwnExecutables.AsSpan().Contains(relativePath, StringComparer.OrdinalIgnoreCase)
        || (Path.GetFileName(relativePath)
               .StartsWith("ZaldaRen", StringComparison.OrdinalIgnoreCase)
            && relativePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether a file is a program to be signature-checked: it opens with an executable's MZ header.</summary>
    internal static bool IsProgram(string path)
    {
        using var stream = File.OpenRead(path);
        // A file shorter than two bytes reads -1 and is not a program.
        return stream.ReadByte() == 'M' && stream.ReadByte() == 'Z';
    }
}
