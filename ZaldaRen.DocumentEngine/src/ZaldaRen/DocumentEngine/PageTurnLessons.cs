using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

// What an operator taught by turning a page: the source it came from, the angle it ended at and
// the layout marks of the page, so the same layout can be recognised again.
internal sealed record PageTurnLessonRecord(
    int Version,
    int QuarterTurns,
    int FromDegrees,
    int ToDegrees,
    bool HadGuessedFinding,
    int DetectedDegrees,
    bool DetectedConfirmed,
    string Source,
    string SourceOccurrenceId,
    string LayoutId,
    string DocumentTypeId,
    int PageIndex,
    IReadOnlyList<string> ScanMarks,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? OperationId = null);

internal sealed record PageTurnLesson(string Source, int NetDegrees, HashSet<string> ScanMarks);

// The page turns operators have taught, matched against new pages by layout fingerprint.
internal sealed class PageTurnLessons(IReadOnlyList<PageTurnLesson> lessons)
{
    // Agreeing lessons needed before a direction is suggested.
    internal const int Support = 2;

    // Layout agreement at or above which two pages count as the same layout.
    internal const double SameShape = 0.5;

    // A page with fewer layout marks than this is not compared.
    internal const int MarksNeeded = 8;

    private IReadOnlyList<PageTurnLesson> loaded = lessons;

    internal bool IsEmpty => loaded.Count == 0;
    internal int Count => loaded.Count;

    internal PageTurnLesson? ForSource(string? source)
    {
        // When several lessons share a source, the most recently loaded one wins.
        return string.IsNullOrWhiteSpace(source)
            ? null
            : loaded.LastOrDefault(lesson => string.Equals(lesson.Source, source, StringComparison.Ordinal));
    }

    // Turns the page's words back to the scanned orientation and checks whether the page still has
    // the lesson's layout. A lesson with too few marks, or a turned page without pixel dimensions,
    // is taken as still matching.
    internal static bool StillAsScanned(PageResult page, PageTurnLesson lesson)
    {
        if (lesson.ScanMarks.Count < MarksNeeded)
        {
            return true;
        }
        // Quarter turns that undo the page's rotation, with negative angles normalised first; -90
        // gives 270 and then 3, and 90 gives 270 and then 3 as well, since undoing 90 takes three
        // more quarter turns.
        int backToScan = (360 - ((page.RotationDegrees % 360) + 360) % 360) % 360 / 90;
        // Turning a box needs the page's pixel size, so without it the comparison cannot be made
        // and the lesson is kept.
        if (backToScan != 0 && (page.PixelWidth <= 0 || page.PixelHeight <= 0))
        {
            return true;
        }
        PageResult? turned = backToScan == 0 ? page : page with
        {
            Words = [.. page.Words.Select(word => word with
            {
                Box = OperatorPageTurn.TurnBox(word.Box, backToScan, page.PixelWidth, page.PixelHeight),
            })],
        };
        // With every mark weighted the same, agreement depends only on which marks are shared,
        // never on how rare they are.
        return LayoutFingerprint.Agreement(LayoutFingerprint.Marks(turned), lesson.ScanMarks, Unweighted) >= SameShape;
    }

    // The direction the taught lessons agree a page of this layout turns: 90 or 270 when at least
    // Support lessons share the layout and all of them were turned the same way, otherwise 0.
    internal int TaughtDirection(PageResult page)
    {
        HashSet<string> marks = LayoutFingerprint.Marks(page);
        if (marks.Count < MarksNeeded)
        {
            return 0;
        }
        // Lessons with too few marks are skipped here, while StillAsScanned counts them as
        // matching.
        var agreeing = loaded
            .Where(lesson => lesson.ScanMarks.Count >= MarksNeeded && LayoutFingerprint.Agreement(marks, lesson.ScanMarks, Unweighted) >= SameShape)
            .ToList();
        // A single matching lesson is not enough; one stray correction never sets a suggestion.
        if (agreeing.Count < Support)
        {
            return 0;
        }

        int direction = agreeing[0].NetDegrees;
        // Any disagreement among matching lessons, or a shared 0 or 180, suggests nothing rather
        // than picking a majority.
        if (direction is not (90 or 270) || !agreeing.All(lesson => lesson.NetDegrees == direction))
        {
            return 0;
        }
        return direction;
    }

    internal static PageTurnLesson? FromMetadata(string? metadataJson)
    {
        if (string.IsNullOrWhiteSpace(metadataJson))
        {
            return null;
        }
        try
        {
            var record = JsonSerializer.Deserialize<PageTurnLessonRecord>(
                metadataJson,
                new JsonSerializerOptions(JsonSerializerDefaults.Web));
            // Only version 1 records with a whole quarter-turn target are read; anything else is
            // dropped rather than guessed at.
            if (record is null ||
                record.Version != 1 ||
                record.ToDegrees is not (0 or 90 or 180 or 270))
            {
                return null;
            }
            return new PageTurnLesson(
                record.Source,
                record.ToDegrees,
                new HashSet<string>(record.ScanMarks ?? [], StringComparer.Ordinal));
        }
        catch (JsonException)
        {
            // Malformed metadata counts as no lesson instead of failing the load.
            return null;
        }
    }

    // Every mark counts the same.
    private static readonly Dictionary<string, double> Unweighted = new(StringComparer.Ordinal);
}
