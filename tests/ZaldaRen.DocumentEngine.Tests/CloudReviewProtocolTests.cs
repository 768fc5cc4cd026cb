/*
 * Checks that identifiers and digests are accepted only in their canonical text forms.
 */
using ZaldaRen.DocumentEngine;

namespace ZaldaRen.DocumentEngine.Tests;

public class CloudReviewProtocolTests
{
    [Fact]
    public void Identifiers_and_digests_take_only_their_canonical_forms()
    {
        Assert.True(CloudReviewProtocol.Identifier(Guid.Empty.ToString("D")));
        // The hyphenated "D" form passes. The 32-digit "N" form without hyphens fails.
        Assert.False(CloudReviewProtocol.Identifier(Guid.Empty.ToString("N")));
        Assert.True(CloudReviewProtocol.Digest(new string('a', 64)));
        // Digests must be 64 lowercase hex characters; uppercase fails.
        Assert.False(CloudReviewProtocol.Digest(new string('A', 64)));
    }
}
