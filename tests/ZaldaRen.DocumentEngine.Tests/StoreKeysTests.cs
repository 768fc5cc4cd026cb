/*
 * Checks that the engine's store keeps one row per key when the same entry is written again: a
 * page seam seen again after a page is removed and restored, and a job template whose learned
 * section lists a layout, a field map, a confirmed shape and a boundary tuning lesson twice. One
 * engine session processes a two-page PDF and a one-page PNG, removes and restores page 2, exports
 * the job template, replaces its learned section with the doubled entries from Learned, and
 * applies the file back. The SQLite store is opened read-only only after the engine is disposed,
 * and Rows reads the tables directly.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using static ZaldaRen.DocumentEngine.Tests.InvoiceJob;

namespace ZaldaRen.DocumentEngine.Tests;

/// <summary>
/// The store's rows that its OR IGNORE and OR REPLACE writes keep single: a page removed and restored, and a job
/// setup file that carries an entry twice, each leave one row where the statement meant one.
/// </summary>
public sealed class StoreKeysTests : IDisposable
{
    /// <summary>
    /// The job id every request here names.
    /// </summary>
    private const string Job = "job-keys";
    /// <summary>
    /// A fresh folder for each test, holding the engine's data folder, the drawn pages and the
    /// template file.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("zaldaren-keys-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void ARepeatedSeamLayoutShapeOrLessonLeavesOneRow()
    {
        // The same data folder is opened again with SQLite after the engine stops.
        var data = Path.Combine(_folder, "data");
        using (var engine = EngineProcess.Start(data, StandIns.Ocr))
        {
            Result(engine.Ask(SaveJob()));
            // Three scanned pages: two in one PDF that share a vendor name and Page x of 2 marks,
            // and a purchase order as a PNG.
            var read = Result(engine.Ask(new JsonObject
            {
                ["command"] = "process", ["jobId"] = Job,
                ["files"] = new JsonArray(
                    ScannedPages.Pdf(Path.Combine(_folder, "two.pdf"),
                        ["INVOICE", "Crane Tools GmbH", "Invoice No: 20417", "Page 1 of 2"], ["Crane Tools GmbH", "Page 2 of 2", "Total: 410.00"]),
                    ScannedPages.Png(Path.Combine(_folder, "order.png"), "PURCHASE ORDER", "Order Number: 88123")),
            }));
            var batch = read.GetProperty("batchId").GetString()!;
            // The first returned document is the one whose page 2 is removed and restored.
            var document = read.GetProperty("documents")[0].GetProperty("id").GetString()!;
            // Page 2 out and back in: the seam before page 3 is observed again each time.
            Result(engine.Ask(Request("remove-page", batch, document, new JsonObject
            {
                ["position"] = 2, ["correction"] = new JsonObject { ["kind"] = "page-removed", ["targetId"] = document + ":2" },
            })));
            Result(engine.Ask(Request("restore-page", batch, document, new JsonObject
            {
                ["pages"] = new JsonArray(new JsonObject { ["number"] = 2 }),
                ["correction"] = new JsonObject { ["kind"] = "page-restored", ["targetId"] = document + ":2" },
            })));

            // A setup file from another workstation naming one layout, its field map, a confirmed shape and a
            // page-break lesson twice each.
            var file = Path.Combine(_folder, "keys.zaldarenjob");
            // The template is written to the path given as query.
            Result(engine.Ask(new JsonObject { ["command"] = "export-job-template", ["jobId"] = Job, ["query"] = file }));
            var template = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
            // Swaps in a learned section whose entries each appear twice.
            template["learned"] = Learned();
            File.WriteAllText(file, template.ToJsonString());
            // Applying the template reads the doubled entries back in, which is where the
            // duplicate writes happen.
            Result(engine.Ask(new JsonObject { ["command"] = "apply-job-template", ["jobId"] = Job, ["files"] = new JsonArray(file) }));
        }

        // Read-only, with pooling off, so the connection holds the file only for this check.
        using var store = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(data, "zaldaren.db"), Mode = SqliteOpenMode.ReadOnly, Pooling = false,
        }.ToString());
        store.Open();
        // Ordering by the right page and then the left yields (1,2) then (2,3); the seam before
        // page 3 appears once although it was observed again on restore.
        Assert.Equal([(1, 2), (2, 3)], Rows(store, "SELECT left_page_number, right_page_number FROM boundary_observations ORDER BY right_page_number, left_page_number")
            .Select(row => (Convert.ToInt32(row[0]), Convert.ToInt32(row[1]))));
        // Each of these tables was fed the same entry twice by the template and must hold one row.
        Assert.Single(Rows(store, "SELECT layout_id FROM inherited_layouts"));
        Assert.Single(Rows(store, "SELECT field_name FROM inherited_layout_field_maps"));
        Assert.Single(Rows(store, "SELECT shape FROM inherited_confirmed_shapes"));
        Assert.Single(Rows(store, "SELECT summary FROM job_boundary_tuning"));
    }

    private static JsonObject Learned()
    {
        // A new object on each call, since one JsonNode cannot sit in two arrays; both copies
        // share the id L1.
        JsonObject Layout() => new()
        {
            ["id"] = "L1", ["documentType"] = "Invoice", ["memberTypes"] = new JsonArray("Invoice"),
            ["marks"] = new JsonArray(new JsonArray("INVOICE", "Invoice No")), ["family"] = "", ["separating"] = new JsonArray(),
            ["distinguishing"] = new JsonArray(), ["hasContrast"] = null, ["ink"] = new JsonArray(),
        };
        // Both maps name layout L1 and Invoice No, so they share the same key.
        JsonObject Map() => new()
        {
            ["layoutId"] = "L1", ["fieldName"] = "Invoice No", ["strategy"] = "right-of-label", ["anchor"] = "Invoice No",
            ["valueLineCount"] = 1, ["builtFromExamples"] = 3,
        };
        // Ten values, one for each of the ten columns listed below, in the same order.
        JsonArray Lesson() => new("2025-03-01T10:00:00.0000000+00:00", "0.8", "0.1", "0.7", "0.1", "0.6", "12", "0.5", "0.75", "Start similarity raised");
        return new JsonObject
        {
            ["layouts"] = new JsonArray(Layout(), Layout()),
            ["fieldMaps"] = new JsonArray(Map(), Map()),
            ["tableMaps"] = new JsonArray(), ["boundaryOpenings"] = new JsonArray(), ["boundaryContinuations"] = new JsonArray(),
            ["confirmedShapes"] = new JsonArray(new JsonObject
            {
                ["documentType"] = "Invoice", ["field"] = "Invoice No", ["shapes"] = new JsonArray("99999", "99999"),
            }),
            ["learnedRows"] = new JsonArray(new JsonObject
            {
                ["table"] = "job_boundary_tuning",
                ["columns"] = new JsonArray("adopted_at", "recurring_start_similarity", "recurring_start_margin",
                    "recurring_continuation_similarity", "recurring_continuation_margin", "learned_profile_similarity",
                    "labels_measured", "fitness_before", "fitness_after", "summary"),
                ["rows"] = new JsonArray(Lesson(), Lesson()),
            }),
        };
    }

    /// <summary>
    /// Copies every row's values into its own array, sized by the reader's column count.
    /// </summary>
    private static List<object[]> Rows(SqliteConnection store, string sql)
    {
        using var command = store.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// The Invoice type with only the Invoice No field.
    /// </summary>
    private static JsonObject SaveJob() => Save(Job, [Field("f-number", "Invoice No", "text", 0)]);

    /// <summary>
    /// Fills in the class's job id.
    /// </summary>
    private static JsonObject Request(string command, string batch, string document, JsonObject more) =>
        InvoiceJob.Request(Job, command, batch, document, more);
}
