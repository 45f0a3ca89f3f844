/*
 * Builds the rows of an LTA results table from per-task metrics and compares them. Items yields
 * the fourteen single-task rows and then one row for each entry in Groups. Each row averages only
 * the tasks that have hits and a mean. Improvement turns a pre/post pair into a percentage, and
 * Extreme returns the lowest or highest row mean with every label tied to it. The class is static
 * and keeps no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorlerio.Core
{
    /// <summary>Pure LTA table/statistical math (no UI or device state).</summary>
    public static class LtaMath
    {
        public const int Steps = 14;

        // Group names in display order; indexes pair with Groups below.
        public static readonly string[] GroupNames = { "Both Hands", "All Hands", "Both Feet",
            "All Feet", "Bilateral", "Rights", "Lefts", "Total" };
        /// <summary>
        /// Each array lists 1-based task numbers, and the last group spans all Steps tasks.
        /// </summary>
        public static readonly int[][] Groups =
        {
            new[] { 1, 14 }, new[] { 1, 2, 3, 14 }, new[] { 4, 7 },
            new[] { 4, 5, 6, 7, 8, 9, 12, 13 }, new[] { 10, 11 },
            new[] { 2, 5, 8 }, new[] { 3, 6, 9 }, Enumerable.Range(1, Steps).ToArray()
        };

        // Task 14 repeats the movement of task 1.
        public static int MovementOf(int step)
        {
            return step == Steps ? 1 : step;
        }

        public static int RepetitionsOf(int step)
        {
            // Tasks 1 and 14 use 54 repetitions and all other tasks use 32.
            return step == 1 || step == Steps ? 54 : 32;
        }

        public static List<LtaItem> Items(IDictionary<int, TaskMetrics> completed, Func<int, string> stepLabel)
        {
            List<LtaItem> items = new List<LtaItem>();
            for (int step = 1; step <= Steps; step++)
                items.Add(Measure(completed, new[] { step }, step + ". " + stepLabel(step)));
            for (int g = 0; g < Groups.Length; g++)
                items.Add(Measure(completed, Groups[g], GroupNames[g]));
            return items;
        }

        private static LtaItem Measure(IDictionary<int, TaskMetrics> completed, int[] steps, string label)
        {
            LtaItem item = new LtaItem { Label = label, Steps = steps };
            // Tasks that are missing from completed, or that lack hits or a mean, are dropped, so
            // a group averages only its measured tasks. If nothing is left, Mean and both percents
            // stay null.
            TaskMetrics[] metrics = steps.Select(s => { TaskMetrics m; return completed.TryGetValue(s, out m) ? m : null; })
                .Where(m => m != null && m.Hits > 0 && m.Mean != null).ToArray();
            if (metrics.Length == 0) return item;
            item.Mean = metrics.Average(m => m.Mean.Value);
            // The percentages are averaged over a possibly smaller subset: only tasks that have
            // both an early and a late value.
            TaskMetrics[] withPercent = metrics.Where(m => m.EarlyPercent != null && m.LatePercent != null).ToArray();
            if (withPercent.Length > 0)
            {
                item.EarlyPercent = withPercent.Average(m => m.EarlyPercent.Value);
                item.LatePercent = withPercent.Average(m => m.LatePercent.Value);
            }
            return item;
        }

        public static double? Improvement(double? pre, double? post)
        {
            // A positive result means post is lower. For example, pre 200 and post 150 give (200 -
            // 150) / 200 * 100 = 25. The result is null when either value is missing or pre is not
            // above zero.
            return !pre.HasValue || !post.HasValue || !(pre.Value > 0) ? (double?)null : (pre - post) / pre * 100.0;
        }

        public static KeyValuePair<double?, string[]> Extreme(List<LtaItem> items, bool best)
        {
            List<LtaItem> rated = items.Where(i => i.Mean != null).ToList();
            if (rated.Count == 0) return new KeyValuePair<double?, string[]>(null, new string[0]);
            // With best set, the lowest mean wins. Every label within 1e-9 of the winning mean is
            // returned, so ties yield several labels.
            double mean = best ? rated.Min(i => i.Mean.Value) : rated.Max(i => i.Mean.Value);
            return new KeyValuePair<double?, string[]>(mean, rated.Where(i =>
                Math.Abs(i.Mean.Value - mean) <= 1e-9).Select(i => i.Label).ToArray());
        }
    }
}
