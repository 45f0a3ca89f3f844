/*
 * Exports one trainee's finished task results into an SQLite database file, then writes plan
 * template files beside it. Write selects completed tasks in start-time order and parses each
 * task's JSON record once. If the archive's most recent original still exists, it copies that file
 * and Patch edits it in place; otherwise Rebuild creates a new database from the archived tables
 * plus the built-in Schema. Rows are then appended for tasks that were not imported, and the
 * transaction commits before the work file replaces the target. An Allowed object is shared by
 * Patch, the append loop and Verify: it names every table, row and cell the export means to
 * change, and Verify rejects any other difference from the original.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Dorlerio.App
{
    /// <summary>
    /// Writes a trainee's results into an IMPD database: the original FITCS file
    /// is patched when one exists, otherwise the file is rebuilt from the archive.
    /// </summary>
    internal static class ImproExport
    {
        /// <summary>
        /// All date and number formatting and parsing goes through the invariant culture, so the
        /// written file does not depend on the machine's regional settings.
        /// </summary>
        private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;
        /// <summary>
        /// Indexed by exercise ID minus one. Write clamps the ID to 1..13 before indexing, so the
        /// index always stays within 0..12.
        /// </summary>
        private static readonly string[] ExerciseNames =
        {
            "Both Hands", "Right Hand", "Left Hand",
            "Both Toes", "Right Toe", "Left Toe",
            "Both Heels", "Right Heel", "Left Heel",
            "Right Hand/Left Toe", "Left Hand/Right Toe",
            "Balance Right Foot", "Balance Left Foot"
        };
        /// <summary>
        /// Rebuild runs one of these for each table the archive did not supply. It takes the table
        /// name from character 13 up to the first '(', which skips the 13-character "CREATE TABLE "
        /// prefix.
        /// </summary>
        private static readonly string[] Schema =
        {
            "CREATE TABLE CustomizedExercises(CustomizedExerciseID INTEGER, CustomizedExercise TEXT)",
            "CREATE TABLE HostwareVersion(ID INTEGER, Version TEXT, LastUpdatedDateTime TEXT)",
            "CREATE TABLE IMDefinedExercises(IMDefinedExerciseID INTEGER, IMDefinedExercise TEXT, ExerciseDescription TEXT)",
            "CREATE TABLE SessionData(TrainerInc INTEGER, TraineeInc INTEGER, Date TEXT, Time TEXT, Notes TEXT, LongFormType INTEGER, Mode INTEGER, Task INTEGER, Early_Average REAL, Early_Hits INTEGER, Early_Sync_Average REAL, Early_Sync_Hits INTEGER, Overall_Average REAL, Overall_Hits INTEGER, Late_Sync_Average REAL, Late_Sync_Hits INTEGER, Late_Average REAL, Late_Hits INTEGER, Super_Count INTEGER, IAR_Count INTEGER, IAR_Set INTEGER, Total_IAR INTEGER, RefVol INTEGER, GuideVol INTEGER, RightonVol INTEGER, SuperRightonVol INTEGER, MasterVol INTEGER, RemainMin INTEGER, TotalMin INTEGER, HostVer TEXT, DeviceVer TEXT, DeviceSer TEXT, Checksum INTEGER, Version TEXT, Session INTEGER, Training INTEGER, AbsVar REAL, DirVar REAL, DirAvg REAL, Tempo INTEGER, Minutes INTEGER, Difficulty INTEGER, AutoDiff INTEGER, AutoDiffLevel INTEGER, GuideSound INTEGER, TrainingViewType INTEGER, FlashLogo INTEGER, AT_TrigTest INTEGER, AT_FWSound INTEGER, AT_Template TEXT, RegTempo INTEGER, CustomizedExerciseID INTEGER, Repetition INTEGER, ExerciseName TEXT, TrainingScene TEXT, SROLevel INTEGER, EndOfSession INTEGER, EndOfTrainingPlan INTEGER, ExerciseID INTEGER)",
            "CREATE TABLE tblTrainingFormType(TrainingFormTypeID INTEGER, TrainingFormType TEXT, DisplayOrder INTEGER)",
            "CREATE TABLE Trainees(TraineeInc INTEGER, TrainerInc INTEGER, TraineeName TEXT, ReasonForTraining TEXT, Preferred_Hand INTEGER, Gender INTEGER, Birthdate TEXT, TraineeID TEXT, FileID TEXT, AvatarSpec TEXT)",
            "CREATE TABLE Trainers(TrainerInc INTEGER, TrainerName TEXT)",
            "CREATE TABLE TriggerData(TrainerInc INTEGER, TraineeInc INTEGER, Date TEXT, Time TEXT, Task INTEGER, Beat INTEGER, TrigTime REAL, TrigType TEXT, TrigDelay REAL, TrigForce INTEGER, Checksum INTEGER, Mode INTEGER, Session INTEGER, HitTime TEXT, Direction TEXT, Training INTEGER)"
        };
        /// <summary>
        /// Returned by Write. Tasks counts the tasks whose rows were written, Beats counts their
        /// trigger rows, and Left counts the results that were not exported.
        /// </summary>
        public sealed class Outcome
        {
            public int Tasks, Beats, Left;
            // Sessions whose FITCS Notes cell was NULL and was therefore written
            // as "".
            public int NotesFixed;
            // SessionData rowids whose Notes placeholder was NULL, after this
            // export.
            public List<long> NotesFixedRows = new List<long>();
            /// <summary>
            /// Holds the value returned by ExchangeIo.Write. It stays null unless the exchange
            /// sidecar was requested.
            /// </summary>
            public string ExchangeNote;
        }
        /// <summary>
        /// Shape of a task's JSON record, which JavaScriptSerializer matches by property name. A
        /// non-null Impro.Session marks an imported task: its stored rows are copied rather than
        /// recomputed from hits.
        /// </summary>
        private sealed class RecordFile
        {
            public Dorlerio.Core.SessionSettings Settings;
            public List<HitRow> Hits;
            public ImproTaskRows Impro;
            public string Device;
        }
        /// <summary>
        /// One recorded beat. A positive ErrorMs is counted as early and zero or negative as late.
        /// A DifficultyMs of zero or less means the session's difficulty applies instead.
        /// </summary>
        private sealed class HitRow { public int BeatIndex; public double ErrorMs; public int DifficultyMs; }
        /// <summary>
        /// Aggregates produced by Counts. Beats is null when the figures come only from the
        /// summary; Write then takes Super_Count, IAR_Count and Total_IAR from the summary and
        /// writes no TriggerData rows.
        /// </summary>
        private sealed class Count
        {
            public int Hits, Early, EarlySync, Late, LateSync, Sro, Streak, Bursts;
            public double Mean, EarlyAvg, EarlySyncAvg, LateAvg, LateSyncAvg, AbsVar, DirVar;
            public List<HitRow> Beats;
        }

        /// <summary>
        /// Trims the name and replaces each invalid file-name character with '_'. For example "A/B
        /// " becomes "A_B.impd", and a blank name becomes "Trainee.impd".
        /// </summary>
        public static string FileName(TraineeProfile trainee)
        {
            var name = new string(trainee.Name.Trim().Select(c =>
                Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            return (name.Length > 0 ? name : "Trainee") + ".impd";
        }

        /// <summary>
        /// Passing templates as false disables the plan entirely, so no plan positions, workflow
        /// tables or template files are produced. Passing exchange as true also writes the
        /// round-trip sidecar inside the same transaction.
        /// </summary>
        public static Outcome Write(Store store, TraineeProfile trainee, string path,
            bool templates = true, bool exchange = false)
        {
            var results = store.Results(trainee.Id);
            // Only completed, unskipped tasks with at least one hit and a parseable start time are
            // kept. Sorting by start time matters because unplanned tasks are numbered per day in
            // this order.
            var tasks = results.Where(s => s.Completed && !s.Skipped && s.Hits > 0)
                .Select(s => new { Summary = s, Started = Started(s) })
                .Where(t => t.Started != DateTime.MinValue)
                .OrderBy(t => t.Started).ToList();
            // Left is every result the filter above dropped.
            var outcome = new Outcome { Left = results.Count - tasks.Count };
            // The 67108864-character limit (64 × 1024 × 1024) lets large hit lists deserialize
            // without exceeding the serializer's length check.
            var json = new System.Web.Script.Serialization.JavaScriptSerializer()
                { MaxJsonLength = 67108864 };
            var archive = store.LoadImpro(trainee.Id);
            var plan = templates ? trainee.Plan : null;
            bool planWritten = false;
            // Result file names of every task in every visit of the plan, used to tell whether
            // natively recorded work belongs to this plan.
            var planFiles = plan == null ? new HashSet<string>()
                : new HashSet<string>(plan.Visits.SelectMany(v => v.Tasks)
                    .Where(p => p.ResultFile != null).Select(p => p.ResultFile));
            // A plan needs fresh workflow state when there is no archive, when the archive's
            // active assignment is another plan, or when a task with no Source was recorded for
            // one of this plan's tasks. Fresh gates both creation of the two workflow tables and
            // their exemption from Verify.
            bool fresh = plan != null && (archive == null ||
                archive.ActiveAssignment != plan.Id ||
                tasks.Any(t => string.IsNullOrEmpty(t.Summary.Source) && planFiles.Contains(t.Summary.File)));
            string basis = null;
            // Only the last entry in Originals is used, and only if that file still exists.
            // Otherwise the database is rebuilt from the archive.
            if (archive != null && archive.Originals != null && archive.Originals.Count > 0)
            {
                var named = Path.Combine(store.ImproOriginals(trainee.Id), archive.Originals[archive.Originals.Count - 1]);
                if (File.Exists(named)) basis = named;
            }
            // The random name keeps concurrent or leftover exports from colliding. Placing the
            // file in the target's own directory keeps the final File.Move on the same volume.
            var workfile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)),
                                        "~dorlerio-" + Guid.NewGuid().ToString("N") + ".impd");
            try
            {
                if (basis != null)
                {
                    // Same directory, so the final rename is an in-place metadata flip.
                    File.Copy(basis, workfile);
                }
                // The copied original is opened for editing; without one, a new empty database is
                // created.
                using (var db = basis != null ? Sqlite.OpenReadWrite(workfile) : Sqlite.CreateNew(workfile))
                {
                    if (basis == null) db.Execute("PRAGMA encoding = 'UTF-16le'");
                    // Every write below sits in one transaction. If anything throws before COMMIT,
                    // nothing is committed and the finally block deletes the work file.
                    db.Execute("BEGIN");
                    // Parse the records once.
                    var records = new Dictionary<string, RecordFile>();
                    // A record that fails to read or parse is stored as null, so later lookups by
                    // task file always find a key. Tasks with a null record fall back to values
                    // from their summary.
                    foreach (var t in tasks)
                    {
                        RecordFile rf = null;
                        try { rf = json.Deserialize<RecordFile>(File.ReadAllText(store.RecordPath(t.Summary), Encoding.UTF8)); }
                        catch (Exception) { }
                        records[t.Summary.File] = rf;
                    }
                    // Starts empty; Patch, the append loop and the workflow-table step each add
                    // what they are permitted to change.
                    var allowed = new Allowed();
                    if (fresh)
                    {
                        // This plan's own workflow state tables.
                        allowed.Managed.Add("LocalTemplateTaskState");
                        allowed.Managed.Add("LocalTemplateCursor");
                    }
                    // Both routes write the imported tasks' stored rows; the loop below only
                    // writes tasks computed from hits.
                    if (basis != null)
                        Patch(db, trainee, archive, tasks.Select(t => t.Summary).ToList(), records, outcome, allowed);
                    else
                        Rebuild(db, trainee, archive, tasks.Select(t => t.Summary).ToList(), records, outcome);
                    // The app's workflow state is not FITCS data: add only the
                    // tables this plan owns, once, whichever route wrote the file.
                    var have = new HashSet<string>(
                        db.Rows("SELECT name FROM sqlite_master WHERE type = 'table'")
                          .Select(r => Sqlite.Value.AsText(r, "name")),
                        StringComparer.OrdinalIgnoreCase);
                    if (fresh)
                    {
                        // Each table is created only if absent, so a copied original that already
                        // holds them keeps its existing rows.
                        if (!have.Contains("LocalTemplateTaskState")) db.Execute(TaskStateSql);
                        if (!have.Contains("LocalTemplateCursor")) db.Execute(CursorSql);
                    }
                    // Only the columns the file's tables actually have are written.
                    var sessionColumns = Columns(db, "SessionData");
                    var triggerColumns = Columns(db, "TriggerData");
                    // For the exchange sidecar: where each task's rows ended up.
                    var sidecar = new Dictionary<string, ExchangeIo.Written>();
                    // Per-day task counters for unplanned work, keyed by the start date without
                    // its time.
                    var counters = new Dictionary<DateTime, int>();
                    foreach (var t in tasks)
                    {
                        var s = t.Summary;
                        var rf = records[s.File];
                        // Imported tasks were already written by Patch or Rebuild.
                        if (rf != null && rf.Impro != null && rf.Impro.Session != null) continue;
                        // Without recorded settings, tempo, repetitions and the SobMs threshold
                        // come from the summary, and every other setting keeps its default.
                        var settings = rf != null && rf.Settings != null ? rf.Settings : new Dorlerio.Core.SessionSettings
                        { TempoBpm = s.TempoBpm, Repetitions = s.Repetitions, SobMs = s.SobMs };
                        int visit = -1, tk = -1;
                        // Finds the first visit whose task list points at this result file. Both
                        // visit and tk are zero-based and stay -1 for unplanned work.
                        if (plan != null) for (int p = 0; p < plan.Visits.Count && visit < 0; p++)
                        {
                            var list = plan.Visits[p].Tasks;
                            int i = list.FindIndex(x => x.ResultFile == s.File);
                            if (i >= 0) { visit = p; tk = i; }
                        }
                        int mode, task;
                        // Worked cases: ST2 gives mode 1 task 2; LTA with Step 0 gives mode 2 task
                        // 1; a plan task at visit 2 index 3 gives mode 3 task 4, and the row's
                        // Session becomes 3.
                        if (s.Kind == "ST1" || s.Kind == "ST2")
                        { mode = 1; task = s.Kind == "ST2" ? 2 : 1; }
                        else if (s.Kind == "LTA")
                        { mode = 2; task = Math.Max(1, s.Step); }
                        else if (visit >= 0)
                        {
                            // The plan position is the task number.
                            mode = 3; task = tk + 1;
                        }
                        else
                        {
                            // Unplanned work: number within the session's day.
                            mode = 3;
                            // The first unplanned task on a day gets 1, the next 2, and so on. An
                            // imported source such as "impro:x:7" overrides the number with 7, but
                            // the day's counter still advances.
                            if (!counters.TryGetValue(t.Started.Date, out var n))
                                n = counters[t.Started.Date] = 0;
                            task = counters[t.Started.Date] = n + 1;
                            // An imported task keeps its own number.
                            if ((s.Source ?? "").StartsWith("impro:", StringComparison.Ordinal) &&
                                int.TryParse(s.Source.Substring(s.Source.LastIndexOf(':') + 1),
                                    NumberStyles.Integer, Ci, out int kept) && kept > 0)
                                task = kept;
                        }
                        bool blind = s.Kind == "ST2";
                        // ST2 is always exercise 2. Any other MovementId is clamped, so 0 becomes
                        // 1 and 20 becomes 13.
                        int exercise = blind ? 2 : Math.Max(1, Math.Min(ExerciseNames.Length, s.MovementId));
                        // The guide sound is never set for ST1, always set for ST2, and otherwise
                        // follows the FeedbackSound setting.
                        bool guide = s.Kind != "ST1" && (blind || settings.FeedbackSound);
                        string date = t.Started.ToString("yyyy-MM-dd", Ci);
                        // Twelve-hour clock with AM/PM, so 14:05:09 is written as "02:05:09 PM".
                        string time = t.Started.ToString("hh:mm:ss tt", Ci);
                        var counts = Counts(s, settings, rf != null ? rf.Hits : null);
                        // Default volumes: master 107, reference 127, guide 127,
                        // right-on 127, super 127.
                        Func<int, int> vol = channel => settings.Volumes != null && channel < settings.Volumes.Length && settings.Volumes[channel].HasValue
                            ? settings.Volumes[channel].Value : (channel == 0 ? 107 : 127);
                        // A device name of the form "BB <version> <serial>" or
                        // "IH <version> <serial>" supplies the device fields.
                        var devicePart = rf != null ? rf.Device ?? "" : "";
                        // For example, "BB 1.2 X9" yields version "1.2" and serial "X9". Any other
                        // prefix, or a missing record, leaves both empty.
                        var deviceParts = devicePart.StartsWith("BB ", StringComparison.Ordinal)
                                       || devicePart.StartsWith("IH ", StringComparison.Ordinal)
                            ? devicePart.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
                        string deviceVersion = deviceParts.Length > 1 ? deviceParts[1] : "";
                        string deviceSerial = deviceParts.Length > 2 ? deviceParts[2] : "";
                        // Both values have a floor of 1; for tempo this keeps the Minutes division
                        // below from dividing by zero.
                        int session = Math.Max(1, s.Repetitions);
                        int tempo = Math.Max(1, s.TempoBpm);
                        // Name/value pairs that Row converts by runtime type. Minutes is
                        // repetitions ÷ tempo, rounded half away from zero with a minimum of 1:
                        // 300 at 60 gives 5, and 90 at 60 gives 1.5, which rounds to 2. DirAvg
                        // stores the negated Mean.
                        var session_row = new object[]
                        {
                            "TrainerInc", 1, "TraineeInc", 1,
                            "Date", date, "Time", time, "Notes", s.Note ?? "",
                            "LongFormType", mode == 2 ? 1 : 0, "Mode", mode, "Task", task,
                            "Early_Average", counts.EarlyAvg, "Early_Hits", counts.Early,
                            "Early_Sync_Average", counts.EarlySyncAvg, "Early_Sync_Hits", counts.EarlySync,
                            "Overall_Average", counts.Mean, "Overall_Hits", counts.Hits,
                            "Late_Sync_Average", counts.LateSyncAvg, "Late_Sync_Hits", counts.LateSync,
                            "Late_Average", counts.LateAvg, "Late_Hits", counts.Late,
                            "Super_Count", counts.Beats != null ? counts.Streak : s.Btb,
                            "IAR_Count", counts.Beats != null ? counts.Bursts : s.Boost,
                            "IAR_Set", settings.BoostEvery,
                            "Total_IAR", counts.Beats != null ? counts.Sro : s.SobHits,
                            "RefVol", vol(1), "GuideVol", vol(2),
                            "RightonVol", vol(3), "SuperRightonVol", vol(4), "MasterVol", vol(0),
                            "RemainMin", 1440, "TotalMin", 0,
                            "HostVer", Padded("9.0.23"), "DeviceVer", Padded(deviceVersion),
                            "DeviceSer", Padded(deviceSerial), "Checksum", 0,
                            "Version", null,
                            "Session", visit >= 0 ? visit + 1 : 0,
                            "Training", visit >= 0 ? 1 : 0,
                            "AbsVar", counts.AbsVar, "DirVar", counts.DirVar,
                            "DirAvg", -counts.Mean,
                            "Tempo", tempo, "Minutes", (int)Math.Max(1, Math.Round(session / (double)tempo, MidpointRounding.AwayFromZero)),
                            "Difficulty", settings.DifficultyMs, "AutoDiff", settings.AutoDifficulty ? 1 : 0,
                            "AutoDiffLevel", settings.AutoDifficulty ? settings.AutoDifficultyLevel : 0,
                            "GuideSound", guide ? 1 : 0, "TrainingViewType", 1, "FlashLogo", 0,
                            "AT_TrigTest", 0, "AT_FWSound", 0, "AT_Template", visit >= 0 ? plan.Id : (string)null,
                            "RegTempo", tempo, "CustomizedExerciseID", -1,
                            "Repetition", session, "ExerciseName", blind ? "Repeat #1 with Guide Sounds" : ExerciseNames[exercise - 1],
                            "TrainingScene", "Default", "SROLevel", s.SobMs,
                            "EndOfSession", 0, "EndOfTrainingPlan", 0,
                            "ExerciseID", exercise
                        };
                        db.InsertRow("SessionData", Row(session_row, sessionColumns));
                        // The ids just assigned: the sidecar says which FITCS rows
                        // these app rows became.
                        allowed.Row("SessionData", db.LastRowId);
                        // Zero means no trigger has been written yet; SQLite assigns positive
                        // rowids, so a real trigger never reads as zero.
                        long firstTrigger = 0, lastTrigger = 0;

                        // Records where this task's rows landed, for the exchange sidecar.
                        var native = new ExchangeIo.Written { Session = db.LastRowId };
                        sidecar[s.File] = native;
                        outcome.Tasks++;

                        // Writes one trigger row per kept beat. Beat is 1-based, TrigTime is the
                        // negated absolute error, and Direction is "E" for a positive error and
                        // "L" otherwise.
                        if (counts.Beats != null)
                        {
                            foreach (var hit in counts.Beats)
                            {
                                db.InsertRow("TriggerData", Row(new object[] {
                        "TrainerInc", 1, "TraineeInc", 1, "Date", date, "Time", time, "Task", task,
                        "Beat", hit.BeatIndex + 1, "TrigTime", -Math.Abs(hit.ErrorMs),
                        "TrigType", "H", "TrigDelay", null, "TrigForce", null, "Checksum", 0,
                        "Mode", mode, "Session", visit >= 0 ? visit + 1 : 0,
                        "HitTime", null, "Direction", hit.ErrorMs > 0 ? "E" : "L",
                        "Training", visit >= 0 ? 1 : 0
                    }, triggerColumns));
                                if (firstTrigger == 0) firstTrigger = db.LastRowId;
                                lastTrigger = db.LastRowId;
                                allowed.Row("TriggerData", lastTrigger);
                                native.Triggers.Add(lastTrigger);
                                outcome.Beats++;
                            }
                        }
                        // The table's primary key is (Assignment, SessionIndex, TaskIndex), so
                        // re-exporting a plan task replaces its earlier state. Status is written
                        // as 2, with the session rowid and trigger range; the range is 0..0 when
                        // no triggers were written.
                        if (visit >= 0)
                        {
                            // Tells WriteTemplates to rewrite this plan's progress file.
                            planWritten = true;
                            using (var mark = db.Statement("INSERT OR REPLACE INTO LocalTemplateTaskState " +
                                "(Assignment, SessionIndex, TaskIndex, Status, SessionRow, TriggerFirst, TriggerLast, ResultDate, ResultTime) " +
                                "VALUES (?, ?, ?, 2, ?, ?, ?, ?, ?)"))
                                mark.Run(plan.Id, visit, tk, native.Session,
                                    firstTrigger, lastTrigger, date, time);
                        }
                    }
                    if (fresh)
                    {
                        // Assignment-local next-progress cursor.
                        var progress = ImproPlans.Progress(plan).Split(',');
                        using (var cursor = db.Statement("INSERT OR REPLACE INTO LocalTemplateCursor " +
                            "(Assignment, NextSession, NextTask, Finished) VALUES (?, ?, ?, ?)"))
                            cursor.Run(plan.Id, long.Parse(progress[0], Ci), long.Parse(progress[1], Ci),
                                plan.CurrentVisit() < 0 ? 1 : 0);
                    }
                    // Only a patched original has a source to compare against. An exception here
                    // aborts before COMMIT, so the previous target file is left untouched.
                    if (basis != null)
                        Verify(db, basis, allowed);
                    if (exchange)
                    {
                        // The round-trip sidecar: everything needed to re-select these
                        // exact tasks and their FITCS trigger rows.
                        var exchangeTasks = new List<ExchangeIo.Task>();
                        // The sidecar covers every result, including those this export skipped,
                        // ordered by their start-time text.
                        foreach (var summary in results.OrderBy(x => x.StartedLocal, StringComparer.Ordinal))
                        {
                            RecordFile rf;
                            // Results not selected for export were never parsed above, so their
                            // records are read here.
                            if (!records.TryGetValue(summary.File, out rf))
                            {
                                try { rf = json.Deserialize<RecordFile>(File.ReadAllText(store.RecordPath(summary), Encoding.UTF8)); }
                                catch (Exception) { rf = null; }
                            }
                            var et = new ExchangeIo.Task
                            {
                                Summary = summary,
                                Settings = rf != null ? rf.Settings : null,
                                Device = rf != null ? (rf.Device ?? "") : "",
                                FromImpro = rf != null && rf.Impro != null && rf.Impro.Session != null,
                            };
                            if (rf != null && rf.Hits != null)
                                et.Hits = rf.Hits.OrderBy(h => h.BeatIndex)
                                    .Select(h => new Dorlerio.Core.TimingHit
                                    { BeatIndex = h.BeatIndex, ErrorMs = h.ErrorMs, DifficultyMs = h.DifficultyMs }).ToList();
                            ExchangeIo.Written written;
                            // Native is the row set appended during this export; for an imported
                            // task it is located in the database instead, and it stays null when
                            // neither applies.
                            if (sidecar.TryGetValue(summary.File, out written)) et.Native = written;
                            else if (et.FromImpro) et.Native = Locate(db, rf.Impro);
                            exchangeTasks.Add(et);
                        }
                        // The original's SHA-256 is included only on the patch route. Each
                        // distinct rowid whose Notes cell went from NULL to "" is listed as one
                        // change entry.
                        outcome.ExchangeNote = ExchangeIo.Write(db, trainee, archive, exchangeTasks,
                            basis != null ? DorlerioExchange.Sha256(File.ReadAllBytes(basis)) : null,
                            // Each SessionData.Notes cell that was NULL and is now "".
                            outcome.NotesFixedRows.Distinct().Select(rn => new Dictionary<string, object>
                            {
                                { "table", "SessionData" },
                                { "locator", new Dictionary<string, object>
                                  { { "kind", "rowid" }, { "value", DorlerioExchange.Cell("i", rn.ToString(Ci)) } } },
                                { "column", "Notes" },
                                { "before", DorlerioExchange.Cell("n", null) },
                                { "after", DorlerioExchange.Cell("t", "") },
                                { "reason", "impro-note-editor-fails-on-null" }
                            }).ToList());
                    }
                    // Commits only after Verify and the sidecar have both succeeded.
                    db.Execute("COMMIT");
                }
                // Swap only after the database has committed and closed.  A
                // failed write leaves the previous file intact for retry.
                if (File.Exists(path)) File.Delete(path);
                File.Move(workfile, path);
            }
            finally
            {
                // Removes the work file whenever it was not moved into place. A cleanup
                // IOException is ignored so it cannot mask an exception already propagating.
                try { if (File.Exists(workfile)) File.Delete(workfile); }
                catch (IOException) { }
            }
            // Runs only after the database file is in place, so a failed export writes no template
            // files.
            WriteTemplates(trainee, archive, path + ".Template", planWritten, templates);
            return outcome;
        }
        /// <summary>
        /// The composite primary key is what makes the INSERT OR REPLACE in Write overwrite an
        /// earlier state for the same plan task.
        /// </summary>
        private const string TaskStateSql = "CREATE TABLE LocalTemplateTaskState" +
            "(Assignment TEXT,SessionIndex INTEGER,TaskIndex INTEGER,Status INTEGER," +
            "SessionRow INTEGER,TriggerFirst INTEGER,TriggerLast INTEGER," +
            "ResultDate TEXT,ResultTime TEXT,PRIMARY KEY(Assignment,SessionIndex,TaskIndex))";
        /// <summary>
        /// Holds one cursor row per assignment id.
        /// </summary>
        private const string CursorSql = "CREATE TABLE LocalTemplateCursor" +
            "(Assignment TEXT PRIMARY KEY,NextSession INTEGER,NextTask INTEGER,Finished INTEGER)";

        // Exactly the tables and rows this increment created, and the individual
        // cells it was told it may change.  Everything else must survive
        // unchanged.
        private sealed class Allowed
        {
            /// <summary>
            /// Cells holds "table|rowid|column" keys and Rows holds "table|rowid" keys, both
            /// case-insensitive. Verify rebuilds the same strings from each row's rowid text to
            /// look them up.
            /// </summary>
            public readonly HashSet<string> Cells = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<string> Rows = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Tables this export code itself declares.
            public readonly HashSet<string> Managed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// The rowid object is turned into text by string concatenation, so a long 5 gives
            /// "SessionData|5|Notes".
            /// </summary>
            public void Cell(string table, object rowId, string column)
            {
                Cells.Add(table + "|" + rowId + "|" + column);
            }
            public void Row(string table, long rowId)
            {
                Rows.Add(table + "|" + rowId);
            }
        }

        // Edits the copied original in place: the trainee's changed cells, NULL
        // notes, and the rows of imported tasks that are no longer where they were.
        private static void Patch(Sqlite db, TraineeProfile trainee, ImproArchive archive,
            List<ResultSummary> tasks, Dictionary<string, RecordFile> records,
            Outcome outcome, Allowed allowed)
        {
            // Only Trainees cells whose patched value differs from the archived one are updated,
            // and each such cell is registered. The "#rowid" entry locates the row and is never
            // written as a column.
            var kept = archive.TraineeRow();
            if (kept != null)
            {
                var patched = PatchTrainee(kept, trainee, archive.Baseline);
                foreach (var pair in patched.Where(p => p.Key != "#rowid" && kept[p.Key] != p.Value))
                {
                    Update(db, "Trainees", kept["#rowid"], pair.Key, pair.Value);
                    allowed.Cell("Trainees", Sqlite.Value.Decode(kept["#rowid"]), pair.Key);
                }
            }
            // The NULL-note rowids are collected before the UPDATE because afterwards none of them
            // is NULL any more.
            outcome.NotesFixed += int.Parse(Sqlite.Value.AsText(
                db.Rows("SELECT COUNT(*) AS n FROM SessionData WHERE Notes IS NULL")[0], "n"), Ci);
            foreach (var nullNote in db.Rows("SELECT rowid AS id FROM SessionData WHERE Notes IS NULL"))
            {
                allowed.Cell("SessionData", Sqlite.Value.Decode(nullNote["id"]), "Notes");
                outcome.NotesFixedRows.Add((long)Sqlite.Value.Decode(nullNote["id"]));
            }
            db.Execute("UPDATE SessionData SET Notes = '' WHERE Notes IS NULL");
            // For each imported task, the row still at its archived rowid with the same Date,
            // Time, Mode and Task only has its note brought up to date. Otherwise the session and
            // all its triggers are inserted again as new rows.
            foreach (var task in tasks)
            {
                var record = records[task.File];
                if (record == null || record.Impro == null || record.Impro.Session == null) continue;
                var row = record.Impro.Session;
                string rowid;
                // A stored row without "#rowid" yields an empty list, so the task is treated as
                // moved and reinserted.
                var here = row.TryGetValue("#rowid", out rowid)
                    ? db.Rows("SELECT Date, Time, Mode, Task FROM SessionData WHERE rowid = " +
                        (long)Sqlite.Value.Decode(rowid))
                    : new List<Dictionary<string, string>>();
                bool same = here.Count == 1 &&
                    TaskColumns.All(c => Sqlite.Value.AsText(here[0], c) == Sqlite.Value.AsText(row, c));
                if (same)
                {
                    if ((task.Note ?? "") != Sqlite.Value.AsText(row, "Notes"))
                    {
                        Update(db, "SessionData", rowid, "Notes", Sqlite.Value.Text(task.Note ?? ""));
                        allowed.Cell("SessionData", Sqlite.Value.Decode(rowid), "Notes");
                    }
                }
                else
                {
                    // The archived rowid is dropped so SQLite assigns a new id and the insert
                    // cannot clash with a row already in the file.
                    var copy = row.Where(p => p.Key != "#rowid").ToDictionary(p => p.Key, p => p.Value);
                    copy["Notes"] = Sqlite.Value.Text(task.Note ?? "");
                    db.InsertRow("SessionData", copy);
                    allowed.Row("SessionData", db.LastRowId);
                    foreach (var trigger in record.Impro.Triggers)
                    {
                        db.InsertRow("TriggerData",
                            trigger.Where(p => p.Key != "#rowid").ToDictionary(p => p.Key, p => p.Value));
                        allowed.Row("TriggerData", db.LastRowId);
                    }
                }
                // Counted on both branches. Beats includes the archived triggers even when they
                // were left where they were rather than reinserted.
                outcome.Tasks++;
                outcome.Beats += record.Impro.Triggers.Count;
            }
        }

        // Compares schema and data to what the source had, allowing precisely
        // the table additions and the cell and row changes the patch declared.
        // Everything else must be present both ways, byte for byte.
        private static void Verify(Sqlite db, string basis, Allowed allowed)
        {
            var problems = new List<string>();
            using (var old = Sqlite.OpenReadOnly(basis))
            {
                // Each sqlite_master entry is joined into one string with U+001F separators, and
                // Except compares the two lists as sets.
                Func<Sqlite, List<string>> read = d => d.Rows(
                    "SELECT type, name, tbl_name, sql FROM sqlite_master")
                    .Select(r => string.Join("\u001f", r.Values)).ToList();
                var before = read(old);
                var after = read(db);
                // A table this export code itself created is allowed.
                foreach (var addition in after.Except(before))
                {
                    // The third field is tbl_name, so a managed table's automatic primary-key
                    // index is accepted together with the table itself.
                    var bits = addition.Split('\u001f');
                    if (!allowed.Managed.Contains(bits[2]))
                        problems.Add("새 스키마 객체: " + addition.Split('\u001f')[1]);
                }
                // Removing or altering any existing schema object is never allowed.
                foreach (var removal in before.Except(after))
                    problems.Add("없어진 스키마 객체: " + removal.Split('\u001f')[1]);
                // Checks every user table of the original except managed ones; SQLite's internal
                // tables are excluded by name.
                foreach (var row in old.Rows(
                    "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'"))
                {
                    string name = Sqlite.Value.AsText(row, "name");
                    if (allowed.Managed.Contains(name)) continue;
                    // The name is double-quoted with embedded quotes doubled, so any table name
                    // can be used in the queries below.
                    string quoted = "\"" + name.Replace("\"", "\"\"") + "\"";
                    // Where the rows cannot be read keyed by rowid, they are
                    // compared serialized on both sides instead.
                    Dictionary<string, Dictionary<string, string>> was, now;
                    try
                    {
                        was = old.Rows("SELECT rowid AS \"#r\", * FROM " + quoted)
                            .ToDictionary(r => r["#r"], r => r);
                        now = db.Rows("SELECT rowid AS \"#r\", * FROM " + quoted)
                            .ToDictionary(r => r["#r"], r => r);
                    }
                    catch (InvalidDataException)
                    {
                        // This fallback compares sorted serializations of all rows. It does not
                        // consult Allowed, so any row change at all in such a table is reported.
                        Func<Sqlite, List<string>> serialize = d => d.Rows("SELECT * FROM " + quoted)
                            .Select(r => string.Join("\u001f", r.Select(p => p.Key + "=" + p.Value))).OrderBy(x => x, StringComparer.Ordinal).ToList();
                        if (!serialize(old).SequenceEqual(serialize(db)))
                            problems.Add(name + ": 행이 바뀜");
                        continue;
                    }
                    // Every original row must still exist under its rowid, and each cell that
                    // differs must be listed in Cells.
                    foreach (var kept in was)
                    {
                        string at = Sqlite.Value.AsText(kept.Value, "#r");
                        Dictionary<string, string> changed;
                        if (!now.TryGetValue(kept.Key, out changed))
                        { problems.Add(name + " " + at + "번 행이 없어짐"); continue; }
                        foreach (var pair in kept.Value)
                        {
                            if (pair.Key == "#r" || changed[pair.Key] == pair.Value) continue;
                            if (!allowed.Cells.Contains(name + "|" + at + "|" + pair.Key))
                                problems.Add(name + " " + at + "번 행 " + pair.Key);
                        }
                    }
                    // Every row that is new in the export must be listed in Rows.
                    foreach (var entry in now)
                        if (!was.ContainsKey(entry.Key) &&
                            !allowed.Rows.Contains(name + "|" + Sqlite.Value.AsText(entry.Value, "#r")))
                            problems.Add(name + " 새 행 " + Sqlite.Value.AsText(entry.Value, "#r"));
                }
            }
            // At most eight problems are listed, followed by a count of the rest; eleven problems
            // show eight names and then 3.
            if (problems.Count > 0)
                throw new InvalidDataException("내보내기 중 의도하지 않은 변경이 생겨 취소했습니다(파일 안의 트리거 등): " +
                    string.Join(", ", problems.Take(8)) + (problems.Count > 8 ? " 외 " + (problems.Count - 8) + "개" : ""));
        }

        /// <summary>
        /// Both the stored text and the rowid are encoded values and are decoded before binding.
        /// The column name is quoted with embedded quotes doubled.
        /// </summary>
        private static void Update(Sqlite db, string table, string rowId, string column, string value)
        {
            using (var stmt = db.Statement("UPDATE \"" + table + "\" SET \"" +
                column.Replace("\"", "\"\"") + "\" = ? WHERE rowid = ?"))
                stmt.Run(Sqlite.Value.Decode(value), Sqlite.Value.Decode(rowId));
        }

        /// <summary>
        /// Steps run in this order: archived table definitions, then missing Schema tables,
        /// archived rows, service rows, the trainee row, kept sessions and orphaned triggers,
        /// imported tasks, and finally the archived indexes.
        /// </summary>
        private static void Rebuild(Sqlite db, TraineeProfile trainee, ImproArchive archive,
            List<ResultSummary> tasks, Dictionary<string, RecordFile> records,
            Outcome outcome)
        {
            // Only the archive's "table" entries are created here; its indexes are created at the
            // end, after all rows are in.
            var copied = archive != null
                ? archive.Tables.Where(t => t.Kind == "table").ToList()
                : new List<ImproTable>();
            foreach (var table in copied)
                db.Execute(table.Sql);
            foreach (var ddl in Schema)
            {
                var name = ddl.Substring(13, ddl.IndexOf('(') - 13);
                if (copied.Any(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))) continue;
                db.Execute(ddl);
                // A name-only entry is added so later Schema entries compare against it too.
                copied.Add(new ImproTable { Name = name });
            }
            // Archived rows are copied unchanged, except that the first Trainees row receives the
            // trainee's edits.
            if (archive != null)
                foreach (var table in archive.Tables.Where(t => t.Kind == "table" && t.Rows != null))
                    for (int i = 0; i < table.Rows.Count; i++)
                        db.InsertRow(table.Name, table.Name.Equals("Trainees", StringComparison.OrdinalIgnoreCase) && i == 0
                            ? PatchTrainee(table.Rows[i], trainee, archive.Baseline) : table.Rows[i]);
            // Service rows are inserted only when the archive had no HostwareVersion table. The
            // date is written as today's date in MM/dd/yyyy format.
            if (archive == null || archive.Table("HostwareVersion") == null)
            {
                // Only a schema scaffold receives FITCS service rows.
                db.Execute("INSERT INTO HostwareVersion VALUES (1, '9.0.23', '" + DateTime.Now.ToString("MM/dd/yyyy", Ci) + "')");
                db.Execute("INSERT INTO tblTrainingFormType VALUES (1, 'Short Form Testing', 1), (2, 'Long Form Assessment', 2), (3, 'Regular Training', 3), (4, 'Attend Over Time', 5), (5, 'Trigger Testing', 6), (6, 'In-Motion', 4)");
                db.Execute("INSERT INTO Trainers VALUES (1, 'DORLERIO')");
            }
            if (archive == null || archive.TraineeRow() == null)
            {
                // Inserted only when no trainee row was archived. TraineeInc and TrainerInc are 1,
                // hand defaults to 1 and gender to 0 when there is no code, FileID is a new GUID,
                // and AvatarSpec is NULL.
                using (var stmt = db.Statement("INSERT INTO Trainees VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?)"))
                    stmt.Run(1, 1, TraineeIds.ImproName(trainee), trainee.Notes ?? "",
                        ImproCodes.HandCode(trainee.Hand) ?? 1, ImproCodes.GenderCode(trainee.Gender) ?? 0,
                        Birthdate(trainee), TraineeIds.ImproId(trainee), Guid.NewGuid().ToString(), (object)null);
            }

            // The rowids already used in each table, so that Keep can tell when an archived id is
            // already taken.
            var keptSessions = new HashSet<long>();
            var keptTriggers = new HashSet<long>();
            if (archive != null)
            {
                foreach (var kept in archive.Sessions)
                {
                    // A NULL note is written as "" (the note editor fails on
                    // NULL) and its row is recorded.
                    var row = new Dictionary<string, string>(kept);
                    // Only a NULL stored in the Notes key counts; a row without a Notes column is
                    // copied as it is.
                    bool fixedNote = row.ContainsKey("Notes") && row["Notes"] == null;
                    if (fixedNote) { row["Notes"] = Sqlite.Value.Text(""); outcome.NotesFixed++; }
                    Keep(db, "SessionData", row, keptSessions);
                    if (fixedNote) outcome.NotesFixedRows.Add(db.LastRowId);
                }
                // Trigger rows kept in the archive without a session are copied as well.
                foreach (var kept in archive.Orphans)
                    Keep(db, "TriggerData", kept, keptTriggers);
            }
            foreach (var task in tasks)
            {
                var record = records[task.File];
                if (record == null || record.Impro == null || record.Impro.Session == null) continue;
                var row = new Dictionary<string, string>(record.Impro.Session);
                bool fixedNote = false;
                if (row.ContainsKey("Notes"))
                {
                    // The note is rewritten when it is NULL or differs from the summary's note.
                    if (row["Notes"] == null || Sqlite.Value.AsText(row, "Notes") != (task.Note ?? ""))
                    {
                        // NotesFixed counts only a NULL that stays empty, and only such a row is
                        // recorded. A NULL replaced by a real note is not.
                        fixedNote = row["Notes"] == null && (task.Note ?? "").Length == 0;
                        if (fixedNote) outcome.NotesFixed++;
                        row["Notes"] = Sqlite.Value.Text(task.Note ?? "");
                    }
                }
                Keep(db, "SessionData", row, keptSessions);
                if (fixedNote) outcome.NotesFixedRows.Add(db.LastRowId);
                foreach (var trigger in record.Impro.Triggers)
                {
                    Keep(db, "TriggerData", trigger, keptTriggers);
                    outcome.Beats++;
                }
                outcome.Tasks++;
            }
            // Indexes come last, once every row has been inserted.
            if (archive != null)
                foreach (var index in archive.Tables.Where(t => t.Kind == "index"))
                    db.Execute(index.Sql);
        }

        /// <summary>
        /// A session row is identified by these four columns; Patch and Locate both compare them.
        /// </summary>
        private static readonly string[] TaskColumns = { "Date", "Time", "Mode", "Task" };

        // Finds where a task's imported rows sit in `db`: by rowid when that row
        // still has the same Date/Time/Mode/Task, otherwise by a unique match on
        // those columns.
        private static ExchangeIo.Written Locate(Sqlite db, ImproTaskRows rows)
        {
            var native = new ExchangeIo.Written();
            // Builds a key from the four columns joined with '|', used to tell whether two session
            // rows describe the same task.
            Func<Dictionary<string, string>, string> key = r =>
                TaskColumns.Select(c => Sqlite.Value.AsText(r, c)).Aggregate((a, b) => a + "|" + b);
            string want = key(rows.Session), pos;
            var at = rows.Session.TryGetValue("#rowid", out pos)
                ? db.Rows("SELECT rowid AS r, Date, Time, Mode, Task FROM SessionData WHERE rowid = " +
                    (long)Sqlite.Value.Decode(pos)) : new List<Dictionary<string, string>>();
            if (at.Count == 1 && key(at[0]) == want)
                native.Session = (long)Sqlite.Value.Decode(at[0]["r"]);
            else
            {
                var match = db.Rows("SELECT rowid AS r, Date, Time, Mode, Task FROM SessionData")
                    .Where(r => key(r) == want).ToList();
                // No match, or more than one, leaves the task unlocated, and the caller gets null.
                if (match.Count != 1) return null;
                native.Session = (long)Sqlite.Value.Decode(match[0]["r"]);
            }
            // A trigger is reported only if its archived rowid still holds the same Beat, with IS
            // matching a NULL beat too. Triggers without a rowid or without a match are left out.
            foreach (var trigger in rows.Triggers)
            {
                string rowid;
                if (!trigger.TryGetValue("#rowid", out rowid)) continue;
                long beat;
                if (db.Rows("SELECT rowid FROM TriggerData WHERE rowid = " +
                        (long)Sqlite.Value.Decode(rowid) + " AND Beat IS " +
                        (long.TryParse(Sqlite.Value.AsText(trigger, "Beat"), NumberStyles.Integer, Ci, out beat)
                            ? beat.ToString(Ci) : "NULL")).Count == 1)
                    native.Triggers.Add((long)Sqlite.Value.Decode(rowid));
            }
            return native;
        }

        /// <summary>
        /// Inserts the row under its archived rowid unless that id was already used in this table.
        /// For example, two rows both carrying rowid 5: the first keeps 5, the second is inserted
        /// without it and gets a new id. Every id assigned is recorded, so a later row that asks
        /// for it is also re-assigned.
        /// </summary>
        private static void Keep(Sqlite db, string table, Dictionary<string, string> row, HashSet<long> ids)
        {
            var next = new Dictionary<string, string>(row);
            string rowid;
            if (next.TryGetValue("#rowid", out rowid))
            {
                long id = (long)Sqlite.Value.Decode(rowid);
                // If a rowid has already been used in this table, the row is inserted without one
                // and gets a new id, instead of failing on a duplicate key. That id is taken too.
                if (!ids.Add(id)) next.Remove("#rowid");
            }
            db.InsertRow(table, next);
            ids.Add(db.LastRowId);
        }

        private static string Padded(string text)
        {
            // Right-pads with spaces to 12 characters; longer text is kept whole. "1.2" becomes
            // "1.2" followed by nine spaces.
            return text.Length >= 12 ? text : text.PadRight(12);
        }

        private static HashSet<string> Columns(Sqlite db, string table)
        {
            // table_info returns no rows for a missing table, so the set is then empty and Row
            // writes nothing for that table.
            return new HashSet<string>(db.Rows("PRAGMA table_info(\"" + table + "\")")
                .Select(r => Sqlite.Value.AsText(r, "name")), StringComparer.OrdinalIgnoreCase);
        }

        private static Dictionary<string, string> Row(object[] pairs, HashSet<string> columns)
        {
            var row = new Dictionary<string, string>();
            // Reads the array as alternating name and value; a trailing unpaired element is
            // ignored.
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                var name = (string)pairs[i];
                var value = pairs[i + 1];
                if (columns.Contains(name))
                    row[name] = value == null ? null : value is string ? Sqlite.Value.Text((string)value)
                        : value is double ? Sqlite.Value.Real((double)value)
                        : Sqlite.Value.Integer(Convert.ToInt64(value, Ci));
            }
            return row;
        }

        // The trainee edits recorded since import, and nothing else.
        private static Dictionary<string, string> PatchTrainee(Dictionary<string, string> kept,
            TraineeProfile t, ImproBaseline baseline)
        {
            // Only profile fields changed since the baseline are written, and only into columns
            // the row already has. The copy leaves the kept row unmodified, so callers can compare
            // old against new.
            var row = new Dictionary<string, string>(kept);
            Action<string, string> set = delegate(string column, string value)
            { if (row.ContainsKey(column)) row[column] = value; };
            Func<string, string> at = column => Sqlite.Value.AsText(kept, column);
            // With no baseline, every profile value that differs from the row's own current cell
            // counts as an edit.
            if (baseline == null)
            {
                // Without a baseline, judge against the row's own cells.
                DateTime parsedBirth; var baselineBirth = DateTime.TryParseExact(at("Birthdate"),
                    new[] { "MM/dd/yyyy", "M/d/yyyy", "yyyy-MM-dd" }, Ci, DateTimeStyles.None, out parsedBirth)
                    ? parsedBirth.ToString("yyyy-MM-dd", Ci) : "";
                baseline = new ImproBaseline { Name = at("TraineeName"),
                    ExternalId = at("TraineeID").Trim(),
                    Gender = ImproCodes.Gender(at("Gender")), Hand = ImproCodes.Hand(at("Preferred_Hand")),
                    Notes = at("ReasonForTraining"), BirthDate = baselineBirth };
            }
            // The composed name is rewritten when either the name or the external id changed, and
            // only if it differs from the stored name.
            if (t.Name != baseline.Name || t.ExternalId != baseline.ExternalId)
            { if (TraineeIds.ImproName(t) != at("TraineeName")) set("TraineeName", Sqlite.Value.Text(TraineeIds.ImproName(t))); }
            if (t.ExternalId != baseline.ExternalId)
                set("TraineeID", Sqlite.Value.Text(TraineeIds.ImproId(t)));
            DateTime kept_date;
            // A new birth date is written only if it parses as yyyy-MM-dd. A stored value with '-'
            // at index 4 keeps the ISO form; any other shape gets MM/dd/yyyy.
            if ((t.BirthDate ?? "") != baseline.BirthDate &&
                DateTime.TryParseExact(t.BirthDate ?? "", "yyyy-MM-dd", Ci, DateTimeStyles.None, out kept_date))
            {
                // Keep the date format the row already uses.
                string shape = at("Birthdate");
                set("Birthdate", Sqlite.Value.Text(kept_date.ToString(
                    shape.Length >= 5 && shape[4] == '-' ? "yyyy-MM-dd" : "MM/dd/yyyy", Ci)));
            }
            // A gender or hand value without a code leaves the cell as it is.
            if ((t.Gender ?? "") != baseline.Gender) { var g = ImproCodes.GenderCode(t.Gender); if (g != null) set("Gender", Sqlite.Value.Integer(g.Value)); }
            if ((t.Hand ?? "") != baseline.Hand) { var h = ImproCodes.HandCode(t.Hand); if (h != null) set("Preferred_Hand", Sqlite.Value.Integer(h.Value)); }
            if ((t.Notes ?? "") != baseline.Notes) set("ReasonForTraining", Sqlite.Value.Text(t.Notes ?? ""));
            return row;
        }
        private static void WriteTemplates(TraineeProfile trainee, ImproArchive archive,
            string folder, bool dorlerioTrained, bool apply)
        {
            // Starts from the archived template files, matched case-insensitively, so existing
            // templates are written back unchanged.
            var existing = archive != null && archive.TemplateFiles != null
                ? new Dictionary<string, string>(archive.TemplateFiles, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var plan = apply ? trainee.Plan : null;
            if (plan != null)
            {
                bool active = archive != null && archive.ActiveAssignment == plan.Id;
                // An existing plan file is kept. active.txt is rewritten only when another plan
                // was active.
                if (!existing.ContainsKey(plan.Id + ".plan.xml"))
                    existing[plan.Id + ".plan.xml"] = ImproPlans.Write(plan);
                if (!active) existing["active.txt"] = plan.Id;
                // Progress is rewritten when the plan was not yet active, when this export wrote
                // one of its tasks, or when no progress file exists.
                if (!active || dorlerioTrained || !existing.ContainsKey(plan.Id + ".progress.txt"))
                    existing[plan.Id + ".progress.txt"] = ImproPlans.Progress(plan);
            }
            // With no files to write, not even the folder is created.
            if (existing.Count == 0) return;
            Directory.CreateDirectory(folder);
            foreach (var pair in existing)
                File.WriteAllText(Path.Combine(folder, pair.Key), pair.Value,
                    new UTF8Encoding(false));
        }

        private static Count Counts(ResultSummary s, Dorlerio.Core.SessionSettings settings,
            List<HitRow> hits)
        {
            // Without per-hit data, every hit is counted as synchronized: early and late sync
            // counts come from the summary, their averages equal the mean when the count is
            // positive, and AbsVar is the summary's Sd.
            if (hits == null || hits.Count == 0)
            {
                double mean = s.MeanMs ?? 0;
                return new Count { Hits = s.Hits, Mean = mean, EarlySync = s.EarlyHits, LateSync = s.LateHits,
                    EarlySyncAvg = s.EarlyHits > 0 ? mean : 0, LateSyncAvg = s.LateHits > 0 ? mean : 0,
                    AbsVar = s.Sd ?? 0 };
            }
            // Negative beat indexes are dropped and the rest are sorted, so streaks follow beat
            // order.
            var list = hits.Where(h => h.BeatIndex >= 0).OrderBy(h => h.BeatIndex).ToList();
            // The comparison is strict, so an error exactly equal to the window counts as outside
            // it. With a window of 30 and errors +10, +40, -20 and -50, there is one hit each in
            // early sync, early, late sync and late; EarlyAvg is 40, EarlySyncAvg 10, LateSyncAvg
            // 20, LateAvg 50, and Mean is 30.
            Func<HitRow, bool> within = h => Math.Abs(h.ErrorMs) < (h.DifficultyMs > 0 ? h.DifficultyMs : settings.DifficultyMs);
            Func<IEnumerable<HitRow>, double> mean_synchronized = delegate(IEnumerable<HitRow> items)
            { return items.Any() ? items.Average(h => Math.Abs(h.ErrorMs)) : 0; };
            var e = list.Where(h => h.ErrorMs > 0).ToList();
            var l = list.Where(h => h.ErrorMs <= 0).ToList();
            double signed = list.Average(h => h.ErrorMs);
            double absolute = list.Average(h => Math.Abs(h.ErrorMs));
            // Every hit within SobMs counts toward Sro, and run tracks the current consecutive
            // streak. A burst is counted each time run reaches a multiple of BoostEvery (floor 1):
            // with every = 4, a run of 9 gives Streak 9 and 2 bursts.
            int sro = 0, run = 0, max = 0, bursts = 0, every = Math.Max(1, settings.BoostEvery);
            foreach (var h in list)
            {
                if (Math.Abs(h.ErrorMs) <= settings.SobMs) { sro++; run++; max = Math.Max(max, run); if (run % every == 0) bursts++; }
                else run = 0;
            }
            // AbsVar is the population standard deviation of the signed errors, and DirVar is that
            // of the absolute errors around their mean.
            return new Count { Hits = list.Count, Mean = absolute, Beats = list, Early = e.Count(h => !within(h)), EarlySync = e.Count(within),
                Late = l.Count(h => !within(h)), LateSync = l.Count(within), EarlyAvg = mean_synchronized(e.Where(h => !within(h))),
                EarlySyncAvg = mean_synchronized(e.Where(within)), LateAvg = mean_synchronized(l.Where(h => !within(h))),
                LateSyncAvg = mean_synchronized(l.Where(within)), AbsVar = Math.Sqrt(list.Average(h => (h.ErrorMs - signed) * (h.ErrorMs - signed))),
                DirVar = Math.Sqrt(list.Average(h => (Math.Abs(h.ErrorMs) - absolute) * (Math.Abs(h.ErrorMs) - absolute))), Sro = sro, Streak = max, Bursts = bursts };
        }

        private static DateTime Started(ResultSummary s)
        {
            // Falls back to the end time when no start time was recorded. Unparseable text returns
            // MinValue, which Write's filter excludes.
            var text = s.StartedLocal.Length > 0 ? s.StartedLocal : s.EndedLocal;
            DateTime value;
            return DateTime.TryParse(text, Ci, DateTimeStyles.None, out value) ? value : DateTime.MinValue;
        }

        private static string Birthdate(TraineeProfile trainee)
        {
            DateTime parsed;
            // A full yyyy-MM-dd date becomes MM/dd/yyyy. With only a birth year, the date is 1
            // January of that year; with neither, the result is empty.
            if (DateTime.TryParseExact(trainee.BirthDate ?? "", "yyyy-MM-dd", Ci, DateTimeStyles.None, out parsed))
                return parsed.ToString("MM/dd/yyyy", Ci);
            return trainee.BirthYear > 0 ? "01/01/" + trainee.BirthYear.ToString(Ci) : "";
        }
    }
}
