/*
 * Checks that default bounds pass and that a value above its ceiling or below one is refused.
 */
using ZaldaRen.CloudSemanticProtocol;

namespace ZaldaRen.CloudSemanticProtocol.Tests;

public class BoundsTests
{
    [Fact]
    public void Bounds_must_lie_between_one_and_their_ceiling()
    {
        new CloudSemanticProtocolBounds().Validate();
        // A page maximum of 33 is above the ceiling.
        Assert.Throws<InvalidOperationException>(() => new CloudSemanticProtocolBounds(MaximumPages: 33).Validate());
        Assert.Throws<InvalidOperationException>(() => new CloudSemanticProtocolBounds(MaximumLines: 0).Validate());
    }
}
