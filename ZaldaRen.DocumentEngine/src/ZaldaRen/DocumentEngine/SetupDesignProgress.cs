/*
 * Tracks setup progress for each document type and builds the model questions that setup asks,
 * with the JSON schemas that limit the answers. The public members of SetupDesignProgress, and the
 * Observer and Question objects it hands out, all change a type's state through Change. Change
 * applies the edit under _gate and then publishes a SetupDesignChange that carries a fresh
 * snapshot. A Question records the time its step began and ends exactly once, through Answered or
 * Failed, which updates counts and timing. SetupDesignPrompts builds prompt text and matching
 * schemas whose sections depend on how many families there are: none, one, or more than one.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZaldaRen.DocumentEngine;

/// <summary>The operator's live view of setup: which types the model is checking,
/// which document is being asked about, and what has been answered so far. Clock
/// and publisher are injected so the model is testable without a real clock.</summary>
internal sealed class SetupDesignProgress
{
    /// <summary>
    /// Guarded by _gate. Find matches entries by name, ignoring case, and adds types that were not
    /// known at construction.
    /// </summary>
    private readonly List<SetupTypeDesignState> _types;
    /// <summary>
    /// Kept at 1 or more by the constructor and only copied into each snapshot.
    /// </summary>
    private readonly int _width;
    /// <summary>
    /// Returns milliseconds; every elapsed and answer duration is a difference of two readings from
    /// this clock.
    /// </summary>
    private readonly Func<long> _clock;
    /// <summary>
    /// Called while _gate is held, once per change, so publications are serialized and each
    /// snapshot matches the change that produced it.
    /// </summary>
    private readonly Action<SetupDesignChange> _publish;
    private readonly object _gate = new();
    /// <summary>
    /// Stays -1 until the first Started or Asked call sets it; later calls leave it as it is.
    /// </summary>
    private long _startedAt = -1;
    /// <summary>
    /// Sum of the durations of all answered questions; failed questions add nothing.
    /// </summary>
    private long _answeredMilliseconds;
    /// <summary>
    /// Stays -1 until the first answer, and SnapshotLocked falls back to the start time in that
    /// case.
    /// </summary>
    private long _lastAnswerAt = -1;
    /// <summary>
    /// Counts failures across all types; _lastFailure holds the FailureKind word of the most recent
    /// one.
    /// </summary>
    private int _failures;
    private string? _lastFailure;

    internal SetupDesignProgress(IEnumerable<string> types, int width,
        Action<SetupDesignChange> publish, Func<long>? clock = null)
    {
        // Duplicate names in the input give separate entries, but Find only ever returns the first
        // match.
        _types = types.Select(name => new SetupTypeDesignState(name)).ToList();
        // A width of 0 or a negative width becomes 1.
        _width = Math.Max(1, width);
        _publish = publish;
        _clock = clock ?? (() => Environment.TickCount64);
    }

    /// <summary>The observer for one type's work: the service names the step as it asks.</summary>
    internal ISetupQuestionObserver For(string type) => new Observer(this, Find(type));

    /// <summary>What one type's check weighed: the steps it runs and the pages it shows.</summary>
    internal void Plan(string type, IReadOnlyList<string> stages,
        IReadOnlyList<string> evidencePages)
    {
        // Find takes and releases _gate on its own before this method locks, so an unknown type is
        // added first. Plan publishes no change.
        var design = Find(type);
        lock (_gate)
        {
            design.Stages = [.. stages];
            // Drops blank paths and keeps the first occurrence of each duplicate, in the original
            // order.
            design.Pages = [.. evidencePages.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct()];
        }
    }

    /// <summary>
    /// Starts the overall clock on first use and moves only a "waiting" type to "asking", never a
    /// later state. The preview path is passed on with the published change.
    /// </summary>
    internal void Started(string type, string? previewPath) =>
        Change(type, design =>
        {
            if (_startedAt < 0) _startedAt = _clock();
            if (design.State == "waiting") design.State = "asking";
        }, previewPath);

    /// <summary>
    /// Holds the state object that Find resolved when For was called, so later calls skip the
    /// lookup by name.
    /// </summary>
    private sealed class Observer : ISetupQuestionObserver
    {
        private readonly SetupDesignProgress owner;
        private readonly SetupTypeDesignState design;

        public Observer(SetupDesignProgress owner, SetupTypeDesignState design)
        {
            this.owner = owner;
            this.design = design;
        }

        public ISetupQuestion Asking(string step, int attempt)
        {
            // The clock is read before Asked publishes, so the question's duration also includes
            // that publication.
            var started = owner._clock();
            owner.Asked(design, step, attempt);
            return new Question(owner, design, started);
        }

        public void Found(LabUsefulFieldDiscoveryResult schema) => owner.Found(design, schema);
    }

    private sealed class Question : ISetupQuestion
    {
        private readonly SetupDesignProgress owner;
        private readonly SetupTypeDesignState design;
        private readonly long startedAt;
        /// <summary>
        /// 0 while open; set to 1 by whichever of Answered or Failed runs first.
        /// </summary>
        private int _ended;

        public Question(SetupDesignProgress owner, SetupTypeDesignState design, long startedAt)
        {
            this.owner = owner;
            this.design = design;
            this.startedAt = startedAt;
        }

        public void Answered()
        {
            // The atomic swap lets only the first ending through, so Asking drops once. If
            // Answered is followed by Failed, only the answer counts.
            if (Interlocked.Exchange(ref _ended, 1) == 0)
                owner.Ended(design, startedAt, failure: null);
        }

        public void Failed(Exception error)
        {
            if (Interlocked.Exchange(ref _ended, 1) == 0)
                owner.Ended(design, startedAt, FailureKind(error));
        }
    }

    internal void Designed(string type) => Change(type, design =>
    {
        // A type that is already "ready" is never pulled back to "designed".
        design.State = design.State == "ready" ? "ready" : "designed";
    });

    internal void Ready(string type, IReadOnlyList<string> fields, int tableColumns) =>
        Change(type, design =>
        {
            design.State = "ready";
            // Replaces any fields that Found showed earlier; from here on, Found ignores this
            // type.
            design.Fields = [.. fields];
            design.TableColumns = tableColumns;
        });

    /// <summary>
    /// Sets "failed" whatever the earlier state was, "ready" included.
    /// </summary>
    internal void Failed(string type) => Change(type, design => design.State = "failed");

    internal SetupDesignSnapshot Snapshot()
    {
        lock (_gate) return SnapshotLocked();
    }

    private SetupTypeDesignState Find(string type)
    {
        lock (_gate)
        {
            // "Invoice" and "invoice" share one entry; a new entry keeps the casing it was first
            // given.
            var design = _types.FirstOrDefault(item => string.Equals(item.Name, type, StringComparison.OrdinalIgnoreCase));
            if (design is null) _types.Add(design = new SetupTypeDesignState(type));
            return design;
        }
    }

    private void Change(string type, Action<SetupTypeDesignState> change, string? previewPath = null) =>
        Change(Find(type), change, previewPath);

    private void Change(SetupTypeDesignState design, Action<SetupTypeDesignState> change,
        string? previewPath = null)
    {
        lock (_gate)
        {
            // The edit and its publication run under the same lock, so no other change can come
            // between them.
            change(design);
            _publish(new SetupDesignChange(design.Name, previewPath, SnapshotLocked()));
        }
    }

    /// <summary>
    /// design.NextPage() is evaluated as an argument, before Change takes the lock. A retry
    /// (attempt above 0) counts as asked but does not call Advance.
    /// </summary>
    private void Asked(SetupTypeDesignState design, string step, int attempt) => Change(design, item =>
    {
        if (_startedAt < 0) _startedAt = _clock();
        item.Asked++;
        item.Asking++;
        if (item.State == "waiting") item.State = "asking";
        item.Question = SetupQuestionWords.For(step, attempt);
        if (attempt == 0) item.Advance(step);
    }, design.NextPage());

    private void Ended(SetupTypeDesignState design, long startedAt, string? failure) =>
        Change(design, item =>
    {
        // Clamped so an extra ending cannot drive the count below zero.
        item.Asking = Math.Max(0, item.Asking - 1);
        if (failure is null)
        {
            item.Answered++;
            _lastAnswerAt = _clock();
            // Example: a question started at 1000 and answered at 1450 adds 450. Math.Max keeps a
            // clock reading earlier than the start from subtracting time.
            _answeredMilliseconds += Math.Max(0, _lastAnswerAt - startedAt);
        }
        else
        {
            item.Failed++;
            _failures++;
            _lastFailure = failure;
        }
    }, design.CurrentPage);

    /// <summary>A schema found for the type becomes the display until the type is ready.</summary>
    private void Found(SetupTypeDesignState design, LabUsefulFieldDiscoveryResult schema) =>
        Change(design, item =>
        {
            // Once the type is ready, its fields from Ready win and later schemas are ignored.
            if (item.State == "ready") return;
            item.Fields = [.. schema.DocumentFields];
            // Only the number of repeating-table columns is kept, not their names.
            item.TableColumns = schema.RepeatingTableColumns.Count;
        }, design.CurrentPage);

    private SetupDesignSnapshot SnapshotLocked()
    {
        // One clock reading serves both elapsed values, so they agree with each other.
        var now = _clock();
        var types = _types.Select(item => item.Snapshot()).ToArray();
        // SinceLastAnswer falls back to the start time and then to now. Example: started at 1000,
        // no answers yet, now 4000 gives 3000 for both values; before any start, both are 0.
        return new SetupDesignSnapshot
        {
            Types = types,
            QuestionsAnswered = types.Sum(item => item.Answered),
            QuestionsAsking = types.Sum(item => item.Asking),
            QuestionsPlanned = types.Sum(item => item.Planned),
            AnsweredMilliseconds = _answeredMilliseconds,
            Width = _width,
            ElapsedMilliseconds = _startedAt < 0 ? 0 : Math.Max(0, now - _startedAt),
            SinceLastAnswerMilliseconds = Math.Max(0, now - (_lastAnswerAt >= 0 ? _lastAnswerAt : _startedAt >= 0 ? _startedAt : now)),
            Failures = _failures,
            LastFailure = _lastFailure,
        };
    }

    /// <summary>Three words for a failure: unreachable, timed out, or unreadable.</summary>
    internal static string FailureKind(Exception error) =>
        error is System.Net.Http.HttpRequestException ? "unreachable"
        : error is TimeoutException or OperationCanceledException ? "timed-out"
        : "unreadable";
}

/// <summary>One change to setup's progress: the type, the page to preview, and the
/// snapshot after the change.</summary>
internal sealed record SetupDesignChange(
    string Type, string? PreviewPath, SetupDesignSnapshot Snapshot);

/// <summary>The questions as they go to the model, with the formats that constrain
/// what it may answer.</summary>
internal static class SetupDesignPrompts
{
    /// <summary>The most fields one answer may hold.</summary>
    internal const int MaxFields = 12;

    /// <summary>
    /// The label limit appears in the prompt wording and also as the schema's length bound; names
    /// have a separate limit of 40.
    /// </summary>
    internal const int MaxLabel = 32;

    /// <summary>Useful values the model may add that head no candidate.</summary>
    internal const int MaxExtras = 3;

    /// <summary>
    /// Added only when there is more than one family, which matches the purpose and family
    /// properties that Lead adds to the schema.
    /// </summary>
    private static readonly string[] PurposeLines =
    [
        "purpose: what these documents are for, in at most 15 words.",
        "family: the FAMILIES id whose purpose that is, or \"none\". A document that mentions another (a credit naming an invoice) is still its own kind.",
    ];

    /// <summary>
    /// The prompt names six kinds, but the allowed values in the schema come from
    /// SetupDesignQuestions.Kinds.
    /// </summary>
    private const string KindLine =
        "- kind: date (one calendar date), currency (money), number (a count or measure), percentage, identifier (a code or number naming something, even all digits), or text.";

    /// <summary>
    /// Builds newline-joined prompt lines. With no families, role, absent and ROLES are left out;
    /// with one family those appear without purpose or FAMILIES; with more than one, all of them
    /// appear.
    /// </summary>
    internal static string DesignTask(string type,
        IReadOnlyList<SetupSchemaLibrary.Family> families,
        IReadOnlyList<string> absentIds, int attempt)
    {
        var lines = new List<string>
        {
            $"These documents are one document type, \"{type}\". Choose the fields people use to find and act on them, from two groups. Identifiers people search by: the names of the people and organizations on it, the document's own number, government and account IDs (SSN, EIN, employee ID, account number), phone and email. Decision values a business process acts on: an amount that drives approval (an invoice's or a credit's total), the dates that drive work (issue, due, start, deadline, period), and a status or category that routes it (filing status, classification, coverage tier). Skip everything else: boilerplate, instructions, descriptive prose, signatures, table rows and codes nobody searches or acts on (ship via, F.O.B., a seller's internal order number). At most {MaxFields}, only values these documents print, one entry per field for the whole type, never one per document.",
        };
        if (families.Count > 1) lines.AddRange(PurposeLines);
        lines.Add("fields, each with:");
        lines.Add($"- label: the words printed at the value, copied, at most {MaxLabel} characters. A value in a sentence with no label takes the words just before it (\"starting salary of\"). A party's address takes the party's label. A label that prints two values (a date range) gives two fields with the same label.");
        // Without families, the sentence ends right after "never a value", because no ROLES list
        // is sent.
        lines.Add($"- name: a short field name in plain words, such as \"Order Number\"; never a value{(families.Count > 0 ? ", and never a ROLES name unless role is that role." : ".")}");
        if (families.Count > 0)
            lines.Add("- role: the ROLES id that is the same thing as this value, else \"custom\". Parts of one role (a range's start and end, an address's street and city lines) both take it. An order number is a purchase order number only when its label says P.O. or purchase order. A Bill To, Ship To or Credit To party is never the issuer.");
        lines.Add(KindLine);
        lines.Add("columns: the column headings of a line-item table as printed, at most 10; [] if none.");
        if (families.Count > 0)
            lines.Add("absent: the ids from ABSENT? that no document prints a value for; [] if all are printed.");
        lines.Add("BLOCK lines are markers, not printed text.");
        if (families.Count > 0) lines.Add("ROLES: " + SetupDesignQuestions.Roles(families));
        // The absent ids go in as a JSON array, the same ids the schema enum allows.
        if (families.Count > 0) lines.Add("ABSENT?: " + JsonSerializer.Serialize(absentIds));
        if (families.Count > 1) lines.Add("FAMILIES: " + Families(families));
        // A retry restates the limits that the schema enforces.
        if (attempt > 0)
            lines.Add($"The previous answer failed validation. Answer again: at most {MaxFields} fields, each field once, role only a ROLES id or \"custom\", label at most {MaxLabel} characters, absent only ids from ABSENT?.");
        return string.Join("\n", lines);
    }

    /// <summary>The families as the model reads them: id, purpose, and the cases
    /// that must not count.</summary>
    private static string Families(IReadOnlyList<SetupSchemaLibrary.Family> families) =>
        JsonSerializer.Serialize(families.Select(family =>
            new { id = family.Id, purpose = family.Purpose, not = family.DistinguishFrom }));

    internal static JsonObject DesignFormat(IReadOnlyList<SetupSchemaLibrary.Family> families,
        IReadOnlyList<string> absentIds)
    {
        // Item shape for each field. "role" is present only when families exist, and its enum
        // starts with "custom".
        var property = new JsonObject
        {
            ["label"] = SetupDesignQuestions.Text(MaxLabel),
            ["name"] = SetupDesignQuestions.Text(40),
        };
        if (families.Count > 0)
            property["role"] = SetupDesignQuestions.Enum(["custom", .. SetupDesignQuestions.RoleIds(families)]);
        property["kind"] = SetupDesignQuestions.Enum(SetupDesignQuestions.Kinds);
        // Lead comes first, so purpose and family, when present, come before fields in the
        // property order.
        var properties = Lead(families);
        properties["fields"] = new JsonObject
        {
            ["type"] = "array", ["minItems"] = 1, ["maxItems"] = MaxFields,
            ["items"] = Object(property),
        };
        properties["columns"] = new JsonObject
        {
            ["type"] = "array", ["maxItems"] = 10,
            ["items"] = SetupDesignQuestions.Text(30),
        };
        if (families.Count > 0)
            // With no ids to offer, the array must stay empty.
            properties["absent"] = absentIds.Count > 0
                ? new JsonObject
                {
                    ["type"] = "array", ["maxItems"] = Math.Min(4, absentIds.Count),
                    ["items"] = SetupDesignQuestions.Enum(absentIds),
                }
                : new JsonObject { ["type"] = "array", ["maxItems"] = 0 };
        return Object(properties);
    }

    /// <summary>The pick question: numbered candidate labels in, one answer each out,
    /// plus a few useful values printed without a candidate label.</summary>
    internal static string PickTask(string type,
        IReadOnlyList<SetupSchemaLibrary.Family> families, string candidates, int attempt)
    {
        // The candidates string is inserted exactly as given.
        var lines = new List<string>
        {
            $"These documents are one document type, \"{type}\". CANDIDATES are labels printed on them, each with values printed beside it. pick: for each candidate, in order, one answer: " +
            $"{(families.Count > 0 ? "a ROLES id when the value is the same thing that role's meaning describes; " : "")}\"field\" when it is a useful index value{(families.Count > 0 ? " with no matching role" : "")}; \"skip\" for boilerplate, contact details, form instructions, signatures and table rows. " +
            $"{(families.Count > 0 ? "An order number is a purchase order number only when its label says P.O. or purchase order. A Bill To, Ship To or Credit To party is never the issuer." : "")}",
            $"extra: at most {MaxExtras} useful values printed without any candidate label, other than the issuer at the top of the page, as {{label, name}}; [] when none.",
        };
        // Index 1 puts the purpose lines between the pick instruction and the extra line, not
        // after both.
        if (families.Count > 1) lines.InsertRange(1, PurposeLines);
        lines.Add("BLOCK lines are markers, not printed text.");
        if (families.Count > 0) lines.Add("ROLES: " + SetupDesignQuestions.Roles(families));
        if (families.Count > 1) lines.Add("FAMILIES: " + Families(families));
        lines.Add("CANDIDATES: " + candidates);
        if (attempt > 0)
            lines.Add("The previous answer failed validation. Answer again: exactly one pick per candidate, in order.");
        return string.Join("\n", lines);
    }

    internal static JsonObject PickFormat(IReadOnlyList<SetupSchemaLibrary.Family> families, int candidates)
    {
        var properties = Lead(families);
        // Equal minimum and maximum force one pick per candidate. Example: 5 candidates need
        // exactly 5 picks, and 0 candidates need an empty array.
        properties["pick"] = new JsonObject
        {
            ["type"] = "array", ["minItems"] = candidates, ["maxItems"] = candidates,
            ["items"] = SetupDesignQuestions.Enum(["skip", "field", .. SetupDesignQuestions.RoleIds(families)]),
        };
        properties["extra"] = new JsonObject
        {
            ["type"] = "array", ["maxItems"] = MaxExtras,
            ["items"] = Object(new JsonObject
            {
                ["label"] = SetupDesignQuestions.Text(40),
                ["name"] = SetupDesignQuestions.Text(40),
            }),
        };
        return Object(properties);
    }

    /// <summary>The challenge: the proposals, not the whole list, each with a 1-based id.</summary>
    internal static string ChallengeTask(string proposals) =>
        "Check these proposed field roles against the documents above. acceptedIds: " +
        "the ids of proposals where the value printed under the label is the same thing " +
        "the role's meaning describes. A family proposal is accepted only when these " +
        "documents' main printed purpose is that family's purpose and none of its \"not\" " +
        "cases. When unsure, leave the id out. An order number is a purchase order number " +
        "only when its label says P.O. or purchase order.\nPROPOSALS: " + proposals;

    /// <summary>
    /// Math.Max(1, proposals) keeps the bounds valid when there are no proposals. Example: 3
    /// proposals allow at most 3 ids, each from 1 to 3.
    /// </summary>
    internal static JsonObject ChallengeFormat(int proposals) =>
        Object(new JsonObject
        {
            ["acceptedIds"] = new JsonObject
            {
                ["type"] = "array", ["maxItems"] = Math.Max(1, proposals),
                ["items"] = new JsonObject
                {
                    ["type"] = "integer", ["minimum"] = 1, ["maximum"] = Math.Max(1, proposals),
                },
            },
        });

    /// <summary>The two lead fields, asked only when there is more than one family:
    /// what the documents are for, and which family of field roles applies, or "none".</summary>
    private static JsonObject Lead(IReadOnlyList<SetupSchemaLibrary.Family> families)
    {
        var properties = new JsonObject();
        // With zero or one family, the schema gets no lead properties.
        if (families.Count <= 1) return properties;
        properties["purpose"] = SetupDesignQuestions.Text(100);
        properties["family"] = SetupDesignQuestions.Enum(["none", .. families.Select(family => family.Id)]);
        return properties;
    }

    /// <summary>
    /// Every property is listed as required, in insertion order, and additionalProperties false
    /// rejects any key not listed.
    /// </summary>
    private static JsonObject Object(JsonObject properties) => new()
    {
        ["type"] = "object",
        ["properties"] = properties,
        ["required"] = new JsonArray(properties.Select(property => (JsonNode)JsonValue.Create(property.Key)).ToArray()),
        ["additionalProperties"] = false,
    };
}
