/*
 * Keeps the best timing hit for each planned beat and turns the hits into cumulative statistics.
 * Accept updates the running count, the absolute-error sum and the highest hit index at once.
 * Snapshot derives grade counts, streaks and boosts from a prefix table that is filled lazily:
 * validPrefix marks how many entries are current, Accept lowers it when an earlier slot changes,
 * and Resize discards the table.
 */
using System;
using System.Collections.Generic;
using Dorlerio.Feedback;

namespace Dorlerio.Core
{
    public sealed class ScoreBoard
    {
        /// <summary>
        /// Cumulative totals over the beats before an index; prefix[0] stays all zeros.
        /// </summary>
        private struct Prefix { public int Hits, Sob, Ob, Bb, Btb, Boost, Streak; public double AbsSum; }
        private readonly SessionSettings settings;
        private TimingHit[] hits;
        private Prefix[] prefix;
        private int validPrefix, count, lastIndex = -1;
        private double absSum;

        public ScoreBoard(SessionSettings settings, int plannedBeats) { this.settings = settings; hits = new TimingHit[plannedBeats]; prefix = new Prefix[plannedBeats + 1]; }

        public void Resize(int plannedBeats)
        {
            if (plannedBeats < 1) throw new ArgumentOutOfRangeException("plannedBeats");
            var next = new TimingHit[plannedBeats];
            Array.Copy(hits, next, Math.Min(hits.Length, plannedBeats));
            // Hits dropped by shrinking are taken out of the running count and sum before the
            // array is replaced.
            for (int i = plannedBeats; i < hits.Length; i++) if (hits[i] != null) { count--; absSum -= Math.Abs(hits[i].ErrorMs); }
            hits = next;
            prefix = new Prefix[plannedBeats + 1];
            validPrefix = 0;
            lastIndex = -1;
            for (int i = 0; i < hits.Length; i++) if (hits[i] != null) lastIndex = i;
        }

        public int Count { get { return count; } }
        public int LastHitIndex { get { return lastIndex; } }
        public double AbsoluteSum { get { return absSum; } }
        public TimingHit this[int beat] { get { return beat < 0 || beat >= hits.Length ? null : hits[beat]; } }
        public IEnumerable<TimingHit> Hits { get { foreach (var h in hits) if (h != null) yield return h; } }

        public HitChange Accept(TimingHit hit)
        {
            if (hit == null || hit.BeatIndex < 0 || hit.BeatIndex >= hits.Length || double.IsNaN(hit.ErrorMs) || double.IsInfinity(hit.ErrorMs)) return HitChange.Ignored;
            var old = hits[hit.BeatIndex];
            // An equal error keeps the stored hit; only a strictly closer hit replaces it.
            if (old != null && Math.Abs(old.ErrorMs) <= Math.Abs(hit.ErrorMs)) return HitChange.Ignored;
            hits[hit.BeatIndex] = hit;
            // Example: replacing -12 ms with 5 ms changes the sum by 5 - 12 = -7.
            absSum += Math.Abs(hit.ErrorMs) - (old == null ? 0 : Math.Abs(old.ErrorMs));
            if (old == null) count++;
            if (hit.BeatIndex > lastIndex) lastIndex = hit.BeatIndex;
            if (hit.BeatIndex < validPrefix) validPrefix = hit.BeatIndex;
            return old == null ? HitChange.Added : HitChange.Improved;
        }

        public TimingStats Snapshot(int evaluatedBeats)
        {
            if (evaluatedBeats < 0 || evaluatedBeats > hits.Length) throw new ArgumentOutOfRangeException("evaluatedBeats");
            // Recomputes only from the first stale entry; a smaller evaluatedBeats reads an entry
            // that is already current.
            for (int i = validPrefix; i < evaluatedBeats; i++) prefix[i + 1] = Step(prefix[i], hits[i]);
            if (evaluatedBeats > validPrefix) validPrefix = evaluatedBeats;
            var p = prefix[evaluatedBeats];
            return new TimingStats { Beats = evaluatedBeats, Hits = p.Hits, SobHits = p.Sob, ObHits = p.Ob, BbHits = p.Bb, BTB = p.Btb, BoostCount = p.Boost, CurrentStreak = p.Streak, MeanAbsoluteMs = p.Hits == 0 ? (double?)null : p.AbsSum / p.Hits };
        }

        private Prefix Step(Prefix p, TimingHit hit)
        {
            // A beat with no hit breaks the SOB streak but adds to no count.
            if (hit == null) { p.Streak = 0; return p; }
            p.Hits++; p.AbsSum += Math.Abs(hit.ErrorMs);
            var grade = TimingRules.Classify(hit, settings);
            if (grade == Grade.SOB)
            {
                // Btb is the longest SOB run so far; a boost is earned each time the run reaches a
                // multiple of BoostEvery, for example at 5 and 10 when BoostEvery is 5.
                p.Sob++; p.Streak++; if (p.Streak > p.Btb) p.Btb = p.Streak; if (p.Streak % settings.BoostEvery == 0) p.Boost++;
            }
            else
            {
                p.Streak = 0;
                // Any grade other than SOB and OB counts as Bb.
                if (grade == Grade.OB) p.Ob++; else p.Bb++;
            }
            return p;
        }
    }
}
