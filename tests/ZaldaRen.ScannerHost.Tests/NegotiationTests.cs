/*
 * Checks the choices made before and after a TWAIN scan with direct calls on fixed inputs. These
 * are the resolution taken from a capability reading, the transfer mechanism and pixel kind, how a
 * reply and the pages already taken become an outcome, and whether a duplex front lacks its back.
 */
using ZaldaRen.ScannerHost.Twain.Session;

namespace ZaldaRen.ScannerHost.Tests;

public class NegotiationTests
{
    [Fact]
    public void Resolution_is_the_nearest_offered_the_higher_on_a_tie_and_clamped_to_a_range()
    {
        // Asking 300 from 100, 150 and 200 gives 200, the closest. From 200 and 400, both 100
        // away, the higher 400 wins. With an empty list, 1200 comes back as 600. With no reading,
        // the requested 300 stands.
        Assert.Equal(200, Negotiation.NearestResolution(new CapReading(7, [100, 150, 200], 100), 300));
        Assert.Equal(400, Negotiation.NearestResolution(new CapReading(7, [200, 400], 200), 300));
        Assert.Equal(600, Negotiation.NearestResolution(new CapReading(7, [], 100, 75, 600, 1), 1200));
        Assert.Equal(300, Negotiation.NearestResolution(null, 300));
        Assert.True(new CapReading(7, [], 100, 75, 600, 1).Offers(300));
        Assert.False(new CapReading(7, [], 100, 75, 600, 1).Offers(1200));
    }

    [Fact]
    public void Big_pages_go_through_memory_only_on_a_32_bit_host()
    {
        // Only 600 dpi RGB on a 32-bit host goes through memory; the same page on a 64-bit host,
        // or 300 dpi on a 32-bit one, stays native. Without RGB, gray is chosen over black and
        // white.
        Assert.Equal(TransferMechanism.Memory, Negotiation.ChooseMechanism(600, PixelKind.Rgb, is32Bit: true));
        Assert.Equal(TransferMechanism.Native, Negotiation.ChooseMechanism(300, PixelKind.Rgb, is32Bit: true));
        Assert.Equal(TransferMechanism.Native, Negotiation.ChooseMechanism(600, PixelKind.Rgb, is32Bit: false));
        Assert.Equal(PixelKind.Gray, Negotiation.ClosestPixel([PixelKind.BlackWhite, PixelKind.Gray], PixelKind.Rgb));
    }

    [Fact]
    public void Failures_map_to_outcomes_by_condition_and_pages_taken()
    {
        // The same reply gives NoPaper when no page was taken, but Completed after three pages.
        Assert.Equal(ScanOutcome.NoPaper, Conditions.Classify(new TwainReply(1, 0x1d), 0));
        Assert.Equal(ScanOutcome.Completed, Conditions.Classify(new TwainReply(1, 0x1d), 3));
        Assert.Equal(ScanOutcome.DoubleFeed, Conditions.Classify(new TwainReply(1, 0x15), 1));
        Assert.Equal(ScanOutcome.Busy, Conditions.Classify(new TwainReply(10, 0), 0));
        Assert.Equal(ScanOutcome.Offline, Conditions.ClassifyOpen(new TwainReply(1, 1)));
        Assert.Equal(ScanOutcome.NotFound, Conditions.ClassifyOpen(new TwainReply(1, 3)));
    }

    [Fact]
    public void Under_duplex_a_front_is_unpaired_by_its_side_or_else_by_an_odd_count()
    {
        // A known side decides over the count: a back is paired even at an odd 3, and a front is
        // unpaired even at 2. With an unknown side the odd count decides, and without duplex
        // nothing is unpaired.
        Assert.True(TwainScan.UnpairedFront(true, PageSide.Unknown, 3));
        Assert.False(TwainScan.UnpairedFront(true, PageSide.Back, 3));
        Assert.True(TwainScan.UnpairedFront(true, PageSide.Front, 2));
        Assert.False(TwainScan.UnpairedFront(false, PageSide.Unknown, 3));
    }
}
