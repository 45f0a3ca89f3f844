using System;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Dorlerio.Core;

namespace Dorlerio.App
{
    // ---------------- Session results ----------------
    // The summary of one completed session.
    public sealed class ResultSummary
    {
        public string File;
        public string TraineeId;
        public int MovementId;
        public string EndedLocal;
        // "Daily" for the ordinary sessions; other values name the protocol or plan a session ran under.
        public string Kind = "Daily";
        // Stamped by a plan; older sessions carry empty values.
        public string PlanName = "";
        public string Stage = "";
        public string AssessmentId = "";
        public bool Completed;
        public string StopReason;
        public string StartedLocal = "";
        public int TempoBpm;
        public int SobMs;
        public int Repetitions;
        public int Evaluated;
        public int Hits;
        public int SobHits;
        public int Btb;
        public int Boost;
        /// <summary>
        /// Five slots by default; a loaded record may hold whatever length was saved.
        /// </summary>
        public int[] Cards = new int[5];
        public double? MeanMs;
        public int Visit;
        public bool Skipped;
        public int Step;
        public string Source = "";
        public string Note = "";
        public double? Sd;
        public double? Variability;      // Mean change in error between adjacent beats (TaskMetrics).
        public double? LatePercent;      // Percentage of signed inputs that came late (< 0 ms).
        public int EarlyHits;            // Inputs that came early (> 0 ms).
        public int LateHits;             // Inputs that came late (< 0 ms).
        public double? Minutes;
        public double? SobPercentOfBeats;
        // Derived from the stored counts, never saved.
        [ScriptIgnore]
        public int Missed { get { return Math.Max(0, Evaluated - Hits); } }
        /// <summary>
        /// Not serialized. Zero evaluated beats gives 0, never a division by zero; 12 SOB hits out
        /// of 48 gives 25.
        /// </summary>
        [ScriptIgnore]
        public double SobRate { get { return Evaluated == 0 ? 0d : (100.0 * SobHits / Evaluated); } }
    }
}
