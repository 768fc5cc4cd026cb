/*
 * Drives a running engine against a local catalog server through JSON requests. Keys are handed
 * over as pending files in the data folder, connections are made, replaced and removed, and a
 * catalog is set up from a saved invoice job. A scanned invoice is read, confirmed and exported,
 * and the filed PDF and values are then read back from the server. Each test instance owns its own
 * server, data folder and engine. The engine is started on the first request and reused, so
 * requests within a test share its state.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ZaldaRen.Stubs.ContentCentral;

namespace ZaldaRen.DocumentEngine.Tests;

/// <summary>
/// The engine's Content Central jobs against the stand-in server (stubs/ContentCentral): a key handed over
/// as the desktop hands it, the connection, the catalog set up from a job, and what the server keeps.
/// </summary>
public sealed class ContentCentralTests : IDisposable
{
    /// <summary>
    /// A new server per test instance, so issued keys and filed documents never carry over between
    /// tests.
    /// </summary>
    private readonly ContentCentralServer _server = ContentCentralServer.Start();
    private readonly string _data = Directory.CreateTempSubdirectory("zaldaren-content-central-").FullName;
    /// <summary>
    /// Null until the first Request starts it.
    /// </summary>
    private EngineProcess.Session? _engine;

    public void Dispose()
    {
        // Ends the engine before the server and the data folder it was started on are removed.
        _engine?.Dispose();
        _server.Dispose();
        Directory.Delete(_data, true);
    }

    [Fact]
    public void ConnectedCatalogIsSetUpFromAJobAndImportedAsAnotherJob()
    {
        // Connects, saves the job and applies a catalog built from its filing plan.
        var connection = SetUpInvoiceCatalog();

        var catalogs = Ok(Request(new { command = "content-central-catalogs", connectionId = connection })).GetProperty("items");
        // Exactly one catalog is expected on the connection.
        var catalogId = Assert.Single(catalogs.EnumerateArray()).GetProperty("id").GetString();
        var binding = Ok(Request(new { command = "job-destination-binding", jobId = "job_invoices" }));
        // Applying the catalog bound the job to it.
        Assert.Equal(catalogId, binding.GetProperty("remoteCatalogId").GetString());
        var catalog = Ok(Request(new { command = "content-central-catalog", connectionId = connection, catalogId }));
        // The catalog's fields carry the job's field names, in the job's order.
        Assert.Equal(["Invoice Number", "Invoice Date", "Vendor", "Total"], catalog.GetProperty("documentTypes")[0]
            .GetProperty("fields").EnumerateArray().Select(field => field.GetProperty("name").GetString()));
        var preview = Ok(Request(new { command = "preview-content-central-filing", jobId = "job_invoices" })).GetProperty("previews")[0];
        // The preview files under the type name and then a month folder.
        Assert.Equal(["Invoice", "2026-01"], preview.GetProperty("logicalFolders").EnumerateArray().Select(folder => folder.GetString()));
        var imported = Ok(Request(new
        {
            command = "create-content-central-job", connectionId = connection, catalogId, jobName = "Invoices from Content Central",
            acknowledgedBoundJobId = "job_invoices",
        }));
        Assert.Equal(catalogId, imported.GetProperty("binding").GetProperty("remoteCatalogId").GetString());
        // The imported job carries the catalog's four fields.
        Assert.Equal(4, imported.GetProperty("job").GetProperty("documentTypes")[0].GetProperty("fields").GetArrayLength());
    }

    [Fact]
    public void AReadAndConfirmedDocumentIsFiledInTheCatalogWithItsPdfAndValues()
    {
        SetUpInvoiceCatalog();
        // Renders these text lines as a page image, which the engine reads through the OCR service
        // it was started with.
        var scan = ScannedPages.Png(Path.Combine(_data, "invoice.png"),
            "INVOICE", "Invoice Number: 20417", "Invoice Date: 2026-03-14", "Vendor: Northwind Traders", "Total: 1250.00");
        Ok(Request(new { command = "process", jobId = "job_invoices", files = new[] { scan } }));
        // Values are keyed by field id, matching the ids in InvoiceJob.
        Confirm(new() { ["f_number"] = "20417", ["f_date"] = "2026-03-14", ["f_vendor"] = "Northwind Traders", ["f_total"] = "1250.00" });

        // The export covers exactly the one confirmed document.
        var exported = Assert.Single(Ok(Request(new { command = "run-export", jobId = "job_invoices" })).GetProperty("documents").EnumerateArray());

        Assert.Equal("exported", exported.GetProperty("state").GetString());
        using var http = new HttpClient();
        // The server's listing must hold exactly one filed document.
        var filed = Assert.Single(JsonNode.Parse(http.GetStringAsync(_server.Origin + "/stand-in/documents").Result)!.AsArray())!;
        Assert.Equal(["Invoice", "2026-03"], filed["logicalFolders"]!.AsArray().Select(folder => (string?)folder));
        // The file name joins the vendor, number and date with underscores.
        Assert.Equal("Northwind Traders_20417_2026-03-14.pdf", (string?)filed["filename"]);
        Assert.Equal("20417", (string?)filed["values"]!["Invoice Number"]);
        Assert.Equal("2026-03-14", (string?)filed["values"]!["Invoice Date"]);
        // The total is filed as a number, not as text.
        Assert.Equal(1250.00m, (decimal)filed["values"]!["Total"]!);
        var pdf = http.GetByteArrayAsync($"{_server.Origin}/stand-in/documents/{filed["documentId"]}/content").Result;
        var sent = exported.GetProperty("artifacts").EnumerateArray().Single(artifact => artifact.GetProperty("role").GetString() == "primary-document");
        // The PDF the server holds hashes to the sha256 the export reported for its primary
        // document, in lowercase hex.
        Assert.Equal(sent.GetProperty("sha256").GetString(), Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(pdf)));
        var exportId = exported.GetProperty("exportId").GetString();
        // A delivered export cannot be retried.
        Assert.Equal("That delivery is not safely retryable.", Error(Request(new { command = "retry-content-central-export", exportId })));
        // Cancelling it answers false.
        Assert.False(Ok(Request(new { command = "cancel-content-central-export", exportId })).GetBoolean());
    }

    [Fact]
    public void RecheckReplaceAndRemoveAnswerForTheSavedConnection()
    {
        // A null connection id asks the server for a key on a new API connection.
        var saved = Connect(_server.IssueKey(null)!);
        var connection = saved.GetProperty("connectionId").GetString()!;

        // A fresh recheck reports no failure code.
        Assert.Null(Ok(Request(new { command = "recheck-content-central", connectionId = connection })).GetProperty("lastFailureCode").GetString());
        // Issues a second key on the same remote API connection, which is what replacement needs.
        var replacement = _server.IssueKey(saved.GetProperty("remoteConnectionId").GetString())!;
        var replaced = Ok(Request(new
        {
            command = "replace-content-central-key", connectionId = connection,
            contentCentralConnection = Setup(Hand(replacement), replacement),
        }));
        // The replacement is stored under a new credential reference.
        Assert.NotEqual(saved.GetProperty("credentialReference").GetString(), replaced.GetProperty("credentialReference").GetString());
        Assert.Equal(0, Ok(Request(new { command = "remove-content-central", connectionId = connection })).GetInt32());

        Assert.Equal(0, Ok(Request(new { command = "destination-connections" })).GetArrayLength());
        // Removing the connection also deletes its key files.
        Assert.Empty(Directory.GetFiles(Path.Combine(_data, "content-central-keys")));
    }

    [Fact]
    public void KeysTheServerRefusesOrOfAnotherApiConnectionAreNotKept()
    {
        // A key the server never issued, with its first eight characters as the prefix.
        var notIssued = Request(new { command = "connect-content-central", contentCentralConnection = Setup(Hand("ccp_" + new string('0', 48)), "ccp_0000") });
        Assert.StartsWith("Content Central didn't accept this key.", Error(notIssued));
        // The refused key leaves no connection behind.
        Assert.Equal(0, Ok(Request(new { command = "destination-connections" })).GetArrayLength());

        var saved = Connect(_server.IssueKey(null)!);
        // A key issued on a different API connection.
        var other = _server.IssueKey(null)!;
        var replaced = Request(new
        {
            command = "replace-content-central-key", connectionId = saved.GetProperty("connectionId").GetString(),
            contentCentralConnection = Setup(Hand(other), other),
        });
        Assert.StartsWith("That key belongs to a different Content Central API connection.", Error(replaced));
        var kept = Assert.Single(Ok(Request(new { command = "destination-connections" })).EnumerateArray());
        // The failed replacement leaves the saved connection's reference unchanged.
        Assert.Equal(saved.GetProperty("credentialReference").GetString(), kept.GetProperty("credentialReference").GetString());
        Assert.Equal([saved.GetProperty("credentialReference").GetString() + ".key"],
            Directory.GetFiles(Path.Combine(_data, "content-central-keys")).Select(Path.GetFileName));
    }

    [Theory]
    [InlineData("ref-1", "The protected credential reference is invalid.")]
    [InlineData("cred_../../keys", "The Content Central key reference is not valid.")]
    public void AReferenceNotInTheStoresFormIsRefused(string reference, string refusal)
    {
        // The reference is refused before any key is read, so the key argument only supplies the
        // prefix.
        var answer = Request(new { command = "connect-content-central", contentCentralConnection = Setup(reference, "ccp_0000") });

        Assert.Equal(refusal, Error(answer));
    }

    /// <summary>Connects, saves the invoice job and sets its catalog up in the stand-in; answers the connection's id.</summary>
    private string SetUpInvoiceCatalog()
    {
        // Every step needs the one before it: a connection, then the saved job, then its starter
        // plan.
        var connection = Connect(_server.IssueKey(null)!).GetProperty("connectionId").GetString()!;
        Ok(Request(new { command = "save-job", job = InvoiceJob() }));
        // The starter filing plan is passed as-is into the proposal.
        var plan = Ok(Request(new { command = "starter-filing-plan", jobId = "job_invoices" }));
        var proposal = Ok(Request(new
        {
            command = "propose-content-central-catalog", jobId = "job_invoices", connectionId = connection,
            filingPlan = plan, proposalIntentId = Guid.NewGuid().ToString(),
        }));
        // Apply names the proposal by its plan id and fingerprint, with a fresh idempotency key.
        Ok(Request(new
        {
            command = "apply-content-central-catalog", jobId = "job_invoices", connectionId = connection,
            planId = proposal.GetProperty("planId").GetString(), planFingerprint = proposal.GetProperty("planFingerprint").GetString(),
            idempotencyKey = Guid.NewGuid().ToString(),
        }));
        return connection;
    }

    /// <summary>Reviews the batch's one document as a person does: its type and values set, then the document confirmed.</summary>
    private void Confirm(Dictionary<string, string> values)
    {
        // Confirm expects a batch whose first document came from the latest process run.
        var batch = Ok(Request(new { command = "latest-batch", jobId = "job_invoices" }));
        var batchId = batch.GetProperty("batchId").GetString();
        var document = JsonNode.Parse(batch.GetProperty("documents")[0].GetRawText())!.AsObject();
        var id = (string)document["id"]!;
        // Sets the type fields on the document, then records the change as a type correction.
        document["documentType"] = "Invoice";
        document["documentTypeId"] = "type_invoice";
        document["documentTypeVerified"] = true;
        document = Save(document, "document-type-correction", id, null, new { documentType = "Invoice" });
        // One correction per job field, each built from a fresh parse of InvoiceJob.
        foreach (var field in InvoiceJob()["documentTypes"]![0]!["fields"]!.AsArray())
        {
            var fieldId = (string)field!["id"]!;
            var name = (string)field["name"]!;
            var read = new JsonObject
            {
                ["name"] = name, ["value"] = values[fieldId], ["confidence"] = 1, ["source"] = "operator", ["needsReview"] = false,
                ["fieldId"] = fieldId, ["fieldKind"] = field["kind"]!.DeepClone(), ["verified"] = true,
            };
            var fields = document["fields"]!.AsArray();
            // Any earlier value for the field, matched by id or by name, is replaced so the field
            // appears once.
            var before = fields.FirstOrDefault(value => (string?)value!["fieldId"] == fieldId || (string?)value!["name"] == name);
            if (before is not null)
                fields.Remove(before);
            fields.Add(read);
            // The correction targets "documentId:fieldName" and carries the old entry, or null,
            // and the new one.
            document = Save(document, "field-value-correction", $"{id}:{name}",
                new { documentId = id, fieldName = name, field = before }, new { documentId = id, fieldName = name, field = read });
        }
        // Confirmation comes last, after the type and every field are saved.
        Save(document, "document-confirmed", id, null, null);

        // Each save answers the stored document, and the next correction builds on that, so the
        // changes add up.
        JsonObject Save(JsonObject reviewed, string kind, string target, object? before, object? after) =>
            JsonNode.Parse(Ok(Request(new
            {
                command = "save-document-correction", jobId = "job_invoices", batchId, document = reviewed,
                correction = new
                {
                    kind, targetId = target,
                    beforeJson = before is null ? null : JsonSerializer.Serialize(before),
                    afterJson = after is null ? null : JsonSerializer.Serialize(after),
                },
            })).GetRawText())!.AsObject();
    }

    private JsonElement Connect(string key)
    {
        // Hands the key over as a pending file, then connects with the reference it was given.
        var answer = Request(new { command = "connect-content-central", contentCentralConnection = Setup(Hand(key), key) });
        return Ok(answer);
    }

    /// <summary>Hands a key over as the desktop does: a pending file under a new reference.</summary>
    private string Hand(string key)
    {
        // A reference of "cred_" and 32 hex digits, the form the engine accepts.
        var reference = "cred_" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.Combine(_data, "content-central-keys"));
        // The engine finds the key through the ".pending" file named after the reference.
        File.WriteAllText(Path.Combine(_data, "content-central-keys", reference + ".pending"), key);
        return reference;
    }

    private object Setup(string reference, string key) => new
    {
        displayName = "Stand-in", baseUrl = _server.Origin, credentialReference = reference, redactedKeyPrefix = key[..8],
    };

    /// <summary>Asks the test's engine (started on its data folder with the OCR stand-in) one request.</summary>
    private JsonElement Request(object request)
    {
        // Started once per test on this data folder with the OCR service, then reused.
        _engine ??= EngineProcess.Start(_data, StandIns.Ocr);
        return _engine.Ask(JsonSerializer.SerializeToNode(request)!.AsObject());
    }

    private static JsonElement Ok(JsonElement answer)
    {
        // On failure the whole answer becomes the assertion message.
        Assert.True(answer.GetProperty("ok").GetBoolean(), answer.ToString());
        return answer.GetProperty("result");
    }

    private static string Error(JsonElement answer)
    {
        Assert.False(answer.GetProperty("ok").GetBoolean(), answer.ToString());
        return answer.GetProperty("error").GetProperty("message").GetString()!;
    }

    /// <summary>
    /// Parsed fresh on each call, so changes to the returned node never affect later callers.
    /// </summary>
    private static JsonNode InvoiceJob() => JsonNode.Parse("""
        {"id":"job_invoices","name":"Invoices","description":"Supplier invoices","accent":"#087f9c","bootstrapMode":"manual",
         "status":"active","schemaVersion":1,"createdAt":"2026-01-01T00:00:00Z","updatedAt":"2026-01-01T00:00:00Z",
         "documentTypes":[{"id":"type_invoice","name":"Invoice","semanticId":"invoice","description":"A supplier invoice",
          "status":"active","schemaVersion":1,"position":0,"fields":[
           {"id":"f_number","name":"Invoice Number","semanticId":"invoice_number","kind":"identifier","required":true,"readText":true,"readBarcode":false,"description":"","multiple":false,"position":0},
           {"id":"f_date","name":"Invoice Date","semanticId":"invoice_date","kind":"date","required":true,"readText":true,"readBarcode":false,"description":"","multiple":false,"position":1},
           {"id":"f_vendor","name":"Vendor","semanticId":"vendor_name","kind":"text","required":true,"readText":true,"readBarcode":false,"description":"","multiple":false,"position":2},
           {"id":"f_total","name":"Total","semanticId":"total_amount","kind":"currency","required":true,"readText":true,"readBarcode":false,"description":"","multiple":false,"position":3}]}]}
        """)!;
}
