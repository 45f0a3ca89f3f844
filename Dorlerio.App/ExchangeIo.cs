/*
 * Writes and reads the single-row DorlerioExchange table in an SQLite file. Write builds two
 * documents. The payload holds one person and their records, with settings, input events and
 * summaries. The links document ties those records to native Trainees, SessionData and TriggerData
 * rows. Write starts from an existing version-2 payload, so entries it does not touch survive, and
 * it stores both documents as canonical text. Read parses the row back and recomputes both digests
 * with the same hash tags. Text pulls a plain value out of a fields map made by Fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Dorlerio.Core;

namespace Dorlerio.App {
    // ---------------------------------------------------------------- .rntx 교환
    // DorlerioExchange 표에 사람·기록·설정·입력을 담은 교환 페이로드와 원문 행 연결을
    // 적고, 다시 읽어 내부 해시를 확인한다.
    internal static class ExchangeIo {
        /// <summary>
        /// Used in the producer block, as the extension key under every person and record, and as
        /// the prefix of the name hashed by Uuid when the archive has no mapped identifier.
        /// </summary>
        public const string AppId = "gallebex-dorlerio";
        /// <summary>
        /// Used only when the table is absent; a present table with the version 2 layout is emptied
        /// and refilled instead.
        /// </summary>
        public const string TableSql = "CREATE TABLE DorlerioExchange(\n  version INTEGER NOT NULL,\n  standard_digest TEXT NOT NULL,\n  payload TEXT NOT NULL,\n  data_digest TEXT NOT NULL,\n  native_links TEXT NOT NULL\n)";

        private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;
        private static readonly Guid Namespace =
            new Guid("6f3b2c64-5a1e-4c8e-9d1a-2b7c0e4f9a11");

        /// <summary>
        /// T, I, N and R build typed cells through DorlerioExchange.Cell. A null string becomes the
        /// same cell as N, so callers can pass nullable text straight in.
        /// </summary>
        private static object[] T(string s) { return s == null ? DorlerioExchange.Cell("n", (string)null) : DorlerioExchange.Cell("t", s); }
        private static object[] I(long v) { return DorlerioExchange.Cell("i", v.ToString(Ci)); }
        private static object[] N() { return DorlerioExchange.Cell("n", (string)null); }
        // 실수는 비트 그대로 16진수로 적는다 — 되돌릴 때 오차가 없다.
        private static object[] R(double v) { return DorlerioExchange.Cell("r", ((ulong)BitConverter.DoubleToInt64Bits(v)).ToString("x16")); }

        // 버전 5 이름 기반 UUID — 이름이 같으면 식별자가 늘 같다.
        public static string Uuid(string name) {
            // RFC 4122 hashes the namespace in big-endian byte order. Guid.ToByteArray stores the
            // first three fields little-endian, so these three reversals restore network order
            // before hashing.
            var net = Namespace.ToByteArray();
            Array.Reverse(net, 0, 4);
            Array.Reverse(net, 4, 2);
            Array.Reverse(net, 6, 2);
            byte[] d;
            using (var sha = System.Security.Cryptography.SHA1.Create())
                d = sha.ComputeHash(net.Concat(Encoding.UTF8.GetBytes(name)).ToArray());
            // SHA-1 gives 20 bytes and only the first 16 form the UUID. The high nibble of byte 6
            // becomes 5 (the version), and the top two bits of byte 8 become 10 (the RFC variant).
            var b = d.Take(16).ToArray();
            b[6] = (byte)((b[6] & 0x0F) | 0x50);
            b[8] = (byte)((b[8] & 0x3F) | 0x80);
            // The 32 lowercase hex digits are split 8-4-4-4-12. The result is the usual text form,
            // and the same name always gives the same string.
            var h = BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
            return h.Substring(0, 8) + "-" + h.Substring(8, 4) + "-" + h.Substring(12, 4)
                 + "-" + h.Substring(16, 4) + "-" + h.Substring(20);
        }

        /// <summary>
        /// Takes alternating key/value arguments. A trailing key without a value is ignored, and a
        /// repeated key keeps its last value.
        /// </summary>
        private static Dictionary<string, object> Obj(params object[] pairs) {
            var d = new Dictionary<string, object>();
            for (var i = 0; i + 1 < pairs.Length; i += 2) d[(string)pairs[i]] = pairs[i + 1];
            return d;
        }

        /// <summary>
        /// Returns the nested dictionary under key, creating it when the entry is missing. If the
        /// entry holds something that is not a dictionary, it is replaced with an empty one.
        /// </summary>
        private static Dictionary<string, object> Child(Dictionary<string, object> parent, string key) {
            object v;
            var d = parent.TryGetValue(key, out v) ? v as Dictionary<string, object> : null;
            if (d == null) parent[key] = d = new Dictionary<string, object>();
            return d;
        }

        /// <summary>
        /// Compares cells by their canonical encoding rather than by reference, so two separately
        /// built arrays with the same content count as equal.
        /// </summary>
        private static bool SameCell(object a, object b) {
            return Convert.ToBase64String(DorlerioExchange.Canonical(a))
                == Convert.ToBase64String(DorlerioExchange.Canonical(b));
        }

        // 칸 하나: 이전 값(base), 새 값(value), 의도(unchanged/clear/set).
        // 이전 값이 없으면 새 값을 base 로 둔다.
        private static Dictionary<string, object> Field(Dictionary<string, object> before, object[] value) {
            // With no earlier "value", base equals the new value, so intent comes out "unchanged".
            var b = value;
            object v;
            if (before != null && before.TryGetValue("value", out v) && v is object[]) b = (object[])v;
            // For example, an earlier value of text "a" and a new value of text "b" gives "set". A
            // one-element cell, or a text cell holding the empty string, gives "clear" when it
            // differs from base.
            var intent = SameCell(b, value) ? "unchanged"
                : value.Length == 1 || (value.Length == 2 && "".Equals(value[1])) ? "clear" : "set";
            return Obj("base", b, "value", value, "intent", intent);
        }

        // 이전 fields 의 칸은 보전하고, 이번에 다룬 칸만 바꾼다.
        private static Dictionary<string, object> Fields(Dictionary<string, object> previous, params object[] pairs) {
            // A shallow copy of the earlier map. Keys not named in pairs keep their old entries
            // untouched, and each named key is rebuilt from its own earlier entry.
            var f = previous != null ? new Dictionary<string, object>(previous)
                : new Dictionary<string, object>();
            for (var i = 0; i + 1 < pairs.Length; i += 2) {
                var key = (string)pairs[i];
                object v;
                f[key] = Field(previous != null && previous.TryGetValue(key, out v)
                    ? v as Dictionary<string, object> : null, (object[])pairs[i + 1]);
            }
            return f;
        }

        // 남의 행을 가리킬 때는 줄 번호 대신 행 고유 번호로 적는다.
        private static Dictionary<string, object> RowLink(Sqlite db, string table, long rowid) {
            // Identifiers are double-quoted with embedded quotes doubled, so odd table and column
            // names still form valid SQL.
            var q = "\"" + table.Replace("\"", "\"\"") + "\"";
            // table_xinfo also lists hidden columns, so the stored base row covers every column
            // the table has.
            var names = db.Rows("PRAGMA table_xinfo(" + q + ")").Select(c => Sqlite.Value.AsText(c, "name")).ToList();
            var found = db.Rows("SELECT " + string.Join(", ", names.Select(n => "\"" + n.Replace("\"", "\"\"") + "\"")) + " FROM " + q + " WHERE rowid = " + rowid.ToString(Ci));
            // Returns null when no row, or more than one row, matches the rowid; callers skip or
            // keep null links.
            if (found.Count != 1) return null;
            var row = new Dictionary<string, object>();
            foreach (var n in names) row[n] = DorlerioExchange.Cell(found[0][n]);
            // The digest covers the table name and every cell value, so any later change to that
            // native row yields a different digest.
            return Obj("table", table, "locator", Obj("kind", "rowid", "value", I(rowid)), "base", row, "digest", DorlerioExchange.Hash("dorlerio.sqlite.row/2", Obj("table", table, "values", row)));
        }

        /// <summary>
        /// One record to export: its summary, optional run-time settings, optional native rows it
        /// corresponds to, and its timing hits.
        /// </summary>
        public sealed class Task {
            public ResultSummary Summary;
            public SessionSettings Settings;          // 실행 당시 값; 없으면 요약의 것을 쓴다
            public Written Native;                    // 올린 원문 행이면 적어 둔다
            public bool FromImpro;                    // 가져온 기록
            public List<TimingHit> Hits = new List<TimingHit>();
            public string Device = "";
        }

        public sealed class Written {
            public long Session;          // SessionData.rowid
            public List<long> Triggers = new List<long>();
        }

        // DorlerioExchange 표를 2판으로 새로 쓴다. 다른 판이 있으면 손대지 않고 까닭을 돌려준다.
        public static string Write(Sqlite db, TraineeProfile trainee, ImproArchive archive,
            List<Task> tasks, string snapshotSha256, List<Dictionary<string, object>> normalizations) {
            var js = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
            Dictionary<string, object> existing = null;
            // Any existing table must hold exactly one version-2 row that has native_links.
            // Otherwise the method returns a message and changes nothing in the file.
            var hadTable = db.Rows("SELECT name FROM sqlite_master WHERE type = 'table' AND name = 'DorlerioExchange'").Count > 0;
            if (hadTable) {
                Sqlite.Value.AsText(db.Rows("SELECT sql FROM sqlite_master WHERE type = 'table' AND name = 'DorlerioExchange'")[0], "sql");
                var rows = db.Rows("SELECT * FROM DorlerioExchange");
                if (rows.Count != 1 || Sqlite.Value.AsText(rows[0], "version") != "2" || !rows[0].ContainsKey("native_links"))
                    return "이 파일의 DorlerioExchange는 " + (rows.Count == 1 ? Sqlite.Value.AsText(rows[0], "version") : "?") + "판이라 그대로 두었습니다(2판으로 덮어쓰지 않음).";
                // The earlier payload is parsed so that its identifiers, people, records and
                // unknown top-level keys carry over.
                existing = js.DeserializeObject(Sqlite.Value.AsText(rows[0], "payload")) as Dictionary<string, object>;
            }
            // Both digests are taken here, before the exchange table is emptied or created below,
            // and are stored beside the payload for Read to compare later.
            var baseStandard = DorlerioExchange.StandardDigest(db);
            var baseData = DorlerioExchange.DataDigest(db);

            var ids = archive != null && archive.ExchangeIds != null ? archive.ExchangeIds : new Dictionary<string, string>();
            // Prefers the archive's recorded exchange identifier for a local key. Otherwise it
            // derives a stable UUID from AppId and the key, so repeated writes reuse the same
            // identifiers.
            Func<string, string> idOf = local => { string bag; return ids.TryGetValue(local, out bag) ? bag : Uuid(AppId + "|" + local); };

            var payload = existing != null ? new Dictionary<string, object>(existing) : new Dictionary<string, object>();
            // The document keeps its first identifier across writes. Each write gets a fresh
            // random revision whose only parent is the previous revision, or no parent on the
            // first write.
            var documentId = payload.ContainsKey("document_id") ? (string)payload["document_id"] : idOf("document|" + trainee.Id);
            var parent = payload.ContainsKey("revision_id") ? (string)payload["revision_id"] : null;
            payload["format"] = "dorlerio.exchange"; payload["schema"] = "2.0";
            payload["required_features"] = new object[] { "core-fields", "native-links", "preserve-unknown" };
            payload["document_id"] = documentId; payload["revision_id"] = Guid.NewGuid().ToString();
            payload["parents"] = parent == null ? new object[0] : new object[] { parent };
            payload["producer"] = Obj("app_id", AppId, "app_version", "1.11.0");
            // The old integrity block is dropped so it is not hashed into the new payload digest.
            payload.Remove("integrity");

            // 사람
            var personId = idOf("person|" + trainee.Id);
            var people = Child(payload, "people");
            // Works on a copy of the stored person, so entries other than fields and this app's
            // extension are preserved.
            var p = people.ContainsKey(personId) ? new Dictionary<string, object>((Dictionary<string, object>)people[personId]) : new Dictionary<string, object>();
            object bag;
            p["fields"] = Fields(p.TryGetValue("fields", out bag) ? bag as Dictionary<string, object> : null, "display_name", T(trainee.Name),
                "dorlerio_training_id", T(trainee.ExternalId),
                "birth_date", string.IsNullOrEmpty(trainee.BirthDate) ? (object)N() : T(trainee.BirthDate),
                "gender", trainee.Gender == "F" ? T("female") : trainee.Gender == "M" ? T("male") : (object)N(),
                "preferred_hand", trainee.Hand == "R" ? T("right") : trainee.Hand == "L" ? T("left") : (object)N(),
                "person_notes", T(trainee.Notes ?? ""));
            Child(p, "extensions")[AppId] = Obj("local_id", trainee.Id);
            people[personId] = p;

            // 기록·측정
            var records = Child(payload, "records");
            var taskLinks = new Dictionary<string, object>();
            foreach (var task in tasks) {
                var s = task.Summary;
                // The record identifier depends on the trainee and the summary's file, so
                // rewriting the same file updates the same record.
                var recordId = idOf("record|" + trainee.Id + "|" + s.File);
                var old = records.ContainsKey(recordId) ? (Dictionary<string, object>)records[recordId] : null;
                var r = records.ContainsKey(recordId) ? new Dictionary<string, object>((Dictionary<string, object>)records[recordId]) : new Dictionary<string, object>();
                r["person_id"] = personId;
                // ST1 and ST2 map to SF, LTA to LFA, RT and Daily to RT; any other kind becomes
                // native-unknown.
                var kind = s.Kind == "ST1" || s.Kind == "ST2" ? "SF"
                         : s.Kind == "LTA" ? "LFA"
                         : s.Kind == "RT" || s.Kind == "Daily" ? "RT" : "native-unknown";
                DateTime when;
                // The start time is parsed when present, otherwise the end time. If parsing fails,
                // the local date and time fields become empty cells.
                var stamped = DateTime.TryParse(s.StartedLocal.Length > 0 ? s.StartedLocal : s.EndedLocal, Ci, DateTimeStyles.None, out when);
                // 이전 칸은 그대로 두고, 이번에 다룬 열만 건드린다.
                r["fields"] = Fields(r.TryGetValue("fields", out bag) ? bag as Dictionary<string, object> : null,
                    "task_type", T(kind), "activity_name", T(Movements.Name(s.MovementId)),
                    "started_utc", N(), "ended_utc", N(), "utc_offset_minutes", N(),
                    "native_local_date", stamped ? T(when.ToString("yyyy-MM-dd", Ci)) : N(),
                    "native_local_time", stamped ? T(when.ToString("hh:mm:ss tt", Ci)) : N(),
                    "status", T(s.Skipped ? "skipped" : s.Completed ? "completed" : "stopped"),
                    "notes", T(s.Note ?? ""), "stop_reason", string.IsNullOrEmpty(s.StopReason) ? (object)N() : T(s.StopReason),
                    "evaluated_beats", I(s.Evaluated),
                    "assessment_group_id", s.Kind == "LTA" && s.AssessmentId.Length > 0 ? (object)T(s.AssessmentId) : N(),
                    "assessment_stage", s.Kind == "LTA" && s.Stage.Length > 0 ? (object)T(s.Stage) : N(),
                    "assessment_step", s.Kind == "LTA" ? (object)I(s.Step) : N());
                // Here bag still holds the record's earlier fields map taken on the previous
                // statement, or null when the record is new.
                var sameCells = (s.Source ?? "").StartsWith("rntx:", StringComparison.Ordinal) && bag != null;
                var oldFields = bag as Dictionary<string, object>;
                if (sameCells && oldFields != null) {
                    // .rntx 에서 온 기록은 이 칸들을 원래 값 그대로 되살린다.
                    var prov = (Dictionary<string, object>)r["fields"];
                    foreach (var c in new string[] { "activity_name", "native_local_date", "native_local_time",
                        "evaluated_beats", "started_utc", "ended_utc", "utc_offset_minutes" })
                        if (oldFields.TryGetValue(c, out bag)) prov[c] = bag; else prov.Remove(c);
                }
                // Without run-time settings, only tempo, repetitions and SobMs come from the
                // summary; every other setting keeps SessionSettings' defaults.
                var settings = task.Settings ?? new SessionSettings { TempoBpm = s.TempoBpm, Repetitions = s.Repetitions, SobMs = s.SobMs };
                r["settings"] = Fields(r.TryGetValue("settings", out bag) ? bag as Dictionary<string, object> : null,
                    "tempo_bpm", I(settings.TempoBpm), "repetitions", I(settings.Repetitions), "count_in", I(settings.CountIn),
                    "difficulty_ms", I(settings.DifficultyMs), "sro_ms", I(settings.SobMs),
                    "auto_difficulty_enabled", I(settings.AutoDifficulty ? 1 : 0),
                    "auto_difficulty_level", I(settings.AutoDifficultyLevel), "guide_sounds", I(settings.FeedbackSound ? 1 : 0),
                    "burst_threshold", I(settings.BoostEvery));
                var vol = new Dictionary<string, object>();
                // Volume slots are matched by position: 0 master, 1 beat, 2 bb, 3 ob, 4 sob.
                // Missing slots and null entries are left out of the map.
                foreach (var pair in new[] { "master", "beat", "bb", "ob", "sob" }.Select((n, i) => new { i, n }))
                    if (settings.Volumes != null && pair.i < settings.Volumes.Length && settings.Volumes[pair.i].HasValue)
                        vol[pair.n] = Obj("value", I(settings.Volumes[pair.i].Value), "unit", "device-raw-0-127", "source", "dorlerio-setting");
                ((Dictionary<string, object>)r["settings"])["volumes"] = vol;
                // For a record from .rntx that already has a source or device, the stored one is
                // kept. Otherwise the source is imported, physical for devices beginning "BB " or
                // "IH ", or unknown.
                if (!sameCells || !r.ContainsKey("source")) r["source"] = task.FromImpro ? "imported"
                    : (task.Device.StartsWith("BB ", StringComparison.Ordinal) || task.Device.StartsWith("IH ", StringComparison.Ordinal) ? "physical" : "unknown");
                if (!sameCells || !r.ContainsKey("device")) r["device"] = task.Device.Length > 0 && !sameCells ? Obj("name", T(task.Device)) : new Dictionary<string, object>();
                if (!r.ContainsKey("context")) r["context"] = new Dictionary<string, object>();
                r["native_projection"] = task.Native != null ? "native" : "extension-only";

                var events = new Dictionary<string, object>();
                var order = new List<object>();
                var links = new Dictionary<string, object>();
                var linkOrder = new List<object>();
                // One event identifier per index up to the larger of the hit count (zero for
                // imported records) and the native trigger count. With 3 hits and 5 triggers,
                // indices 0 to 4 get identifiers, events exist for 0 to 2, and links for every
                // trigger row found.
                var nEvents = Math.Max(task.FromImpro ? 0 : task.Hits.Count, task.Native != null ? task.Native.Triggers.Count : 0);
                for (var i = 0; i < nEvents; i++) {
                    var eventId = idOf("input|" + trainee.Id + "|" + s.File + "|" + i.ToString(Ci));
                    if (!task.FromImpro && i < task.Hits.Count) {
                        var h = task.Hits[i];
                        events[eventId] = Obj("beat_index", I(h.BeatIndex),
                            "error_ms", R(h.ErrorMs), "direction", h.ErrorMs > 0d ? (object)"early" : "late",
                            "difficulty_ms", I(h.DifficultyMs > 0 ? h.DifficultyMs : settings.DifficultyMs),
                            "sro_ms", I(h.SobMs > 0 ? h.SobMs : settings.SobMs), "extensions", new Dictionary<string, object>());
                        order.Add(eventId);
                    }
                    if (task.Native != null && i < task.Native.Triggers.Count) {
                        var link = RowLink(db, "TriggerData", task.Native.Triggers[i]);
                        if (link != null) { links[eventId] = link; linkOrder.Add(eventId); }
                    }
                }
                r["events"] = events; r["event_order"] = order;
                var sums = r.ContainsKey("summaries") ? new Dictionary<string, object>((Dictionary<string, object>)r["summaries"]) : new Dictionary<string, object>();
                // Imported records get no new dorlerio summary, but summaries already stored under
                // other keys are kept.
                if (!task.FromImpro) sums["dorlerio"] = Obj("policy", "gallebex-dorlerio.scoreboard/1", "hits", I(s.Hits), "sob", I(s.SobHits), "btb", I(s.Btb), "boost", I(s.Boost), "mean_ms", s.MeanMs.HasValue ? R(s.MeanMs.Value) : N(), "inputs", order.ToArray());
                r["summaries"] = sums;
                // 가져온 기록과 .rntx 에서 온 기록은 이전 입력·요약·출처·장치를 그대로 보전한다.
                if (old != null && (task.FromImpro || (s.Source ?? "").StartsWith("rntx:", StringComparison.Ordinal)))
                    foreach (var key in new[] { "events", "event_order", "summaries", "source", "device" })
                        if (old.TryGetValue(key, out bag)) r[key] = bag;
                Child(r, "extensions")[AppId] = Obj("local_id", s.File, "kind", s.Kind, "source_key", s.Source ?? "");
                records[recordId] = r;
                // This per-record entry goes into the links document, not the payload. Its session
                // link is null when there are no native rows.
                taskLinks[recordId] = Obj("person_id", personId, "projection", task.Native != null ? "native" : "extension-only",
                    "association", task.Native == null ? "not-applicable" : task.FromImpro ? "imported-row" : "written-by-gallebex-dorlerio",
                    "session", task.Native != null ? RowLink(db, "SessionData", task.Native.Session) : null,
                    "triggers", links, "trigger_order", linkOrder.ToArray());
            }
            if (!payload.ContainsKey("plans")) payload["plans"] = new Dictionary<string, object>();

            // 원본·정규화·확장 상자
            var sources = Child(payload, "sources");
            if (archive != null) sources["gallebex-dorlerio.original"] = Obj("kind", "native-impro", "original_name", archive.SourceFile ?? "", "snapshot_sha256", snapshotSha256 ?? "");
            // Normalizations are replaced on every write, not merged with earlier ones.
            payload["normalizations"] = normalizations.Cast<object>().ToArray();
            if (!payload.ContainsKey("extensions")) payload["extensions"] = new Dictionary<string, object>();

            // 원문 행 연결: 사람·기록·입력이 가리키는 원문 행과, 어느 기록에도 묶이지 않은 입력 행.
            var traineeRowid = archive != null && archive.TraineeRow() != null ? (long)Sqlite.Value.Decode(archive.TraineeRow()[Sqlite.Value.RowId]) : 1L;
            var traineeLink = RowLink(db, "Trainees", traineeRowid) ?? RowLink(db, "Trainees", 1L);
            // Every TriggerData row not claimed by some task is listed as an orphan with its own
            // row link.
            var linkedTriggers = new HashSet<long>(tasks.Where(t => t.Native != null).SelectMany(t => t.Native.Triggers));
            var linksDoc = Obj("format", "dorlerio.native-links", "schema", "2.0", "document_id", documentId,
                "people", Obj(personId, Obj("native_file_id", traineeLink != null ? ((Dictionary<string, object>)traineeLink["base"])["FileID"] : (object)N(), "row", traineeLink)),
                "records", taskLinks,
                "orphan_triggers", db.Rows("SELECT rowid AS r FROM TriggerData").Select(x => (long)Sqlite.Value.Decode(x["r"])).Where(r => !linkedTriggers.Contains(r)).Select(r => (object)RowLink(db, "TriggerData", r)).ToArray());

            // The payload digest covers every key except integrity. Read strips the same key
            // before rehashing, so the two computations line up.
            payload["integrity"] = Obj("algorithm", "dorlerio-c14n-2-sha256",
                "payload_digest", DorlerioExchange.Hash("dorlerio.payload/2", payload.Where(kv => kv.Key != "integrity").ToDictionary(kv => kv.Key, kv => kv.Value)),
                "native_links_digest", DorlerioExchange.Hash("dorlerio.native-links/2", linksDoc));

            // An existing table is emptied rather than dropped, keeping its schema. A missing
            // table is created from TableSql.
            if (hadTable) db.Execute("DELETE FROM DorlerioExchange"); else db.Execute(TableSql);
            // Both documents are stored as their canonical UTF-8 text, the same encoding the
            // hashes were taken over. A null return means success.
            using (var ins = db.Statement("INSERT INTO DorlerioExchange (version, standard_digest, payload, data_digest, native_links) VALUES (?, ?, ?, ?, ?)"))
                ins.Run(2L, baseStandard, Encoding.UTF8.GetString(DorlerioExchange.Canonical(payload)), baseData, Encoding.UTF8.GetString(DorlerioExchange.Canonical(linksDoc)));
            return null;
        }

        // DorlerioExchange 가 든 파일을 읽는다.
        public sealed class Found {
            public string Problem = "";
            public long Version;
            public Dictionary<string, object> Payload;
            public Dictionary<string, object> Links;
            public bool PayloadOk, LinksOk, StandardSame, DataSame;
        }

        public static Found Read(Sqlite db) {
            // Returns null only when the table is absent. Every other failure returns a Found with
            // Problem set.
            if (db.Rows("SELECT name FROM sqlite_master WHERE type = 'table' AND name = 'DorlerioExchange'").Count == 0) return null;
            var rows = db.Rows("SELECT * FROM DorlerioExchange");
            var found = new Found();
            if (rows.Count != 1) { found.Problem = "DorlerioExchange 행이 " + rows.Count + "개"; return found; }
            // A version that does not parse leaves ver at 0, which is then reported as a non-2
            // version.
            long ver; long.TryParse(Sqlite.Value.AsText(rows[0], "version"), NumberStyles.Integer, Ci, out ver);
            found.Version = ver;
            if (ver != 2 || !rows[0].ContainsKey("native_links")) { found.Problem = ver + "판(2판 아님): 원문 그대로 보존"; return found; }
            var js = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
            try {
                found.Payload = js.DeserializeObject(Sqlite.Value.AsText(rows[0], "payload")) as Dictionary<string, object>;
                found.Links = js.DeserializeObject(Sqlite.Value.AsText(rows[0], "native_links")) as Dictionary<string, object>;
            } catch (Exception e) { found.Problem = "JSON을 읽지 못함: " + e.Message; return found; }
            if (found.Payload == null || found.Links == null) { found.Problem = "payload/native_links가 객체가 아님"; return found; }
            object bag;
            var integ = found.Payload.TryGetValue("integrity", out bag) ? bag as Dictionary<string, object> : null;
            if (integ != null) {
                // Recomputes the digest exactly as Write does, over the payload without its
                // integrity entry.
                found.PayloadOk = integ["payload_digest"] as string == DorlerioExchange.Hash("dorlerio.payload/2",
                    found.Payload.Where(kv => kv.Key != "integrity").ToDictionary(kv => kv.Key, kv => kv.Value));
                found.LinksOk = integ["native_links_digest"] as string == DorlerioExchange.Hash("dorlerio.native-links/2", found.Links);
            }
            // These compare the digests stored at write time with the file's current state. They
            // are reported separately and do not set Problem.
            found.StandardSame = Sqlite.Value.AsText(rows[0], "standard_digest") == DorlerioExchange.StandardDigest(db);
            found.DataSame = Sqlite.Value.AsText(rows[0], "data_digest") == DorlerioExchange.DataDigest(db);
            // A payload with no integrity block leaves both flags false, so it is reported as a
            // hash mismatch too.
            if (!found.PayloadOk || !found.LinksOk) found.Problem = "내부 해시 불일치: 확장을 적용하지 않고 원문만 보존";
            return found;
        }

        /// <summary>
        /// Returns the second element of the field's current value cell. It returns null when the
        /// field, its value, or a two-element cell is missing.
        /// </summary>
        public static string Text(Dictionary<string, object> fields, string key) {
            object bag;
            var cell = fields != null && fields.TryGetValue(key, out bag) ? bag as Dictionary<string, object> : null;
            var pair = cell != null && cell.TryGetValue("value", out bag) ? bag as object[] : null;
            if (pair == null || pair.Length != 2) return null;
            return Convert.ToString(pair[1], Ci);
        }
    }
}
