using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Dorlerio.Core;

namespace Dorlerio.App
{
    // One task of a plan: a single RT / ST1 / ST2 / LTA step, with its
    // per-session settings.
    public sealed class PlanTask
    {
        public string Id = Guid.NewGuid().ToString("N");
        public string Kind = "RT";          // RT | LTA | ST1 | ST2
        public int MovementId = 1;
        public SessionSettings Settings = new SessionSettings
        {
            TempoBpm = 54, Repetitions = 50, CountIn = 5, SobMs = 15, DifficultyMs = 100
        };

        // LTA-only: an LTA is 14 sessions; the stage they belong to
        // (Pre, Mid1, Post ...), the assessment that groups them, and the
        // step within it.
        public string Stage = "";           // "" for RT
        /// <summary>
        /// All 14 tasks of one assessment share this id. NextMidStage counts distinct ids.
        /// </summary>
        public string AssessmentId = "";    // groups the 14 sessions
        public int Step;                    // 1..14

        // result of the session, null until it has run
        public string ResultFile;

        // stats of a finished session, and whether the task was skipped
        public double? SobRate, MeanMs;
        public bool Skipped;

        // the raw template attributes of a task read from an IMPro plan, null otherwise
        public Dictionary<string, string> Impro;

        // feedback mode a task kind always runs with; null where the
        // settings decide
        public static string FixedFeedback(string kind)
        {
            // ST1 always runs with pulse feedback, whatever its settings say.
            return kind == "ST1" ? "pulse" : null;
        }

        public static void ApplyFixedFeedback(PlanTask task)
        {
            string fixedMode = FixedFeedback(task.Kind);
            if (fixedMode != null) task.Settings.SetFeedback(fixedMode);
        }

        // open while it has neither a result nor was skipped
        [ScriptIgnore]
        public bool Open { get { return ResultFile == null && !Skipped; } }

        // what the rows show
        [ScriptIgnore]
        public string Title
        {
            get
            {
                if (Kind == "LTA")
                    return "LTA " + Stage + " · " + Step + ". " +
                        (Step == LtaMath.Steps ? "Two Hands (repeat)" : Movements.Name(MovementId));
                return (Kind == "RT" ? "" : Kind + " · ") + Movements.Name(MovementId);
            }
        }

        /// <summary>
        /// Results, stats and the skipped flag are not copied, so the clone starts open with a
        /// fresh Id.
        /// </summary>
        public PlanTask Clone()
        {
            // a fresh, unrun copy with a new id
            return new PlanTask
            {
                Kind = Kind, MovementId = MovementId, Settings = Settings.Copy(),
                Stage = Stage, Step = Step, AssessmentId = AssessmentId,
                Impro = Impro == null ? null : new Dictionary<string, string>(Impro)
            };
        }
    }

    public sealed class PlanVisit
    {
        public string Name = "";            // "" = a training visit
        public List<PlanTask> Tasks = new List<PlanTask>();

        public PlanVisit Clone()
        {
            // The task clones keep the source AssessmentId until the loop below replaces it.
            var copy = new PlanVisit
            {
                Name = Name,
                Tasks = Tasks.Select(t => t.Clone()).ToList()
            };
            // one fresh assessment id for the copied LTA tasks
            string assessment = Guid.NewGuid().ToString("N");
            foreach (var t in copy.Tasks)
                if (t.Kind == "LTA") t.AssessmentId = assessment;
            return copy;
        }

        [ScriptIgnore]
        public bool Finished { get { return Tasks.Count > 0 && Tasks.All(t => !t.Open); } }
    }

    public sealed class TrainingPlan
    {
        public string Id = Guid.NewGuid().ToString("N");
        public string Name = "New template";
        public List<PlanVisit> Visits = new List<PlanVisit>();

        public TrainingPlan CloneAsNew(string name)
        {
            return new TrainingPlan { Name = name, Visits = Visits.Select(v => v.Clone()).ToList() };
        }

        // the visit to work on now, -1 when the plan is finished
        public int CurrentVisit()
        {
            for (int i = 0; i < Visits.Count; i++)
                if (Visits[i].Tasks.Any(t => t.Open)) return i;
            return -1;
        }

        public PlanTask NextTask()
        {
            int v = CurrentVisit();
            // First cannot throw here, because CurrentVisit only returns a visit with an open
            // task.
            return v < 0 ? null : Visits[v].Tasks.First(t => t.Open);
        }

        public PlanTask Find(string taskId)
        {
            foreach (var v in Visits)
                foreach (var t in v.Tasks)
                    if (t.Id == taskId) return t;
            return null;
        }

        // 0-based index of the visit holding a task, -1 if none
        public int VisitOf(PlanTask task)
        {
            // The match is by reference, so a cloned task is not found in its source plan.
            return Visits.FindIndex(v => v.Tasks.Contains(task));
        }

        // 1-based register number of a training visit; named visits are
        // outside the count and give 0
        public int TrainingNumber(int index)
        {
            if (index < 0 || index >= Visits.Count || Visits[index].Name.Length > 0) return 0;
            int n = 0;
            // Named visits are left out of the count. For example, with visits ["", "Baseline",
            // ""], index 2 gives 2.
            for (int i = 0; i <= index; i++) if (Visits[i].Name.Length == 0) n++;
            return n;
        }

        public string VisitName(int index)
        {
            if (index < 0 || index >= Visits.Count) return "";
            return Visits[index].Name.Length > 0 ? Visits[index].Name : "Visit " + TrainingNumber(index);
        }

        [ScriptIgnore]
        public int TrainingVisits { get { return Visits.Count(v => v.Name.Length == 0); } }
        [ScriptIgnore]
        public int TotalTasks { get { return Visits.Sum(v => v.Tasks.Count); } }
        [ScriptIgnore]
        public int DoneTasks { get { return Visits.Sum(v => v.Tasks.Count(t => !t.Open)); } }

        public static TrainingPlan ThirtyVisits()
        {
            var plan = new TrainingPlan { Name = "30-visit RT · 54 BPM" };
            int[] big = { 2, 3, 5, 6, 7, 8, 9, 10, 11, 12, 13 };

            for (int v = 1; v <= 30; v++)
            {
                // Visits 1 to 5 get SOB 50 and Difficulty 300, visits 6 to 10 get 30 and 200, and
                // later visits get 15 and 100.
                int sob = v <= 5 ? 50 : v <= 10 ? 30 : 15;
                int difficulty = v <= 5 ? 300 : v <= 10 ? 200 : 100;
                var visit = new PlanVisit();

                visit.Tasks.Add(Task("ST1", 1, 54, 15, 100, false, false));
                visit.Tasks.Add(Task("ST2", 1, 54, 15, 100, false, true));

                // movements 1 and 4 first; automatic difficulty from visit 26 on
                visit.Tasks.Add(Task("RT", 1, 486, sob, difficulty, v >= 26, true));
                visit.Tasks.Add(Task("RT", 4, 486, sob, difficulty, v >= 26, true));

                // the remaining movements, two of them in turn at 45 instead of 44
                int harder = ((v - 1) * 2) % big.Length;
                int harder2 = (harder + 1) % big.Length;
                for (int i = 0; i < big.Length; i++)
                    visit.Tasks.Add(Task("RT", big[i], (i == harder || i == harder2) ? 45 : 44, sob, difficulty, v >= 26, true));

                // The Pre assessment is inserted at the start, so it runs before visit 1's
                // training. The other stages are appended after their visit's tasks.
                if (v == 1) visit.Tasks.InsertRange(0, LtaTasks("Pre"));
                if (v == 10) visit.Tasks.AddRange(LtaTasks("Mid1"));
                if (v == 20) visit.Tasks.AddRange(LtaTasks("Mid2"));
                if (v == 30) visit.Tasks.AddRange(LtaTasks("Post"));
                plan.Visits.Add(visit);
            }
            return plan;
        }

        // the next free mid-training stage name: one more than the Mid
        // assessments already in the plan
        public string NextMidStage()
        {
            // Distinct assessment ids are counted rather than tasks, so one 14-step Mid assessment
            // adds 1.
            int done = Visits.SelectMany(v => v.Tasks)
                .Where(t => t.Kind == "LTA" && t.Stage.StartsWith("Mid", StringComparison.Ordinal))
                .Select(t => t.AssessmentId).Distinct().Count();
            return "Mid" + (done + 1);
        }

        public bool HasStage(string stage)
        {
            return Visits.Any(v => v.Tasks.Any(t => t.Kind == "LTA" && t.Stage == stage));
        }

        public static List<PlanTask> LtaTasks(string stage)
        {
            var tasks = new List<PlanTask>();
            string assessment = Guid.NewGuid().ToString("N");
            for (int step = 1; step <= LtaMath.Steps; step++)
            {
                // Feedback sound is on only for step 14.
                var t = Task("LTA", LtaMath.MovementOf(step), LtaMath.RepetitionsOf(step), 15, 100, false, step == LtaMath.Steps);
                t.Stage = stage;
                t.Step = step;
                t.AssessmentId = assessment;
                // assessments run without cards and rewards
                t.Settings.ShowCards = false;
                t.Settings.ShowRewards = false;
                tasks.Add(t);
            }
            return tasks;
        }

        // an empty template with the given number of visits
        public static TrainingPlan Empty(int visits)
        {
            var plan = new TrainingPlan { Name = visits + "-visit template" };
            for (int i = 0; i < visits; i++) plan.Visits.Add(new PlanVisit());
            return plan;
        }

        static PlanTask Task(string kind, int movement, int reps, int sob, int difficulty, bool auto, bool sound)
        {
            var t = new PlanTask
            {
                Kind = kind, MovementId = movement,
                Settings = new SessionSettings
                {
                    TempoBpm = 54, Repetitions = reps, CountIn = 5,
                    SobMs = sob, DifficultyMs = difficulty,
                    AutoDifficulty = auto, FeedbackSound = sound
                }
            };
            // ApplyFixedFeedback runs after Settings is built, so the fixed mode overrides
            // whatever the settings chose.
            PlanTask.ApplyFixedFeedback(t);
            return t;
        }
    }
}
