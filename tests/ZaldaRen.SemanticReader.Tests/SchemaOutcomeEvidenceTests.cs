/*
 * Gives SelectAdditions one example text, three candidates citing example 1, and "invoice" in the
 * third list, then checks which labels come back to be added.
 */
using ZaldaRen.SemanticReader;

namespace ZaldaRen.SemanticReader.Tests;

public class SchemaOutcomeEvidenceTests
{
    [Fact]
    public void Only_a_label_and_value_that_begin_a_line_of_the_example_are_added()
    {
        var examples = new[] { "Invoice 42\nDue Date: 2026-01-31\nTotal 12.50" };
        var additions = SchemaOutcomeEvidence.SelectAdditions(
            examples,
            new[]
            {
                new SchemaOutcomeCandidate(1, "Due Date", "2026-01-31", "Due Date: 2026-01-31"),
                new SchemaOutcomeCandidate(1, "Total", "12", "Total 12"),
                new SchemaOutcomeCandidate(1, "Invoice", "42", "Invoice 42"),
            },
            new[] { "invoice" },
            Array.Empty<string>());
        // Only Due Date passes; Total, whose value 12 stops short of the printed 12.50, and
        // Invoice are left out.
        Assert.Equal(new[] { "Due Date" }, additions);
    }
}
