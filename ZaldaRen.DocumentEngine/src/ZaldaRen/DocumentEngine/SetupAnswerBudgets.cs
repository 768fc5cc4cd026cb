/*
 * Holds optional per-step output-token budgets for setup answers, plus a length cap on check
 * reasons. Default leaves every value null, and EveryStep fills each one. MaxTokens picks a budget
 * by step name. Format tightens the response schema for the check step only.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZaldaRen.DocumentEngine;

internal sealed record SetupAnswerBudgets
{
  internal static SetupAnswerBudgets Default { get; } = new();
  internal static SetupAnswerBudgets EveryStep { get; } = new()
  {
    DiscoverTypes = new SetupScaledBudget(300, 12, 2000),
    ConsolidateTypes = 400,
    ClassifyType = 160,
    DiscoverSchema = 600,
    ShortlistOrMatch = 240,
    Check = 1000,
    Verify = 160,
    Critical = 400,
    Coverage = 600,
    FieldKinds = new SetupScaledBudget(200, 120, 2400),
    CheckReasonCharacters = 160,
  };

  public SetupScaledBudget? DiscoverTypes { get; init; }
  public int? ConsolidateTypes { get; init; }
  public int? ClassifyType { get; init; }
  public int? DiscoverSchema { get; init; }
  public int? ShortlistOrMatch { get; init; }
  public int? Check { get; init; }
  public int? Verify { get; init; }
  public int? Critical { get; init; }
  public int? Coverage { get; init; }
  public SetupScaledBudget? FieldKinds { get; init; }
  public int? CheckReasonCharacters { get; init; }

  /// <summary>
  /// When designing, the budget comes from SetupStepBudgets and these properties are ignored.
  /// Otherwise a null result, from an unset property or an unknown step name, means no budget.
  /// Scaled budgets are sized by input count: discover-types by Texts (0 when absent) and
  /// field-kinds by Names (12 when absent).
  /// </summary>
  internal int? MaxTokens(SetupStepRequest step, bool designing) => designing
    ? SetupStepBudgets.MaxTokens(step)
    : step.Step switch
  {
    "discover-types" => DiscoverTypes?.For(step.Texts?.Count ?? 0),
    "consolidate-types" => ConsolidateTypes,
    "classify-type" => ClassifyType,
    "discover-schema" => DiscoverSchema,
    "shortlist" or "match" => ShortlistOrMatch,
    "check" => Check,
    "coverage-verify" or "verify" => Verify,
    "critical" => Critical,
    "coverage" => Coverage,
    "field-kinds" => FieldKinds?.For(step.Names?.Count ?? 12),
    _ => null,
  };

  internal JsonObject Format(string step, JsonObject format)
  {
    // With no cap, or for any step but check, the caller's own schema object is returned, not a
    // copy.
    if (CheckReasonCharacters is not { } limit || step != "check") return format;
    // The schema is cloned so the caller's object is left untouched; if the
    // changes.items.properties.reason path is absent, the clone comes back unchanged.
    var tuned = (JsonObject)format.DeepClone();
    if (tuned["properties"]?["changes"]?["items"]?["properties"]?["reason"] is
      JsonObject reason)
      reason["maxLength"] = limit;
    return tuned;
  }
}
