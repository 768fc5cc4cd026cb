/*
 * Verifies a file's Authenticode signature in two stages. Verify copies a file-info structure into
 * unmanaged memory, points a trust-data structure at it and calls WinVerifyTrust. Check turns any
 * nonzero status into an invalid verdict. Only on a zero status does it read the signer's
 * certificate from the file, build its chain with the file's embedded certificates as extra store,
 * and gather the chain's thumbprints, the enhanced key usages and the publisher's simple name into
 * a valid verdict.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ZaldaRen.Updater;

/// <summary>
/// Verifies the Authenticode signature of a file with the operating system's own
/// WinVerifyTrust, and reads off the signer's details on success.
/// </summary>
internal sealed class AuthenticodeChecker : ISignatureChecker
{
    // WinTrust's file-based verification, the identifiers straight out of the
    // Windows documentation and header files.
    private static readonly Guid GenericVerify =
        new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    private const uint NoInterface = 0x00000002;
    private const uint NoRevocationCheck = 0x00000000;
    private const uint ChoiceFile = 1;
    private const uint RevocationCheckNone = 0x00000010;

    /// <summary>
    /// Sequential layout keeps the fields in the native order, and Size must carry the structure's
    /// own marshalled size. Path is marshalled as a pointer to a wide string that StructureToPtr
    /// allocates.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileInfo
    {
        public uint Size;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Path;
        public IntPtr FileHandle;
        public IntPtr KnownSubject;
    }

    /// <summary>
    /// Passed by reference straight to WinVerifyTrust, so the field order must match the native
    /// layout; the pointer fields left unset stay zero.
    /// </summary>
    private struct TrustData
    {
        public uint Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint InterfaceChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr File;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProviderFlags;
        public uint InterfaceContext;
        public IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action,
        ref TrustData data);

    public SignatureVerdict Check(string path)
    {
        var status = Verify(path);
        if (status != 0)
        {
            // Status 0x800B0100 is reported as "not signed". Any other nonzero status is shown in
            // eight hex digits, and a negative int prints in its two's-complement form.
            return new SignatureVerdict(false, null,
                status == unchecked((int)0x800B0100) ? "not signed"
                    : $"Windows refused the signature, code 0x{status:X8}");
        }

        try
        {
            using var signer = new X509Certificate2(
                X509Certificate.CreateFromSignedFile(path));

            // Build the chain with the file's own certificates as extra store
            // content.
            var extra = new X509Certificate2Collection();
            extra.Import(path);

            using var chain = new X509Chain();
            // The chain skips revocation and ignores expired certificates, and the result of Build
            // is not consulted. It only supplies the thumbprints; the trust decision was already
            // made by WinVerifyTrust.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags =
                X509VerificationFlags.IgnoreNotTimeValid
                | X509VerificationFlags.IgnoreCtlNotTimeValid;
            chain.ChainPolicy.ExtraStore.AddRange(extra);
            chain.Build(signer);
            var chainThumbprints = chain.ChainElements
                .Select(element => element.Certificate.Thumbprint)
                .ToArray();
            var ekus = signer.Extensions.OfType<X509EnhancedKeyUsageExtension>()
                .SelectMany(extension => extension.EnhancedKeyUsages.Cast<Oid>())
                .Select(oid => oid.Value ?? "")
                .ToArray();
            // The imported certificates are disposed only after their thumbprints have been copied
            // into strings. The signer and the chain are disposed by their using declarations.
            foreach (var certificate in extra)
            {
                certificate.Dispose();
            }

            var publisher = signer.GetNameInfo(X509NameType.SimpleName, false);
            return new SignatureVerdict(true, publisher, "valid", chainThumbprints,
                ekus);
        }
        catch (CryptographicException error)
        {
            // Reaching here means WinVerifyTrust accepted the file but its certificates could not
            // be read, and the verdict is still invalid.
            return new SignatureVerdict(false, null,
                "the signer could not be read: " + error.Message);
        }
    }

    private static int Verify(string path)
    {
        var info = new FileInfo
        {
            Size = (uint)Marshal.SizeOf<FileInfo>(),
            Path = path,
        };
        var infoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());
        try
        {
            // Passing false is correct for freshly allocated memory, which holds no earlier
            // structure to free.
            Marshal.StructureToPtr(info, infoPointer, false);
            var data = new TrustData
            {
                Size = (uint)Marshal.SizeOf<TrustData>(),
                InterfaceChoice = NoInterface,
                RevocationChecks = NoRevocationCheck,
                UnionChoice = ChoiceFile,
                File = infoPointer,
                ProviderFlags = RevocationCheckNone,
            };
            var action = GenericVerify;
            return WinVerifyTrust(new IntPtr(-1), ref action, ref data);
        }
        finally
        {
            // DestroyStructure frees the path string whose pointer lives inside the block, so it
            // must run before FreeHGlobal releases that block.
            Marshal.DestroyStructure<FileInfo>(infoPointer);
            Marshal.FreeHGlobal(infoPointer);
        }
    }
}
