/*
 * Checks the wire name given to a scan outcome and which outcomes carry a message, with the
 * scanner's name placed into the not-found text.
 */
using ZaldaRen.ScannerHost;
using ZaldaRen.ScannerHost.Twain.Session;

namespace ZaldaRen.ScannerHost.Tests;

public class ScanOutcomesTests
{
    [Fact]
    public void Outcomes_go_on_the_wire_lower_camel_and_only_failures_carry_a_message()
    {
        Assert.Equal("paperJam", ScanOutcomes.Wire(ScanOutcome.PaperJam));
        Assert.Null(ScanOutcomes.Message(ScanOutcome.Cancelled, "Stand-in"));
        Assert.Equal("Scanner not found: Flatbed", ScanOutcomes.Message(ScanOutcome.NotFound, "Flatbed"));
    }
}
