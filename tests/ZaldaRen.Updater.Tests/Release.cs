/*
 * Builds releases for the updater tests. Resources lays out a payload folder with a manifest,
 * three executables, one extra tree and a file outside that tree; a file list must then be written
 * into service-payload, by the file-list verb or by ReleaseFileList. Package catalogs that list
 * and zips the whole resources folder. The catalog is DER with no signer, so hash checks can pass
 * while any signature check refuses.
 */
using System.Formats.Asn1;
using System.IO.Compression;
using System.Security.Cryptography;

namespace ZaldaRen.Updater.Tests;

/// <summary>A release as its publisher makes one: resources, a file list (file-list), an
/// unsigned catalog naming the list's SHA-256, and the zipped package.</summary>
internal static class Release
{
    internal static string Resources(string version = "6.1.0")
    {
        var resources = Directory.CreateTempSubdirectory().FullName;
        // Creating the nested document-engine folder also creates service-payload, and its Parent
        // is the payload folder that the other files go into.
        var payload = Directory.CreateDirectory(Path.Combine(resources, "service-payload", "document-engine")).Parent!.FullName;
        // The manifest places the extra tree at the same name, so extra/notes.txt belongs to the
        // release, while installer-only.txt, outside any named tree, does not.
        File.WriteAllText(Path.Combine(payload, "payload.json"), $$"""{"version":"{{version}}","include":[{"from":"extra","to":"extra"}]}""");
        foreach (var name in new[] { "ZaldaRen.Service.exe", "ZaldaRen.Updater.exe", "document-engine/ZaldaRen.DocumentEngine.exe" })
            File.WriteAllText(Path.Combine(payload, name), "MZ " + name);
        Directory.CreateDirectory(Path.Combine(resources, "extra"));
        File.WriteAllText(Path.Combine(resources, "extra", "notes.txt"), "notes");
        File.WriteAllText(Path.Combine(resources, "installer-only.txt"), "not the service's");
        return resources;
    }

    /// <summary>
    /// The encoding depends only on listDigest, because the time and every other value are fixed,
    /// so the same list always yields the same catalog bytes.
    /// </summary>
    internal static byte[] Catalog(byte[] listDigest)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            // The outer object identifier marks PKCS #7 signed data, followed by version 1 and an
            // empty set of digest algorithms.
            writer.WriteObjectIdentifier("1.2.840.113549.1.7.2");
            using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
            using (writer.PushSequence())
            {
                writer.WriteInteger(1);
                writer.PushSetOf(); writer.PopSetOf();
                // The encapsulated content is the catalog itself, typed by its own identifier and
                // wrapped in an explicit context tag 0.
                using (writer.PushSequence())
                {
                    writer.WriteObjectIdentifier("1.3.6.1.4.1.311.10.1");
                    using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
                    using (writer.PushSequence())
                    {
                        using (writer.PushSequence()) writer.WriteObjectIdentifier("1.3.6.1.4.1.311.12.1.1");
                        writer.WriteOctetString([1]);
                        writer.WriteUtcTime(DateTimeOffset.UnixEpoch);
                        using (writer.PushSequence()) writer.WriteObjectIdentifier("1.3.6.1.4.1.311.12.1.2");
                        using (writer.PushSequence())
                        using (writer.PushSequence())
                        {
                            writer.WriteOctetString([2]);
                            writer.PushSetOf();
                            // A single member entry carries, innermost, the SHA-256 identifier and
                            // the file list's digest, which is the value a verifier compares with
                            // the list's own hash.
                            using (writer.PushSequence())
                            {
                                writer.WriteObjectIdentifier("1.3.6.1.4.1.311.2.1.4");
                                writer.PushSetOf();
                                using (writer.PushSequence())
                                {
                                    using (writer.PushSequence()) writer.WriteObjectIdentifier("1.3.6.1.4.1.311.2.1.15");
                                    using (writer.PushSequence())
                                    {
                                        using (writer.PushSequence()) writer.WriteObjectIdentifier("2.16.840.1.101.3.4.2.1");
                                        writer.WriteOctetString(listDigest);
                                    }
                                }
                                writer.PopSetOf();
                            }
                            writer.PopSetOf();
                        }
                    }
                }
                // The signer-info set is left empty, so the catalog holds no signature at all.
                writer.PushSetOf(); writer.PopSetOf();
            }
        }
        return writer.Encode();
    }

    /// <summary>Catalogs the listed resources and zips them as a package.</summary>
    internal static string Package(string resources)
    {
        var payload = Path.Combine(resources, "service-payload");
        // Reads service-files.json, which must already exist, and writes its catalog beside it
        // before zipping, so the package holds both.
        File.WriteAllBytes(Path.Combine(payload, "service-files.cat"), Catalog(SHA256.HashData(File.ReadAllBytes(Path.Combine(payload, "service-files.json")))));
        var package = Path.Combine(Directory.CreateTempSubdirectory().FullName, "zaldaren.nupkg");
        using var zip = ZipFile.Open(package, ZipArchiveMode.Create);
        foreach (var file in Directory.EnumerateFiles(resources, "*", SearchOption.AllDirectories))
            zip.CreateEntryFromFile(file, "lib/app/resources/" + Path.GetRelativePath(resources, file).Replace('\\', '/'));
        return package;
    }
}
