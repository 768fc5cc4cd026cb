using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace ZaldaRen.DocumentEngine
{
    /// <summary>One case a remap changed: its confidence, whether the remapped answer
    /// was right, whether the reader's own answer was, and its cross-validation fold.</summary>
    public sealed record CaseRetype(double Confidence, bool AnswerRight, bool ReaderRight, int Fold);
    /// <summary>The confidence bar a remap is accepted from, and the counts measured
    /// above it: the cases the remap put right and the ones it turned wrong.</summary>
    public sealed record CaseRetypeBar(double? From, int PutRight, int TurnedWrong, int Changes, int Answers, int Senders, bool SendersHeldBack, long Milliseconds)
    {
        /// <summary>A bar that has not been measured yet. It has no bound, so it
        /// accepts nothing.</summary>
        public static readonly CaseRetypeBar Unmeasured = new(null, 0, 0, 0, 0, 0, false, 0);
        /// <summary>Whether this bar lets a case of this confidence through. Before it is
        /// measured it lets nothing through.</summary>
        public bool Allows(double confidence) => From is double bar && confidence >= bar;
        /// <summary>Measures the bar across the folds — the highest one any fold needs,
        /// or none if a fold finds no bar — and counts the cases above it.</summary>
        internal static CaseRetypeBar Measure(IReadOnlyList<CaseRetype> retypes, double wrongCostsRight, int folds, int answers, int senders, bool sendersHeldBack, long milliseconds)
        {
            // Starting at zero lets the loop take the maximum of each fold's bar; once any fold
            // yields null the bar stays null and the loop stops.
            double? bar = 0.0;
            for (var fold = 0; fold < folds && bar is double; fold++)
            {
                // Each fold's bar is learnt from the other folds only, so the final bar is the
                // strictest any held-out split needs.
                var answer = Ladder(retypes.Where(item => item.Fold != fold), wrongCostsRight);
                bar = answer is double best ? Math.Max(bar.Value, best) : null;
            }
            // With no bar nothing is cut, so PutRight and TurnedWrong are both zero.
            var cut = bar is double at ? retypes.Where(item => item.Confidence >= at).ToList() : [];
            return new(bar, cut.Count(item => item.AnswerRight), cut.Count(item => item.ReaderRight), retypes.Count, answers, senders, sendersHeldBack, milliseconds);
        }
        /// <summary>The confidence which, counting cases from the top down, gives the most
        /// put right less <paramref name="wrongCostsRight"/> for each turned wrong, with at
        /// least four put right and no net loss; null when no confidence qualifies.</summary>
        private static double? Ladder(IEnumerable<CaseRetype> retypes, double wrongCostsRight)
        {
            // A candidate must beat or tie the best value so far; on a tie the lower confidence
            // wins because groups come highest first.
            const int samples = 4; double? answer = null; var best = double.NegativeInfinity;
            int turnedRight = 0, turnedWrong = 0;
            // Cases where neither answer was right change nothing in the score and are dropped;
            // equal confidences are taken together so a bar never splits them.
            foreach (var bar in retypes.Where(item => item.AnswerRight || item.ReaderRight).GroupBy(item => item.Confidence).OrderByDescending(group => group.Key))
            {
                turnedRight += bar.Count(item => item.AnswerRight); turnedWrong += bar.Count(item => item.ReaderRight);
                // Example: 6 put right, 2 turned wrong, cost 2 gives value 2, accepted; with only
                // 3 put right it is skipped however it scores.
                var value = turnedRight - wrongCostsRight * turnedWrong; if (value < best || turnedRight < samples || value < 0) continue;
                answer = bar.Key; best = value;
            }
            return answer;
        }
        /// <summary>Persists the bar and its counts; an unmeasured bar is written as -1.</summary>
        internal void Save(BinaryWriter writer)
        {
            // Confidences are expected to be non-negative, so -1 marks the unmeasured bar and Load
            // turns any negative back into null.
            writer.Write(From ?? -1);
            writer.Write(PutRight); writer.Write(TurnedWrong);
            writer.Write(Changes); writer.Write(Answers);
            writer.Write(Senders); writer.Write(SendersHeldBack);
        }
        internal static CaseRetypeBar Load(BinaryReader reader)
        {
            var from = reader.ReadDouble();
            // Fields are read in the order Save writes them; the milliseconds are not persisted
            // and come back as zero.
            return new(from < 0 ? null : from, reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadBoolean(), 0);
        }
    }
}
