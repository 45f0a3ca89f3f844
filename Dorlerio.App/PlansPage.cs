/*
 * Shows the stored plan templates either as a list or as one template in an editor, both inside a
 * single scrolling panel that Fill clears and rebuilds after every change. The editing field
 * decides which of the two views Fill draws: Edit sets it and Back clears it. Every change to a
 * template edits the objects in the templates list in place and then goes through Save, which
 * writes the whole list to the store and redraws. Assigning gives the open trainee a plan built
 * from a template and calls shell.OpenToday only after the trainee has been saved.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Dorlerio.App {
    /// <summary>The "Templates" screen: the stored plan templates, and assigning one to the open trainee.</summary>
    internal sealed class PlansPage : Grid {
        private readonly Shell shell;
        private readonly StackPanel rows = new StackPanel();
        /// <summary>
        /// Stays null when the store could not be read. The constructor then returns before Fill
        /// and disables the add button, so nothing that reads this list is drawn or clickable.
        /// </summary>
        private List<TrainingPlan> templates;
        /// <summary>
        /// Null means the list view. Otherwise this is the same object that is held in templates,
        /// so changes made in the editor are exactly what Save writes.
        /// </summary>
        private TrainingPlan editing;

        public PlansPage(Shell shell) {
            this.shell = shell;
            Margin = new Thickness(40, 32, 40, 28);
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            Grid head = Ui.Columns(Ui.Star(1), GridLength.Auto);
            string line = shell.Trainee != null ? "Assign a template to " + shell.Trainee.Name : "Plans that a trainee can be given";
            head.Children.Add(Ui.At(Ui.Stack(Ui.Muted(line, 13), Ui.Text("Templates", 30, FontWeights.Bold, "Ink")), 0, 0));
            Button add = Ui.Primary("New standard template");
            add.VerticalAlignment = VerticalAlignment.Bottom;
            // The new template is appended, so it shows up last once Save redraws the list.
            add.Click += (s, e) => { templates.Add(TrainingPlan.ThirtyVisits()); Save(); };
            head.Children.Add(Ui.At(add, 1, 0));
            Children.Add(Ui.At(head, 0, 0));

            Border list = Ui.Card(new ScrollViewer { Content = rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 24, 20);
            list.Margin = new Thickness(0, 20, 0, 0);
            Children.Add(Ui.At(list, 0, 1));

            try { templates = shell.Store.Templates(); }
            catch (Exception e) {
                App.Log("templates: " + e.GetBaseException().Message);
                // Nothing is saved over a file that could not be read.
                add.IsEnabled = false;
                rows.Children.Add(Ui.Muted("템플릿을 읽지 못했습니다: " + e.GetBaseException().Message, 14));
                return;
            }
            Fill();
        }

        private void Fill() {
            rows.Children.Clear();
            if (editing != null) { Editor(editing); return; }
            // On an empty list only this hint is shown, because the loop below then adds no rows.
            if (templates.Count == 0) rows.Children.Add(Ui.Muted("아직 템플릿이 없습니다. New standard template로 추가하세요.", 14));
            foreach (TrainingPlan plan in templates) rows.Children.Add(Row(plan));
        }

        private Border Row(TrainingPlan plan) {
            Grid row = Ui.Columns(Ui.Star(1), GridLength.Auto);
            row.Children.Add(Ui.At(Ui.Stack(Ui.Text(plan.Name, 17, FontWeights.SemiBold, "Ink"),
                Ui.Muted(plan.TrainingVisits + " training visits · " + plan.TotalTasks + " tasks", 13)), 0));
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            Button edit = Ui.Secondary("Edit");
            edit.Height = 36;
            edit.Margin = new Thickness(0, 0, 8, 0);
            // Fill now sees a non-null editing and draws the editor in place of the list.
            edit.Click += (s, e) => { editing = plan; Fill(); };
            buttons.Children.Add(edit);
            // The Assign button exists only while a trainee is open, because Assign reads
            // shell.Trainee's plan and name without a null check.
            if (shell.Trainee != null) {
                Button assign = Ui.Primary("Assign");
                assign.Height = 36;
                assign.Click += (s, e) => Assign(plan);
                buttons.Children.Add(assign);
            }
            Button delete = Ui.Secondary("Delete");
            delete.Height = 36;
            delete.Margin = new Thickness(8, 0, 0, 0);
            delete.Click += (s, e) => {
                if (MessageBox.Show(Window.GetWindow(this), "템플릿 '" + plan.Name + "'을(를) 지울까요? 이미 받은 훈련자의 계획은 그대로 남습니다.", "DORLERIO",
                        MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
                // The plan is removed by reference, which is the same object that this row was
                // built from.
                templates.Remove(plan);
                Save();
            };
            buttons.Children.Add(delete);
            row.Children.Add(Ui.At(buttons, 1));
            return new Border {
                Child = row, Background = Ui.Brush("Ground"), CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 10, 12, 10), Margin = new Thickness(0, 0, 0, 8),
            };
        }

        // One template's visits and tasks, where assessments are added and task kinds set, as ThirtyVisits places them.
        private void Editor(TrainingPlan plan) {
            Grid head = Ui.Columns(Ui.Star(1), GridLength.Auto);
            head.Children.Add(Ui.At(Ui.Text(plan.Name, 20, FontWeights.Bold, "Ink"), 0));
            Button back = Ui.Secondary("Back to templates");
            back.Height = 36;
            back.Click += (s, e) => { editing = null; Fill(); };
            head.Children.Add(Ui.At(back, 1));
            rows.Children.Add(head);

            // Pre goes into the first visit and Post into the last one. With no visits,
            // plan.Visits[0] and plan.Visits[Count - 1] would throw, so both buttons stay
            // disabled.
            bool any = plan.Visits.Count > 0;
            Button pre = Ui.Secondary("+ LTA Pre"), post = Ui.Secondary("+ LTA Post");
            pre.Height = post.Height = 36;
            // Pre and Post can each be added only while the plan lacks that stage. Mid has no such
            // check, and NextMidStage supplies a new stage name on each click.
            pre.IsEnabled = any && !plan.HasStage("Pre");
            post.IsEnabled = any && !plan.HasStage("Post");
            pre.Click += (s, e) => { plan.Visits[0].Tasks.InsertRange(0, TrainingPlan.LtaTasks("Pre")); Save(); };
            post.Click += (s, e) => { plan.Visits[plan.Visits.Count - 1].Tasks.AddRange(TrainingPlan.LtaTasks("Post")); Save(); };
            StackPanel stages = Ui.Row(8, pre, post);
            stages.Margin = new Thickness(0, 12, 0, 8);
            rows.Children.Add(stages);

            for (int i = 0; i < plan.Visits.Count; i++) {
                // visit is declared inside the loop body, so each Mid button's handler captures
                // its own visit rather than the shared index i.
                PlanVisit visit = plan.Visits[i];
                Grid title = Ui.Columns(Ui.Star(1), GridLength.Auto);
                title.Margin = new Thickness(0, 16, 0, 6);
                title.Children.Add(Ui.At(Ui.Text(plan.VisitName(i), 17, FontWeights.SemiBold, "Ink"), 0));
                Button mid = Ui.Secondary("+ LTA Mid");
                mid.Height = 32;
                mid.Click += (s, e) => { visit.Tasks.AddRange(TrainingPlan.LtaTasks(plan.NextMidStage())); Save(); };
                title.Children.Add(Ui.At(mid, 1));
                rows.Children.Add(title);
                foreach (PlanTask task in visit.Tasks) rows.Children.Add(TaskRow(task));
            }
        }

        private Grid TaskRow(PlanTask task) {
            Grid row = Ui.Columns(Ui.Star(1), GridLength.Auto, GridLength.Auto);
            row.Margin = new Thickness(0, 0, 0, 4);
            row.Children.Add(Ui.At(Ui.Text(task.Title, 14), 0));
            TextBlock reps = Ui.Muted(task.Settings.Repetitions + " reps", 13);
            reps.Margin = new Thickness(12, 0, 12, 0);
            reps.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(Ui.At(reps, 1));
            // LTA tasks get no kind chooser and keep the kind "LTA". Only RT, ST1 and ST2 can be
            // switched between.
            if (task.Kind != "LTA") {
                ComboBox kind = TraineesPage.Choice("RT", "ST1", "ST2");
                // The selection is set before the handler is attached, so building the row does
                // not trigger a save.
                kind.SelectedItem = task.Kind;
                kind.SelectionChanged += (s, e) => {
                    task.Kind = (string)kind.SelectedItem;
                    // The fixed feedback is applied only after Kind has been changed, so it works
                    // from the new kind.
                    PlanTask.ApplyFixedFeedback(task);
                    Save();
                };
                row.Children.Add(Ui.At(kind, 2));
            }
            return row;
        }

        /// <summary>
        /// Every edit path ends here. The whole list is written each time, not only the template
        /// that changed.
        /// </summary>
        private void Save() {
            try { shell.Store.SaveTemplates(templates); }
            catch (Exception e) {
                App.Log("templates: " + e.GetBaseException().Message);
                MessageBox.Show(Window.GetWindow(this), "저장하지 못했습니다.\n" + e.GetBaseException().Message, "DORLERIO", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // The page is redrawn even when the write fails, so the screen shows the in-memory
            // state, including the change that was not stored.
            Fill();
        }

        // The trainee gets a fresh copy, so the template stays as it is; a plan already there is replaced only when asked.
        private void Assign(TrainingPlan template) {
            TraineeProfile trainee = shell.Trainee;
            Window owner = Window.GetWindow(this);
            if (trainee.Plan != null && MessageBox.Show(owner, trainee.Name + "의 계획 '" + trainee.Plan.Name + "'을(를) '" + template.Name + "'(으)로 바꿀까요? 지난 기록은 그대로 남습니다.",
                    "DORLERIO", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            // The previous plan is kept so that a failed save can put it back, and the trainee
            // object in memory then matches what is stored.
            TrainingPlan old = trainee.Plan;
            trainee.Plan = template.CloneAsNew(template.Name);
            try { shell.Store.Save(trainee); }
            catch (Exception e) {
                trainee.Plan = old;
                App.Log("assign: " + e.GetBaseException().Message);
                MessageBox.Show(owner, "저장하지 못했습니다.\n" + e.GetBaseException().Message, "DORLERIO", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // This is reached only after a successful save. The failure path returns before it.
            shell.OpenToday(trainee);
        }
    }
}
