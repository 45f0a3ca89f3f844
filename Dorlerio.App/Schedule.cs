/*
 * Turns a trainee's training plan into two views of the same tasks. ScheduleSheet builds, once in
 * its constructor, a grid of every visit with one clickable key per task, and each click is handed
 * back to the Shell to open that task's setup. DayStrip.For walks only the visit holding a given
 * task and fills parallel lists, where one index means the same task in every list. Both sort a
 * task by its ResultFile, its Skipped flag and whether it is the next or current task, but in a
 * different order of precedence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Dorlerio.Core;

namespace Dorlerio.App {
    // Every task in the plan as a grid: one row per visit, a key per task —
    // done, next, skipped, to do — that jumps straight to that task's setup,
    // whether it has been done or not.
    internal sealed class ScheduleSheet : Border {
        /// <summary>
        /// Plan values such as the counts, colours and next task are read once here, and nothing in
        /// this class refreshes them afterwards.
        /// </summary>
        public ScheduleSheet(Shell shell, TraineeProfile trainee) {
            var plan = trainee.Plan;
            Width = 900;
            MaxHeight = 720;
            CornerRadius = new CornerRadius(24);
            Background = Ui.Brush("Surface");
            Padding = new Thickness(32, 28, 32, 28);
            Effect = new System.Windows.Media.Effects.DropShadowEffect {
                BlurRadius = 48, ShadowDepth = 12, Opacity = 0.22, Direction = 270 };

            var close = new Button { Content = "\u00d7", Style = Ui.Style("Round"), Width = 44, Height = 44,
                FontSize = 20, Background = Ui.Brush("Ground"), Foreground = Ui.Brush("Muted") };
            AutomationProperties.SetName(close, "Close");   // the glyph is for eyes — a reader wants the word
            close.Click += delegate { shell.CloseSetup(); };
            // Column 0 is star-sized and takes all the width left over, which keeps the auto-sized
            // close button at the right edge.
            var head = Ui.Columns(Ui.Star(1), GridLength.Auto);
            head.Children.Add(Ui.At(Ui.Stack(
                Ui.Text("SCHEDULE · " + plan.DoneTasks + " OF " + plan.TotalTasks + " TASKS DONE", 13,
                    FontWeights.SemiBold, "Accent"),
                Ui.Text(plan.Name, 24, FontWeights.Bold, "Ink")), 0, 0));
            head.Children.Add(Ui.At(close, 1, 0));

            // What each key means; white is a task still to do.
            var legend = Ui.Row(16, Key("Good", "Done"), Key("Accent", "Next"), Key("Line", "Skipped"), Key(null, "To do"));
            legend.Margin = new Thickness(0, 10, 0, 14);

            // This is worked out once before the loop. The same task then drives both the bold
            // accent label of its visit and the accent key.
            var next = plan.NextTask();
            var grid = new StackPanel();
            for (int vi = 0; vi < plan.Visits.Count; vi++) {
                var visit = plan.Visits[vi];
                var row = Ui.Columns(Ui.Px(84), Ui.Star(1), Ui.Px(90));
                row.Margin = new Thickness(0, 0, 0, 6);
                var label = Ui.Text(plan.VisitName(vi), 14, visit.Tasks.Contains(next) ? FontWeights.Bold : FontWeights.Normal,
                    visit.Tasks.Contains(next) ? "Accent" : "Ink");
                label.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(Ui.At(label, 0, 0));
                var keys = new WrapPanel();
                foreach (var t in visit.Tasks) {
                    var task = t;   // the closure needs its own copy per key
                    // The background is chosen in a fixed order: done (a ResultFile is set) beats
                    // skipped, and skipped beats next. A task that is both done and next therefore
                    // shows as Good. Only plain to-do keys get the 1px border. The SOB rate uses
                    // the invariant culture, so 12.34 becomes " · SOB 12.3%" whatever the locale.
                    var key = new Border { Width = 30, Height = 26, CornerRadius = new CornerRadius(6),
                        Margin = new Thickness(0, 0, 5, 0), Cursor = Cursors.Hand,
                        Background = task.ResultFile != null ? Ui.Brush("Good")
                            : task.Skipped ? Ui.Brush("Line")
                            : (task == next ? Ui.Brush("Accent") : Brushes.White),
                        BorderBrush = Ui.Brush("Field"), BorderThickness = new Thickness(
                            task.ResultFile != null || task.Skipped || task == next ? 0 : 1),
                        ToolTip = task.Title + " · " + task.Settings.Repetitions + " reps"
                            + (task.SobRate.HasValue ? String.Format(CultureInfo.InvariantCulture, " · SOB {0:0.#}%", task.SobRate.Value) : "") };
                    // The key opens the task's setup whatever its state, so done and skipped tasks
                    // can be reopened too.
                    key.MouseLeftButtonUp += delegate { shell.OpenSetup(task.MovementId, task); };
                    keys.Children.Add(key);
                }
                row.Children.Add(Ui.At(keys, 1, 0));
                // Tasks whose Open is false are counted against all the tasks in the visit, for
                // example "3 / 5".
                var count = Ui.Muted(visit.Tasks.Count(t => !t.Open) + " / " + visit.Tasks.Count, 13);
                count.HorizontalAlignment = HorizontalAlignment.Right;
                count.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(Ui.At(count, 2, 0));
                grid.Children.Add(row);
            }

            // The DockPanel's last child fills what is left under the docked top. The ScrollViewer
            // therefore gets only the height remaining inside MaxHeight, and the rows scroll while
            // the header stays put.
            var dock = new DockPanel();
            var top = Ui.Stack(head, legend);
            DockPanel.SetDock(top, Dock.Top);
            dock.Children.Add(top);
            dock.Children.Add(new ScrollViewer { Content = grid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Child = dock;
        }

        /// <summary>
        /// A legend swatch copies the styling of a key. A null brush gives white with a 1px border,
        /// matching a to-do key.
        /// </summary>
        private static StackPanel Key(string brush, string text) {
            var swatch = new Border { Width = 18, Height = 16, CornerRadius = new CornerRadius(4),
                Background = brush == null ? Brushes.White : Ui.Brush(brush),
                BorderBrush = Ui.Brush("Field"), BorderThickness = new Thickness(brush == null ? 1 : 0),
                Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
            return Ui.Row(0, swatch, Ui.Muted(text, 13));
        }
    }

    // The current visit, in order: one entry per task, the current one marked,
    // and the minutes still to do in that visit. Null when there is no plan or
    // task, or the task belongs to no visit.
    public sealed class DayStrip {
        public string Caption;
        public string VisitName;
        public List<string> Titles = new List<string>();
        public List<string> Names = new List<string>();
        public List<int> Reps = new List<int>();
        public List<int> States = new List<int>();      // 0 to-do · 1 done · 2 skipped · 3 current
        /// <summary>
        /// Stays -1 if the loop never meets the current task.
        /// </summary>
        public int Current = -1;
        public double LaterMinutes;                     // what is still to do in the visit, in minutes

        /// <summary>
        /// Each task adds exactly one entry to Titles, Names, Reps and States, so an index into one
        /// list points at the same task in the others.
        /// </summary>
        public static DayStrip For(TrainingPlan plan, PlanTask current) {
            if (plan == null || current == null) return null;
            int vi = plan.VisitOf(current);
            if (vi < 0) return null;
            var s = new DayStrip { Caption = plan.VisitName(vi) + " · " + (plan.Visits[vi].Tasks.IndexOf(current) + 1)
                + " of " + plan.Visits[vi].Tasks.Count, VisitName = plan.VisitName(vi) };
            foreach (var t in plan.Visits[vi].Tasks) {
                s.Titles.Add(t.Title + " · " + t.Settings.Repetitions + " reps");
                s.Names.Add(t.Title);
                s.Reps.Add(t.Settings.Repetitions);
                // The current task is checked first, so it reports 3 even if it is also done or
                // skipped.
                int state = t == current ? 3 : t.ResultFile != null ? 1 : t.Skipped ? 2 : 0;
                s.States.Add(state);
                // Every to-do task in the visit, before or after the current one, adds (reps +
                // count-in) / tempo. For example, 30 reps and a count-in of 4 at 60 bpm add 34/60,
                // about 0.57 minutes. Done, skipped and current tasks add nothing.
                if (state == 3) s.Current = s.States.Count - 1;
                else if (state == 0) s.LaterMinutes += (t.Settings.Repetitions + t.Settings.CountIn) / (double)t.Settings.TempoBpm;
            }
            return s;
        }
    }
}
