using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Dorlerio.Core;
using Dorlerio.Feedback;

namespace Dorlerio.App {
    /// <summary>
    /// The practice database. All trainee profiles live in one JSON file, and every session a
    /// trainee trains is a pair of files in that trainee's sessions folder: the timing list and a
    /// summary the reports rank without opening that list. Nothing is ever deleted proper - a
    /// trainee that is removed is moved into the deleted directory, so a mistake is recoverable.
    /// </summary>
    public sealed class Store {
        private readonly string root;
        /// <summary>
        /// The default JSON length limit is raised to 64 MiB so large timing lists can be read and
        /// written.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };

        public Store(string root) {
            this.root = root;
            Directory.CreateDirectory(root);
        }

        string TraineesFile { get { return Path.Combine(root, "trainees.json"); } }

        public List<TraineeProfile> Trainees() {
            if (!File.Exists(TraineesFile)) return new List<TraineeProfile>();
            // A file holding JSON null reads as an empty list rather than null.
            return json.Deserialize<List<TraineeProfile>>(File.ReadAllText(TraineesFile, Encoding.UTF8)) ?? new List<TraineeProfile>();
        }

        public void Save(TraineeProfile trainee) {
            var all = Trainees();
            // Trainees are matched by Id; a profile with a known Id replaces the stored one in
            // place, and any other is appended.
            int i = all.FindIndex(t => t.Id == trainee.Id);
            if (i >= 0) all[i] = trainee; else all.Add(trainee);
            Write(TraineesFile, json.Serialize(all));
        }

        public void Delete(TraineeProfile trainee) {
            // The archive folder is stamped to the second and carries the id, so removing the same
            // trainee again later gets a fresh folder instead of merging into the old one.
            string box = Path.Combine(root, "deleted", DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + trainee.Id);
            Directory.CreateDirectory(box);
            // The profile is archived before the sessions are moved and before it leaves the
            // trainee list, so a failure partway leaves the trainee still listed.
            Write(Path.Combine(box, "trainee.json"), json.Serialize(trainee));
            string sessions = Path.Combine(root, "sessions", trainee.Id);
            // Sessions are moved, not copied, so the trainee's folder is gone from the sessions
            // root once the profile is dropped from the list below.
            if (Directory.Exists(sessions)) Directory.Move(sessions, Path.Combine(box, "sessions"));
            var all = Trainees();
            all.RemoveAll(t => t.Id == trainee.Id);
            Write(TraineesFile, json.Serialize(all));
        }

        string TemplatesFile { get { return Path.Combine(root, "templates.json"); } }

        public List<TrainingPlan> Templates() {
            if (!File.Exists(TemplatesFile)) return new List<TrainingPlan>();
            return json.Deserialize<List<TrainingPlan>>(File.ReadAllText(TemplatesFile, Encoding.UTF8)) ?? new List<TrainingPlan>();
        }

        public void SaveTemplates(List<TrainingPlan> templates) { Write(TemplatesFile, json.Serialize(templates)); }

        /// <summary>The next free trainee code for this year.</summary>
        public string SuggestId() {
            string year = "DORLERIO-" + DateTime.Now.Year.ToString(CultureInfo.InvariantCulture) + "-";
            int next = 0;
            foreach (var t in Trainees()) {
                if (!t.ExternalId.StartsWith(year, StringComparison.Ordinal)) continue;
                // Codes from other years and codes whose tail is not a number are skipped; a year
                // with no codes yields "DORLERIO-<year>-0001", and the highest code "DORLERIO-<year>-0041"
                // yields "-0042".
                int n; if (int.TryParse(t.ExternalId.Substring(year.Length), out n)) next = Math.Max(next, n);
            }
            return year + (next + 1).ToString("0000", CultureInfo.InvariantCulture);
        }

        /// <param name="task">The plan stage this set belongs to, or null for a set outside any plan</param>
        public ResultSummary SaveResult(TraineeProfile trainee, int movementId, SessionResult result, string device, PlanTask task = null) {
            string dir = Path.Combine(root, "sessions", trainee.Id);
            Directory.CreateDirectory(dir);
            // The millisecond stamp keeps two sets of the same movement saved in one second apart,
            // and the "-m" suffix names the movement in the file name.
            string file = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + "-m" + movementId;
            var summary = Summarize(trainee.Id, movementId, result);
            summary.File = file;
            if (task != null && trainee.Plan != null) {
                summary.Kind = task.Kind;
                summary.PlanName = trainee.Plan.Name;
                // The summary records the plan position only when both a task and a plan exist; a
                // set outside any plan keeps these fields at their defaults.
                int v = trainee.Plan.VisitOf(task);
                summary.Visit = trainee.Plan.TrainingNumber(v);
                summary.Stage = task.Stage;
                summary.Step = task.Step;
                summary.AssessmentId = task.AssessmentId;
            }
            var record = new {
                Version = 1, TraineeId = trainee.Id, TraineeName = trainee.Name,
                MovementId = movementId, Exercise = Movements.Name(movementId),
                summary.EndedLocal, Device = device, result.Settings, result.Completed, result.StopReason,
                result.EvaluatedBeats, result.Stats, result.Markers, result.DifficultyChanges,
                Hits = result.Hits.Select(h => new {
                    h.BeatIndex, h.ErrorMs, h.DifficultyMs, h.RawMagnitude, h.RawZone,
                    h.ReceiptMs, RawReport = h.RawReport == null ? "" : McuProtocol.Hex(h.RawReport)
                })
            };
            Write(Path.Combine(dir, file + ".json"), json.Serialize(record));
            Write(Path.Combine(dir, file + ".summary.json"), json.Serialize(summary));
            return summary;
        }

        /// <summary>
        /// The same two files a recorded set leaves, for a session that came out of an IMPro workbook.
        /// The timestamp is the workbook's own, so the set is filed under the time it was trained.
        /// </summary>
        public ResultSummary SaveImported(TraineeProfile trainee, int movementId, SessionResult result,
                                          DateTime started, string source, Action<ResultSummary> tag) {
            string dir = Path.Combine(root, "sessions", trainee.Id);
            Directory.CreateDirectory(dir);
            string file = started.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + "-m" + movementId;
            // Two imported sets can share a start time to the millisecond, so the name gains "-2",
            // "-3" and so on until no summary with it exists; without this the second import would
            // overwrite the first.
            for (int n = 2; File.Exists(Path.Combine(dir, file + ".summary.json")); n++)
                file = started.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + "-m" + movementId + "-" + n;

            var summary = Summarize(trainee.Id, movementId, result);
            // Only the evaluated beats are counted here, with no count-in, because the start comes
            // from the workbook and the end is derived from it: 300 beats at 100 bpm end 3 minutes
            // after the start.
            double minutes = (double)result.EvaluatedBeats / result.Settings.TempoBpm;
            summary.File = file;
            summary.Source = source;
            summary.StartedLocal = started.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            summary.EndedLocal = started.AddMinutes(minutes).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            // The caller tags the summary after the file name and times are set and before
            // anything is written, so whatever it sets lands in the stored summary.
            tag(summary);

            var record = new {
                Version = 1, TraineeId = trainee.Id, TraineeName = trainee.Name,
                MovementId = movementId, Exercise = Movements.Name(movementId),
                EndedLocal = summary.EndedLocal, Device = "IMPro import", Source = source,
                result.Settings, result.Completed, result.StopReason,
                result.EvaluatedBeats, result.Stats, result.Markers, result.DifficultyChanges,
                Hits = result.Hits.Select(h => new { h.BeatIndex, h.ErrorMs, h.DifficultyMs, h.SobMs })
            };
            Write(Path.Combine(dir, file + ".json"), json.Serialize(record));
            Write(Path.Combine(dir, file + ".summary.json"), json.Serialize(summary));
            return summary;
        }

        /// <summary>The one place a stored summary is turned into a report row.</summary>
        public static ReportTask ToReport(ResultSummary s) {
            DateTime started;
            // A summary with an empty StartedLocal falls back to EndedLocal; if neither parses,
            // the row is dated DateTime.MinValue rather than failing the whole report.
            if (!DateTime.TryParse(s.StartedLocal.Length > 0 ? s.StartedLocal : s.EndedLocal, CultureInfo.InvariantCulture, DateTimeStyles.None, out started)) started = DateTime.MinValue;
            return new ReportTask {
                Id = s.File, Exercise = s.MovementId, Started = started, Skipped = s.Skipped,
                Metrics = new TaskMetrics {
                    Hits = s.Hits, Beats = s.Evaluated, Sob = s.SobHits, Btb = s.Btb, Boost = s.Boost,
                    Mean = s.MeanMs, StandardDeviation = s.Sd, Variability = s.Variability,
                    LatePercent = s.LatePercent, EarlyPercent = s.LatePercent.HasValue ? 100 - s.LatePercent : (double?)null,
                    EarlyHits = s.EarlyHits, LateHits = s.LateHits, Minutes = s.Minutes, SobPercentOfBeats = s.SobPercentOfBeats
                }
            };
        }

        public List<ResultSummary> Results(string traineeId) {
            string dir = Path.Combine(root, "sessions", traineeId);
            var list = new List<ResultSummary>();
            if (!Directory.Exists(dir)) return list;
            foreach (var file in Directory.GetFiles(dir, "*.summary.json")) {
                try { list.Add(json.Deserialize<ResultSummary>(File.ReadAllText(file, Encoding.UTF8))); }
                catch (Exception) { } // a half-written summary never hides the sessions that saved cleanly
            }
            // File names begin with a fixed-width timestamp, so ordinal descending order is newest
            // first; a "-2" suffix sorts just after its unsuffixed twin.
            return list.OrderByDescending(s => s.File, StringComparer.Ordinal).ToList();
        }

        static ResultSummary Summarize(string traineeId, int movementId, SessionResult result) {
            var summary = new ResultSummary {
                TraineeId = traineeId, MovementId = movementId, EndedLocal = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                Completed = result.Completed, StopReason = result.StopReason,
                TempoBpm = result.Settings.TempoBpm, SobMs = result.Settings.SobMs, Repetitions = result.Settings.Repetitions,
                Evaluated = result.EvaluatedBeats, Hits = result.Stats.Hits, SobHits = result.Stats.SobHits,
                Btb = result.Stats.BTB, Boost = result.Stats.BoostCount, MeanMs = result.Stats.MeanAbsoluteMs
            };
            // Every hit counts toward exactly one of the five cards indexed by CardOf.
            foreach (var h in result.Hits) summary.Cards[CardOf(h, result.Settings)]++;
            // The figures the reports compare between sets are measured once here and stored,
            // with pauses, resumes and disconnects as the cuts in the timing list.
            var cuts = result.Markers.Where(m => m.Kind == "Pause" || m.Kind == "Resume" || m.Kind == "Disconnected").Select(m => m.Beat);
            var metrics = TaskMetrics.Measure(result.Settings, result.EvaluatedBeats, result.Hits, cuts);
            summary.Sd = metrics.StandardDeviation;
            summary.Variability = metrics.Variability;
            summary.LatePercent = metrics.LatePercent;
            summary.Minutes = metrics.Minutes;
            summary.SobPercentOfBeats = metrics.SobPercentOfBeats;
            summary.EarlyHits = metrics.EarlyHits; summary.LateHits = metrics.LateHits;
            // The start time is the end time walked back over the count-in and the evaluated beats.
            double span = (double)(result.EvaluatedBeats + result.Settings.CountIn) / result.Settings.TempoBpm;
            summary.StartedLocal = DateTime.Now.AddMinutes(-span).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return summary;
        }

        /// <summary>Which of the five cards a classified hit falls under.</summary>
        public static int CardOf(TimingHit hit, SessionSettings settings) {
            Grade g = TimingRules.Classify(hit, settings);
            // Card 2 holds SOB hits whatever their sign; a positive ErrorMs goes to card 1 if
            // OB, otherwise card 0, and zero or negative errors go to card 3 if OB, otherwise
            // card 4.
            if (g == Grade.SOB) return 2;
            if (hit.ErrorMs > 0) return g == Grade.OB ? 1 : 0;
            return g == Grade.OB ? 3 : 4;
        }

        static void Write(string file, string text) {
            string tmp = file + ".tmp";
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            // File.Replace swaps the finished temp file over the old one, so a reader never sees a
            // half-written target; File.Move is needed on first write because File.Replace
            // requires the destination to exist.
            if (File.Exists(file)) File.Replace(tmp, file, null); else File.Move(tmp, file);
        }
    }
}
