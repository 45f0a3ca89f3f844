/*
 * Builds the per-trainee Today screen as a WPF grid with three parts: a header with an identity
 * line and a schedule control, a main column, and a right column. The main column holds a hero
 * card for the next plan task (or daily training when no task is open) and a scrollable card
 * showing either the current visit's checklist or movement tiles. The right column holds movement
 * tiles (only when a checklist is shown) and recent results. Data comes from the trainee's plan
 * and shell.Store results, and most actions go back to the Shell. Skipping rebuilds the page
 * through shell.OpenToday, passing the affected task so the new page focuses its row. Arrow-key
 * navigation depends on rowBoxes and focusBox, which only Checklist fills, and on a window-level
 * key handler attached only while the page is loaded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Dorlerio.Core;

namespace Dorlerio.App {
    /// <summary>The "Today" screen: what this trainee should do now, plus recent history.</summary>
    internal sealed class TodayPage : Grid {
        /// <summary>
        /// Numbers are formatted with the invariant culture, so the decimal separator stays a dot
        /// whatever the machine locale is.
        /// </summary>
        private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;
        private readonly Shell shell;
        private readonly TraineeProfile trainee;
        /// <summary>
        /// Checklist sets this to the row that should get keyboard focus once the page is loaded.
        /// It stays null when no checklist is built or when no row matches.
        /// </summary>
        private Border focusBox;
        private ScrollViewer listScroll;
        /// <summary>
        /// Holds the checklist rows in display order. A row's index here is how arrow keys find its
        /// neighbours.
        /// </summary>
        private readonly List<Border> rowBoxes = new List<Border>();
        /// <summary>
        /// Names the task whose row gets focus after a rebuild. When it is null, the plan's current
        /// task is used instead.
        /// </summary>
        private readonly PlanTask focus;

        public TodayPage(Shell shell, TraineeProfile trainee, PlanTask focus = null) {
            this.focus = focus;
            this.shell = shell;
            this.trainee = trainee;
            Margin = new Thickness(40, 32, 40, 28);
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // DailyTiles and Recent both take the first matching entries of this list, so the
            // list's order decides which result counts as latest.
            List<ResultSummary> results = shell.Store.Results(trainee.Id);
            TrainingPlan plan = trainee.Plan;
            // A value of -1 means either that there is no plan or that the plan is finished. Every
            // later visitIndex >= 0 check uses it to choose between the checklist and
            // daily-training layouts.
            int visitIndex = plan == null ? -1 : plan.CurrentVisit();

            // 상단: trainee header + schedule switcher
            Grid head = Ui.Columns(Ui.Star(1), GridLength.Auto);
            // With an ExternalId of "AB1" and a BirthDate of "1990-01-01", this yields "AB1 ·
            // 1990.01.01". BirthYear is used only when BirthDate is empty.
            string line = (trainee.ExternalId.Length > 0 ? trainee.ExternalId : "No ID");
            if (trainee.BirthDate.Length > 0) line += " · " + trainee.BirthDate.Replace("-", ".");
            else if (trainee.BirthYear > 0) line += " · " + trainee.BirthYear;
            head.Children.Add(Ui.At(Ui.Stack(
                Ui.Muted(line, 13),
                Ui.Text(trainee.Name, 30, FontWeights.Bold, "Ink")), 0, 0));

            StackPanel controls = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom };
            if (plan != null) {
                // A negative visitIndex shows " · finished". Otherwise the visit name is shown,
                // followed by " of " and plan.TrainingVisits, but the suffix appears only when the
                // visit's TrainingNumber is positive.
                Border planPill = Ui.Pill(plan.Name + (visitIndex < 0 ? " · finished" :
                    " · " + plan.VisitName(visitIndex)
                    + (plan.TrainingNumber(visitIndex) > 0 ? " of " + plan.TrainingVisits : "")),
                    "Surface", "Ink");
                planPill.BorderBrush = Ui.Brush("Field");
                planPill.BorderThickness = new Thickness(1);
                planPill.Margin = new Thickness(0, 0, 12, 0);
                controls.Children.Add(planPill);
                Button change = Ui.Secondary("Schedule");
                change.Click += (s, e) => shell.OpenSchedule();
                controls.Children.Add(change);
            } else {
                Button choose = Ui.Secondary("Assign a template");
                choose.Click += (s, e) => { shell.OpenPlans(); };
                controls.Children.Add(choose);
            }
            head.Children.Add(Ui.At(controls, 1, 0));

            this.Children.Add(Ui.At(head, 0, 0));

            // 본문
            Grid body = Ui.Columns(Ui.Star(1.65), Ui.Px(20), Ui.Star(1));
            body.Margin = new Thickness(0, 20, 0, 0);
            this.Children.Add(Ui.At(body, 0, 1));
            Grid main = new Grid();
            main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            main.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            body.Children.Add(Ui.At(main, 0, 0));
            // NextTask is asked for only when a plan exists. A null task sends Hero into
            // daily-training mode.
            main.Children.Add(Ui.At(Hero(plan, plan == null ? null : plan.NextTask(), visitIndex), 0, 0));

            // The checklist appears only while the plan has a current visit. Otherwise
            // three-column movement tiles fill the main card, and the right column leaves its tile
            // card out, so tiles never appear twice.
            UIElement today = plan != null && visitIndex >= 0 ? (UIElement)Checklist(plan, visitIndex) : DailyTiles(results, 3);
            listScroll = new ScrollViewer { Content = today, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // focusBox is set only if Checklist ran while this scroll viewer was being filled.
            // Focusing is queued at Loaded priority so that layout has produced the positions and
            // viewport height that Center reads.
            if (focusBox != null) listScroll.Loaded += (s, e) => Dispatcher.BeginInvoke(new Action(() => { Center(focusBox); focusBox.Focus(); }), System.Windows.Threading.DispatcherPriority.Loaded);
            Border todayCard = Ui.Card(listScroll, 24, 20);
            todayCard.Margin = new Thickness(0, 20, 0, 0);
            main.Children.Add(Ui.At(todayCard, 0, 1));

            // 화살표 ↑ ↓ 로 체크 카드 사이 이동(주임 피드백)
            KeyEventHandler arrows = (s, e) => {
                if (rowBoxes.Count == 0) return;
                if (e.Key != Key.Up && e.Key != Key.Down) return;
                // The handler stays on the window for as long as the page is loaded, so a hidden
                // page must not take arrow keys.
                if (!(this.IsVisible)) return;
                Border focused = Keyboard.FocusedElement as Border;
                // A focused row's own KeyDown moves between rows. Acting here as well would reset
                // focus to the start row.
                if (focused != null && rowBoxes.Contains(focused)) return; // 행 안 테두리는 행 핸들러가 처리
                if (Keyboard.FocusedElement is System.Windows.Controls.TextBox) return; // 입력란은 커서 이동
                Border start = focusBox ?? rowBoxes[0];
                Center(start);
                start.Focus();
                e.Handled = true;
            };
            // The window is captured on Loaded so that Unloaded detaches the handler from that
            // same window. Without this, a replaced page would keep reacting to keys.
            Window host = null;
            Loaded += (s, e) => { host = Window.GetWindow(this); if (host != null) host.PreviewKeyDown += arrows; };
            Unloaded += (s, e) => { if (host != null) host.PreviewKeyDown -= arrows; };

            // 우측 열: 일별 훈련 · 최신 결과 (스크롤 — 주임 피드백: 밀리지 않게)
            StackPanel right = new StackPanel();
            // In the no-checklist layout the tiles are already in the main card, so this
            // two-column tile card is added only in checklist mode.
            if (plan != null && visitIndex >= 0) {
                Border tilesCard = Ui.Card(DailyTiles(results, 2), 20, 20);
                tilesCard.Margin = new Thickness(0, 0, 0, 20);
                right.Children.Add(tilesCard);
            }
            right.Children.Add(Ui.Card(Recent(results), 24, 20));
            ScrollViewer rightScroll = new ScrollViewer { Content = right, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            body.Children.Add(Ui.At(rightScroll, 2, 0));
        }

        /// <summary>
        /// Chooses between the next plan task and the trainee's last movement, then builds a
        /// caption, a title, a settings summary and a start action from that choice. A Skip button
        /// exists only for a plan task, and it pushes Start one column to the right.
        /// </summary>
        private UIElement Hero(TrainingPlan plan, PlanTask next, int visitIndex) {
            string caption;
            string title;
            Dorlerio.Core.SessionSettings settings;
            Action start;
            if (next != null) {
                PlanVisit visit = plan.Visits[visitIndex];
                // The position is the task's index within its visit plus one. For example, the
                // third of five tasks reads "3 OF 5".
                caption = "NEXT TASK · " + plan.VisitName(visitIndex).ToUpperInvariant() + " · "
                    + (visit.Tasks.IndexOf(next) + 1) + " OF " + visit.Tasks.Count;
                title = next.Title;
                settings = next.Settings;
                start = () => shell.OpenSetup(next.MovementId, next);
            } else {
                // With no open task, the hero offers the trainee's last movement, using the
                // settings stored for it, and OpenSetup receives no plan task.
                int movement = trainee.LastMovementId;
                caption = plan != null ? "SCHEDULE FINISHED · DAILY TRAINING" : "DAILY TRAINING";
                title = Movements.Name(movement);
                settings = trainee.SettingsFor(movement);
                start = () => shell.OpenSetup(movement, null);
            }
            TextBlock titleText = Ui.Text(title, 30, FontWeights.Bold, "Ink");
            titleText.TextWrapping = TextWrapping.Wrap; // 좁은 설문 패널에서도 말줄임표로 잘리지 않게
            StackPanel left = Ui.Stack(
                Ui.Text(caption, 13, FontWeights.SemiBold, "Accent"),
                Badges.Named(next != null ? next.MovementId : trainee.LastMovementId, titleText, 34),
                Ui.Muted(string.Format(Ci, "{0} reps · {1} BPM · SOB {2} · Difficulty {3}{4} · Count-in {5}",
                    settings.Repetitions, settings.TempoBpm, settings.SobMs,
                    settings.DifficultyMs, settings.AutoDifficulty ? " (Auto)" : "", settings.CountIn), 15));
            Button go = new Button {
                Content = Ui.PlayLabel("Start", 20),
                Style = Ui.Style("Primary"),
                Height = 64,
                Padding = new Thickness(30, 0, 30, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            go.Click += (s, e) => start();
            // DemoVideos.Button receives a function rather than an id, so the movement is captured
            // here in a local.
            int demoMovement = next != null ? next.MovementId : trainee.LastMovementId;
            Button watch = DemoVideos.Button(() => demoMovement, 64);
            watch.Margin = new Thickness(0, 0, 12, 0);
            Grid row = Ui.Columns(Ui.Star(1), GridLength.Auto, GridLength.Auto);
            row.Children.Add(Ui.At(left, 0, 0));
            row.Children.Add(Ui.At(watch, 1, 0));
            if (next != null) {
                Button skip = new Button {
                    Content = "Skip",
                    Style = Ui.Style("Secondary"),
                    Height = 64,
                    Padding = new Thickness(22, 0, 22, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 12, 0)
                };
                // Skipping goes through the shell, and then the page is rebuilt with the skipped
                // task as its focus, so keyboard focus lands on that row.
                PlanTask skipped = next;
                skip.Click += (s, e) => { shell.Skip(skipped); shell.OpenToday(trainee, skipped); };
                // Inserting a column at index 2 gives four columns: text, watch, skip and start.
                // Start therefore moves to column 3.
                row.ColumnDefinitions.Insert(2, new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(Ui.At(skip, 2, 0));
                row.Children.Add(Ui.At(go, 3, 0));
            } else {
                row.Children.Add(Ui.At(go, 2, 0));
            }
            return Ui.Card(row, 28, 20);
        }

        /// <summary>
        /// Builds one focusable row per task in the current visit and fills rowBoxes and focusBox
        /// for keyboard use. Each row's click, Enter key and context menu open setup for that task,
        /// and its S, Delete and menu skip item call ToggleSkip.
        /// </summary>
        private UIElement Checklist(TrainingPlan plan, int visitIndex) {
            PlanVisit visit = plan.Visits[visitIndex];
            StackPanel panel = new StackPanel();
            // This counts tasks whose Open is false, whatever the reason they are closed.
            int done = visit.Tasks.Count(t => !t.Open);
            panel.Children.Add(Ui.Caption(plan.VisitName(visitIndex) + " · " + done + " of " + visit.Tasks.Count + " done"));
            TextBlock guide = Ui.Muted("↑ ↓ 이동 · Enter 시작 · S 건너뛰기 / 복원", 12.5);
            guide.Margin = new Thickness(0, -4, 0, 8);
            panel.Children.Add(guide);
            PlanTask current = plan.NextTask();
            for (int i = 0; i < visit.Tasks.Count; i++) {
                PlanTask task = visit.Tasks[i];
                // The comparison is by reference against plan.NextTask(), so exactly the row for
                // that object is treated as current.
                bool isCurrent = task == current;
                Grid grid = Ui.Columns(Ui.Px(36), Ui.Star(1), Ui.Px(110), Ui.Px(120));
                Border box = new Border {
                    Child = grid,
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(10, 7, 10, 7),
                    Background = isCurrent ? Ui.Brush("AccentSoft") : Brushes.Transparent,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    BorderThickness = new Thickness(2),
                    BorderBrush = Brushes.Transparent, // 키보드 포커스 테두리 자리 미리 잡아 둠(배치가 밀리지 않게)
                    Focusable = true,
                    FocusVisualStyle = null
                };
                // An explicit focus task wins. Without one, focus goes to the current task's row.
                if (task == focus || (focus == null && isCurrent)) focusBox = box;
                rowBoxes.Add(box);
                box.GotKeyboardFocus += (s, e) => box.BorderBrush = Ui.Brush("Accent");
                box.LostKeyboardFocus += (s, e) => box.BorderBrush = Brushes.Transparent;

                grid.Children.Add(Ui.At(StateIcon(task, isCurrent), 0, 0));
                // 주임 피드백: '성별 3DDL-7'처럼 한글+영문 붙어 보이지 않게 — 글자 높이 맞추고 few px 간격 + 색상 슬림 코드.
                TextBlock name = Ui.Text(task.Title, 15.5, isCurrent ? FontWeights.Bold : FontWeights.Normal, task.Skipped ? "Muted" : "Ink");
                name.VerticalAlignment = VerticalAlignment.Center;
                grid.Children.Add(Ui.At(Badges.Named(task.MovementId, name, 24), 1, 0));

                TextBlock reps = Ui.Muted(task.Settings.Repetitions + " reps", 14);
                reps.VerticalAlignment = VerticalAlignment.Center;
                grid.Children.Add(Ui.At(reps, 2, 0));
                TextBlock status;
                // Status is chosen in order: a recorded result first, then skipped, then current,
                // then to do. A result with SobRate 87.24 shows "SOB 87.2%", and a missing rate
                // shows as 0.
                if (task.ResultFile != null)
                    status = Ui.Text(String.Format(Ci, "SOB {0:0.#}%", task.SobRate ?? 0), 14.5, FontWeights.SemiBold, "Good");
                else if (task.Skipped)
                    status = Ui.Muted("Skipped", 14);
                else if (isCurrent)
                    status = Ui.Text("Next ›", 14.5, FontWeights.SemiBold, "Accent");
                else
                    status = Ui.Muted("To do", 14);
                status.VerticalAlignment = VerticalAlignment.Center;
                status.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                grid.Children.Add(Ui.At(status, 3, 0));

                PlanTask chosen = task;
                box.MouseLeftButtonUp += (s, e) => shell.OpenSetup(chosen.MovementId, chosen);
                // The current row keeps its AccentSoft background, so only the other rows get a
                // hover colour that resets to transparent.
                if (!isCurrent) {
                    box.MouseEnter += (s, e) => box.Background = Ui.Brush("Ground");
                    box.MouseLeave += (s, e) => box.Background = Brushes.Transparent;
                }
                ContextMenu menu = new ContextMenu();
                MenuItem startItem = new MenuItem { Header = task.ResultFile != null ? "Redo this task" : "Start this task" };
                startItem.Click += (s, e) => shell.OpenSetup(chosen.MovementId, chosen);
                // The skip item is disabled once a result exists, which matches the guard in
                // ToggleSkip.
                MenuItem skipItem = new MenuItem { Header = task.Skipped ? "Undo skip" : "Skip", IsEnabled = task.ResultFile == null };
                skipItem.Click += (s, e) => ToggleSkip(chosen);
                box.KeyDown += (s, e) => {
                    int pos = rowBoxes.IndexOf(box);
                    if (e.Key == Key.Down || e.Key == Key.Up) {
                        // The target index is clamped to the list, so Up on the first row and Down
                        // on the last row keep focus where it is.
                        int next = Math.Max(0, Math.Min(rowBoxes.Count - 1, pos + (e.Key == Key.Down ? 1 : -1)));
                        Center(rowBoxes[next]);
                        rowBoxes[next].Focus();
                    } else if (e.Key == Key.Return) shell.OpenSetup(chosen.MovementId, chosen);
                    else if (e.Key == Key.S || e.Key == Key.Delete) ToggleSkip(chosen);
                    else return;
                    e.Handled = true;
                };
                menu.Items.Add(startItem);
                menu.Items.Add(skipItem);
                box.ContextMenu = menu;
                box.ToolTip = "클릭 또는 Enter: 시작 · 오른쪽 클릭 또는 S: 건너뛰기 / 복원";

                panel.Children.Add(box);
            }
            return panel;
        }

        /// <summary>
        /// Flips the task's skip state, saves the trainee, and rebuilds the page focused on that
        /// task. Tasks that already have a result are left unchanged.
        /// </summary>
        private void ToggleSkip(PlanTask task) {
            if (task.ResultFile != null) return; // 기록이 있는 과제는 건너뛸 수 없음
            task.Skipped = !task.Skipped;
            shell.Store.Save(trainee);
            shell.OpenToday(trainee, task);
        }

        /// <summary>체크 목록의 강조 칸을 보이는 영역 가운데로(키보드 이동 시).</summary>
        private void Center(FrameworkElement box) {
            // TransformToAncestor needs the row to be laid out inside the scroll content. A row
            // that is not visible is skipped.
            if (listScroll == null || !box.IsVisible) return;
            double y = box.TransformToAncestor(listScroll.Content as Visual).Transform(new Point(0, 0)).Y;
            // The row's midline is placed at the viewport's middle, with a floor at zero. For
            // example, y 400, viewport 300 and row 50 give an offset of 400 - 125 = 275.
            listScroll.ScrollToVerticalOffset(Math.Max(0, y - (listScroll.ViewportHeight - box.ActualHeight) / 2));
        }

        /// <summary>
        /// Uses the same precedence as the checklist status text: result, skipped, current, open.
        /// The path coordinates sit in the 24×24 box.
        /// </summary>
        private static UIElement StateIcon(PlanTask task, bool current) {
            Grid g = new Grid { Width = 24, Height = 24, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            if (task.ResultFile != null) {
                g.Children.Add(new System.Windows.Shapes.Ellipse { Fill = Ui.Brush("Good") });
                System.Windows.Shapes.Path check = new System.Windows.Shapes.Path { Data = Geometry.Parse("M6.5,12.5 L10.5,16.5 L17.5,8") };
                check.Stroke = Brushes.White;
                check.StrokeThickness = 2.4;
                check.StrokeStartLineCap = PenLineCap.Round;
                check.StrokeEndLineCap = PenLineCap.Round;
                g.Children.Add(check);
            } else if (task.Skipped) {
                g.Children.Add(new System.Windows.Shapes.Ellipse { Fill = Ui.Brush("Line") });
                System.Windows.Shapes.Path dash = new System.Windows.Shapes.Path { Data = Geometry.Parse("M8,12 H16") };
                dash.Stroke = Ui.Brush("Muted");
                dash.StrokeThickness = 2.4;
                dash.StrokeStartLineCap = PenLineCap.Round;
                dash.StrokeEndLineCap = PenLineCap.Round;
                g.Children.Add(dash);
            } else if (current) {
                g.Children.Add(new System.Windows.Shapes.Ellipse { Fill = Ui.Brush("Accent") });
                g.Children.Add(new System.Windows.Shapes.Path { Data = Geometry.Parse("M10,7.5 L16.5,12 L10,16.5 Z"), Fill = Brushes.White });
            } else {
                g.Children.Add(new System.Windows.Shapes.Ellipse { Stroke = Ui.Brush("Field"), StrokeThickness = 2 });
            }
            return g;
        }

        /// <summary>
        /// Creates one tile per movement id, from 1 up to Movements.Names.Length. Each tile shows
        /// the first result in the list for that id, and clicking it opens setup with no plan task.
        /// </summary>
        private UIElement DailyTiles(List<ResultSummary> results, int columns) {
            UniformGrid grid = new UniformGrid { Columns = columns };
            for (int id = 1; id <= Movements.Names.Length; id++) {
                ResultSummary latest = results.FirstOrDefault(delegate(ResultSummary r) { return r.MovementId == id; });
                // A for-loop variable is shared across iterations, so without this per-iteration
                // copy every tile's click would see the final id.
                int movement = id;
                Button tile = new Button {
                    Style = Ui.Style("Secondary"),
                    Margin = new Thickness(0, 0, 8, 8),
                    Padding = new Thickness(8, 6, 8, 6),
                    Height = 58,
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left
                };
                StackPanel text = Ui.Stack(
                    Ui.Text(Movements.Name(id), 13, FontWeights.SemiBold, "Ink"),
                    Ui.Muted(latest == null ? "Not trained yet" : String.Format(Ci, "SOB {0:0.#}% · {1}", latest.SobRate, latest.EndedLocal.Substring(5, 5)), 11.5));
                tile.Content = Badges.Named(id, text, 24);
                tile.Click += (s, e) => shell.OpenSetup(movement, null);
                grid.Children.Add(tile);
            }
            return Ui.Stack(Ui.Caption("Daily Training · any movement"), grid);
        }

        /// <summary>
        /// Lists at most the first six results, showing movement, end time and a " · stopped"
        /// marker on the left, and SOB rate and mean time on the right. A result with no mean time
        /// shows a dash, and an empty list shows only a placeholder line.
        /// </summary>
        private static UIElement Recent(List<ResultSummary> results) {
            StackPanel panel = new StackPanel();
            panel.Children.Add(Ui.Caption("Recent results"));
            if (results.Count == 0)
                panel.Children.Add(Ui.Muted("첫 훈련을 마치면 여기에 결과가 쌓입니다.", 14));
            foreach (ResultSummary result in results.Take(6)) {
                Grid row = Ui.Columns(Ui.Star(1), GridLength.Auto);
                row.Margin = new Thickness(0, 0, 0, 10);
                row.Children.Add(Ui.At(Badges.Named(result.MovementId, Ui.Stack(
                    Ui.Text(Movements.Name(result.MovementId), 15, FontWeights.SemiBold, "Ink"),
                    Ui.Muted(result.EndedLocal + (result.Completed ? "" : " · stopped"), 13)), 28), 0, 0));
                StackPanel metrics = Ui.Stack(
                    Ui.Text(String.Format(Ci, "{0:0.#}%", result.SobRate), 16, FontWeights.Bold, "Good"),
                    Ui.Muted(result.MeanMs.HasValue ? String.Format(Ci, "{0:0.#} ms", result.MeanMs.Value) : "—", 13));
                // Both children were created just above by Ui.Text and Ui.Muted, which return
                // TextBlock elsewhere in this class. This is why the cast holds.
                foreach (var child in metrics.Children)
                    ((TextBlock)child).HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                row.Children.Add(Ui.At(metrics, 1, 0));
                panel.Children.Add(row);
            }
            return panel;
        }
    }
}
