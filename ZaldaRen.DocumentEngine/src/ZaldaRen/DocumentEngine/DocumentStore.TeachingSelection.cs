/*
 * Holds the per-call state behind the lambdas that pick, copy and plan teaching documents, and
 * chooses how each learned field is best read. ChooseFieldReaders builds one CaseFieldLearner,
 * runs LearnField once per field index and keeps the filled slots. Each field splits its examples
 * into train, validation and test rows and scores several readers on validation with
 * CaseFieldScorer. It then either retrains the winner on all rows (final) or retrains it on train
 * plus validation and counts results on test rows. All fields share the learner's
 * ConcurrentDictionary, so each original is turned into one CaseDocument and reused across
 * training and scoring.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using ZaldaRen.CloudSemanticProtocol;
using ZaldaRen.SemanticReader;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Carries a phase stopwatch and the set of selected document ids; a null stopwatch turns phase
    /// logging off, and each logged phase restarts the clock so durations are per phase rather than
    /// cumulative.
    /// </summary>
    private sealed class TeachingSelectionPhases
    {
        public Stopwatch phaseClock;
        public HashSet <string> selected;

        internal void LogPhase(string area)
        {
            if (phaseClock == null)
            {
                return;
            }
            EngineLog.Write($"@@TEACHING-CHECKPOINT-PHASE@@ area={EngineLogTerm.Word(area)} duration_ms={phaseClock.ElapsedMilliseconds}");
            phaseClock.Restart();
        }

        internal bool IsSelected(TeachingCandidate c)
        {
            return selected.Contains(c.DocumentId);
        }
    }

    /// <summary>
    /// Indexes which documents confirmed each key; a document confirming the same key twice is
    /// stored once, because the owner sets compare ids ordinally.
    /// </summary>
    private sealed class ConfirmedByIndex
    {
        public Dictionary <string, HashSet <string>> confirmedBy;

        internal void AddConfirmation(string key, string document)
        {
            if (
            !confirmedBy.TryGetValue(key,
            out var owners))
            {
                // Creates the owner set on a key's first confirmation and stores it before the add
                // below, so that add lands in the dictionary's set.
                confirmedBy[key] = owners =
                new(StringComparer.Ordinal);
            }
            owners.Add(document);
        }
    }

    /// <summary>
    /// Answers whether a key was confirmed by some document other than the current one; the
    /// delegate is created once on first use and reused on later calls.
    /// </summary>
    private sealed class ConfirmedOwnerFilter
    {
        public (string Id, bool Whole, string[] Pages) document;
        public ConfirmedByIndex confirmations;
        public Func <string, bool> isOtherOwner;

        internal bool HasOtherConfirmation(string key)
        {
            return confirmations.confirmedBy.TryGetValue(key, out var owners) && owners.Any(isOtherOwner ??= IsOtherOwner);
        }

        internal bool IsOtherOwner(string owner)
        {
            return owner != document.Id;
        }
    }

    /// <summary>
    /// Filter state for choosing document pages: an optional whitelist (only), optional skeleton
    /// ids, held and wanted ids, and the batch reader id.
    /// </summary>
    private sealed class DocumentPageFilter
    {
        public IReadOnlySet <string> only;
        public IReadOnlySet <string> skeletons;
        public HashSet <string> held;
        public HashSet <string> wanted;
        public string batchId;
        public Func <(string Reader, string Document, int Page), bool> wantedPageFilter;

        internal bool IsUnconfirmedWithPages(DocumentResult document)
        {
            // A null whitelist admits every unconfirmed document that has at least one page.
            return !document.ConfirmedAsWhole && document.Pages.Count > 0 && (only == null || only.Contains(document.Id));
        }

        internal bool IsNotSkeleton(DocumentResult document)
        {
            // Null skeletons yields null, which is not true, so every document passes when no
            // skeleton set is given.
            return skeletons?.Contains(document.Id) != true;
        }

        internal bool IsHeldWholeConfirmed(DocumentResult document)
        {
            return document.ConfirmedAsWhole && held.Contains(document.Id);
        }

        /// <summary>
        /// Keeps the pair's entries whose second item is a wanted id and turns each into (first
        /// item, pair key); for example key "D1" with entry ("R2", "P", 4) gives ("R2", "D1") when
        /// "P" is wanted.
        /// </summary>
        internal IEnumerable <(string Reader, string Document)> ProjectHeldPages(KeyValuePair <string, IReadOnlyList <(string, string, int)>>pair)
        {
            var projector = new PagePairProjector { pair = pair };
            return projector.pair.Value.Where(wantedPageFilter ??= IsWanted).Select(projector.ToBatchPair);
        }

        internal bool IsWanted((string, string, int) page)
        {
            return wanted.Contains(page.Item2);
        }

        internal bool IsNotHeldInBatch((string Reader, string Document)found)
        {
            // Rejects a found pair only when both hold: its reader is this batch and its document
            // is held.
            return found.Reader != batchId || !held.Contains(found.Document);
        }
    }

    /// <summary>
    /// Captures the dictionary entry so each projected page can be paired with the entry's key.
    /// </summary>
    private sealed class PagePairProjector
    {
        public KeyValuePair <string, IReadOnlyList <(string, string, int)>>pair;

        internal (string Reader, string Document) ToBatchPair((string, string, int) page)
        {
            return (page.Item1, pair.Key);
        }
    }

    private sealed class DuplicateDocumentFilter
    {
        public DocumentResult document;

        internal bool IsOtherDocument(DocumentResult match)
        {
            return match.Id != document.Id;
        }
    }

    private sealed class ConfirmedCopyBuilder
    {
        /// <summary>
        /// pageOf maps a source page number to the copy's page number; copy is the document being
        /// filled.
        /// </summary>
        public Dictionary <int, int> pageOf;
        public DocumentResult copy;
        public Func <string, bool> heldToList;

        internal int MapPageNumber(int page)
        {
            // Page numbers missing from pageOf fall back to the copy's first page, so copy.Pages
            // must not be empty; with pageOf {3→1}, page 3 gives 1 and page 9 gives
            // Pages[0].Number.
            return pageOf.TryGetValue(page,
            out var row) ? row : copy.Pages[0].Number;
        }

        internal FieldResult BuildConfirmedCopy(FieldResult field)
        {
            // Keeps a qualifying list-read value already on the copy; otherwise the field becomes
            // a fully confident, unverified ConfirmedCopySource value with review state,
            // validation message, peer evidence and basis cleared and its evidence page remapped.
            FieldResult value = FindConfirmableCopy(field) ??
            field with {
                Confidence = 1,
                Source = ConfirmedCopySource,
                NeedsReview = false,
                Verified = false,
                ValidationMessage = null,
                EvidencePageNumber = MapPageNumber(field.EvidencePageNumber),
                PeerEvidence = null,
                ConfidenceBasis = null
            };
            return value;
        }

        internal LineItemRow CopyRow(LineItemRow row)
        {
            return row with {
                Verified = false,
                Confidence = 1,
                PageNumber = MapPageNumber(row.PageNumber)
            };
        }

        internal FieldResult FindConfirmableCopy(FieldResult field)
        {
            // A null heldToList gives null, which is not true, so no field is kept without it;
            // blank values and person- or list-sourced fields never qualify.
            if (heldToList?.Invoke(field.Name) != true || string.IsNullOrWhiteSpace(field.Value) || ListDelivery.PersonSource(field.Source) || ListDelivery.ListSource(field.Source))
            {
                return null;
            }
            FieldResult senders = copy.Fields.FirstOrDefault(item => item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase));
            // The copy's same-named field is returned only if it exists, is unverified, non-blank,
            // differs ordinally from the incoming value, is list-sourced but not itself a
            // confirmed copy, and either has lookup evidence with no blank matched row and no
            // choices or a source ending in the printed-on-page phrase.
            return senders is not { Verified: false, } || senders.Value.Trim().Length == 0 || string.Equals(senders.Value, field.Value, StringComparison.Ordinal) || senders.Source == ConfirmedCopySource || !ListDelivery.ListSource(senders.Source) || senders.LookupEvidence is not { BlankOnMatchedRow: false, Choices: null or { Count: 0 }, } &&
                !(senders.Source?.EndsWith("the list, printed on the page", StringComparison.Ordinal) ?? false)
                ? null
                : senders;
        }
    }

    private sealed class FieldNameMatcher2
    {
        public FieldResult field;

        internal bool MatchesName(FieldResult item)
        {
            return item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class TeachingPlanner
    {
        public Stopwatch trace;
        public IReadOnlySet <int> copies;
        public Dictionary <string, int> positions;

        internal void MarkTeachingPhase(string area)
        {
            // The gate phase is marked even when tracing is off; only the log line and clock
            // restart depend on trace.
            GatePhases.MarkCurrent("teaching-" + area);
            if (trace == null)
            {
                return;
            }
            EngineLog.Write($"@@TEACHING-CHECKPOINT-PHASE@@ area={EngineLogTerm.Word(area)} duration_ms={trace.ElapsedMilliseconds}");
            trace.Restart();
        }

        internal bool IsNotCopy(TeachingCandidate candidate)
        {
            return !copies.Contains(candidate.Position);
        }

        internal TeachingPlanRequest ToPlanRequest(TeachingRecommendation recommendation)
        {
            // The positions indexer throws if a recommended document has no recorded position.
            return new(recommendation.DocumentId, positions[recommendation.DocumentId], recommendation.OpportunityIds);
        }
    }

    private sealed class LearningStanceCalibrator
    {
        public DateTimeOffset now;

        internal LearningStance Calibrate(LearningStance stance)
        {
            // Stances not calibrating pass through unchanged; calibrating ones end at the shared
            // now with the ready reason.
            return IsCalibrating(stance) ? CalibrationEnded(stance, now, CalibrationEndedByReady) : stance;
        }
    }

    /// <summary>
    /// Chooses, per field, how its value is best read: today's reading, the operator's mapping, value
    /// memory or the sender reader, each measured on validation rows and reported on held-out test rows.
    /// </summary>
    internal static List<(CaseFieldToday Judgment, CaseValueLearner Habit)> ChooseFieldReaders(IReadOnlyList<CaseFieldEvidence> fields,
        IReadOnlyList<string> lists, bool final = false,
        IReadOnlyDictionary<(string Type, string Field), (CaseValueLearner Learner, bool LearnedHere)>? inherited = null,
        ConcurrentDictionary<(string Type, string Field), InheritedFieldMeasure>? verdicts = null)
    {
        var learner = new CaseFieldLearner
        {
            pages = new(StringComparer.Ordinal), fields = fields, lists = lists, inherited = inherited,
            listed = lists.ToHashSet(StringComparer.OrdinalIgnoreCase), verdicts = verdicts, final = final,
            each = new (CaseFieldToday Row, CaseValueLearner Habit)?[fields.Count]
        };
        // Each field writes only its own slot; fields with nothing learned leave theirs empty.
        CaseWork.For(fields.Count, learner.LearnField);
        // OfType drops the empty slots while keeping the remaining fields in their input order.
        return [.. learner.each.OfType<(CaseFieldToday, CaseValueLearner)>()];
    }

    /// <summary>
    /// Shared state for every field's learning run, including the page cache and the output slots
    /// indexed by field position.
    /// </summary>
    private sealed class CaseFieldLearner
    {
        public ConcurrentDictionary <string, CaseDocument> pages;
        public IReadOnlyList <CaseFieldEvidence> fields;
        public IReadOnlyList <string> lists;
        public IReadOnlyDictionary <(string Type, string Field), (CaseValueLearner Learner, bool LearnedHere)> inherited;
        public HashSet <string> listed;
        public ConcurrentDictionary <(string Type, string Field), InheritedFieldMeasure> verdicts;
        public bool final;
        public (CaseFieldToday Row, CaseValueLearner Habit) ?[] each;
        public Func <CaseFieldExample, CaseDocument> pictureDocumentSelector;
        public Func <CaseFieldExample, CaseDocument> valueDocumentSelector;
        public Func <CaseFieldExample, CaseDocument> senderDocumentSelector;

        internal CaseDocument GetCaseDocument(SearchExample example)
        {
            // GetOrAdd keys by original; under contention the factory can run more than once, but
            // only one CaseDocument is kept.
            return pages.GetOrAdd(example.Original, _ => new(example.Original, [.. example.AllPages.Select(CasePages.Of)]));
        }

        internal void LearnField(int f)
        {
            CaseFieldScorer study = new();
            study.learner = this;
            study.field = fields[f];
            // Only examples whose truth contains a letter take part in training, validation or
            // testing.
            var rows = study.field.Examples.Where(row => row.Truth.Any(char.IsLetter)).ToList();
            var train = rows.Where(row => row.Slice == LearningSlice.Train).ToList();
            study.validation = rows.Where(row => row.Slice == LearningSlice.Validation).ToList();
            var tested = rows.Where(row => row.Slice == LearningSlice.Test).ToList();
            // Skips sparse or too varied fields: fewer than 20 training rows, no validation rows,
            // or more distinct truths than half the training rows (30 rows with 16 distinct
            // values: 16 > 15, skipped).
            if (train.Count < 20 || study.validation.Count == 0 || train.Select(row => row.Truth).Distinct(StringComparer.OrdinalIgnoreCase).Count() > train.Count / 2)
            {
                return;
            }
            study.today = study.CountMatches(row => row.Today);
            study.heir = null;
            // The inherited learner is scored on the same validation rows so RecordVerdict can
            // compare it with the reader chosen here.
            if (inherited != null && inherited.TryGetValue((study.field.Type, study.field.Field), out study.carried))
            {
                study.heir = study.validation.Sum(study.ScoreInheritedRow);
            }
            // In final mode a perfect score from today's reading settles the field with no learned
            // habit and no retraining.
            if (final && study.today == study.validation.Count)
            {
                study.RecordVerdict("today",
                study.today);
                each[f] = (new CaseFieldToday(study.field.Type, study.field.Field, "today", 0, 0, tested.Count, 0, 0, 0, 0),
                null);
                return;
            }
            JobPicture taught = LearnPicture(train);
            study.memory = TrainValueLearner(train, taught);
            int mapped = study.CountMatches(study.MemoryReadOf);
            int remembered = study.CountMatches(study.MemoryAnswerOf);
            study.sender = TrainSenderReader(train, taught);
            int sent = study.validation.Sum(study.SenderScore);
            // The sender reader must beat the best of the other three by at least 8 points; value
            // memory needs to beat today and tie or beat the mapping. With today 5, remembered 9,
            // mapped 7 and sent 16, 16 is below 17, so value memory wins.
            var how = sent >= Math.Max(study.today, Math.Max(remembered,
            mapped)) + 8 ? "sender reader" : remembered > study.today && remembered >= mapped ? "value memory" : mapped > study.today ? "operator's mapping" : "today";
            study.RecordVerdict(how, how switch {
                "sender reader"
                => sent,
                "value memory"
                =>
                remembered,
                "operator's mapping"
                =>
                mapped,
                _
                => study.today
            });
            // Final mode retrains the winner on every row, test rows included, and reports no test
            // counts.
            if (final)
            {
                // Stays null when today's reading wins, so the field carries no habit.
                CaseValueLearner none = null;
                if (how != "today")
                {
                    var taughtSoFar =
                    LearnPicture(rows);
                    none = TrainValueLearner(rows, taughtSoFar);
                    if (how == "sender reader")
                    {
                        none.Sender =
                        TrainSenderReader(rows, taughtSoFar);
                    }
                }
                each[f] = (new CaseFieldToday(study.field.Type, study.field.Field, how, 0, 0, tested.Count, 0, 0, 0, 0), none);
                return;
            }
            // Outside final mode the winner is retrained on train plus validation, leaving test
            // rows unseen for the counts below.
            List <CaseFieldExample> matured = [.. train, .. study.validation];
            JobPicture picture = LearnPicture(matured);
            study.better = TrainValueLearner(matured,
            picture);
            study.betterSender = TrainSenderReader(matured,
            picture);
            int todayRight = tested.Count(study.IsTodayMatch),
                mappedRight = tested.Count(study.BetterAnswerRight),
                rememberedRight = tested.Count(study.BetterMappedRight);
            var results = tested.Select(study.SenderReading).ToList();
            // The sender reader is attached to the value learner rather than stored on its own.
            CaseValueLearner habit = how == "today" ? null : study.better;
            if (habit != null && how == "sender reader")
            {
                habit.Sender = study.betterSender;
            }
            each[f] = (new CaseFieldToday(study.field.Type, study.field.Field, how, todayRight, mappedRight, tested.Count, rememberedRight, results.Count(study.SenderRight), results.Count(study.SenderWrong), tested.Count(study.TodayWrong)),
            habit);
        }

        internal JobPicture LearnPicture(List <CaseFieldExample> from)
        {
            // The selector is created on first use and reused for later calls.
            return JobPicture.Learn(from.Select(pictureDocumentSelector ??= PictureDocumentOf));
        }

        internal CaseDocument PictureDocumentOf(CaseFieldExample row)
        {
            return GetCaseDocument(row.Example);
        }

        internal CaseValueLearner TrainValueLearner(List <CaseFieldExample> from, JobPicture picture)
        {
            // Passes, row by row, the document, today's reading and the prediction, plus the lists
            // and the learned picture.
            return CaseValueLearner.Train(from.Select(valueDocumentSelector ??= ValueDocumentOf).ToList(), from.Select(row => row.Today).ToList(), lists, picture, from.Select(row => row.Example.Predicted).ToList());
        }

        internal CaseDocument ValueDocumentOf(CaseFieldExample row)
        {
            return GetCaseDocument(row.Example);
        }

        internal CaseSenderReader TrainSenderReader(List <CaseFieldExample> from, JobPicture picture)
        {
            // Unlike the value learner, the sender reader is also given the truths.
            return CaseSenderReader.Train(from.Select(senderDocumentSelector ??= SenderDocumentOf).ToList(), from.Select(row => row.Today).ToList(), lists, from.Select(row => row.Truth).ToList(), picture, 7);
        }

        internal CaseDocument SenderDocumentOf(CaseFieldExample row)
        {
            return GetCaseDocument(row.Example);
        }
    }

    private sealed partial class CaseFieldScorer
    {
        /// <summary>
        /// Per-field scoring state filled by LearnField: validation rows, the trained readers and
        /// their scores.
        /// </summary>
        public List <CaseFieldExample> validation;
        public CaseFieldEvidence field;
        public (CaseValueLearner Learner, bool LearnedHere) carried;
        public int? heir;
        public int today;
        public CaseValueLearner memory;
        public CaseSenderReader sender;
        public CaseValueLearner better;
        public CaseSenderReader betterSender;
        public CaseFieldLearner learner;
        public Func <string, string> valueTransform;

        internal int CountMatches(Func <CaseFieldExample, string> said)
        {
            // Each validation row adds 1 when the reading matches the truth and subtracts 4
            // otherwise, so 8 right out of 10 scores 8 − 8 = 0.
            return validation.Sum(row => field.Same(said(row), row.Truth) ? 1 : -4);
        }

        internal int ScoreInheritedRow(CaseFieldExample row)
        {
            string guess = InheritedReads(carried.Learner, carried.LearnedHere, learner.GetCaseDocument(row.Example), row.Today, field, learner.listed);
            // An empty guess against a non-empty truth scores 0, so abstaining costs less than a
            // wrong reading's −4.
            return guess is [] && row.Truth.Length > 0 ? 0 : field.Same(guess, row.Truth) ? 1 : -4;
        }

        internal void RecordVerdict(string chosen, int own)
        {
            // Records only when the inherited learner was scored and a verdict map was supplied; a
            // later call for the same type and field overwrites the entry.
            if (heir is int worth && learner.verdicts != null)
            {
                learner.verdicts[(field.Type, field.Field)] = InheritedFieldMeasure.Of(chosen != "today", own, worth, today, validation.Count);
            }
        }

        internal string MemoryReadOf(CaseFieldExample row)
        {
            // Falls back to today's reading when the mapped prediction gives no value through the
            // field.
            return field.Through(memory.Mapped(row.Example.Predicted), learner.listed) ?? row.Today;
        }

        internal string MemoryAnswerOf(CaseFieldExample row)
        {
            // Uses the first item of the memory's answer for the row's document and prediction,
            // falling back to today's reading.
            return field.Through(Given(memory.Answer(learner.GetCaseDocument(row.Example), row.Example.Predicted).Item1), learner.listed) ?? row.Today;
        }

        internal int SenderScore(CaseFieldExample row)
        {
            string guess = ReadSender(sender, learner.GetCaseDocument(row.Example), row.Today, value => field.Through(value, learner.listed));
            // Scored like inherited rows: an empty guess counts 0, a match +1, a miss −4.
            return guess is [] && row.Truth.Length > 0 ? 0 : field.Same(guess, row.Truth) ? 1 : -4;
        }

        internal bool IsTodayMatch(CaseFieldExample row)
        {
            return field.Same(row.Today, row.Truth);
        }
    }
}
