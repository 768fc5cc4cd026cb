using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Channels;
using ZaldaRen.CloudSemanticProtocol;
using ZaldaRen.SemanticReader;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

/// <summary>A table evidence key as read back, with the number of
/// examples behind it and how many of them stayed unresolved.</summary>
internal readonly record struct TableEvidenceKeyRead(string Key, int Examples, int Unresolved);

public sealed record TableRuleStatus(
    string TypeId, string TypeName, int Rules, int Alternates, string EvidenceKey,
    string LearnedAt, JsonElement Report);

/// One learning cycle over a document population: what the cycle saw
/// (the counts its rules met), what the rules did about them, and the
/// learning's outcome.
public sealed record TableReplayCycle(
    string Type, int Cycle, int Documents,
    int TablesRight, int TablesWrong, int Declined,
    int RowsRight, int Rows,
    int CellsRight, int CellsWrong, int Cells,
    int Disagreed, int CheckRefused, int TruthBefore, int RulesInForce,
    string LearningOutcome, double LearningSeconds, int CandidatesTried,
    JsonElement? Report = null, IReadOnlyList<string>? WrongTables = null);

/// <summary>Intake's table-rule seam: a table the adopted rules answer
/// from the pages' layout, before the model is asked.</summary>
internal sealed class TableRuleIntake : IIntakeTableRules
{
    private readonly DocumentStore _store;
    private readonly string _jobId;
    private readonly TableRuleUseCounter _counter;

    public TableRuleIntake(DocumentStore store, string jobId, TableRuleUseCounter counter)
    {
        _store = store;
        _jobId = jobId;
        _counter = counter;
    }

    public IntakeTableAnswer? Answer(DocumentTypeSchema type,
        IReadOnlyList<PageResult> pages, string layout)
    {
        var ruleSet = _store.AdoptedTableRules(_jobId, type.Id, type.Name);
        // With no adopted rules nothing is counted, so "asked" covers only types that have rules,
        // and asked equals answered plus the declined reasons.
        if (ruleSet.Rules.Count == 0) return null;
        _counter.Add("asked");
        var tablePages = pages.Select(TablePage.Prepare).ToArray();
        var runner = new TableRuleSearch.Runner(null);
        var runId = Guid.NewGuid().ToString("N");
        var (table, rule, reason) = TableRuleSearch.Answer(
            ruleSet, runner, runId, tablePages, layout ?? "unrecognised");
        if (table is null)
        {
            // Every declined table adds exactly one reason count besides "asked"; any reason other
            // than "check" or "disagree", including null, is counted as "noRule".
            _counter.Add(reason switch
            {
                "check" => "checkRefused",
                "disagree" => "disagreed",
                _ => "noRule",
            });
            // Each rule is run again only to collect its failed checks, and each distinct check
            // name is counted once per rule, so one table can raise several "check:" counts.
            if (reason == "check")
                foreach (var r in ruleSet.Rules)
                    foreach (var c in runner.Run(r, runId, tablePages, layout
                        ?? "unrecognised").ChecksFailed.Distinct())
                        _counter.Add($"check:{c}");
            Console.Error.WriteLine($"@@RULES@@ table=declined reason={reason}");
            EngineLog.Write($"Table rules did not answer ({EngineLogTerm.Word(reason)}); the table goes to the model or to review.");
            return null;
        }
        _counter.Add("answered");
        // The rule key goes into each row's source, which ties every answered line item to the
        // rule that produced it.
        var source = $"table-rule:{rule!.Key}";
        return new IntakeTableAnswer(table.Select(row => new SemanticLineItem(
            row.Description, row.Quantity, row.UnitPrice, row.Amount,
            0.9, null, source)).ToArray(), source);
    }
}

/// <summary>Per-run table-rule work the intake hook and the pass take
/// apart: tables asked/answered/declined, and why.</summary>
internal sealed class TableRuleUseCounter
{
    /// <summary>
    /// Counts are updated concurrently by the intake hook and the pass; AddOrUpdate starts a new
    /// key at 1.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _counts = new(StringComparer.Ordinal);

    internal void Add(string what)
        => _counts.AddOrUpdate(what, 1, (_, n) => n + 1);

    /// <summary>
    /// The snapshot is an ordinal copy, so later Add calls do not change a dictionary that has
    /// already been handed out.
    /// </summary>
    internal IReadOnlyDictionary<string, int> Snapshot()
        => new Dictionary<string, int>(_counts, StringComparer.Ordinal);
}
