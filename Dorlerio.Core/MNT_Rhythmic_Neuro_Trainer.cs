/*
 * Two timing helpers. AdaptiveDifficulty keeps run counters across calls to Observe and proposes a
 * new timing target from the mean absolute error of the hits. BeatClock fits a period by least
 * squares over the last sixteen observed beats, anchors a phase to them, and projects beat times
 * from that grid.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace Dorlerio.Core
{
    public sealed class AdaptiveDifficulty
    {
        // The first verdict seeds the target; after that, four verdicts in a
        // row in the same direction move it. The result is capped at 300 ms.
        private int wider;
        private int tighter;
        public int? Observe(int hitCount, double absoluteSum, int current,
                            int sob, int level)
        {
            // With fewer than four hits there is no verdict, and the counters are left untouched.
            if (hitCount < 4) return null;
            // The mean is truncated: an absoluteSum of 250 over 5 hits gives 50.
            int mean = (int)(absoluteSum / hitCount);
            int? target = null;
            if (hitCount == 4)
            {
                target = mean;
            }
            else
            {
                if (current > mean) { wider++; tighter = 0; }
                else if (current < mean) { tighter++; wider = 0; }
                // On an exact match the existing run continues.
                else if (wider > 0) wider++;
                else tighter++;
            }
            // For example, at mean 40 and level 1, four wider verdicts give 40 + floor(20 +
            // 0.5001) = 60. Four tighter verdicts add floor(0 + 0.5001) = 0, so the target stays
            // 40.
            double wideFactor = level == 1 ? 0.5 : level == 0 ? 0.4 : 1.0;
            double tighterFactor = level == 1 ? 0.0 : level == 0 ? -0.1 : 0.2;
            if (wider >= 4) { target = mean + (int)Math.Floor(mean * wideFactor + 0.5001); wider = 0; }
            else if (tighter >= 4) { target = mean + (int)Math.Floor(mean * tighterFactor + 0.5001); tighter = 0; }
            if (target == null) return null;
            // The floor is the larger of sob and the level minimum (22, 20 or 24). An unchanged
            // value returns null, so callers act only on changes.
            int floor = Math.Max(sob, level == 1 ? 22 : level == 0 ? 20 : 24);
            int next = Math.Max(floor, Math.Min(300, target.Value));
            return next == current ? (int?)null : next;
        }
    }

    /// <summary>Phase-locked beat grid fitted to observed beats.</summary>
    public sealed class BeatClock
    {
        private const int Window = 16;
        private readonly double nominalPeriod;
        private readonly List<KeyValuePair<int, double>> beats = new List<KeyValuePair<int, double>>();
        private double period;
        private double phase;
        private bool locked;

        public BeatClock(int tempoBpm)
        {
            nominalPeriod = 60000.0 / tempoBpm;
            period = nominalPeriod;
        }

        public double PeriodMs { get { return period; } }
        public bool Locked { get { return locked; } }

        public void Reset() { beats.Clear(); locked = false; period = nominalPeriod; }

        public void Observe(int sequence, double arrivalMs)
        {
            beats.Add(new KeyValuePair<int, double>(sequence, arrivalMs));
            if (beats.Count > Window) beats.RemoveAt(0);

            if (beats.Count >= 3)
            {
                // Computes the least-squares slope of arrival time against sequence number, which
                // is the time per beat.
                double n = beats.Count, sx = 0, sy = 0, sxx = 0, sxy = 0;
                foreach (KeyValuePair<int, double> p in beats)
                {
                    sx += p.Key; sy += p.Value; sxx += (double)p.Key * p.Key; sxy += (double)p.Key * p.Value;
                }
                double fitted = (n * sxy - sx * sy) / (n * sxx - sx * sx);
                // A fitted slope is accepted only within 3% of nominal. At 120 bpm the nominal
                // period is 500 ms, so fits between 485 and 515 are taken; otherwise the previous
                // period is kept.
                if (Math.Abs(fitted - nominalPeriod) < nominalPeriod * 0.03) period = fitted;
            }
            double phaseEstimate = double.MaxValue;
            // Phase is the earliest projected origin in the window, so the grid sits at or before
            // every observed beat.
            foreach (KeyValuePair<int, double> p in beats)
                phaseEstimate = Math.Min(phaseEstimate, p.Value - p.Key * period);
            phase = phaseEstimate;
            // The clock counts as locked after two beats, before any period fit has been made.
            locked = beats.Count >= 2;
        }

        public double TimeOf(int sequence) { return phase + sequence * period; }
        public KeyValuePair<int, double> Next(double nowMs)
        {
            // Returns the smallest sequence whose time is at or after nowMs. For example, phase 0,
            // period 500 and now 1200 give 3, at 1500.
            int s = (int)Math.Ceiling((nowMs - phase) / period);
            return new KeyValuePair<int, double>(s, TimeOf(s));
        }
    }

}
