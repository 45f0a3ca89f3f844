/*
 * Tests the IMPro import and its SQLite helpers against small files built in a temporary folder.
 * Impd writes a database with trainee, session and trigger tables. The import test reads that
 * file, picks or creates a trainee in a Store, applies the tasks and checks what was saved, then
 * imports the same file again to check that nothing is added twice. The other tests cover a path
 * containing '#', the data digest, and a file with no Trainees table.
 */
using System;
using System.IO;
using System.Linq;
using Dorlerio.App;
using Xunit;

namespace Dorlerio.Tests
{
    public class ImportTests : IDisposable
    {
        /// <summary>
        /// Each instance gets its own GUID folder, and xUnit builds a new instance for every test,
        /// so each test starts with an empty folder.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "dorlerio-import-" + Guid.NewGuid().ToString("N"));

        public ImportTests() { Directory.CreateDirectory(folder); }
        /// <summary>
        /// An IOException is swallowed, so a file that is still held open does not make cleanup
        /// fail the test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(folder, true); } catch (IOException) { } }

        // A small IMPro file, written with the App's own Sqlite class in the tables ImproImport reads.
        string Impd(bool withTrainees)
        {
            // The import test expects the plan name "IMPro Clinic A", which matches this file
            // name.
            string file = Path.Combine(folder, "Clinic A.impd");
            using (var db = Sqlite.CreateNew(file))
            {
                if (withTrainees)
                {
                    db.Execute("CREATE TABLE Trainees(TraineeInc INTEGER, TraineeName TEXT, TraineeID TEXT, Gender INTEGER, Preferred_Hand INTEGER, Birthdate TEXT)");
                    // The padded ID and the month-first birth date test normalisation: the import
                    // test expects "P01" and "1990-03-15", gender 1 read as "M" and hand 2 read as
                    // "L".
                    db.Statement("INSERT INTO Trainees VALUES (?, ?, ?, ?, ?, ?)").Run(1, "Kim Test", " P01 ", 1, 2, "03/15/1990");
                }
                db.Execute("CREATE TABLE SessionData(Date TEXT, Time TEXT, Mode INTEGER, Task INTEGER, ExerciseID INTEGER, Tempo INTEGER, Repetition INTEGER, SROLevel INTEGER, Difficulty INTEGER, Overall_Hits INTEGER, Overall_Average REAL, AbsVar REAL, Early_Hits INTEGER, Late_Hits INTEGER, Super_Count INTEGER)");
                db.Execute("CREATE TABLE TriggerData(Date TEXT, Time TEXT, Mode INTEGER, Task INTEGER, Beat INTEGER, TrigTime REAL, Direction TEXT)");
                var session = db.Statement("INSERT INTO SessionData VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)");
                // The four trigger times 5, 10, 50 and 150 average to 215 / 4 = 53.75, the same
                // value as Overall_Average in this row.
                session.Run("2026-03-02", "10:00:00 AM", 3, 1, 2, 54, 4, 15, 100, 4, 53.75, 0.0, 2, 2, 2);
                // This row has no trigger rows, so its result comes from the summary columns
                // alone: 5 late hits out of 20 gives LatePercent 5 / 20 × 100 = 25.
                session.Run("2026-03-03", "09:00:00", 1, 2, 1, 54, 20, 15, 100, 20, 30.5, 12.0, 15, 5, 8);
                // This row records zero hits. From these three rows the test expects two tasks and
                // one skipped row.
                session.Run("2026-03-03", "09:30:00", 3, 1, 1, 54, 20, 15, 100, 0, 0.0, 0.0, 0, 0, 0);
                var trigger = db.Statement("INSERT INTO TriggerData VALUES (?, ?, ?, ?, ?, ?, ?)");
                // The run's own clock is two seconds after the login time; E is early (+), L late (-).
                foreach (var beat in new[] { Tuple.Create(1, 5.0, "E"), Tuple.Create(2, 10.0, "L"), Tuple.Create(3, 50.0, "E"), Tuple.Create(4, 150.0, "L") })
                    trigger.Run("2026-03-02", "10:00:02 AM", 3, 1, beat.Item1, beat.Item2, beat.Item3);
            }
            return file;
        }

        [Fact]
        public void ImportAddsTheFilesTasksOnce()
        {
            var store = new Store(Path.Combine(folder, "data"));
            var content = ImproImport.Read(Impd(true));
            Assert.Equal(2, content.Tasks.Count);
            Assert.Equal(1, content.Skipped);

            var trainee = ImproImport.Target(store, content, true);
            // Apply returns the number of tasks it added, so importing the same file again must
            // return 0.
            Assert.Equal(2, ImproImport.Apply(store, trainee, content));
            var saved = store.Trainees().Single();
            Assert.Equal(new[] { "Kim Test", "P01", "1990-03-15", "M", "L" }, new[] { saved.Name, saved.ExternalId, saved.BirthDate, saved.Gender, saved.Hand });

            var results = store.Results(trainee.Id);
            var beats = results.Single(r => r.Kind == "RT");
            Assert.Equal(new[] { 0, 1, 2, 0, 1 }, beats.Cards);
            Assert.Equal(new[] { 4, 2, 4, 1 }, new[] { beats.Hits, beats.SobHits, beats.Evaluated, beats.Visit });
            Assert.Equal(53.75, beats.MeanMs);
            Assert.Equal("IMPro Clinic A", beats.PlanName);
            // The result built from trigger data must have a session JSON file stored under the
            // trainee's ID.
            Assert.True(File.Exists(Path.Combine(folder, "data", "sessions", trainee.Id, beats.File + ".json")));
            var summaryOnly = results.Single(r => r.Kind == "ST2");
            Assert.Equal(20, summaryOnly.Hits);
            Assert.Equal(30.5, summaryOnly.MeanMs);
            Assert.Equal(25, summaryOnly.LatePercent);

            // The same file again: the trainee is found by ID and name, and nothing is added.
            var again = ImproImport.Read(Path.Combine(folder, "Clinic A.impd"));
            var same = ImproImport.Target(store, again, true);
            Assert.Equal(trainee.Id, same.Id);
            Assert.Equal(0, ImproImport.Apply(store, same, again));
            // Without merging a second profile is made, with the ID suffixed.
            Assert.Equal("P01-2", ImproImport.Target(store, again, false).ExternalId);
        }

        [Fact]
        public void SqliteOpensAPathWithAHash()
        {
            string file = Path.Combine(folder, "Clinic #2.impd");
            using (var db = Sqlite.CreateNew(file)) db.Execute("CREATE TABLE Notes(Note TEXT)");
            Assert.True(File.Exists(file));
        }

        [Fact]
        public void DigestsFollowTheUserTablesButNotTheExchangeTable()
        {
            using (var db = Sqlite.CreateNew(Path.Combine(folder, "exchange.impd")))
            {
                db.Execute("CREATE TABLE Notes(Note TEXT)");
                db.Execute("CREATE TABLE DorlerioExchange(version INTEGER)");
                db.Execute("INSERT INTO Notes VALUES ('a')");
                // Writing to DorlerioExchange must leave the digest unchanged, but any change to a
                // user table such as Notes must change it.
                string before = DorlerioExchange.DataDigest(db);
                db.Execute("INSERT INTO DorlerioExchange VALUES (2)");
                Assert.Equal(before, DorlerioExchange.DataDigest(db));
                db.Execute("UPDATE Notes SET Note = 'b'");
                Assert.NotEqual(before, DorlerioExchange.DataDigest(db));
            }
        }

        [Fact]
        public void ImportRefusesAFileWithoutTrainees()
        {
            var error = Assert.Throws<InvalidDataException>(() => ImproImport.Read(Impd(false)));
            // The error message must also name the missing Trainees table.
            Assert.Contains("Trainees", error.Message);
        }
    }
}
