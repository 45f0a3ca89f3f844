/*
 * Tests the scoring path. Reports are parsed with McuProtocol.TryEvent and passed to
 * SessionEngine.Receive with a timestamp. The engine matches beats and inputs, grades hits through
 * TimingRules, keeps the best hit per beat in a ScoreBoard, and returns totals from Finish.
 * AdaptiveDifficulty and BeatClock are tested on their own. The beat counter counts down: with N
 * beats, counter N-1 is beat 0. Segment must be called before the first report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorlerio.Core;
using Dorlerio.Feedback;
using Xunit;

namespace Dorlerio.Tests
{
    public class ScoringTests
    {
        /// <summary>
        /// Passes the raw report along with the parsed frame; the test asserts it parses with
        /// header 0x43 first.
        /// </summary>
        static SessionUpdate Feed(SessionEngine engine, byte[] report, long at)
        {
            Assert.True(McuProtocol.TryEvent(report, 0x43, out var frame));
            return engine.Receive(frame, at, report);
        }

        [Fact]
        public void SessionEngineScoresAWholeRun()
        {
            var engine = new SessionEngine(new SessionSettings { Repetitions = 6, CountIn = 1, BoostEvery = 2, SobMs = 15, DifficultyMs = 100 });
            engine.Segment(6, 1);
            // Counter 6 is the count-in beat; 5 down to 0 are beats 0 to 5.
            Feed(engine, ProtocolTests.Beat(6), 0);
            // The input on the count-in beat is scored separately, in CountInStats.
            var lead = Feed(engine, ProtocolTests.Input(6, 8), 10);
            Assert.Equal(HitChange.Added, lead.CountInHitChange);
            Assert.Equal(1, lead.CountInStats.SobHits);
            // Beat 0 is +5 (SOB), beat 1 is -10 (SOB), beat 2 is 50 (OB). Beat 3 is 150 (outside
            // difficulty), then -12, which replaces it as an SOB. Beat 4 is 3 (SOB) and beat 5
            // gets no tap.
            int[][] taps = { new[] { 5 }, new[] { -10 }, new[] { 50 }, new[] { 150, -12 }, new[] { 3 }, new int[0] };
            SessionUpdate last = null;
            for (int beat = 0; beat < 6; beat++)
            {
                int counter = 5 - beat;
                Feed(engine, ProtocolTests.Beat(counter), 1000 * (beat + 1));
                foreach (int error in taps[beat]) last = Feed(engine, ProtocolTests.Input(counter, error), 1000 * (beat + 1) + 20);
                if (beat == 3) Assert.Equal(HitChange.Improved, last.HitChange);
            }
            // Zone 2 carries no timing and is not a hit.
            Assert.Null(Feed(engine, McuProtocol.Packet(0x43, 0x51, 0, 0, 0, 0, 0, 9, 2), 7000).Hit);
            Assert.True(engine.ExactSegment);

            var result = engine.Finish(true, "Completed");
            var stats = result.Stats;
            Assert.Equal(6, result.EvaluatedBeats);
            // Five hits, four of them SOB and one OB; the 150 was replaced, so there is no BB. The
            // streak is 0 because beat 5 was missed.
            Assert.Equal(new[] { 5, 4, 1, 0, 0 }, new[] { stats.Hits, stats.SobHits, stats.ObHits, stats.BbHits, stats.CurrentStreak });
            Assert.Equal(2, stats.BTB);
            Assert.Equal(2, stats.BoostCount);
            // (5+10+50+12+3)/5 = 16.
            Assert.Equal(16, stats.MeanAbsoluteMs);
            // The kept error on beat 3 is the closer -12, not the first tap.
            Assert.Equal(-12, result.Hits.Single(h => h.BeatIndex == 3).ErrorMs);
        }

        [Fact]
        public void SessionEngineRequestsAPauseAfterMissedBeatsAndIgnoresRepeats()
        {
            var engine = new SessionEngine(new SessionSettings { Repetitions = 5, CountIn = 0, AutoPauseMisses = 2 });
            engine.Segment(5, 0);
            Feed(engine, ProtocolTests.Beat(4), 0);
            // A repeated beat counter is ignored and gives no pulse.
            Assert.False(Feed(engine, ProtocolTests.Beat(4), 5).Pulse);
            Feed(engine, ProtocolTests.Beat(3), 1000);
            var update = Feed(engine, ProtocolTests.Beat(2), 2000);
            // Beats 4 and 3 passed with no input; with AutoPauseMisses at 2, the next beat asks
            // for a pause.
            Assert.True(update.AutoPauseRequested);
            // Once a pause has been requested, inputs are no longer scored.
            Assert.Null(Feed(engine, ProtocolTests.Input(2, 5), 2010).Hit);
            Assert.False(engine.ExactSegment);
            // Shrinking to 3 repetitions at this point is refused, while growing to 8 is accepted.
            // Each change is recorded as a marker in Finish.
            Assert.Throws<ArgumentException>(() => engine.Change(3, 15, 2100));
            engine.Change(8, 20, 2100);
            Assert.Equal(new[] { "Repetitions 8", "SOB 20" }, engine.Finish(false, "Stopped").Markers.Select(m => m.Kind));
        }

        [Fact]
        public void ScoreBoardKeepsTheCloserHit()
        {
            var settings = new SessionSettings { Repetitions = 4, SobMs = 15, DifficultyMs = 100 };
            var board = new ScoreBoard(settings, 4);
            Assert.Equal(HitChange.Added, board.Accept(new TimingHit { BeatIndex = 1, ErrorMs = 30 }));
            // An error of equal size on the other side does not replace the kept hit; only a
            // strictly closer one does.
            Assert.Equal(HitChange.Ignored, board.Accept(new TimingHit { BeatIndex = 1, ErrorMs = -30 }));
            Assert.Equal(HitChange.Improved, board.Accept(new TimingHit { BeatIndex = 1, ErrorMs = -10 }));
            // With 4 repetitions the valid beats are 0 to 3.
            Assert.Equal(HitChange.Ignored, board.Accept(new TimingHit { BeatIndex = 4, ErrorMs = 1 }));
            // NaN errors are ignored.
            Assert.Equal(HitChange.Ignored, board.Accept(new TimingHit { BeatIndex = 2, ErrorMs = double.NaN }));
            board.Accept(new TimingHit { BeatIndex = 3, ErrorMs = 40 });
            // |−10| + |40| = 50.
            Assert.Equal(50, board.AbsoluteSum);
            // A snapshot over the first two beats sees only the -10 on beat 1.
            Assert.Equal(1, board.Snapshot(2).SobHits);

            // Resizing to 2 beats drops the hit on beat 3, so the count, last index and sum all
            // shrink.
            board.Resize(2);
            Assert.Equal(1, board.Count);
            Assert.Equal(1, board.LastHitIndex);
            Assert.Equal(10, board.AbsoluteSum);
        }

        [Fact]
        public void TimingRulesGradeByTheHitsOwnWindows()
        {
            var settings = new SessionSettings { SobMs = 15, DifficultyMs = 100 };
            // The SOB bound is inclusive (±15 counts), while the difficulty bound is exclusive
            // (100 is BB).
            Assert.Equal(Grade.SOB, TimingRules.Classify(new TimingHit { ErrorMs = -15 }, settings));
            Assert.Equal(Grade.OB, TimingRules.Classify(new TimingHit { ErrorMs = 99.5 }, settings));
            Assert.Equal(Grade.BB, TimingRules.Classify(new TimingHit { ErrorMs = 100 }, settings));
            // Windows stored on the hit override the settings: 12 is outside its own SOB of 10,
            // and 45 is outside its own difficulty of 40.
            Assert.Equal(Grade.OB, TimingRules.Classify(new TimingHit { ErrorMs = 12, SobMs = 10, DifficultyMs = 40 }, settings));
            Assert.Equal(Grade.BB, TimingRules.Classify(new TimingHit { ErrorMs = 45, SobMs = 10, DifficultyMs = 40 }, settings));

            // Zone 1 gives a positive (early) error and zone 3 a negative (late) one; zone 0
            // carries no timing.
            Assert.True(TimingRules.TryError(42, 1, out double early));
            Assert.Equal(42, early);
            Assert.True(TimingRules.TryError(42, 3, out double late));
            Assert.Equal(-42, late);
            Assert.False(TimingRules.TryError(42, 0, out _));
        }

        [Fact]
        public void AdaptiveDifficultySeedsThenMovesAfterFourVerdicts()
        {
            var adaptive = new AdaptiveDifficulty();
            // The arguments are hits, error sum, current difficulty, SOB and level. With 3 hits
            // there is no verdict; at 4 hits the seed is the mean, 160/4 = 40.
            Assert.Null(adaptive.Observe(3, 120, 100, 15, 1));
            Assert.Equal(40, adaptive.Observe(4, 160, 100, 15, 1));
            // Means under the current 40 widen it: the fourth verdict gives 30 + 15.
            for (int hits = 5; hits < 8; hits++) Assert.Null(adaptive.Observe(hits, hits * 30, 40, 15, 1));
            Assert.Equal(45, adaptive.Observe(8, 240, 40, 15, 1));
            // Never below the level's floor, never above 300.
            var tight = new AdaptiveDifficulty();
            Assert.Equal(22, tight.Observe(4, 20, 100, 15, 1));
            // A mean of 4000/4 = 1000 is capped at 300.
            Assert.Equal(300, new AdaptiveDifficulty().Observe(4, 4000, 100, 15, 2));
        }

        [Fact]
        public void BeatClockLocksOntoObservedBeats()
        {
            // At 60 BPM the nominal period is 1000 ms.
            var clock = new BeatClock(60);
            clock.Observe(0, 100);
            // Two beats are not enough to lock; the third locks the clock.
            Assert.False(clock.Locked);
            clock.Observe(1, 1110);
            clock.Observe(2, 2100);
            Assert.True(clock.Locked);
            Assert.Equal(1000, clock.PeriodMs, 6);
            // The grid sits on the earliest-leaning beat.
            Assert.Equal(new KeyValuePair<int, double>(2, 2100), clock.Next(1500));
            // A fit far from the nominal period is ignored.
            var drifting = new BeatClock(60);
            drifting.Observe(0, 0); drifting.Observe(1, 1200); drifting.Observe(2, 2400);
            // Beats 1200 ms apart fit too far from the nominal 1000, so the nominal period stays.
            Assert.Equal(1000, drifting.PeriodMs);
        }
    }
}
