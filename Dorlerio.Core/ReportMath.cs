/*
 * Computes one report figure from a session's eligible tasks, for one exercise from 1 to 13 or,
 * with AllExercises, for all of them pooled. Value filters the tasks and then chooses the
 * aggregation by metric name. The two millisecond metrics go through Weighted, which averages
 * per-task values by hit count. Improvement turns two such figures into a whole-number percentage
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorlerio.Core
{
    public static class ReportMath
    {
        public static readonly string[] Metrics =
        {
            "Mean ms", "SOB %", "BTB", "Boost", "Boost / minute", "Variability ms", "Late %", "SOB count"
        };

        /// <summary>
        /// Sentinel exercise number that selects every exercise from 1 to 13 instead of a single
        /// one.
        /// </summary>
        public const int AllExercises = 14;

        public static double? Value(ReportSession session, int exercise, string metric)
        {
            var tasks = session.Tasks.Where(t => t.Eligible && t.Exercise >= 1 && t.Exercise <= 13 && (exercise == AllExercises || t.Exercise == exercise)).ToArray();
            if (tasks.Length == 0) return null;
            switch (metric)
            {
                // Per exercise only the task with the lowest mean counts, with ties going to the
                // earlier start and then the ordinal-smaller Id; those tasks are then
                // hit-weighted.
                case "Mean ms": return Weighted(tasks.GroupBy(t => t.Exercise).Select(g => g.OrderBy(t => t.Metrics.Mean).ThenBy(t => t.Started).ThenBy(t => t.Id, StringComparer.Ordinal).First()), t => t.Metrics.Mean);
                case "Variability ms": return Weighted(tasks, t => t.Metrics.StandardDeviation);
                case "BTB": return tasks.Max(t => (double)t.Metrics.Btb);
                case "Boost": return tasks.Sum(t => (double)t.Metrics.Boost);
                case "SOB count": return tasks.Sum(t => (double)t.Metrics.Sob);
                // With no hits at all the share is null, not NaN.
                case "SOB %":
                {
                    double hits = tasks.Sum(t => (double)t.Metrics.Hits);
                    return hits > 0 ? 100.0 * tasks.Sum(t => (double)t.Metrics.Sob) / hits : (double?)null;
                }
                case "Boost / minute":
                    // One task without a positive minute count makes the whole rate null.
                    if (tasks.Any(t => !t.Metrics.Minutes.HasValue || t.Metrics.Minutes.Value <= 0)) return null;
                    return tasks.Sum(t => (double)t.Metrics.Boost) / tasks.Sum(t => t.Metrics.Minutes.Value);
                case "Late %":
                {
                    int signed = tasks.Sum(t => t.Metrics.EarlyHits + t.Metrics.LateHits);
                    // Only early and late hits form the base. Example: 6 early and 2 late give 100
                    // * 2 / 8 = 25.
                    return signed == 0 ? (double?)null : 100.0 * tasks.Sum(t => t.Metrics.LateHits) / signed;
                }
                default: throw new ArgumentException("Unknown report metric.");
            }
        }

        /// <summary>
        /// Hit-weighted mean: values of 100 with 10 hits and 200 with 30 hits give (1000 + 6000) /
        /// 40 = 175. A task without a value voids the result instead of being skipped.
        /// </summary>
        private static double? Weighted(IEnumerable<ReportTask> source, Func<ReportTask, double?> metric)
        {
            var tasks = source.ToArray();
            if (tasks.Length == 0 || tasks.Any(t => !metric(t).HasValue)) return null;
            double hits = tasks.Sum(t => (double)t.Metrics.Hits);
            if (!(hits > 0)) return null;
            return tasks.Sum(t => metric(t).Value * t.Metrics.Hits) / hits;
        }

        public static bool LowerIsBetter(string metric) => metric == "Mean ms" || metric == "Variability ms";

        public static double? Improvement(double? baseline, double? current, bool higherIsBetter)
        {
            if (!baseline.HasValue || !current.HasValue) return null;
            // Both inputs are rounded to whole numbers first, with halves going to even, so 2.5
            // becomes 2; a rounded baseline of 0 gives null instead of a division by zero.
            double b = Math.Round(baseline.Value, 0, MidpointRounding.ToEven), c = Math.Round(current.Value, 0, MidpointRounding.ToEven);
            if (b == 0) return null;
            // The sign makes a gain positive. With lower better, a baseline of 80 and a current
            // value of 60 give (80 - 60) / 80 * 100 = 25.
            return Math.Round((higherIsBetter ? c - b : b - c) / b * 100, 0, MidpointRounding.ToEven);
        }
    }
}
