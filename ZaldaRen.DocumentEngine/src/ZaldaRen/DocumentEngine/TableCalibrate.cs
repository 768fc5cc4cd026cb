using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ZaldaRen.CloudSemanticProtocol;
using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One document the table search may train against.
/// </summary>
/// <param name="DocumentId">The document the bands came from.</param>
/// <param name="Pages">The corrected table bands, a page at a time.</param>
/// <param name="Layout">The corrected page layout profile; rules learn it.</param>
/// <param name="Truth">The corrected rows, ruled and mended.</param>
internal sealed record TableExample(
    string DocumentId,
    IReadOnlyList<TablePage> Pages,
    string Layout,
    IReadOnlyList<LineItemRow> Truth,
    /// <summary>
    /// The model's own reading, used only to rank examples: rows where it
    /// already agrees with the truth say nothing about a rule. Null skips
    /// that ranking.
    /// </summary>
    IReadOnlyList<LineItemRow> ModelRows = null)
{
    /// <summary>
    /// Caches ContentKey after its first read so the SHA-256 over every band's text runs once per
    /// instance; the key is 64 uppercase hex characters. Two threads reading it first at the same
    /// time may each compute it, but both produce the same string. Because a record's `with` copy
    /// carries this field over, a copy made with different Pages keeps the old key once it has been
    /// read, so build a new record instead when the bands change. A null Pages, or a page with null
    /// Bands, throws on the first read rather than at construction.
    /// </summary>
    string _contentKey;

    /// <summary>
    /// A key of what the bands read, so two copies of one document are one
    /// document.
    /// </summary>
    internal string ContentKey =>
        _contentKey ??= Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Join('\n', Pages.SelectMany(page => page.Bands).Select(band => band.Text)))));
}

/// <summary>
/// A document whose corrected truth is not trusted yet; held out from review
/// and training both, reported as unconfirmed.
/// </summary>
/// <param name="DocumentId">The document.</param>
/// <param name="Pages">The untrusted bands.</param>
/// <param name="Layout">The corrected layout, learned from but not trained on.</param>
internal sealed record TableUnconfirmed(
    string DocumentId,
    IReadOnlyList<TablePage> Pages,
    string Layout);

/// <summary>
/// An earned rule set: the accepted rules in order, then their alternates.
/// </summary>
/// <param name="Rules">The accepted rules, in order.</param>
/// <param name="Alternates">Passing rules not taken, for the review pages.</param>
internal sealed record TableRuleSet(
    IReadOnlyList<TableRule> Rules,
    IReadOnlyList<TableRule> Alternates)
{
    /// <summary>The empty set.</summary>
    internal static readonly TableRuleSet Empty =
        new([], []);

    /// <summary>
    /// The set as the tool left it: runnable, nothing missing. Stored and
    /// uploaded sets pass through here on the way to this library, so a result
    /// written when a field was optional still reads, and an entry the tool
    /// never wrote reads as absent rather than crashing on null.
    /// </summary>
    internal static TableRuleSet Whole(
        TableRuleSet set) =>
        set is null
            ? Empty
            : set is { Rules: not null, Alternates: not null } &&
              set.Rules.All(Runnable) && set.Alternates.All(Runnable)
              ? set
              : new TableRuleSet(
                  (set.Rules ?? []).Where(Runnable).ToArray(),
                  (set.Alternates ?? []).Where(Runnable).ToArray());

    /// <summary>
    /// True when every list the engine reads is there, whatever arrived.
    /// </summary>
    internal static bool Runnable(
        TableRule rule) =>
        rule is not null &&
        rule.StartText is not null &&
        rule.RowMode is not null &&
        rule.KeyRole is not null &&
        rule.WrapMode is not null &&
        rule.ColumnMode is not null &&
        NoNulls(rule.EndTexts) &&
        NoNulls(rule.NumberRoles) &&
        NoNulls(rule.Roles) &&
        NoNulls(rule.SkipTexts) &&
        NoNulls(rule.Notes) &&
        rule.Columns is not null && rule.Columns.All(column => column?.Role is not null) &&
        rule.Replace is not null &&
        rule.Replace.All(pair => pair is not null && pair.All(text => text is not null)) &&
        rule.Shapes is not null;

    /// <summary>Every entry a list holds is there.</summary>
    static bool NoNulls(
        IReadOnlyList<string> texts) =>
        texts is not null && texts.All(text => text is not null);
}

/// <summary>
/// One point in the search: how many example rows a rule set got right, got
/// wrong, declined to say, and how many cells inside those rows agreed.
/// </summary>
/// <param name="Right">Rows the rule set read the way the truth lists them.</param>
/// <param name="Wrong">Rows it missed, misread, or read as something the truth denies.</param>
/// <param name="Declined">Rows it left to the model instead — neither credit nor blame.</param>
/// <param name="RowsRight">Rows where every placed cell matched the truth.</param>
/// <param name="RowsTotal">Rows the rule set read at all.</param>
/// <param name="CellsRight">Cells the rule set placed that match the truth's same cell.</param>
/// <param name="CellsWrong">Cells the rule set placed that contradict it.</param>
/// <param name="CellsTotal">Cells compared at all.</param>
internal sealed record TableScore(
    int Right,
    int Wrong,
    int Declined,
    int RowsRight,
    int RowsTotal,
    int CellsRight,
    int CellsWrong,
    int CellsTotal)
{
    /// <summary>No score.</summary>
    internal static readonly TableScore Zero = new(0, 0, 0, 0, 0, 0, 0, 0);

    /// <summary>
    /// The order everything races in. A wrong row carries four rights, so a
    /// rule set never wins by guessing more rows than it gets right.
    /// </summary>
    public int Value => Right - 4 * Wrong;

    /// <summary>
    /// The same trade as cells, the signal that breaks a row tie: two column
    /// layouts can agree on every whole row and still differ row by row inside
    /// them, and whichever places cells more correctly is the one to keep.
    /// </summary>
    public int CellValue => CellsRight - 4 * CellsWrong;

    /// <summary>Adds two scores together.</summary>
    public static TableScore operator +(
        TableScore a,
        TableScore b) =>
        new(
            a.Right + b.Right,
            a.Wrong + b.Wrong,
            a.Declined + b.Declined,
            a.RowsRight + b.RowsRight,
            a.RowsTotal + b.RowsTotal,
            a.CellsRight + b.CellsRight,
            a.CellsWrong + b.CellsWrong,
            a.CellsTotal + b.CellsTotal);
}
