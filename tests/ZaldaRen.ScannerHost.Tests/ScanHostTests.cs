/*
 * Drives ScanHost against a TWAIN manager opened through NativeManager.Open, recording every event
 * line the host emits. The tests list sources, scan from a duplex feeder (memory transfer) and a
 * flatbed (native transfer), cancel mid-scan, ask for an unknown source, classify a scan end, and
 * run the entry point with bad arguments. Each test instance writes pages to its own temp folder,
 * which is deleted only if a scan created it.
 */
using System.Text;
using ZaldaRen.ScannerHost;
using ZaldaRen.ScannerHost.Twain.Native;
using ZaldaRen.ScannerHost.Twain.Session;

namespace ZaldaRen.ScannerHost.Tests;

/// The host's jobs through ScanHost, the TWAIN session and the stand-in manager (stubs/Twain) beside the tests.
public class ScanHostTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits without dashes, so every test instance gets a distinct
    /// folder.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "scanhost-" + Guid.NewGuid().ToString("N"));
    private readonly List<string> events = [];

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    /// <summary>
    /// The first argument opens a new manager each time the host calls it. The event callback
    /// records each line before passing it on to the test's own handler.
    /// </summary>
    private ScanHost Host(Action<string>? onEvent = null) => new(() => NativeManager.Open(_ => { }, out _)!, line =>
    {
        events.Add(line);
        onEvent?.Invoke(line);
    }, _ => { });

    [Fact]
    public void List_gives_the_sources_the_manager_offers()
    {
        var result = Host().List();
        Assert.True(result.Ok);
        Assert.Equal(["Stand-in Feeder", "Stand-in Flatbed"], result.Sources.Select(source => source.Name));
        Assert.Contains("\"hostArchitecture\":\"x64\"", ScanHost.Serialize(result));
    }

    [Theory]
    [InlineData("Stand-in Feeder", 6)] // memory transfer, both sides of three sheets
    [InlineData("Stand-in Flatbed", 1)] // native transfer
    public void Acquire_writes_every_page_into_the_folder_as_a_png(string source, int pages)
    {
        var result = Host().Acquire(source, folder, CancellationToken.None);
        Assert.True(result.Ok, result.Detail);
        Assert.Equal(pages, result.Pages);
        Assert.Equal(pages, result.Files.Count);
        Assert.All(result.Files, file => Assert.Equal("\u0089PNG", Encoding.Latin1.GetString(File.ReadAllBytes(file), 0, 4)));
        Assert.Contains(events, line => line.StartsWith("{\"type\":\"applied\""));
    }

    [Fact]
    public void A_scan_that_ends_completed_is_a_success() // as when the feeder runs out after the first page
    {
        // A NoMedia condition is classified at page 3 and the scan ends with a success reply, so
        // the scan as a whole is expected to count as a success.
        Assert.True(new ScanEnd(Conditions.Classify(new TwainReply(1, Cc.NoMedia), 3), 3, TwainReply.Success).IsSuccess);
    }

    [Fact]
    public void Acquire_of_an_unknown_source_fails_with_no_pages()
    {
        var result = Host().Acquire("No Such Scanner", folder, CancellationToken.None);
        Assert.False(result.Ok);
        Assert.Equal("notFound", result.Outcome);
        Assert.Equal("Scanner not found: No Such Scanner", result.Error);
        Assert.Empty(result.Files);
    }

    [Fact]
    public void Cancel_during_a_duplex_scan_stops_after_the_sheet_inside()
    {
        using var cancel = new CancellationTokenSource();
        // Cancels at the first page event. The duplex sheet already under way still yields both of
        // its sides, which is why two files are expected.
        var result = Host(line => { if (line.Contains("\"type\":\"page\"")) cancel.Cancel(); }).Acquire("Stand-in Feeder", folder, cancel.Token);
        Assert.True(result.Ok, result.Detail);
        Assert.Equal("cancelled", result.Outcome);
        Assert.Equal(2, result.Files.Count);
    }

    [Fact]
    public void A_wrong_command_line_gives_exit_code_2()
    {
        // Calls Main through reflection: the string array is the single argument, and the boxed
        // int it returns is compared with 2.
        Assert.Equal(2, typeof(ScanHost).Assembly.EntryPoint!.Invoke(null, [new[] { "--scan" }]));
    }
}
