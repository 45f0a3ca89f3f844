/*
 * Tests Store, which keeps trainees, plan templates and session results as files under a root
 * folder, and TrainingPlan, which walks visits, stages and tasks. Each test instance gets its own
 * temp root and deletes it in Dispose. Run plays a list of timing errors through a SessionEngine
 * to produce a SessionResult. SaveResult stores that result against a trainee and, when given one,
 * a plan task. Results reads the stored sessions back, newest first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dorlerio.App;
using Dorlerio.Core;
using Xunit;

namespace Dorlerio.Tests
{
    public class StoreTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "dorlerio-store-" + Guid.NewGuid().ToString("N"));
        readonly Store store;

        /// <summary>
        /// A new Store per test instance, over a GUID-named root, keeps tests from seeing each
        /// other's files.
        /// </summary>
        public StoreTests() { store = new Store(root); }
        public void Dispose() { try { Directory.Delete(root, true); } catch (IOException) { } }

        // Mono cannot read back an int?[] holding nulls (../shared/PROJECT.md), so stored settings get every volume.
        static TrainingPlan Plan()
        {
            var plan = TrainingPlan.ThirtyVisits();
            foreach (var task in plan.Visits.SelectMany(v => v.Tasks)) task.Settings.Volumes = new int?[] { 60, 60, 60, 60, 60 };
            return plan;
        }

        [Fact]
        public void TraineesAndTemplatesRoundTrip()
        {
            var trainee = new TraineeProfile { Name = "Lee", ExternalId = store.SuggestId(), BirthDate = "2001-02-03", Plan = Plan() };
            // Saving the same trainee twice updates it instead of adding a second one, so Single
            // holds.
            store.Save(trainee);
            trainee.Notes = "edited";
            store.Save(trainee);
            var back = store.Trainees().Single();
            Assert.Equal("edited", back.Notes);
            Assert.Equal(trainee.Plan.TotalTasks, back.Plan.TotalTasks);
            Assert.Equal(trainee.Plan.NextTask().Id, back.Plan.NextTask().Id);

            store.SaveTemplates(new List<TrainingPlan> { Plan(), TrainingPlan.Empty(10) });
            var templates = store.Templates();
            Assert.Equal(new[] { 30, 10 }, templates.Select(t => t.TrainingVisits));
            // An empty plan is named after its visit count.
            Assert.Equal("10-visit template", templates[1].Name);
        }

        [Fact]
        public void SuggestIdTakesTheNextNumberOfThisYear()
        {
            string year = "DORLERIO-" + DateTime.Now.Year + "-";
            // Ids are "DORLERIO-", the current year and a four-digit number, starting at 0001.
            Assert.Equal(year + "0001", store.SuggestId());
            // Only numeric ids from this year count: 0041 gives 0042, while "x" and the other
            // year's 0099 are ignored.
            foreach (var id in new[] { year + "0041", year + "x", "DORLERIO-2001-0099" }) store.Save(new TraineeProfile { ExternalId = id });
            Assert.Equal(year + "0042", store.SuggestId());
        }

        static SessionResult Run(params int[] errors)
        {
            // Counters run down from errors.Length-1, so each error lands on its own beat in
            // order.
            var engine = new SessionEngine(new SessionSettings { Repetitions = errors.Length, CountIn = 0, SobMs = 15, DifficultyMs = 100, Volumes = new int?[] { 1, 2, 3, 4, 5 } });
            engine.Segment(errors.Length, 0);
            for (int i = 0; i < errors.Length; i++)
            {
                int counter = errors.Length - 1 - i;
                engine.Receive(new McuFrame { Command = 0x50, Counter = counter }, i * 1000, null);
                // Each input comes 5 ms after its beat; the magnitude and zone carry the error's
                // size and side, as the device reports them.
                engine.Receive(new McuFrame { Command = 0x51, Counter = counter, Magnitude = Math.Abs(errors[i]), Zone = errors[i] >= 0 ? 1 : 3 }, i * 1000 + 5, null);
            }
            return engine.Finish(true, "Completed");
        }

        [Fact]
        public void SaveResultThenResultsNewestFirst()
        {
            var trainee = new TraineeProfile { Name = "Park", Plan = Plan() };
            store.Save(trainee);
            var task = trainee.Plan.NextTask();
            var first = store.SaveResult(trainee, 2, Run(120, 130, 50, 5, -8, -60), "BB BBC01.04", task);
            // The short wait makes the second save later than the first, so results sort newest
            // first.
            System.Threading.Thread.Sleep(5);
            var second = store.SaveResult(trainee, 3, Run(1, 2), "");

            // With CardOf, the errors 120 and 130 go to card 0, 50 to card 1, 5 and -8 to card 2,
            // -60 to card 3 and none to card 4.
            Assert.Equal(new[] { 2, 1, 2, 1, 0 }, first.Cards);
            // Linked to the plan's first task, the result takes its kind, stage and visit. Without
            // a task, as for the second save, the kind is "Daily".
            Assert.Equal(new[] { "LTA", "Pre", "1" }, new[] { first.Kind, first.Stage, first.Visit.ToString() });
            Assert.Equal(1, first.Step);
            var results = store.Results(trainee.Id);
            Assert.Equal(new[] { second.File, first.File }, results.Select(r => r.File));
            Assert.Equal(first.Cards, results[1].Cards);
            Assert.Equal("Daily", results[0].Kind);
            Assert.True(File.Exists(Path.Combine(root, "sessions", trainee.Id, first.File + ".json")));
        }

        [Fact]
        public void CardOfPlacesEachGradeAndSide()
        {
            var settings = new SessionSettings { SobMs = 15, DifficultyMs = 100 };
            int Card(double error) => Store.CardOf(new TimingHit { ErrorMs = error }, settings);
            // Positive errors fill the low cards and negative ones the high cards. Card 2 holds
            // the SOB window on both sides, and errors at or beyond the difficulty (100, -150) go
            // to the outer cards 0 and 4.
            Assert.Equal(new[] { 0, 1, 2, 2, 3, 4 }, new[] { Card(100), Card(40), Card(15), Card(-3), Card(-40), Card(-150) });
        }

        [Fact]
        public void DeleteMovesTheTraineeAndSessionsAside()
        {
            var keep = new TraineeProfile { Name = "Keep" };
            var gone = new TraineeProfile { Name = "Gone" };
            store.Save(keep);
            store.Save(gone);
            store.SaveResult(gone, 1, Run(5), "");
            // Delete moves the trainee and its sessions into a "deleted" folder whose name ends
            // with the trainee id, instead of erasing them.
            store.Delete(gone);

            Assert.Equal(new[] { "Keep" }, store.Trainees().Select(t => t.Name));
            Assert.False(Directory.Exists(Path.Combine(root, "sessions", gone.Id)));
            string box = Directory.GetDirectories(Path.Combine(root, "deleted")).Single();
            Assert.EndsWith(gone.Id, box);
            Assert.True(File.Exists(Path.Combine(box, "trainee.json")));
            Assert.Single(Directory.GetFiles(Path.Combine(box, "sessions"), "*.summary.json"));
        }

        [Fact]
        public void PlanWalksItsVisitsAndStages()
        {
            var plan = TrainingPlan.ThirtyVisits();
            Assert.Equal(30, plan.TrainingVisits);
            Assert.Equal(30 * 15 + 4 * 14, plan.TotalTasks);
            // A new plan starts at visit 0, with an LTA Pre assessment as its first task.
            Assert.Equal(0, plan.CurrentVisit());
            var first = plan.NextTask();
            Assert.Equal(new[] { "LTA", "Pre" }, new[] { first.Kind, first.Stage });
            Assert.Equal("pulse", plan.Visits[0].Tasks.Single(t => t.Kind == "ST1").Settings.Feedback());

            foreach (var t in plan.Visits[0].Tasks) t.Skipped = true;
            // A visit counts as done once every task is skipped or has a result, so skipping all
            // of visit 0 moves to visit 1.
            Assert.Equal(1, plan.CurrentVisit());
            Assert.Equal("ST1", plan.NextTask().Kind);
            // Visit names are one-based.
            Assert.Equal("Visit 2", plan.VisitName(1));
            Assert.True(plan.HasStage("Mid2"));
            Assert.False(plan.HasStage("Mid3"));
            // The next mid stage is the first one the plan lacks; for an empty plan that is Mid1.
            Assert.Equal("Mid3", plan.NextMidStage());
            Assert.Equal("Mid1", TrainingPlan.Empty(3).NextMidStage());

            foreach (var t in plan.Visits.SelectMany(v => v.Tasks)) t.ResultFile = "done";
            // When every task has a result there is no current visit (-1) and no next task.
            Assert.Equal(-1, plan.CurrentVisit());
            Assert.Null(plan.NextTask());

            // A copy for a trainee starts open, with fresh ids for its tasks and assessments.
            var copy = plan.CloneAsNew("Mine");
            Assert.Equal(0, copy.CurrentVisit());
            Assert.NotEqual(plan.Visits[0].Tasks[0].AssessmentId, copy.Visits[0].Tasks[0].AssessmentId);
        }
    }
}
