/*
 * Reads a trainee's IMPro .impd SQLite file into a Content of Task records, then writes those
 * tasks into a Store. Read copies the file to a temp path and opens it read-only through the
 * nested Sqlite wrapper. It takes the first trainee row, groups TriggerData beats by date, mode,
 * task and time, and pairs each SessionData row with its beats through Beats. Target or Existing
 * picks the profile. Apply then saves each task not already stored, scoring it with FromBeats when
 * beats were matched and FromSummary otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Dorlerio.Core;

namespace Dorlerio.App;

/// IMPro DPT training-data (.impd) import.
/// IMPro stores each training into its own table: SessionData has
/// one row per task (Mode: 1 ST / 2 LTA / 3 training) and TriggerData
/// has one row per beat with the signed error. Session results are
/// rebuilt from the raw beats with Dorlerio's scoring where they were kept.
internal static class ImproImport
{
    /// <summary>
    /// Invariant culture for every date and number parse and format here, so results do not depend
    /// on the machine's locale.
    /// </summary>
    static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

    /// <summary>
    /// One SessionData row as cleaned up by Read: Started, Key and Beats are filled there, and
    /// out-of-range settings are replaced with defaults.
    /// </summary>
    public sealed class Task
    {
        public DateTime Started;
        public int Mode;          // 1 Short Test, 2 LTA, 3 training
        public int TaskNo;
        public int Movement;      // IMPro movement id = Dorlerio movement 1-based
        public int Tempo;
        public int Repetitions;
        public int SobMs;
        public int DifficultyMs;
        public int Hits;
        public double Average;
        public double Variability;
        public int EarlyHits;
        public int LateHits;
        public int SuperCount;
        public List<TimingHit> Beats;   // null = beat data was not kept
        /// <summary>
        /// Import identity built from file name, start time, mode and task number; Apply compares
        /// it with the Source of results already stored for the trainee.
        /// </summary>
        public string Key;

        /// <summary>
        /// For example, Mode 1 with TaskNo 2 gives ST2, Mode 1 with any other TaskNo gives ST1, and
        /// a mode outside 1–3 gives Daily.
        /// </summary>
        public string Kind =>
            Mode == 1 ? (TaskNo == 2 ? "ST2" : "ST1") :
            Mode == 2 ? "LTA" :
            Mode == 3 ? "RT" : "Daily";
    }

    /// <summary>
    /// Everything Read extracts from one file; Skipped counts SessionData rows dropped for an
    /// unparseable time or for having neither hits nor beats.
    /// </summary>
    public sealed class Content
    {
        public string File;
        public string Name = "";
        public string TraineeId = "";
        public string Gender = "";
        public string Hand = "";
        public string BirthDate = "";    // yyyy-MM-dd
        public int BirthYear;
        public List<Task> Tasks = new();
        public int Skipped;

        /// <summary>
        /// Korean summary shown before importing; Min and Max over Started are reached only when
        /// Tasks is non-empty, because the empty case returns first.
        /// </summary>
        public string Describe() =>
            Tasks.Count == 0 ? "가져올 과제가 없습니다." :
            $"{Name} ({(TraineeId.Length > 0 ? TraineeId : "ID 없음")})\n" +
            $"과제 {Tasks.Count}개 · {Tasks.Min(t => t.Started).ToString("yyyy-MM-dd", Ci)} ~ " +
            $"{Tasks.Max(t => t.Started).ToString("yyyy-MM-dd", Ci)}\n" +
            $"일반 훈련 {Tasks.Count(t => t.Mode == 3)} · 단축검사 {Tasks.Count(t => t.Mode == 1)} · " +
            $"LFA {Tasks.Count(t => t.Mode == 2)} · " +
            $"기타 {Tasks.Count(t => t.Mode is < 1 or > 3)}" +
            (Skipped > 0 ? $"\n(입력이 없는 과제 {Skipped}개는 건너뜀)" : "");
    }

    /// IMPro keeps its training data as an SQLite file. The engine is
    /// the one bundled with Windows (winsqlite3) — no package to ship.
    sealed class Sqlite : IDisposable
    {
        /// <summary>
        /// SQLite result codes SQLITE_ROW and SQLITE_DONE, and the open flags for read-only access
        /// and URI file names.
        /// </summary>
        const int Row = 100, Done = 101, ReadOnly = 0x00000001, Uri = 0x00000040;
        readonly IntPtr db;

        [DllImport("winsqlite3.dll")]
        static extern int sqlite3_open_v2(byte[] file, out IntPtr db, int flags, IntPtr vfs);
        [DllImport("winsqlite3.dll")] static extern int sqlite3_close(IntPtr db);
        [DllImport("winsqlite3.dll")]
        static extern int sqlite3_prepare_v2(IntPtr db, byte[] sql, int bytes,
            out IntPtr statement, IntPtr tail);
        [DllImport("winsqlite3.dll")] static extern int sqlite3_step(IntPtr statement);
        [DllImport("winsqlite3.dll")] static extern int sqlite3_finalize(IntPtr statement);
        [DllImport("winsqlite3.dll")] static extern int sqlite3_column_count(IntPtr statement);
        [DllImport("winsqlite3.dll")] static extern int sqlite3_column_type(IntPtr statement, int column);
        [DllImport("winsqlite3.dll")] static extern IntPtr sqlite3_column_text(IntPtr statement, int column);
        [DllImport("winsqlite3.dll")] static extern int sqlite3_column_bytes(IntPtr statement, int column);
        [DllImport("winsqlite3.dll")] static extern IntPtr sqlite3_errmsg(IntPtr db);

        /// <summary>
        /// Appends the terminating zero the C API expects, since these arrays are passed as raw
        /// byte pointers.
        /// </summary>
        static byte[] Utf8(string s) => Encoding.UTF8.GetBytes(s + "\0");

        public Sqlite(string file)
        {
            // Backslashes become slashes to form a file: URI; mode=ro and immutable=1 tell SQLite
            // not to write to or lock the file.
            var uri = "file:" + System.Uri.EscapeUriString(file.Replace('\\', '/')) + "?mode=ro&immutable=1";
            // The error message is read before sqlite3_close, because closing releases the handle
            // the message belongs to.
            if (sqlite3_open_v2(Utf8(uri), out db, ReadOnly | Uri, IntPtr.Zero) != 0)
            {
                var message = Error();
                sqlite3_close(db);
                throw new InvalidDataException("IMPro 파일을 열지 못했습니다: " + message);
            }
        }

        /// <summary>
        /// Message of the last failed call on this connection, read as ANSI text.
        /// </summary>
        string Error() => Marshal.PtrToStringAnsi(sqlite3_errmsg(db));

        /// <summary>
        /// Runs one statement to completion and returns each row as a string array. A SQL NULL
        /// stays null in the array, and every other value is read as UTF-8 text.
        /// </summary>
        public List<string[]> Query(string sql)
        {
            if (sqlite3_prepare_v2(db, Utf8(sql), -1, out var statement, IntPtr.Zero) != 0)
                throw new InvalidDataException("IMPro 파일 형식이 다릅니다: " + Error());
            var rows = new List<string[]>();
            try
            {
                int step;
                while ((step = sqlite3_step(statement)) == Row)
                {
                    var row = new string[sqlite3_column_count(statement)];
                    for (var c = 0; c < row.Length; c++)
                    {
                        if (sqlite3_column_type(statement, c) == 5) continue;    // NULL
                        var ptr = sqlite3_column_text(statement, c);
                        // The byte count is taken after sqlite3_column_text, the order SQLite
                        // requires for the length to match the converted text.
                        var bytes = new byte[sqlite3_column_bytes(statement, c)];
                        if (ptr != IntPtr.Zero) Marshal.Copy(ptr, bytes, 0, bytes.Length);
                        row[c] = Encoding.UTF8.GetString(bytes);
                    }
                    rows.Add(row);
                }
                // Any result other than SQLITE_DONE after the last row is an error reported with
                // the engine's message; finalize still runs.
                if (step != Done) throw new InvalidDataException("IMPro 파일을 읽다가 멈췄습니다: " + Error());
            }
            finally
            {
                sqlite3_finalize(statement);
            }
            return rows;
        }

        /// <summary>
        /// Statements are finalized inside Query, so closing the connection is the only cleanup
        /// left.
        /// </summary>
        public void Dispose() => sqlite3_close(db);
    }

    /// <summary>
    /// Malformed or missing cells fall back through Int, Dbl and the defaults below instead of
    /// throwing; open, prepare and step failures surface as InvalidDataException.
    /// </summary>
    public static Content Read(string path)
    {
        // Work on a temporary copy of the file
        var local = Path.Combine(Path.GetTempPath(), "dorlerio-impd-" + Guid.NewGuid().ToString("N") + ".impd");
        // The connection reads this copy, and the finally block deletes it; a failed delete is
        // ignored.
        File.Copy(path, local);
        try
        {
            using var db = new Sqlite(local);
            var content = new Content { File = Path.GetFileNameWithoutExtension(path) };

            // Only the first trainee by TraineeInc is read; without a row, the name falls back to
            // the file name below.
            var person = db.Query("SELECT TraineeName, TraineeID, Gender, Preferred_Hand, Birthdate " +
                                  "FROM Trainees ORDER BY TraineeInc LIMIT 1").FirstOrDefault();
            if (person is not null)
            {
                content.Name = person[0] ?? "";
                content.TraineeId = (person[1] ?? "").Trim();
                // Codes 1 and 2 map to M/F and R/L; any other value, including NULL, leaves the
                // field empty.
                content.Gender = person[2] == "1" ? "M" : person[2] == "2" ? "F" : "";
                content.Hand = person[3] == "1" ? "R" : person[3] == "2" ? "L" : "";
                // Accepts US-style and ISO birth dates; when one parses, BirthDate is stored as
                // yyyy-MM-dd.
                if (DateTime.TryParseExact(person[4] ?? "", new[] { "MM/dd/yyyy", "M/d/yyyy", "yyyy-MM-dd" },
                                           Ci, DateTimeStyles.None, out var birth))
                {
                    content.BirthDate = birth.ToString("yyyy-MM-dd", Ci);
                    content.BirthYear = birth.Year;
                }
            }
            if (content.Name.Length == 0) content.Name = content.File;

            // Beats of each run, by date|mode|task|time
            var runs = new Dictionary<string, List<string[]>>();
            foreach (var row in db.Query(
                "SELECT Date, Time, Mode, Task, Beat, TrigTime, Direction FROM TriggerData"))
            {
                // Date, mode and task lead the key, so Beats can find every run of one date, mode
                // and task with a single prefix.
                var key = $"{row[0]}|{row[2]}|{row[3]}|{row[1]}";
                if (!runs.TryGetValue(key, out var list)) runs[key] = list = new List<string[]>();
                list.Add(row);
            }

            foreach (var row in db.Query(
                "SELECT Date, Time, Mode, Task, ExerciseID, Tempo, Repetition, SROLevel, Difficulty, " +
                "Overall_Hits, Overall_Average, AbsVar, Early_Hits, Late_Hits, Super_Count FROM SessionData"))
            {
                // Accepts 12-hour time with AM/PM or 24-hour time; a row matching neither is
                // counted as skipped.
                if (!DateTime.TryParseExact(row[0] + " " + row[1],
                        new[] { "yyyy-MM-dd hh:mm:ss tt", "yyyy-MM-dd HH:mm:ss" }, Ci, DateTimeStyles.None,
                        out var started))
                {
                    content.Skipped++;
                    continue;
                }

                var task = new Task
                {
                    Started = started,
                    Mode = Int(row[2]), TaskNo = Int(row[3]),
                    Movement = Int(row[4]), Tempo = Int(row[5]), Repetitions = Int(row[6]),
                    SobMs = Int(row[7]), DifficultyMs = Int(row[8]),
                    Hits = Int(row[9]), Average = Dbl(row[10]), Variability = Dbl(row[11]),
                    EarlyHits = Int(row[12]), LateHits = Int(row[13]), SuperCount = Int(row[14])
                };
                // Defaults for out-of-range values: tempo 0 becomes 54 BPM and SobMs 0 becomes 15.
                // With SobMs 15, a DifficultyMs of 10 becomes 100; with SobMs 150 and DifficultyMs
                // 0, it becomes 150.
                if (task.Movement < 1 || task.Movement > Movements.Names.Length) task.Movement = 1;
                if (task.Tempo < 20) task.Tempo = 54;
                if (task.SobMs < 1) task.SobMs = 15;
                if (task.DifficultyMs < task.SobMs) task.DifficultyMs = Math.Max(task.SobMs, 100);

                // started time is unique per run within a date
                task.Key = $"impro:{content.File}:{started.ToString("yyyy-MM-dd HH:mm:ss", Ci)}:{task.Mode}:{task.TaskNo}";
                task.Beats = Beats(runs, row[0], task, started);
                // A task is kept if IMPro counted hits or beats were matched.
                if (task.Hits <= 0 && (task.Beats is null || task.Beats.Count == 0)) { content.Skipped++; continue; }
                content.Tasks.Add(task);
            }

            // Chronological order also fixes the order in which Apply saves tasks.
            content.Tasks.Sort((a, b) => a.Started.CompareTo(b.Started));
            return content;
        }
        finally
        {
            try { File.Delete(local); } catch (IOException) { }
        }
    }

    /// Trigger rows keep the run's wall-clock time; SessionData's is the
    /// login time. Find the run of the same date, mode and task that
    /// starts within a few seconds of the login.
    static List<TimingHit> Beats(Dictionary<string, List<string[]>> runs, string date, Task task,
                                 DateTime started)
    {
        // gap holds the best distance so far, and a run must be strictly closer to replace it.
        // With runs 2.0 s and then 1.0 s away, the second wins; a run exactly 3.5 s away never
        // matches.
        List<string[]> best = null;
        double gap = 3.5;
        var prefix = date + "|" + task.Mode + "|" + task.TaskNo + "|";
        foreach (var pair in runs.Where(p => p.Key.StartsWith(prefix, StringComparison.Ordinal)))
        {
            // The time part of a run key is parsed only in 12-hour AM/PM form; runs stored in
            // another form are never matched.
            if (!DateTime.TryParseExact(date + " " + pair.Key.Substring(prefix.Length),
                    "yyyy-MM-dd hh:mm:ss tt", Ci, DateTimeStyles.None, out var start)) continue;
            var difference = Math.Abs((start - started).TotalSeconds);
            if (difference >= gap) continue;
            gap = difference;
            best = pair.Value;
        }
        if (best is null) return null;

        var beats = new List<TimingHit>();
        foreach (var row in best)
        {
            var beat = Int(row[4]);
            // Beat numbers are 1-based: zero or unparsable beats are dropped, and the rest shift
            // to a 0-based BeatIndex.
            if (beat < 1) continue;
            // The sign of TrigTime is discarded and Direction decides it: 12.5 with E gives +12.5,
            // with any other value −12.5.
            var value = Math.Abs(Dbl(row[5]));
            beats.Add(new TimingHit
            {
                BeatIndex = beat - 1,
                ErrorMs = row[6] == "E" ? value : -value,
                SobMs = task.SobMs,
                DifficultyMs = task.DifficultyMs
            });
        }
        return beats;
    }

    /// <summary>
    /// Parses as double and then rounds, so 12.6 gives 13 and 2.5 gives 2 under banker's rounding;
    /// null or text gives 0.
    /// </summary>
    static int Int(string s) =>
        double.TryParse(s, NumberStyles.Float, Ci, out var v) ? (int)Math.Round(v) : 0;
    static double Dbl(string s) =>
        double.TryParse(s, NumberStyles.Float, Ci, out var v) ? v : 0;

    /// Saves every task of the file that was not imported before and
    /// returns how many were added.
    public static int Apply(Store store, TraineeProfile trainee, Content content)
    {
        // Sources of results already saved for this trainee; tasks whose Key is among them are
        // skipped.
        var known = new HashSet<string>(store.Results(trainee.Id).Select(r => r.Source ?? ""));
        // Distinct non-LTA dates number the visits, and distinct LTA dates number the assessment
        // stages, both in ascending date order.
        var dates = content.Tasks.Where(t => t.Mode != 2).Select(t => t.Started.Date).Distinct().OrderBy(d => d).ToList();
        var assessments = content.Tasks.Where(t => t.Mode == 2).Select(t => t.Started.Date).Distinct().OrderBy(d => d).ToList();
        var plan = "IMPro " + content.File;
        var added = 0;
        foreach (var task in content.Tasks)
        {
            if (known.Contains(task.Key)) continue;

            // A Repetitions of 0 or less is raised to 1, and FeedbackSound is on only for ST2
            // (Mode 1, TaskNo 2).
            var settings = new SessionSettings
            {
                TempoBpm = task.Tempo, Repetitions = Math.Max(1, task.Repetitions),
                CountIn = 0, SobMs = task.SobMs, DifficultyMs = task.DifficultyMs,
                FeedbackSound = task.Mode == 1 && task.TaskNo == 2
            };
            // Matched beats are rescored; otherwise a result is built from IMPro's summary counts.
            var result = task.Beats is { Count: > 0 } ? FromBeats(task, settings) : FromSummary(task, settings);
            store.SaveImported(trainee, task.Movement, result, task.Started, task.Key, s =>
            {
                s.Kind = task.Kind;
                if (task.Mode == 2)
                {
                    // With LTA dates d1, d2 and d3, a task on d1 gets stage Pre and one on d3 gets
                    // Mid2; all tasks of one date share an AssessmentId.
                    var n = assessments.IndexOf(task.Started.Date);
                    s.AssessmentId = "impro-" + content.File + "-" + task.Started.ToString("yyyyMMdd", Ci);
                    s.Stage = n == 0 ? "Pre" : "Mid" + n;
                    // TaskNo is clamped to the range 1–14.
                    s.Step = Math.Max(1, Math.Min(14, task.TaskNo));
                    s.PlanName = plan;
                }
                else if (task.Mode is 1 or 3)
                {
                    s.PlanName = plan;
                    // Short Test and training dates are counted together, so a task on the second
                    // distinct date is visit 2.
                    s.Visit = dates.IndexOf(task.Started.Date) + 1;
                }
                if (task.Beats is not { Count: > 0 })
                {
                    // Summary only: IMPro already did the statistics
                    s.Hits = task.Hits;
                    s.MeanMs = task.Hits > 0 ? task.Average : null;
                    s.SobHits = task.SuperCount;
                    s.Sd = task.Variability > 0 ? task.Variability : null;
                    s.EarlyHits = task.EarlyHits;
                    s.LateHits = task.LateHits;
                    // For example, 3 early and 1 late hits give 25 percent; with no early or late
                    // hits it stays null.
                    s.LatePercent = task.EarlyHits + task.LateHits > 0
                        ? 100.0 * task.LateHits / (task.EarlyHits + task.LateHits) : null;
                }
            });
            // Counts only tasks handed to SaveImported, not those skipped by key.
            added++;
        }
        return added;
    }

    /// Recompute the whole session with Dorlerio's scorer from the raw beats.
    static SessionResult FromBeats(Task task, SessionSettings settings)
    {
        // Repetitions 30 with a highest BeatIndex of 34 gives 35 beats, so late beats still fit
        // the board. The settings object is updated to match and returned inside the result.
        var total = Math.Max(settings.Repetitions, task.Beats.Max(h => h.BeatIndex) + 1);
        settings.Repetitions = total;
        var board = new ScoreBoard(settings, total);
        foreach (var hit in task.Beats) board.Accept(hit);
        return new SessionResult
        {
            Settings = settings, Completed = true, StopReason = "",
            EvaluatedBeats = total, Hits = board.Hits.ToList(), Stats = board.Snapshot(total)
        };
    }

    /// <summary>
    /// Without beats there are no per-hit records: the stats carry only IMPro's hits, SobHits and
    /// average, and the average stays null when there were no hits.
    /// </summary>
    static SessionResult FromSummary(Task task, SessionSettings settings) => new()
    {
        Settings = settings, Completed = true, StopReason = "", EvaluatedBeats = settings.Repetitions,
        Stats = new TimingStats
        {
            Beats = settings.Repetitions, Hits = task.Hits,
            SobHits = task.SuperCount,
            MeanAbsoluteMs = task.Hits > 0 ? task.Average : null
        }
    };

    /// Which profile the file should be imported into: with merge, the
    /// profile that already carries this file's ID and name; otherwise a
    /// new profile, adding -2, -3, … to the ID when it is already taken.
    public static TraineeProfile Target(Store store, Content content, bool merge)
    {
        var all = store.Trainees();
        var existing = Existing(all, content);
        // With merge and a matching profile, the existing profile is reused and nothing is saved.
        if (merge && existing is not null) return existing;

        var id = content.TraineeId;
        // IDs are compared case-insensitively: if A12 and A12-2 are taken, the new ID is A12-3. An
        // empty ID stays empty and skips the loop.
        for (var n = 2; id.Length > 0 && all.Any(t => string.Equals(t.ExternalId, id,
                                                                   StringComparison.OrdinalIgnoreCase)); n++)
            id = content.TraineeId + "-" + n;

        var profile = new TraineeProfile
        {
            Name = content.Name, ExternalId = id, Gender = content.Gender,
            Hand = content.Hand, BirthDate = content.BirthDate, BirthYear = content.BirthYear,
            Notes = "IMPro에서 가져옴 (" + content.File + ".impd)"
        };
        // The new profile is saved at once, before any task is applied to it.
        store.Save(profile);
        return profile;
    }

    /// A profile already carrying this file's ID and name: importing the
    /// same file twice must not create a second copy of the patient. The
    /// name comparison keeps a reused ID (assigned to someone else) apart.
    public static TraineeProfile Existing(List<TraineeProfile> all, Content content) =>
        content.TraineeId.Length == 0 ? null
            : all.FirstOrDefault(t => string.Equals(t.ExternalId, content.TraineeId,
                                                    StringComparison.OrdinalIgnoreCase)
                                   && string.Equals(t.Name.Trim(), content.Name.Trim(),
                                                    StringComparison.OrdinalIgnoreCase));
}
