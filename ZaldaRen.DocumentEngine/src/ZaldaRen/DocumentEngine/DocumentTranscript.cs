using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// What the engine knows about a document: the day it was captured on, where that day came
/// from, and the file its pages came off.
///
/// <para>
/// <c>CapturedOn</c> is read from the document's capture (<see cref="DocumentCapture"/>); when
/// there is none with a readable date, <c>CapturedOn</c> falls back to the day the pages came out
/// of the scanner, and <c>CapturedOnSource</c> is <c>"arrival"</c> for that.
/// </para>
///
/// <para>
/// <c>SourceName</c> is the file the pages came off: the first page's
/// <see cref="PageResult.SourcePath"/> file name.
/// </para>
/// </summary>
/// <param name="Live">Whether the pages really did just come out of the scanner. <c>false</c>
/// for a date that was imported, and for pages that did not arrive from a scan.</param>
internal sealed record DocumentFacts(
    DateOnly? CapturedOn,
    string? CapturedOnSource,
    string? SourceName,
    bool Live)
{
    /// <summary>What <see cref="CapturedOnSource"/> says for the pages' own date.</summary>
    internal const string Arrival = "arrival";

    /// <summary>
    /// Caches unknown ids as null too, so a bad job zone is looked up only once; keys are trimmed
    /// and compared case-sensitively, so ids differing only in case are cached separately.
    /// </summary>
    private static readonly ConcurrentDictionary<string, TimeZoneInfo?> KnownZones = new(StringComparer.Ordinal);

    /// <summary>
    /// Whether the pages really did just come out of the scanner: their first page
    /// <see cref="PageResult.Arrival">arrived</see>.
    /// </summary>
    internal static bool ArrivedLive(IReadOnlyList<PageResult> pages) =>
        pages.Count > 0 && pages[0].Arrival == true;

    /// <summary>
    /// <paramref name="timeZoneId"/>'s zone — <see cref="TimeZoneInfo.Local">local</see> when it
    /// is blank. A zone this machine doesn't know is a caller's mistake, so it gets an
    /// <see cref="ArgumentException"/> rather than a quietly wrong day.
    /// </summary>
    internal static TimeZoneInfo Zone(string? timeZoneId)
    {
        // Blank or whitespace means the machine's own zone rather than an error.
        if (string.IsNullOrWhiteSpace(timeZoneId))
            return TimeZoneInfo.Local;
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(timeZoneId.Trim());
        }
        // FindSystemTimeZoneById throws TimeZoneNotFoundException for an id this machine simply
        // doesn't know and InvalidTimeZoneException for one that's malformed; both mean
        // "a bad zone id" to the caller.
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            // The original exception is kept as the inner one so the lookup's own message
            // survives.
            throw new ArgumentException($"\"{timeZoneId}\" is not a time zone this machine knows.", nameof(timeZoneId), e);
        }
    }

    /// <summary>
    /// The zone <paramref name="timeZoneId"/> names, or <c>null</c> when this machine doesn't
    /// know it — <see cref="Zone"/>'s lookup without its throw. Lookups are remembered.
    /// </summary>
    internal static TimeZoneInfo? KnownZone(string timeZoneId) =>
        KnownZones.GetOrAdd(timeZoneId.Trim(), static id =>
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException)
            {
                return null;
            }
        });

    /// <summary>
    /// The zone the day a job's documents are filed against should be read in:
    /// <paramref name="jobTimeZoneId"/>'s when the job recorded one and this machine knows it,
    /// otherwise <paramref name="fallback"/>. A zone this machine doesn't know says so in the log.
    /// </summary>
    internal static TimeZoneInfo ZoneFor(string? jobTimeZoneId, TimeZoneInfo fallback)
    {
        if (string.IsNullOrWhiteSpace(jobTimeZoneId))
            return fallback;
        // Unlike Zone, an unknown id falls back instead of throwing, because a job's stored zone
        // is not the caller's input.
        if (KnownZone(jobTimeZoneId) is { } job)
            return job;
        // Logged on every call with an unknown zone, since only the lookup is cached and not this
        // message.
        var line = new EngineLogLine(105, 0);
        line.AppendLiteral("A job's time zone is not one this machine knows; its days are read in the store's or this machine's zone.");
        EngineLog.Write(line);
        return fallback;
    }

    /// <summary>
    /// The zone of the job being worked on now: <see cref="JobDateOrder.ActiveTimeZoneId"/>'s
    /// through <see cref="ZoneFor"/>, or <paramref name="fallback"/>.
    /// </summary>
    internal static TimeZoneInfo ZoneHere(TimeZoneInfo fallback) => ZoneFor(JobDateOrder.ActiveTimeZoneId, fallback);

    /// <summary>
    /// The day (in <paramref name="zone"/>) that <paramref name="moment"/>
    /// <see cref="TimeZoneInfo.ConvertTime(DateTimeOffset, TimeZoneInfo)">falls on in</see>.
    /// </summary>
    internal static DateOnly DayIn(DateTimeOffset moment, TimeZoneInfo zone) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(moment, zone).Date);

    /// <summary>
    /// The facts of freshly recognised pages: the capture <paramref name="rules"/> find for them
    /// when its date reads, else the day they arrived when they came off the scanner.
    /// </summary>
    internal static DocumentFacts ForIntake(
        IReadOnlyList<PageResult> pages,
        DateTimeOffset arrived,
        TimeZoneInfo zone,
        IntakeRules? rules = null)
    {
        var capture = rules?.CaptureFor(pages);
        // The order below is the dominance: the text outranks the scanner.
        if (capture is { } imported && ParseDate(imported.On, zone) is { } on)
            return new(on, imported.Source, NameOf(pages), Live: !imported.Imported && ArrivedLive(pages));
        // Only the first page's Arrival flag counts; pages that were imported or came from
        // elsewhere get no date rather than the arrival day.
        if (ArrivedLive(pages))
            return new(DayIn(arrived, zone), Arrival, NameOf(pages), Live: true);
        // Source name is still kept when no day is known, so the file can be filed by hand.
        return new(null, null, NameOf(pages), Live: false);
    }

    /// <summary>
    /// What a recognised document says about itself: its capture's day read in
    /// <paramref name="zone"/>, the capture's source, and the file its pages came off (or the
    /// document's own source name when its pages carry none). <see langword="null"/> for a
    /// document with no capture.
    /// </summary>
    internal static DocumentFacts? Of(DocumentResult document, TimeZoneInfo zone)
    {
        // A document with no capture gives no facts at all, not facts with a null day.
        if (document.Capture is not { } capture)
            return null;
        // Page source paths take precedence over the document's own name.
        string? sourceName =
            NameOf(document.Pages)
            ?? document.SourceName;
        // The day may still be null when the capture's text does not read; an imported capture is
        // never live even when its pages arrived from a scan.
        return new(
            ParseDate(capture.On, zone),
            capture.Source,
            sourceName,
            Live: !capture.Imported && ArrivedLive(document.Pages));
    }

    /// <summary>The file the pages came off — the first page's <c>PageResult.SourcePath</c>'s
    /// file name. <c>null</c> for no pages or a page carrying no source path.</summary>
    internal static string? NameOf(IReadOnlyList<PageResult> pages) =>
        pages.Count > 0 && !string.IsNullOrWhiteSpace(pages[0].SourcePath)
            ? Path.GetFileName(pages[0].SourcePath)
            : null;

    /// <summary>
    /// Reads a stored capture date back as a day: <c>yyyy-MM-dd</c> as it stands, an instant
    /// with no zone as its own date, and any other instant as the day it falls on in
    /// <paramref name="zone"/>. Anything else reads as <c>null</c>.
    /// </summary>
    internal static DateOnly? ParseDate(string? text, TimeZoneInfo zone)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        // Trimming lets padded values from storage match the exact format.
        string value = text.Trim();

        // An exact yyyy-MM-dd is taken as written and never shifted by zone, so "2024-03-01" stays
        // 1 March even in a zone behind UTC.
        if (DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
            return day;
        // An instant with no offset or zone names its own date.
        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var local) && local.Kind == DateTimeKind.Unspecified)
            return DateOnly.FromDateTime(local);
        // Any other instant is read in the zone the day is wanted in.
        if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at))
            return DayIn(at, zone);

        return null;
    }
}

/// <summary>
/// One document's capture date as text, the source it was read from, and whether it was
/// imported rather than read off the pages.
/// </summary>
public sealed record DocumentCapture(string On, string Source, bool Imported);

/// <summary>
/// One fact a document type carries: its name, the format it is read with, the tokens of that
/// format it is made of, and the order they read in.
/// </summary>
internal sealed record DocumentFactSpec(string Fact, string? Format = null, IReadOnlyList<int>? Tokens = null, string? Order = null);
