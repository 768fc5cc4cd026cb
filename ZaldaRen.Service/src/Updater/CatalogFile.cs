using System.Formats.Asn1;

namespace ZaldaRen.Updater;

/// <summary>
/// Reads the members of a Windows catalog file (<c>.cat</c>): a PKCS #7 signed certificate trust
/// list whose subjects each carry, in their indirect-data attribute, the digest of one file. The
/// signature is not looked at here; that is the signature checker's.
/// </summary>
internal static class CatalogFile
{
    internal const string TrustListType = "1.3.6.1.4.1.311.10.1";
    internal const string IndirectDataType = "1.3.6.1.4.1.311.2.1.4";

    /// <summary>One member's digest and the algorithm (OID) it was made with.</summary>
    internal sealed record Member(string DigestAlgorithm, byte[] Digest);

    /// <exception cref="UpdateRefusedException">The file is not a catalog.</exception>
    internal static IReadOnlyList<Member> Members(string path)
    {
        try
        {
            return Read(File.ReadAllBytes(path));
        }
        catch (Exception error) when (error is AsnContentException or ArgumentException or InvalidOperationException)
        {
            throw new UpdateRefusedException($"{Path.GetFileName(path)} is not a catalog: {error.Message}");
        }
    }

    private static IReadOnlyList<Member> Read(byte[] bytes)
    {
        var contentInfo = new AsnReader(bytes, AsnEncodingRules.BER).ReadSequence();
        contentInfo.ReadObjectIdentifier();
        var signedData = contentInfo.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadSequence();
        signedData.ReadInteger();
        signedData.ReadSetOf();
        var encapsulated = signedData.ReadSequence();
        if (encapsulated.ReadObjectIdentifier() != TrustListType)
            throw new InvalidOperationException("it holds no certificate trust list");
        var content = encapsulated.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0));
        // PKCS #7 carries the list itself; CMS wraps it in an octet string.
        var list = content.PeekTag().HasSameClassAndValue(Asn1Tag.PrimitiveOctetString)
            ? new AsnReader(content.ReadOctetString(), AsnEncodingRules.BER).ReadSequence()
            : content.ReadSequence();

        var members = new List<Member>();
        while (list.HasData)
        {
            if (!list.PeekTag().HasSameClassAndValue(Asn1Tag.Sequence))
            {
                list.ReadEncodedValue();
                continue;
            }
            var element = list.ReadSequence();
            // The trusted subjects are the sequence of sequences that each open with an octet string.
            if (!element.HasData || !element.PeekTag().HasSameClassAndValue(Asn1Tag.Sequence))
                continue;
            var first = new AsnReader(element.PeekEncodedValue(), AsnEncodingRules.BER).ReadSequence();
            if (!first.HasData || !first.PeekTag().HasSameClassAndValue(Asn1Tag.PrimitiveOctetString))
                continue;
            while (element.HasData)
            {
                var subject = element.ReadSequence();
                subject.ReadOctetString();
                if (!subject.HasData) continue;
                var attributes = subject.ReadSetOf();
                while (attributes.HasData)
                {
                    var attribute = attributes.ReadSequence();
                    if (attribute.ReadObjectIdentifier() != IndirectDataType) continue;
                    var values = attribute.ReadSetOf();
                    while (values.HasData)
                    {
                        var indirect = values.ReadSequence();
                        indirect.ReadEncodedValue();
                        var digestInfo = indirect.ReadSequence();
                        var algorithm = digestInfo.ReadSequence().ReadObjectIdentifier();
                        members.Add(new Member(algorithm, digestInfo.ReadOctetString()));
                    }
                }
            }
        }
        return members;
    }
}
