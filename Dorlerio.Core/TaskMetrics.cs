/*
 * Turns a task's recorded hits into timing metrics and picks the best eligible task per exercise.
 * Measure filters and orders the hits, and a ScoreBoard snapshot supplies the counts and the
 * absolute mean. The signed statistics and variability come directly from the hits.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorlerio.Core {
// Task metrics. Signed error keeps its sign (positive = hit ahead of the beat).
public sealed class TaskMetrics {
    public int Hits, Beats, Sob, Btb, Boost, EarlyHits, LateHits;
    public double? Mean, SignedMean, StandardDeviation, Variability, EarlyPercent, LatePercent;
    public double? Minutes; // evaluated beats at session tempo
    public double? SobPercentOfBeats;
    public double? SobPercentOfInputs { get { return Hits <= 0 ? (double?)null : 100.0 * Sob / Hits; } }

    public static TaskMetrics Measure(SessionSettings settings, int evaluatedBeats, IEnumerable<TimingHit> source,
            IEnumerable<int> breakBeats, bool skipped = false) {
        // Hits outside 0..evaluatedBeats-1 are dropped, and the beat order lets the variability
        // loop compare neighbours.
        var hits = source.Where(h => h.BeatIndex >= 0 && h.BeatIndex < evaluatedBeats).OrderBy(h => h.BeatIndex).ToList();
        var board = new ScoreBoard(settings, Math.Max(settings.Repetitions, evaluatedBeats));
        foreach (var h in hits) board.Accept(h);
        var stats = board.Snapshot(evaluatedBeats);
        var m = new TaskMetrics { Hits = stats.Hits, Beats = stats.Beats, Sob = stats.SobHits, Btb = stats.BTB,
            Boost = stats.BoostCount, Mean = stats.MeanAbsoluteMs };
        if (!skipped && evaluatedBeats > 0) {
            // Beats divided by BPM: 108 beats at 54 BPM gives 2.0 minutes. Skipped tasks leave
            // this null.
            m.Minutes = (double)evaluatedBeats / settings.TempoBpm;
            m.SobPercentOfBeats = stats.SobRate;
        }
        if (hits.Count == 0) return m;
        double mean = hits.Average(h => h.ErrorMs);
        m.SignedMean = mean;
        // The population deviation divides by the hit count: errors 10 and -10 give mean 0 and
        // deviation 10.
        m.StandardDeviation = Math.Sqrt(hits.Average(h => (h.ErrorMs - mean) * (h.ErrorMs - mean)));
        // Exact hits count as neither early nor late: 3 early, 1 late and 2 exact give 75% and
        // 25%.
        var signed = hits.Where(h => h.ErrorMs != 0).ToArray();
        m.EarlyHits = signed.Count(h => h.ErrorMs > 0);
        m.LateHits = signed.Count(h => h.ErrorMs < 0);
        if (signed.Length > 0) {
            m.EarlyPercent = 100.0 * m.EarlyHits / signed.Length;
            m.LatePercent = 100 - m.EarlyPercent;
        }
        // Variability over consecutive, adjacent, non-break hits only.
        var breaks = new HashSet<int>(breakBeats ?? new int[0]);
        var diffs = new List<double>();
        // Beats 4 and 5 with errors 12 and -3 add 15. A gap from beat 6 to beat 8 adds nothing,
        // and a hit on a break beat is not paired with the hit before it.
        for (int i = 1; i < hits.Count; i++)
            if (hits[i].BeatIndex == hits[i - 1].BeatIndex + 1 && !breaks.Contains(hits[i].BeatIndex))
                diffs.Add(Math.Abs(hits[i].ErrorMs - hits[i - 1].ErrorMs));
        if (diffs.Count > 0) m.Variability = diffs.Average();
        return m;
    }
}

// One task of a session.
public sealed class ReportTask {
    public string Id;
    public int Exercise;
    public DateTime Started;
    public bool Skipped;
    public TaskMetrics Metrics;
    /// <summary>
    /// A task needs at least 20 hits and a mean; a skipped task is never eligible.
    /// </summary>
    public bool Eligible { get { return !Skipped && Metrics.Hits >= 20 && Metrics.Mean != null; } }
}

// One selectable session.
public sealed class ReportSession {
    public string Key, Label;
    public DateTime Started;
    public List<ReportTask> Tasks = new List<ReportTask>();

    public ReportTask Best(int exercise) {
        // The lowest mean wins, ties go to the earlier start and then the ordinal Id, and the
        // result is null when no task is eligible.
        return Tasks.Where(t => t.Eligible && t.Exercise == exercise)
            .OrderBy(t => t.Metrics.Mean).ThenBy(t => t.Started).ThenBy(t => t.Id, StringComparer.Ordinal).FirstOrDefault();
    }
}
}
