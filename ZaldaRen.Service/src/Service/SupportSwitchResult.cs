using System.Text.Json.Serialization;

namespace ZaldaRen.Service;

/// <summary>
///     AdmCP's answer to <c>-SupportOn</c>/<c>-SupportOff</c>/<c>-Support</c>: the switch it made and, for on/off, the
///     verdict - did the support service agree, and did the restart leave anything behind.
/// </summary>
/// <param name="On">Whether the switch now reads on.</param>
/// <param name="ExpiresAt">The deadline a turned-on switch names itself.</param>
/// <param name="Record">The switch file read back after the write.</param>
/// <param name="SupportService">The state of the support service.</param>
/// <param name="SupportServiceReads">What the support service reads off the switch.</param>
/// <param name="RestartNeeded">Whether the restart was required.</param>
/// <param name="Agrees">
///     Whether it reads what AdmCP wrote. Null for <c>-Support</c>, which reads the switch and writes nothing.
/// </param>
/// <param name="Restarted">Whether stop and start ran clean. Null where no restart was made.</param>
/// <param name="LeftBehind">
///     What the restart left unreconciled; <see langword="null" /> when nothing was left.
/// </param>
/// <param name="Message">The one line of plain English.</param>
/// <param name="Installed">Whether the support switch was possible at all.</param>
internal sealed record SupportSwitchResult(
    bool On,
    string ExpiresAt,
    string Record,
    string SupportService,
    string SupportServiceReads,
    bool RestartNeeded,
    string? LeftBehind,
    string Message,
    bool? Agrees = null,
    bool? Restarted = null,
    bool? Installed = null)
{
    /// <summary>
    /// When this is null it is left out of the JSON, so a caller can tell "not asked" apart from
    /// false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Agrees { get; init; } = Agrees;

    /// <remarks>Where no restart was made it is not <em>known</em> that the stop and the start were clean.</remarks>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Restarted { get; init; } = Restarted;

    /// <summary>
    /// When this is null it is left out, so the field only appears where the switch has actually
    /// been checked.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Installed { get; init; } = Installed;
}
