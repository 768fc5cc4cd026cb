/*
 * Packages a job's configuration and learned records into an indented JSON template file, and
 * reads such a file back. Both WriteFile and ReadFile first call AssertTemplateShapesOnly, which
 * walks JobTemplateFile's public properties by reflection and throws on any type that is not an
 * allowed scalar, an allowed read-only collection or a listed record. WriteFile takes the carried
 * model files and route bytes from ExportNotes and copies them into a hash-named folder beside the
 * template before the template itself is written. Every write goes through ReplaceFile, which
 * writes a temporary file and then moves it into place. ReadFile checks the schema version on a
 * parsed JSON tree, deserializes with the same serializer options, and fills in learned lists that
 * older files leave out. The static tables and text lists say which lesson tables travel, by which
 * columns or records, and which stay behind and why.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A job's configuration and what it learned, packaged to set up another job.
///
/// What a template holds and what stays behind is listed in <see cref="Includes"/>
/// and <see cref="Excludes"/>. The whole reachable shape of the template type is
/// checked when a template is written and read, so a field of a type this file
/// never declared fails instead of travelling silently.
/// </summary>
public static class JobTemplates {
    /// <summary>
    /// The template file's schema version. A file with a newer version is refused
    /// when it is read.
    /// </summary>
    public const int CurrentSchemaVersion = 10;

    /// <summary>
    /// What the detail of a lesson row inherited from a job setup file starts
    /// with, so it can be told apart from a row an operator made.
    /// </summary>
    internal const string InheritedSummary = "Inherited from a job setup file: ";

    /// <summary>
    /// How many times an inherited lesson must have turned wrong before it can be
    /// retired.
    /// </summary>
    internal const int InheritedLessonRetiresAt = 2;

    /// <summary>
    /// An inherited lesson is retired once it turned wrong at least
    /// <see cref="InheritedLessonRetiresAt"/> times and more often than it put
    /// something right.
    /// </summary>
    internal static bool InheritedLessonHarms(int turnedWrong, int putRight) =>
        turnedWrong >= InheritedLessonRetiresAt && turnedWrong > putRight;

    /// <summary>
    /// Check that every type reachable from the template is a scalar, a collection
    /// of allowed types, or a record declared for templates. Throws otherwise.
    /// Every public operation calls this first.
    /// </summary>
    public static void AssertTemplateShapesOnly() {
        // Each call starts a fresh visited set, so every public operation walks the whole type
        // graph again from the root record. The error message names the first property path that
        // reached a type that is not allowed.
        Walk(typeof(JobTemplateFile), "template", new HashSet<Type>());
    }

    /// <summary>
    /// Recursive check of one type, where path is the dotted route from the root used in the error
    /// message, such as "template.Learned.Layouts[]". A type that passes is either a scalar, an
    /// array or allowed collection whose element types pass, or a listed record whose public
    /// properties all pass.
    /// </summary>
    private static void Walk(Type type, string path, HashSet<Type> visited) {
        // Unwraps int? to int (and the same for other nullable value types), so nullable scalars
        // are checked as their plain type.
        type = Nullable.GetUnderlyingType(type) ?? type;

        // Scalars end the walk here and are never added to visited; only records are tracked for
        // cycles.
        if (AllowedScalars.Contains(type)) {
            return;
        }
        // Arrays are checked by their element type, so byte[] fails because byte is not an allowed
        // scalar.
        if (type.IsArray) {
            Walk(type.GetElementType()!, path + "[]", visited);
            return;
        }
        // Only the exact open generic interfaces in CollectionShapes match here. A property typed
        // List<T>, Dictionary<K,V> or IEnumerable<T> falls through to the record check below and
        // throws.
        if (type.IsGenericType && CollectionShapes.Contains(type.GetGenericTypeDefinition())) {
            // For a dictionary, both the key type and the value type are walked, and both get the
            // same "[]" suffix in the path.
            foreach (var argument in type.GetGenericArguments()) {
                Walk(argument, path + "[]", visited);
            }
            return;
        }

        // A type not declared for templates may not travel: sharing a type with the
        // job record is how a field nobody meant to share reaches a shared file.
        if (!AllowedShapes.Contains(type)) {
            // The same exception covers enums, DateTime, long, decimal and any concrete collection
            // class, because none of them is in AllowedScalars or AllowedShapes.
            throw new InvalidOperationException(
                $"A job template may only be made of the records declared in JobTemplate.cs, and " +
                $"{path} is a {type.Name}. Mirror it with a template-local record instead: sharing a " +
                $"type with the job record is how a field nobody meant to share reaches a shared file.");
        }

        // A record is added only after it has passed the allow-list check, so a record that refers
        // back to itself, or two properties that share a record type, are walked only once and the
        // recursion ends.
        if (!visited.Add(type)) {
            return;
        }
        // Only public instance properties are followed. Fields and non-public properties are never
        // examined.
        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance)) {
            Walk(property.PropertyType, path + "." + property.Name, visited);
        }
    }

    /// <summary>
    /// The folder a template's carried model files sit in, beside the template and
    /// derived from its path alone.
    /// </summary>
    public static string ModelFolder(string templatePath) => Path.GetFullPath(templatePath) + ".models";

    /// <summary>
    /// A model's file name is fixed by its hash: for a hash h the file is "h.int8.onnx". WriteFile
    /// refuses any model whose File differs from this, so a carried model cannot name a path
    /// outside the models folder.
    /// </summary>
    internal static string ModelFileName(string sha256) => sha256 + ".int8.onnx";

    /// <summary>
    /// True only for a lower-case SHA-256 in hex.
    /// </summary>
    internal static bool IsSha256(string? value) => value is { Length: 64 } && value.All(
        c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Write a template file. Atomic, as every authored file is.
    ///
    /// The folder the carried files travel in is written FIRST: the template that
    /// names them is the file that appears last, so a crash between the two leaves
    /// an orphaned model rather than a template pointing at nothing.
    /// </summary>
    public static JobTemplateExportResult WriteFile(
        JobTemplateFile template, string destinationPath, ExportNotes? notes = null) =>
        WriteFile(template, destinationPath, notes, duringWrite: null);

    /// <summary>
    /// The same export with a hook called in the middle of each write, so tests can
    /// observe a half-written export.
    /// </summary>
    internal static JobTemplateExportResult WriteFile(
        JobTemplateFile template, string destinationPath, ExportNotes? notes,
        Action<string>? duringWrite) {
        // The shape check runs before any directory or file is touched, so a type that is not
        // allowed leaves nothing on disk.
        AssertTemplateShapesOnly();
        // Null, empty and whitespace-only destinations are rejected before GetFullPath, which
        // would throw its own exception on an empty string.
        if (string.IsNullOrWhiteSpace(destinationPath)) {
            throw new InvalidDataException("A destination is required.");
        }
        // A relative destination is resolved against the process's current directory. From here
        // on, both the template and the models folder derive from this absolute path.
        var path = Path.GetFullPath(destinationPath);
        var directory = Path.GetDirectoryName(path);
        // A root path has no parent directory, and only then is folder creation skipped.
        // CreateDirectory does nothing when the folder already exists.
        if (!string.IsNullOrEmpty(directory)) {
            Directory.CreateDirectory(directory);
        }
        // With no notes, ExportNotes.None has no model files and no route bytes, so any carried
        // model or route in the template makes the export throw below.
        notes ??= ExportNotes.None;

        // A template with no learned section, or with no layout reader models, skips the models
        // folder entirely. The same empty list makes the result's model count zero.
        var models = template.Learned?.LayoutReaderModels ?? Array.Empty<JobTemplateLayoutReaderModel>();
        if (models.Count > 0) {
            // The models folder name is the template path plus ".models". For example,
            // C:\jobs\setup.json gets the folder C:\jobs\setup.json.models.
            var folder = ModelFolder(path);
            Directory.CreateDirectory(folder);
            foreach (var model in models) {
                // A model is accepted only if all three hold: its hash is 64 lower-case hex
                // digits, its File is exactly ModelFileName of that hash, and notes.ModelFiles
                // maps that hash to a source path. A null ModelFiles makes the lookup null and
                // fails the pattern.
                if (!IsSha256(model.ModelSha256)
                    || model.File != ModelFileName(model.ModelSha256)
                    || !(notes.ModelFiles?.GetValueOrDefault(model.ModelSha256) is { } source)) {
                    // Models processed earlier in the loop have already been copied by the time
                    // this throws, and they stay in the folder. The template file is not written.
                    throw new InvalidDataException(
                        "A carried layout reader model has no source on this workstation.");
                }
                // Only a missing or different file is replaced: an identical one stays.
                var destination = Path.Combine(folder, model.File);
                // Re-exporting to the same place skips any model whose file is already present
                // with the expected hash. Only a missing file or one whose contents hash
                // differently is copied again, at the cost of reading the existing file in full to
                // hash it.
                if (!File.Exists(destination) || Sha256Of(destination) != model.ModelSha256) {
                    // The copy lands in a temporary file beside the destination, and only a
                    // temporary whose hash matches is moved over the destination.
                    ReplaceFile(destination, temporary => {
                        File.Copy(source, temporary, overwrite: true);
                        duringWrite?.Invoke("model");
                        // The temporary file is hashed after the copy rather than the source, so
                        // the check covers the bytes that will actually be moved into place. A
                        // mismatch throws, ReplaceFile deletes the temporary, and any existing
                        // destination file is left as it was.
                        if (Sha256Of(temporary) != model.ModelSha256) {
                            throw new InvalidDataException(
                                "A layout reader model changed while it was being exported.");
                        }
                    });
                }
            }
        }

        // The route goes into the same folder, under its own sha, before the
        // template file appears.
        if (template.Learned?.CaseRoute is { } route) {
            // The route must pass four checks: its hash is valid, its file is "<hash>.route",
            // notes carries its bytes, and the SHA-256 of those bytes, written as lower-case hex,
            // equals the recorded hash. Because the bytes are already in memory and checked here,
            // the written file is not hashed again.
            if (!IsSha256(route.Sha256) || route.File != CaseRouteFileName(route.Sha256)
                || notes.CaseRouteBytes is not { } routeBytes
                || Convert.ToHexString(SHA256.HashData(routeBytes)).ToLowerInvariant()
                   != route.Sha256) {
                // Thrown when the route bytes are absent or differ from the recorded hash, even if
                // the route folder already holds a file with that name.
                throw new InvalidDataException(
                    "The carried Learning Engine route has no matching bytes on this workstation.");
            }
            // The route uses the same models folder as the layout reader models, derived again
            // from the same path, so both kinds of file sit side by side.
            var folder = ModelFolder(path);
            Directory.CreateDirectory(folder);
            var destination = Path.Combine(folder, route.File);
            // As with models, a route file already present with a matching hash is left alone.
            if (!File.Exists(destination) || Sha256Of(destination) != route.Sha256) {
                ReplaceFile(destination, temporary => File.WriteAllBytes(temporary, routeBytes));
            }
        }

        // The template is serialized with the Web defaults, which give camelCase property names
        // such as templateSchemaVersion; ReadFile looks that name up directly. The output is UTF-8
        // with no byte-order mark.
        var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(
            JsonSerializer.Serialize(template, FileJson));
        // The template is replaced last, after all carried files are in place, so a template that
        // appears on disk never names a file its folder lacks.
        ReplaceFile(path, temporary => {
            using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) {
                // Writing in two halves with the hook between them lets a test see a temporary
                // file holding only half the JSON. The destination itself is never half-written,
                // because only the finished temporary is moved.
                output.Write(bytes, 0, bytes.Length / 2);
                duringWrite?.Invoke("template");
                output.Write(bytes, bytes.Length / 2, bytes.Length - bytes.Length / 2);
                // The data is forced to disk before the stream closes and ReplaceFile moves the
                // file, so the rename does not expose a template whose bytes are still only in
                // memory.
                output.Flush(flushToDisk: true);
            }
        });

        // Most counts in the result are read from the written template. The mixed-layout count,
        // the warnings and the stale-route flag come from notes, so the result describes what this
        // file holds. Boundary count is openings plus continuations, route size is the route's
        // recorded byte count, and learned rows are summed across every carried lesson table.
        var learned = template.Learned;
        return new JobTemplateExportResult(
            path,
            template.Origin.JobName,
            template.Origin.AppVersion,
            template.Origin.ExportedAt,
            template.TemplateSchemaVersion,
            template.Job.DocumentTypes.Count,
            template.Job.DocumentTypes.Sum(type => type.Fields.Count),
            template.LookupRules.Count,
            template.DataTables.Count,
            template.DataTables.Sum(table => table.Rows.Count),
            template.Includes,
            template.Excludes,
            learned?.Layouts.Count ?? 0,
            notes.MixedLayoutCount,
            learned?.FieldMaps.Count ?? 0,
            learned?.TableMaps.Count ?? 0,
            (learned?.BoundaryOpenings?.Count ?? 0) + (learned?.BoundaryContinuations?.Count ?? 0),
            notes.Warnings,
            learned?.NumericTableMaps?.Count ?? 0,
            models.Count,
            learned?.CaseRoute?.Bytes ?? 0,
            learned?.LearnedRows?.Sum(table => table.Rows.Count) ?? 0,
            null,
            CaseRouteStale: notes.CaseRouteStale);
    }

    /// <summary>
    /// Shared write helper: the write callback fills a uniquely named temporary file, which then
    /// replaces the destination in one move. The destination keeps its old contents, or stays
    /// absent, until the move succeeds.
    /// </summary>
    private static void ReplaceFile(string destination, Action<string> write) {
        // The temporary file sits in the destination's own folder, named with the destination
        // path, ".tmp-" and a 32-character hex GUID. Keeping it in the same folder means the move
        // is a rename on the same volume, and concurrent exports never share a temporary name.
        var temporary = destination + ".tmp-" + Guid.NewGuid().ToString("N");
        try {
            write(temporary);
            // With overwrite set to true, an existing destination is replaced instead of causing
            // an IOException.
            File.Move(temporary, destination, overwrite: true);
        } catch {
            // Any failure from the write callback or the move triggers a cleanup attempt on the
            // temporary file. Deleting a file that does not exist is not an error, so a failure
            // before the file was created also passes through here.
            try {
                File.Delete(temporary);
            } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
            }
            // Only IO and permission errors from the cleanup are swallowed, so the original
            // exception is rethrown with its stack trace intact.
            throw;
        }
    }

    /// <summary>
    /// The carried route's file name, named by its SHA-256.
    /// </summary>
    internal static string CaseRouteFileName(string sha256) => sha256 + ".route";

    /// <summary>
    /// The lower-case hex SHA-256 of a file's contents.
    /// </summary>
    internal static string Sha256Of(string path) {
        // The whole file is streamed through SHA-256, so hashing cost grows with file size. Model
        // files are hashed up to twice per export when they are copied.
        using var stream = File.OpenRead(path);
        // Upper-case hex from ToHexString is lowered, so the result can be compared directly with
        // hashes that pass IsSha256.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Read a template file and sanity-check it before anything is changed with it.
    /// Reading never writes.
    /// </summary>
    public static JobTemplateFile ReadFile(string path) {
        // The same type-graph check runs before reading, so a template type that is not allowed
        // fails before any file is opened.
        AssertTemplateShapesOnly();
        if (string.IsNullOrWhiteSpace(path)) {
            throw new InvalidDataException("A file is required.");
        }
        // Error messages name only the file name, not the full path.
        var name = Path.GetFileName(path);
        if (!File.Exists(path)) {
            throw new InvalidDataException($"\"{name}\" could not be found.");
        }

        // The text is read once and used twice: first parsed as a JSON tree for the version check,
        // then deserialized into records.
        var text = File.ReadAllText(path);
        JsonNode? node;
        // Malformed JSON is turned into a null node, so it produces the same "not a job setup"
        // message as valid JSON that is not an object.
        try {
            node = JsonNode.Parse(text);
        } catch (JsonException) {
            // Falls through to the check below, which reports the file as not a job setup.
            node = null;
        }
        // The root must be a JSON object carrying a non-null templateSchemaVersion key. An array,
        // a scalar, or an object without that key is refused before deserialization.
        if (node is not JsonObject root || root["templateSchemaVersion"] is null) {
            throw new InvalidDataException($"\"{name}\" is not a {EngineText.ProductName} job setup.");
        }
        // A file made by a newer version is refused and asks for an app update.
        if ((int?)root["templateSchemaVersion"] > CurrentSchemaVersion) {
            // Only newer versions are refused. Any version at or below CurrentSchemaVersion,
            // including older ones, goes on to deserialization.
            throw new InvalidDataException(
                "This job setup was made by a newer version. Update, then import it again.");
        }
        try {
            // Deserialization uses the same options as writing, and Web defaults match property
            // names case-insensitively.
            var template = JsonSerializer.Deserialize<JobTemplateFile>(text, FileJson);
            // A JSON null document, a missing job, or a job with a blank name is refused. This
            // InvalidDataException is not a JsonException, so it passes the catch below unchanged.
            if (template?.Job == null || string.IsNullOrWhiteSpace(template.Job.Name)) {
                throw new InvalidDataException($"\"{name}\" carries no job to import.");
            }
            // An older file may leave the learned lists out; they read as empty.
            var learned = template.Learned;
            // Without a learned section the template is returned as read, with Learned left null.
            if (learned != null) {
                // The with-expressions copy both records, replacing only the five lists that may
                // be absent. WriteFile reads these five lists' counts without null checks; other
                // learned members such as NumericTableMaps, LayoutReaderModels, CaseRoute and
                // LearnedRows are left as read and are null-checked there.
                template = template with {
                    Learned = learned with {
                        Layouts = learned.Layouts ?? Array.Empty<JobTemplateLayout>(),
                        FieldMaps = learned.FieldMaps ?? Array.Empty<JobTemplateFieldMap>(),
                        TableMaps = learned.TableMaps ?? Array.Empty<JobTemplateTableMap>(),
                        BoundaryOpenings = learned.BoundaryOpenings ?? Array.Empty<JobTemplateBoundaryOpening>(),
                        BoundaryContinuations = learned.BoundaryContinuations
                            ?? Array.Empty<JobTemplateBoundaryContinuation>(),
                    },
                };
            }
            // No carried model or route file is opened or checked against its hash here; the
            // returned records only name them.
            return template;
        } catch (JsonException exception) {
            // JSON whose syntax is valid but whose shape does not fit the records is reported with
            // the same message as malformed JSON, with the serializer's exception kept as the
            // inner exception.
            throw new InvalidDataException($"\"{name}\" is not a {EngineText.ProductName} job setup.", exception);
        }
    }

    /// <summary>
    /// The one options instance used for both writing and reading: Web defaults (camelCase names,
    /// case-insensitive property matching when reading) plus indented output.
    /// </summary>
    private static readonly JsonSerializerOptions FileJson = new(JsonSerializerDefaults.Web) {
        WriteIndented = true,
    };

    /// <summary>
    /// Every record a template may be made of.
    /// </summary>
    private static readonly HashSet<Type> AllowedShapes = new() {
        typeof(JobTemplateFile),
        typeof(JobTemplateOrigin),
        typeof(JobTemplateJob),
        typeof(JobTemplateReviewBars),
        typeof(JobTemplateDocumentType),
        typeof(JobTemplateField),
        typeof(JobTemplateFieldLookup),
        typeof(JobTemplateTableReadingPlan),
        typeof(JobTemplateDataTable),
        typeof(JobTemplateLookupRule),
        typeof(JobTemplateLookupReturn),
        typeof(JobTemplateMatchLadder),
        typeof(JobTemplateLearned),
        typeof(JobTemplateLayout),
        typeof(JobTemplateFieldMap),
        typeof(JobTemplateTableMap),
        typeof(JobTemplateNumericTableMap),
        typeof(JobTemplateBoundaryOpening),
        typeof(JobTemplateBoundaryContinuation),
        typeof(JobTemplateBoundaryPair),
        typeof(JobTemplateFieldRules),
        typeof(JobTemplateTableRules),
        typeof(JobTemplateLayoutReaderModel),
        typeof(JobTemplateFastReaderRecord),
        typeof(JobTemplateFastReaderShape),
        typeof(JobTemplateConfirmedShapes),
        typeof(JobTemplateChoiceField),
        typeof(JobTemplateReaderComparison),
        typeof(JobTemplateChoiceLayout),
        typeof(JobTemplateChoiceBox),
        typeof(JobTemplateJunkShape),
        typeof(JobTemplateCaseRoute),
        typeof(JobTemplateLearnedRows),
    };

    /// <summary>
    /// The lesson tables that travel with a template: the columns each one carries,
    /// and the values filled in for columns that stay behind.
    /// </summary>
    internal static readonly IReadOnlyList<(string Source, string[] Carried,
            IReadOnlyDictionary<string, string> Renames)>
        CarriedLearnedTables = new List<(string, string[], IReadOnlyDictionary<string, string>)> {
            // Own-name lessons on a field.
            ("job_own_name_tuning", new[] {
                "document_type", "field_name", "adopted_at", "state", "next_best",
                "next_confidence", "pairs_json", "answers_measured", "put_right",
                "left_blank", "swapped", "summary"
            }, new Dictionary<string, string>()),
            // Lists on the page.
            ("job_list_on_page_tuning", new[] {
                "document_type", "field_name", "adopted_at", "state", "reach", "fuzzy",
                "confidence", "place_json", "furniture_json", "pairs_json",
                "answers_measured", "put_right", "swapped", "summary"
            }, new Dictionary<string, string>()),
            // List agreement.
            ("job_list_agreement_tuning", new[] {
                "document_type", "field_name", "adopted_at", "state", "mode", "confidence",
                "place_json", "answers_measured", "put_right", "turned_wrong", "summary"
            }, new Dictionary<string, string>()),
            // Type evidence.
            ("job_type_evidence_tuning", new[] {
                "signal", "document_type", "adopted_at", "state", "field_name",
                "answers_measured", "put_right", "turned_wrong", "other_changes", "summary"
            }, new Dictionary<string, string>()),
            // Page-break settings.
            ("job_boundary_tuning", new[] {
                "adopted_at",
                "recurring_start_similarity", "recurring_start_margin",
                "recurring_continuation_similarity", "recurring_continuation_margin",
                "learned_profile_similarity", "labels_measured", "fitness_before",
                "fitness_after", "summary"
            }, new Dictionary<string, string>()),
            // Document-type settings.
            ("job_type_tuning", new[] {
                "adopted_at", "examples_needed", "stability_share",
                "distinguishing_share", "matching_cues_needed", "coverage_floor",
                "winning_margin", "labels_measured", "fitness_before",
                "fitness_after", "summary"
            }, new Dictionary<string, string>()),
            // Layout settings.
            ("job_layout_tuning", new[] {
                "adopted_at", "link_bar", "furniture", "score_floor",
                "type_floor", "margin", "consolidate", "marks",
                "labels_measured", "fitness_before", "fitness_after", "summary"
            }, new Dictionary<string, string>()),
            // How each source's files separate; its evidence stays behind.
            ("job_source_separation_tuning", new[] {
                "source_kind", "adopted_at", "policy", "files_measured",
                "search_before", "search_after", "held_back_before", "held_back_after",
                "summary"
            }, new Dictionary<string, string> { ["evidence_json"] = "{}" })
        };

    /// <summary>
    /// The columns that identify a carried lesson row in each lesson table.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string[]> CarriedLessonKeys =
        new Dictionary<string, string[]>(StringComparer.Ordinal) {
            ["job_own_name_tuning"] = new[] { "document_type", "field_name" },
            ["job_list_on_page_tuning"] = new[] { "document_type", "field_name" },
            ["job_list_agreement_tuning"] = new[] { "document_type", "field_name" },
            ["job_type_evidence_tuning"] = new[] { "signal", "document_type" },
            ["job_boundary_tuning"] = Array.Empty<string>(),
            ["job_type_tuning"] = Array.Empty<string>(),
            ["job_layout_tuning"] = Array.Empty<string>(),
            ["job_source_separation_tuning"] = new[] { "source_kind" },
        };

    /// <summary>
    /// The tables that travel as template records, and the record that carries each.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> LearnedTablesCarriedAsRecords =
        new Dictionary<string, string>(StringComparer.Ordinal) {
            ["jobs"] = "Job",
            ["job_document_types"] = "Job.DocumentTypes",
            ["job_fields"] = "Job.DocumentTypes[].Fields",
            ["data_tables"] = "DataTables",
            ["lookup_rules"] = "LookupRules",
            ["layout_index_cache"] = "Learned.Layouts",
            ["layout_index_layouts"] = "Learned.Layouts",
            ["layout_index_members"] = "Learned.Layouts",
            ["layout_index_ink"] = "Learned.Layouts",
            ["layout_field_maps"] = "Learned.FieldMaps",
            ["layout_table_maps"] = "Learned.TableMaps",
            ["layout_numeric_table_maps"] = "Learned.NumericTableMaps",
            ["inherited_layouts"] = "Learned.Layouts (the served fold)",
            ["inherited_layout_field_maps"] = "Learned.FieldMaps",
            ["inherited_layout_table_maps"] = "Learned.TableMaps",
            ["inherited_layout_numeric_table_maps"] = "Learned.NumericTableMaps",
            ["searched_rules"] = "Learned.FieldRules",
            ["table_barrage_rules"] = "Learned.TableRules",
            ["job_layout_reader_models"] = "Learned.LayoutReaderModels",
            ["job_layout_reader_pending"] = "Learned.LayoutReaderModels (with Pack)",
            ["inherited_fast_reader_readings"] = "Learned.FastReaderRecords",
            ["inherited_confirmed_shapes"] = "Learned.ConfirmedShapes",
            ["inherited_choice_fields"] = "Learned.ChoiceFields",
            ["choice_observations"] = "Learned.ChoiceFields (what they recognised)",
            ["inherited_reader_comparisons"] = "Learned.ReaderComparisons",
            ["job_junk_shape_tuning"] = "Learned.JunkShapes",
        };

    /// <summary>
    /// The tables that stay behind, and why each one does.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> LearnedTablesStayingBehind =
        new Dictionary<string, string>(StringComparer.Ordinal) {
            ["acquisition_commits"] = "paper",
            ["acquisition_sources"] = "this workstation's sources",
            ["acquisition_wave_holds"] = "paper",
            ["ai_review_attempts"] = "paper",
            ["batch_documents"] = "paper",
            ["batches"] = "paper",
            ["boundary_lesson_regroupings"] = "paper",
            ["boundary_observations"] = "raw readings (the boundary profiles and route travel)",
            ["choice_learning_state"] = "a watermark over this job's readings",
            ["confirmation_review_rebases"] = "paper",
            ["content_central_canceled_proposal_intents"] = "destination state",
            ["content_central_idempotency_ledger"] = "destination state",
            ["content_central_pending_proposals"] = "destination state",
            ["content_central_proposal_intents"] = "destination state",
            ["content_central_provisioning_history"] = "destination state",
            ["correction_events"] = "operator answers",
            ["deleted_jobs"] = "this store's history",
            ["document_deletions"] = "paper",
            ["document_exports"] = "paper",
            ["document_type_observations"] = "raw readings",
            ["document_type_removal_pending"] = "this store's work",
            ["export_dispatch_state"] = "this store's work",
            ["export_name_reservations"] = "this store's work",
            ["export_route_authorizations"] = "this workstation's destinations",
            ["field_peer_considered"] = "this store's work",
            ["field_rule_search_state"] = "search progress over this job's documents",
            ["field_value_observations"] = "raw readings (the records mined from them travel)",
            ["held_work_releases"] = "paper",
            ["job_destination_bindings"] = "this workstation's destinations",
            ["startup_repair_pending"] = "this store's work",
            ["job_export_settings"] = "this workstation's delivery settings",
            ["job_imports"] = "this store's history",
            ["job_layout_reader_attempts"] = "attempt history over this job's documents",
            ["job_learning_capability"] = "a report recomputed from this job's answers",
            ["job_learning_split"] = "which of this job's files were held back",
            ["job_schema_versions"] = "this store's history",
            ["job_work_cleanup_queue"] = "this store's work",
            ["job_work_roots"] = "this workstation's folders",
            ["layout_learning_state"] = "this store's work",
            ["layout_names"] = "kept with the documents a layout was learned from",
            ["layout_naming_state"] = "this store's work",
            ["layout_type_answers"] = "names the documents asked about",
            ["layout_line_item_description_maps"] = "LOST: built from this job's confirmed table rows per layout; the new job rebuilds them from its own",
            ["learning_barcode_final_sources"] = "run history",
            ["learning_barcode_reservations"] = "run history",
            ["learning_boundary_improvement_uses"] = "run history",
            ["learning_boundary_lesson_uses"] = "run history",
            ["learning_field_experiments"] = "run history",
            ["learning_field_results"] = "run history",
            ["learning_field_validation_documents"] = "names documents",
            ["learning_layout_improvement_uses"] = "run history",
            ["learning_resets"] = "this job's retirements of its own answers",
            ["learning_retired_pages"] = "names pages",
            ["learning_retired_observations"] = "raw readings",
            ["learning_sessions"] = "run history",
            ["learning_table_checks"] = "run history",
            ["learning_table_experiments"] = "run history",
            ["learning_table_final_pages"] = "names pages",
            ["learning_table_searches"] = "run history",
            ["learning_table_validation_documents"] = "names documents",
            ["learning_table_routes"] = "LOST: the dedicated table learner's routes hang off its experiments and this job's layout generation; the adopted table rule sets travel, and the new job relearns these from its own confirmed tables",
            ["learning_type_tuning_uses"] = "run history",
            ["ledger_journal"] = "this store's work",
            ["legacy_job_imports"] = "this store's history",
            ["job_imported_truth"] = "this store's record of a training set's documents",
            ["job_template_origins"] = "this store's history",
            ["job_field_page_evidence"] = "a prior recomputed from this job's answers",
            ["document_captures"] = "names documents",
            ["legacy_learning_examples"] = "paper",
            ["page_search"] = "page text",
            ["page_search_mapped_batches"] = "page text",
            ["page_search_rowids"] = "paper",
            ["paige_resettle_marks"] = "this store's work",
            ["review_rule_change_holds"] = "this store's work",
            ["rule_row_restores"] = "this store's work",
            ["scalar_recipe_attempts"] = "run history",
            ["scalar_recipe_lessons"] = "LOST: a scalar recipe is bound to the reservation and proof of the run that made it on this job's documents; the new job relearns it from its own",
            ["scalar_recipe_uses"] = "run history",
            ["suggested_type_fields"] = "an operator's open suggestion",
            ["suggestion_candidates"] = "an operator's open suggestion",
            ["suggestion_decisions"] = "one operator's choices",
            ["suggestion_evidence_state"] = "this store's work",
            ["table_prediction_observations"] = "raw readings",
            ["wave_journal"] = "this store's work",
        };

    /// <summary>
    /// Only these exact types end the walk as scalars. Types such as long, decimal, DateTime, Guid,
    /// byte and enums are not listed, so a template property of any of them makes
    /// AssertTemplateShapesOnly throw.
    /// </summary>
    private static readonly HashSet<Type> AllowedScalars = new() {
        typeof(string), typeof(char), typeof(bool), typeof(int), typeof(double), typeof(float), typeof(DateTimeOffset),
    };

    /// <summary>
    /// These are open generic definitions compared by identity, so only properties declared as
    /// exactly these interfaces count as collections. Concrete types such as List&lt;T&gt; do not
    /// match, even though they implement the interfaces.
    /// </summary>
    private static readonly HashSet<Type> CollectionShapes = new() {
        typeof(IReadOnlyList<>), typeof(IReadOnlyCollection<>), typeof(IReadOnlyDictionary<,>),
    };

    /// <summary>
    /// Everything a template carries, in one place the status can repeat to a user.
    /// Kept beside the file format so the two cannot drift apart.
    /// </summary>
    public static readonly IReadOnlyList<string> Includes = new[] {
        "The job: its name, description, colour, how it was started, its status, how pages are " +
            "separated, and the three review bars.",
        "Every document type and every field on it, as a person configured them: name, kind, " +
            "required, whether text and barcodes are read, the barcode symbology and prefix, the " +
            "format rule and its example, and the position they sit in.",
        "Every lookup rule: the table it reads, the column it matches on, the columns it returns " +
            "and the fields they fill, and the match ladder with its switches.",
        "Every lookup data table INCLUDING ITS ROWS. A vendor master is configuration - an " +
            "operator imported it deliberately, and a rule without its rows matches nothing.",
        "What the job learned about a field: how to find it, said in words, and how many " +
            "confirmations that was mined from.",
        "The learned line-item column shift and quantity repair, where operators' corrections proved them.",
        "Every field review bar, and whether a person set it or the engine measured it.",
        "The learned patterns this job recognises its documents by - the words and the ink that " +
            "recognise them, but never the documents they were learned from. A pattern holding " +
            "documents of more than one kind travels too, as a shape that cannot name a kind, so its " +
            "pages are asked about rather than claimed by a neighbour.",
        "The field, full-table and numeric-recovery maps keyed to those patterns: where each value and printed table sits, and the separately proved quantity, unit-price and amount columns used after the model reads the rows.",
        "The learned document starts: the pages operators confirmed as starting a document, and " +
            "the ones they confirmed as not starting one.",
        "The rules the job adopted for its fields and line-item tables, with the measured right and " +
            "wrong answers that won each one its place. They are methods - where to look and how to " +
            "trim - never values copied off a page.",
        "The layout reader's fine-tunes this job adopted, one per document type, with the held-back " +
            "answers that won each one. The weights are in the folder beside this file and are " +
            "checked by their SHA-256 on import. They were trained on this job's confirmed " +
            "documents, so like any trained model they can reproduce a value they saw often, such " +
            "as a vendor's name.",
        "How often each fast reader read each field right on this job's confirmed documents, " +
            "counted by the shape of the value (letters, digits, punctuation), and the shapes " +
            "each field's confirmed values took. Counts and shapes only, never a value.",
        "The checkbox fields this job recognised: the printed options a field's answer is marked " +
            "among, how many documents showed them, and where each option's box sits on a learned " +
            "pattern, as fractions of the page.",
        "The page shapes this job learned to delete because they aren't documents (from pages " +
            "people deleted, and the AI check's \"Not a document\"): the words and their places " +
            "that recognise them, never the pages. Pages that match are deleted as they arrive, " +
            "and a person can restore them.",
        "The job's trained Learning Engine route: how it reads a document's type, where its " +
            "documents start and end in a stack, and its field readers, with what each part " +
            "earned on held-back answers. It is in the folder beside this file and is checked by " +
            "its SHA-256 on import. It holds this job's words and list entries as trained " +
            "weights, never a document.",
        "The lessons the job adopted about its own name on a field, its lists on the page, list " +
            "agreement, type evidence, page-break, type and layout settings and how each " +
            "source's files separate, each with the measured answers that won it.",
    };

    /// <summary>
    /// What a template never carries, said out loud rather than left to be inferred.
    /// </summary>
    public static readonly IReadOnlyList<string> Excludes = new[] {
        "Batches, documents, page images and page text stay behind. This file carries what the job " +
            "learned, never the paper it learned from.",
        "The identities of the documents each layout was learned from stay behind. A layout " +
            "arrives as a shape, not as a list of somebody's invoices.",
        "Correction events, and the operator answers in them, stay behind.",
        "Boundary, document-type and field-value observations stay behind: those are the raw " +
            "readings the profiles above were mined from.",
        "The maps of a layout holding documents of more than one kind stay behind. The layout " +
            "travels as a shape that cannot name a kind, and this workstation cannot see the documents " +
            "that would repair it.",
        "A learned pattern none of whose documents was confirmed stays behind. It is this job's open question rather than knowledge, and the receiving workstation forms its own patterns from its own pages.",
        "Suggestions this job's operator dismissed, and the pause on asking again, stay behind, " +
            "and so does whether they switched the learner's proposals off. Those are one " +
            "operator's choices about their own screen.",
        "The dedicated table learner's routes, the line-item description maps and the scalar " +
            "recipes stay behind: each is bound to this job's own learning runs and documents. The " +
            "receiving job relearns them from its own confirmations; the adopted table rule sets " +
            "above do travel.",
    };

    /// <summary>
    /// What the export knows beyond the template itself - mixed layouts left out,
    /// warnings, and where the carried model files and route come from - so the
    /// result describes the FILE rather than everything the job knows.
    /// </summary>
    public sealed record ExportNotes(
        int MixedLayoutCount,
        IReadOnlyList<string> Warnings,
        IReadOnlyDictionary<string, string>? ModelFiles = null,
        byte[]? CaseRouteBytes = null,
        bool CaseRouteStale = false)
    {
        /// <summary>
        /// The default used when WriteFile gets no notes: zero mixed layouts, no warnings, no model
        /// sources, no route bytes and a route that is not stale. An export with it succeeds only
        /// for templates that carry neither models nor a route.
        /// </summary>
        public static readonly ExportNotes None = new(0, Array.Empty<string>(), null);
    }
}
