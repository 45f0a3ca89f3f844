/*
 * Tests the numbers behind reports. TaskMetrics turns a task's timing hits into counts, means,
 * spread and timing. ReportMath combines tasks per exercise and compares values. LtaMath averages
 * assessment tasks into labelled items and groups. PcIdentity derives a PC code and pairing
 * entries from hardware parts. Each test feeds small hand-built inputs whose expected values can
 * be worked out by hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorlerio.Core;
using Xunit;

namespace Dorlerio.Tests
{
    public class ReportTests
    {
        static TimingHit Hit(int beat, double error) => new TimingHit { BeatIndex = beat, ErrorMs = error };

        [Fact]
        public void TaskMetricsOnASmallSet()
        {
            var settings = new SessionSettings { TempoBpm = 60, Repetitions = 4, SobMs = 15, DifficultyMs = 100 };
            var hits = new[] { Hit(0, 10), Hit(1, -10), Hit(2, 20), Hit(3, 0), Hit(4, 5) };
            // Repetitions is 4, so only beats 0 to 3 count and Hit(4, 5) is dropped. The absolute
            // mean is (10+10+20+0)/4 = 10, and the signed mean is 20/4 = 5. The deviations from 5
            // are 5, -15, 15 and -5, giving a variance of 500/4 = 125. Positive errors are early
            // (2 hits), the negative one is late (1 hit) and zero counts as neither, so early
            // percent is 2/3.
            var m = TaskMetrics.Measure(settings, 4, hits, null);
            Assert.Equal(4, m.Hits);
            Assert.Equal(10, m.Mean);
            Assert.Equal(5, m.SignedMean);
            Assert.Equal(Math.Sqrt(125), m.StandardDeviation.Value, 9);
            Assert.Equal(2, m.EarlyHits);
            Assert.Equal(1, m.LateHits);
            Assert.Equal(200.0 / 3, m.EarlyPercent.Value, 9);
            // Variability averages the gaps between consecutive beats: |10-(-10)| = 20, |-10-20| =
            // 30 and |20-0| = 20, giving 70/3.
            Assert.Equal((20 + 30 + 20) / 3.0, m.Variability.Value, 9);
            // Four beats at 60 BPM last 4/60 of a minute.
            Assert.Equal(4 / 60.0, m.Minutes.Value, 9);
            // Three of the four errors (10, -10 and 0) fall within the 15 ms SOB window, which
            // gives 75.
            Assert.Equal(75, m.SobPercentOfBeats);
            // A break at beat 2 drops the pair across it.
            Assert.Equal(20, TaskMetrics.Measure(settings, 4, hits, new[] { 2 }).Variability);
            var skipped = TaskMetrics.Measure(settings, 4, hits, null, skipped: true);
            // A skipped task reports no duration.
            Assert.Null(skipped.Minutes);
        }

        /// <summary>
        /// Builds a task whose SOB, BTB and early counts come from hits: Sob is hits/2, Btb is
        /// hits/4 and EarlyHits is hits minus late, with Boost fixed at 2.
        /// </summary>
        static ReportTask Task(string id, int exercise, int hits, double mean, int late = 0, double? minutes = 1) => new ReportTask
        {
            Id = id, Exercise = exercise, Started = new DateTime(2026, 1, 1),
            Metrics = new TaskMetrics { Hits = hits, Mean = mean, Sob = hits / 2, Boost = 2, Btb = hits / 4, StandardDeviation = mean / 2,
                                        EarlyHits = hits - late, LateHits = late, Minutes = minutes }
        };

        [Fact]
        public void ReportMathWeighsTheBestTaskOfEachExercise()
        {
            var session = new ReportSession { Tasks = {
                Task("a", 1, 20, 30, late: 5), Task("b", 1, 40, 20, late: 10), Task("c", 2, 40, 50),
                Task("d", 3, 19, 1), new ReportTask { Id = "e", Exercise = 4, Skipped = true, Metrics = Task("e", 4, 50, 1).Metrics } } };
            // Exercise 1 keeps b (20 ms over 40 hits), exercise 2 has c (50 over 40); d has too few hits, e was skipped.
            Assert.Equal(35, ReportMath.Value(session, ReportMath.AllExercises, "Mean ms"));
            Assert.Equal(20, ReportMath.Value(session, 1, "Mean ms"));
            Assert.Equal("b", session.Best(1).Id);
            // SOB is 20 of 40 in both b and c, so 40 of 80 hits, which is 50 percent.
            Assert.Equal(50, ReportMath.Value(session, ReportMath.AllExercises, "SOB %"));
            Assert.Equal(15.0 / 100 * 100, ReportMath.Value(session, ReportMath.AllExercises, "Late %"));
            // Each kept task has 2 boosts in 1 minute.
            Assert.Equal(2, ReportMath.Value(session, ReportMath.AllExercises, "Boost / minute"));
            Assert.Equal(10, ReportMath.Value(session, ReportMath.AllExercises, "BTB"));
            // An exercise with no tasks gives null instead of zero.
            Assert.Null(ReportMath.Value(session, 5, "Mean ms"));
            session.Tasks.Add(Task("f", 6, 30, 10, minutes: null));
            // Any kept task without a duration makes the per-minute value unknown.
            Assert.Null(ReportMath.Value(session, ReportMath.AllExercises, "Boost / minute"));
            // An unknown metric name throws instead of returning null.
            Assert.Throws<ArgumentException>(() => ReportMath.Value(session, 1, "Speed"));
        }

        [Fact]
        public void ReportMathImprovementRoundsBothSides()
        {
            // Both values round to 100 before they are compared, so the change is 0.
            Assert.Equal(0, ReportMath.Improvement(99.6, 100.4, false));
            // From 40 to 30 is a change of 10/40, which is 25 percent; flipping the flag flips the
            // sign.
            Assert.Equal(25, ReportMath.Improvement(40, 30, false));
            Assert.Equal(-25, ReportMath.Improvement(40, 30, true));
            // 0.2 rounds to 0, which leaves no base to divide by, so the result is null.
            Assert.Null(ReportMath.Improvement(0.2, 10, true));
            Assert.True(ReportMath.LowerIsBetter("Mean ms"));
        }

        [Fact]
        public void LtaMathAveragesTasksIntoGroups()
        {
            var done = new Dictionary<int, TaskMetrics>
            {
                { 1, new TaskMetrics { Hits = 50, Mean = 30, EarlyPercent = 60, LatePercent = 40 } },
                { 14, new TaskMetrics { Hits = 10, Mean = 20 } },
                { 2, new TaskMetrics { Hits = 0, Mean = 5 } },
            };
            // Builds one item per step, then one per group, with each step labelled "number. name"
            // by the supplied function.
            var items = LtaMath.Items(done, s => "Task " + s);
            Assert.Equal(LtaMath.Steps + LtaMath.Groups.Length, items.Count);
            Assert.Equal("1. Task 1", items[0].Label);
            var bothHands = items.Single(i => i.Label == "Both Hands");
            // Both Hands averages task 1 (30) and task 14 (20) plainly, not by hits: (30+20)/2 =
            // 25. Weighting by hits would give about 28.3.
            Assert.Equal(25, bothHands.Mean);
            // Only task 1 has an early percent, so the group takes its 60.
            Assert.Equal(60, bothHands.EarlyPercent);
            Assert.True(bothHands.IsGroup);
            Assert.Null(items[1].Mean);   // task 2 has no hits
            Assert.Equal(25, items.Single(i => i.Label == "All Hands").Mean);

            // Extreme returns the value together with the labels that reach it. With true it picks
            // the lowest mean (20, task 14); with false it picks the highest (task 1).
            var best = LtaMath.Extreme(items, true);
            Assert.Equal(20, best.Key);
            Assert.Equal(new[] { "14. Task 14" }, best.Value);
            Assert.Equal(new[] { "1. Task 1" }, LtaMath.Extreme(items, false).Value);
            Assert.Equal(25, LtaMath.Improvement(40, 30));
            // A zero base gives null.
            Assert.Null(LtaMath.Improvement(0, 30));
            Assert.Equal(1, LtaMath.MovementOf(14));
            Assert.Equal(32, LtaMath.RepetitionsOf(5));
        }

        [Fact]
        public void PcIdentityCodesAndEntries()
        {
            var parts = new[] { "aaaa", "bbbb", "cccc" };
            string code = PcIdentity.Code(parts);
            Assert.Matches("^PC-[A-Z2-9]{4}-[A-Z2-9]{4}$", code);
            // Split trims and ignores case, so the upper-case code text gives the same code as the
            // lower-case parts.
            Assert.Equal(code, PcIdentity.Code(PcIdentity.Split(" AAAA-BBBB-CCCC ")));
            // Text with the wrong number of parts splits into three empty strings.
            Assert.Equal(new[] { "", "", "" }, PcIdentity.Split("aaaa-bbbb"));

            // One entry per known part; the serial is trimmed and compared case-insensitively, and
            // a different serial changes the entries.
            var pairs = PcIdentity.Entries("bb00example01", parts);
            Assert.Equal(3, pairs.Count);
            Assert.Equal(pairs, PcIdentity.Entries(" BB00EXAMPLE01 ", parts));
            Assert.NotEqual(pairs, PcIdentity.Entries("BB00EXAMPLE02", parts));
            // With one known part there is one entry, and it matches none of the pairs.
            var single = PcIdentity.Entries("BB00EXAMPLE01", new[] { "aaaa", "", "" });
            Assert.Single(single);
            Assert.DoesNotContain(single[0], pairs);
            // With no known part there are no entries.
            Assert.Empty(PcIdentity.Entries("BB00EXAMPLE01", new[] { "", "", "" }));
        }
    }
}
