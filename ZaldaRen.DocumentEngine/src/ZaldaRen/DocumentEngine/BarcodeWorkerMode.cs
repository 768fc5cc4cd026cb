using System.Text;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The worker side of BarcodeSandbox: the same executable, started with --barcode-worker,
/// decoding page images. One JSON request per line on stdin, one response per line on stdout,
/// each prefixed so nothing else that writes to stdout can be mistaken for an answer.
///
/// A request this worker cannot read gets no answer line rather than a wrong one. A poison knob
/// the resilience suite sets in the environment turns a chosen request into a fail-fast here, so
/// the suite can test what the parent does with a process that dies.
/// </summary>
internal static class BarcodeWorkerMode
{
    /// <summary>The one prefix on every transport line this worker writes and the parent reads;
    /// a line without it, whatever else wrote it, is ignored.</summary>
    internal const string Prefix = "@@ZALDAREN@@";
    /// <summary>
    /// Set only by the resilience suite; with it unset the worker never fails fast.
    /// </summary>
    private const string PoisonVariable = "ZALDAREN_BARCODE_SANDBOX_POISON";

    internal static async Task RunAsync()
    {
        var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        // Engines are registered once per process, before any reader is created.
        DesktopBarcodeReaders.RegisterBarcodeEngines();
        using var separatorReader = DesktopBarcodeReaders.CreateSeparatorBarcodeReader();
        using var fullReader = DesktopBarcodeReaders.CreateFullBarcodeReader();
        var poison = Environment.GetEnvironmentVariable(PoisonVariable);

        using var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false), false);
        using var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };

        string? line;
        while ((line = await input.ReadLineAsync()) is not null)
        {
            // Blank lines get no answer and do not count as requests.
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            SandboxRequest? request;
            try
            {
                request = JsonSerializer.Deserialize<SandboxRequest>(line, json);
            }
            catch (JsonException)
            {
                continue; // unreadable request: no answer, so the parent's wait times out and restarts this process
            }
            // Without an id an answer could not be matched, so the parent's deadline deals with it
            // instead.
            if (request is null || string.IsNullOrEmpty(request.Id) || string.IsNullOrEmpty(request.ImagePath))
            {
                continue;
            }

            SandboxResponse response;
            try
            {
                if (!string.IsNullOrEmpty(poison)
                    && request.ImagePath.Contains(poison, StringComparison.OrdinalIgnoreCase))
                {
                    // The resilience suite's decoder-killer: what a decoder library that faults
                    // inside its own process looks like from outside it.
                    Environment.FailFast($"ZaldaRen barcode decode worker: synthetic decoder abort requested by {PoisonVariable} (resilience suite only).");
                }

                // Thorough picks the full reader; otherwise only the separator reader runs, with
                // default options.
                var result = (request.Thorough ? fullReader : separatorReader).Read(request.ImagePath, default);
                // A read that did not succeed is answered as ok with no barcodes, not as a
                // failure, so the parent does not retry it.
                var barcodes = result.Succeeded
                    ? result.Select(barcode => new BarcodeResult(
                        barcode.Value,
                        barcode.Symbology.ToString(),
                        barcode.Confidence.ToString(),
                        barcode.Region.X,
                        barcode.Region.Y,
                        barcode.Region.Width,
                        barcode.Region.Height)).ToList()
                    : new List<BarcodeResult>();
                response = new SandboxResponse(request.Id, true, barcodes, null);
            }
            catch (Exception ex)
            {
                // Decoder exceptions that stay inside this process become an error answer; the
                // parent retries that on a fresh process.
                response = new SandboxResponse(request.Id, false, null, ex.Message);
            }

            // AutoFlush makes each answer reach the parent as soon as it is written.
            await output.WriteLineAsync(Prefix + JsonSerializer.Serialize(response, json));
        }
    }
}
