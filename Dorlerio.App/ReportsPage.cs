/*
 * Builds the trainee reports page as a WPF grid. The constructor loads every result for the
 * shell's current trainee, builds the selector chips and empty content hosts, and wires each
 * chip's Changed event to Refresh. Refresh filters the results by the chosen period, groups RT and
 * Daily tasks into sessions, and rebuilds the chart, baseline comparison, short-test, records and
 * LTA blocks into their hosts. BuildDocument reuses the same static builders to lay out A4
 * landscape FixedPages for printing, while PrintAnalysis hands off to SessionReports for separate
 * per-kind documents. midChoice carries the chosen Mid assessment from the screen into the printed
 * LTA table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Dorlerio.Core;

namespace Dorlerio.App
{
    /// <summary>
    /// Reports. Graphs and tables across sessions: Mean ms, SOB%, BTB, Late%, and
    /// regularly developed short tests (ST1/ST2) by visit. Baseline comparison over all exercises
    /// or per exercise. Everything charted is in the printable report too.
    /// </summary>
    sealed class ReportsPage : Grid
    {
        /// <summary>
        /// Invariant culture keeps number and date text, and the parsing of chip keys, the same on
        /// every machine.
        /// </summary>
        static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

        readonly Shell shell;
        readonly TraineeProfile trainee;
        /// <summary>
        /// Every result of the trainee, loaded once in the constructor. It stays null when no
        /// trainee is selected. Refresh filters it by period, but the LTA block and the printed LTA
        /// table use it whole.
        /// </summary>
        readonly List<ResultSummary> all;
        /// <summary>
        /// Refresh refills each of these hosts; the surrounding page layout is built only once.
        /// </summary>
        readonly ContentControl chartHost = new ContentControl();
        readonly ContentControl compareHost = new ContentControl();
        readonly ContentControl stHost = new ContentControl();
        readonly ContentControl recordsHost = new ContentControl();
        readonly ContentControl ltaHost = new ContentControl();
        /// <summary>
        /// Id of the Mid assessment picked in the LTA chips. It stays null until a choice is made,
        /// and then the latest Mid is used.
        /// </summary>
        string midChoice;
        /// <summary>
        /// These stay null when there is no trainee or no records, so any method reading them may
        /// run only after the constructor has built them.
        /// </summary>
        Chips period, exercise, metric, baseline;

        public ReportsPage(Shell shell)
        {
            this.shell = shell;
            trainee = shell.Trainee;
            Margin = new Thickness(40, 32, 40, 24);
            // Without a trainee, only a prompt is shown, and the results list and chips are never
            // created.
            if (trainee == null)
            {
                Children.Add(Ui.Stack(Orientation.Vertical, 10,
                    Ui.Text("Reports", 30, FontWeights.Bold, "Ink"),
                    Ui.Muted("먼저 Trainees에서 훈련자를 고르세요.", 15)));
                return;
            }
            all = shell.Store.Results(trainee.Id);
            // Row 0 holds the header. Row 1 takes the remaining height for either the scrolling
            // content or the empty-records message.
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var header = Ui.Columns(Ui.Star(1), GridLength.Auto);
            header.Children.Add(Ui.At(Ui.Stack(new UIElement[]
            {
                Ui.Muted(trainee.ExternalId, 13),
                Ui.Text("Reports · " + trainee.Name, 28, FontWeights.Bold, "Ink")
            }), 0));
            var print = Ui.Primary("Print / PDF");
            print.VerticalAlignment = VerticalAlignment.Bottom;
            print.Click += (s, e) => Print();
            // This button opens a menu of SessionReports kinds rather than printing directly.
            var analysis = Ui.Secondary("Performance PDF ▾");
            analysis.VerticalAlignment = VerticalAlignment.Bottom;
            analysis.Margin = new Thickness(0, 0, 10, 0);
            analysis.ContextMenu = new ContextMenu();
            // One menu item per kind. The st kind is titled on its own, and every other kind gets
            // a Regular Training prefix.
            foreach (var kind in SessionReports.Kinds)
            {
                // Each handler prints the kind belonging to its own item.
                var chosen = kind;
                var item = new MenuItem
                {
                    Header = (kind == "st" ? "" : "Regular Training · ") + SessionReports.Title(kind)
                };
                item.Click += (s, e) => PrintAnalysis(chosen);
                analysis.ContextMenu.Items.Add(item);
            }
            // A left click opens the context menu directly under the button, instead of waiting
            // for the usual right click.
            analysis.Click += (s, e) =>
            {
                analysis.ContextMenu.PlacementTarget = analysis;
                analysis.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                analysis.ContextMenu.IsOpen = true;
            };
            // Ui.Columns gave two columns here. Inserting an Auto column at index 1 makes three,
            // so analysis sits in column 1 and print at the far right in column 2.
            header.ColumnDefinitions.Insert(1, new ColumnDefinition { Width = GridLength.Auto });
            header.Children.Add(Ui.At(analysis, 1));
            header.Children.Add(Ui.At(print, 2));
            Children.Add(Ui.At(header, 0));

            // With no records at all, the chips and hosts are never built, and period and exercise
            // stay null. Refresh and BuildDocument must not run in this state, so Print is off.
            if (all.Count == 0)
            {
                print.IsEnabled = false;
                var empty = Ui.Muted("아직 기록이 없습니다. 훈련을 마치면 여기에서 그래프와 표로 볼 수 있습니다.", 15);
                empty.Margin = new Thickness(0, 24, 0, 0);
                Children.Add(Ui.At(empty, 0, 1));
                return;
            }

            // Chip keys are either all or a day count that InPeriod parses.
            period = new Chips(Chips.Of("all", "All dates", "30", "Last 30 days", "7", "Last 7 days"), "all");
            var exercises = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>(ReportMath.AllExercises.ToString(Ci), "All exercises")
            };
            // Only movements with at least one record get a chip, ordered by id.
            foreach (int id in all.Select(r => r.MovementId).Distinct().OrderBy(x => x))
                exercises.Add(new KeyValuePair<string, string>(
                    id.ToString(Ci), Movements.Name(id)));
            // The All exercises key is ReportMath.AllExercises written as text, so Refresh can
            // parse every exercise key as an int.
            exercise = new Chips(exercises, ReportMath.AllExercises.ToString(Ci));
            // SOB count is left out of the metric choices, and Mean ms starts selected.
            metric = new Chips(ReportMath.Metrics
                .Where(m => m != "SOB count").Select(m => new KeyValuePair<string, string>(m, m)), "Mean ms");
            baseline = new Chips(Chips.Of("previous", "vs Previous", "best", "vs Best"), "previous");
            // Any chip change rebuilds every host, not only the block that chip belongs to.
            period.Changed += (s) => Refresh();
            exercise.Changed += (s) => Refresh();
            metric.Changed += (s) => Refresh();
            baseline.Changed += (s) => Refresh();

            // Only period, exercise and metric sit in the top card; the baseline chips live in the
            // comparison card.
            var controls = Ui.Card(Ui.Stack(Orientation.Vertical, 4,
                    Labeled("Period", period),
                    Labeled("Exercise", exercise),
                    Labeled("Metric", metric)), 20, 18);
            var chartCard = Ui.Card(chartHost, 24, 18);
            chartCard.Margin = new Thickness(0, 16, 0, 0);
            var grid = Ui.Columns(Ui.Star(1.25), Ui.Px(16), Ui.Star(1));
            grid.Margin = new Thickness(0, 16, 0, 0);
            grid.Children.Add(Ui.At(Ui.Card(Ui.Stack(Orientation.Vertical, 4,
                Ui.Columns(), baseline, compareHost), 24, 18), 0));
            grid.Children.Add(Ui.At(Ui.Card(stHost, 24, 18), 2));
            var recordsCard = Ui.Card(recordsHost, 24, 18);
            recordsCard.Margin = new Thickness(0, 16, 0, 0);
            var ltaCard = Ui.Card(ltaHost, 24, 18);
            ltaCard.Margin = new Thickness(0, 16, 0, 0);
            // Vertical order: controls, chart, LTA, then the comparison and short-test pair, then
            // the records.
            var stack = Ui.Stack(controls, chartCard, ltaCard, grid, recordsCard);
            stack.Margin = new Thickness(0, 18, 0, 0);
            Children.Add(Ui.At(new ScrollViewer { Content = stack,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 0, 1));
            // Fills every host once for the initial chip selections.
            Refresh();
        }

        static UIElement Labeled(string label, UIElement chips)
        {
            // Puts a muted label in a fixed 90-pixel column beside its chips. The 10-pixel top
            // margin moves the label down next to the chip row.
            var grid = Ui.Columns(Ui.Px(90), Ui.Star(1));
            var t = Ui.Muted(label, 14);
            t.Margin = new Thickness(0, 10, 0, 0);
            grid.Children.Add(Ui.At(t, 0));
            grid.Children.Add(Ui.At(chips, 1));
            return grid;
        }

        List<ResultSummary> InPeriod()
        {
            // For all, returns the whole list. Otherwise returns the results whose report start is
            // on or after midnight of the first day in the window.
            if (period.Selected == "all") return all;
            // Example: with 7 selected, since is today's date minus 6 days at 00:00, so the window
            // covers seven calendar days including today.
            var since = DateTime.Now.Date.AddDays(-int.Parse(period.Selected, Ci) + 1);
            return all.Where(r => Store.ToReport(r).Started >= since).ToList();
        }

        /// <summary>
        /// One point per evaluation session: RT and Daily tasks grouped by plan and visit, or each
        /// task on its own when it has no visit.
        /// </summary>
        internal static List<ReportSession> Sessions(IEnumerable<ResultSummary> source)
        {
            // Only RT and Daily results count. Tasks with a visit group by plan name and visit
            // number; a task without a visit forms its own group, keyed by file.
            return source.Where(r => r.Kind == "RT" || r.Kind == "Daily")
                .GroupBy(r => r.Visit > 0
                    ? "visit:" + r.PlanName + ":" + r.Visit
                    : "task:" + r.File)
                .Select(g =>
                {
                    // Started is the earliest task start in the group. The label takes its visit
                    // from the group's first result, e.g. V3 followed by the month-day, or just
                    // the month-day when visit is 0.
                    var tasks = g.Select(Store.ToReport).ToList();
                    var started = tasks.Min(t => t.Started);
                    var first = g.First();
                    var s = new ReportSession
                    {
                        Key = g.Key,
                        Started = started,
                        Label = (first.Visit > 0 ? "V" + first.Visit + " " : "") + started.ToString("MM-dd", Ci)
                    };
                    s.Tasks.AddRange(tasks);
                    // The visit is carried beside the session only for ordering. Sessions sort by
                    // start, then visit, then key in ordinal order, so equal starts still get a
                    // fixed order.
                    return new { Session = s, Visit = first.Visit };
                })
                .OrderBy(s => s.Session.Started).ThenBy(s => s.Visit).ThenBy(s => s.Session.Key, StringComparer.Ordinal)
                .Select(s => s.Session)
                .ToList();
        }

        void Refresh()
        {
            // The period filter applies to sessions, short tests and records; the LTA block below
            // receives all results instead.
            var sel = InPeriod();
            var sessions = Sessions(sel);
            // Exercise id AllExercises is the "All exercises" choice, not a single movement.
            // Comparison and ChartBlock treat it the same way.
            int ex = int.Parse(exercise.Selected, Ci);
            // The chart shows only the metric chip's choice, drawn 300 pixels high.
            chartHost.Content = ChartBlock(sessions, ex, metric.Selected, 300);
            // The baseline chip switches the comparison between the previous session and the best
            // in the period.
            compareHost.Content = Comparison(sessions, baseline.Selected == "best");
            stHost.Content = ShortTests(sel);
            recordsHost.Content = Records(sel, 40);
            // Choosing a Mid stores its id and rebuilds the whole page, so the new choice is read
            // back through midChoice.
            ltaHost.Content = LtaBlock(all, midChoice, c => { midChoice = c; Refresh(); },
                () => shell.OpenLtaReport(trainee, null));
        }

        /// <summary>One line chart for an exercise (or All exercises) across sessions.</summary>
        static UIElement ChartBlock(List<ReportSession> sessions, int ex, string name, double height)
        {
            // One point per session. ReportMath.Value may return null for a session, leaving that
            // point without a value.
            var points = sessions.Select(s => new KeyValuePair<string, double?>(
                s.Label, ReportMath.Value(s, ex, name))).ToList();
            string title = (ex == ReportMath.AllExercises ? "All Exercises" : Movements.Name(ex)) + " · " + name + " by session";
            // The caption hint depends on the metric: lower-is-better metrics, Late % with its
            // balance point, or higher-is-better for the rest.
            string good = ReportMath.LowerIsBetter(name) ? "lower is better"
                            : name == "Late %" ? "50% = balanced early/late" : "higher is better";
            // Late % gets a reference line at 50. Every metric whose name ends in %, such as SOB
            // %, is drawn as a percentage.
            var chart = new LineChart(points, name == "Late %" ? 50 : (double?)null,
                                      name.EndsWith("%", StringComparison.Ordinal)) { Height = height };
            return Ui.Stack(Ui.Caption(title + " · " + good), chart,
                Ui.Muted("각 회차에서 동작마다 가장 좋은 과제(입력 20개 이상)를 고르고, 전체는 입력 수로 가중합니다. " +
                         "빈 회차는 점을 이어서만 보여 줍니다.", 12));
        }

        /// <summary>
        /// Latest vs the previous session (or the best in the period), per exercise: values and the
        /// "% improvement"-style change the reports show (reduced error).
        /// </summary>
        static UIElement Comparison(List<ReportSession> sessions, bool best)
        {
            var stack = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            // Latest is the last session in start order. With no sessions, a message replaces the
            // table.
            var latest = sessions.LastOrDefault();
            if (latest == null)
            {
                stack.Children.Add(Ui.Muted("이 기간에 RT 기록이 없습니다.", 14));
                return stack;
            }
            // Previous is the session just before the latest, or null when there is only one
            // session.
            var prev = sessions.Count > 1 ? sessions[sessions.Count - 2] : null;
            stack.Children.Add(Ui.Caption("Mean ms · latest " + latest.Label + " vs " +
                (best ? "best in period" : prev != null ? "previous " + prev.Label : "previous (none)")));
            var grid = Ui.Columns(Ui.Star(1.6), Ui.Star(1), Ui.Star(1), Ui.Star(1));
            int row = 0;
            // Adds one auto-height row of four cells. Every column after the first is right
            // aligned.
            Action<UIElement, UIElement, UIElement, UIElement> add = (a, b, c, d) =>
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                foreach (var cell in new[] { Tuple.Create(a, 0), Tuple.Create(b, 1), Tuple.Create(c, 2), Tuple.Create(d, 3) })
                {
                    var f = (FrameworkElement)cell.Item1;
                    f.Margin = new Thickness(0, 3, 0, 3);
                    if (cell.Item2 > 0) f.HorizontalAlignment = HorizontalAlignment.Right;
                    grid.Children.Add(Ui.At(f, cell.Item2, row));
                }
                row++;
            };
            add(Ui.Muted("Exercise", 13), Ui.Muted(best ? "Best" : "Previous", 13),
                Ui.Muted("Latest", 13), Ui.Muted("Change", 13));
            // Rows run over exercise ids 1 to AllExercises inclusive, so the final row is the
            // bolded All Exercises total. An id with neither a latest nor a baseline value is
            // skipped.
            for (int ex = 1; ex <= ReportMath.AllExercises; ex++)
            {
                double? now = ReportMath.Value(latest, ex, "Mean ms");
                // In best mode, the baseline is the lowest Mean ms across the period's sessions,
                // the latest one included. If no session has a value, DefaultIfEmpty yields a
                // single null, and Min over nullables then returns null.
                double? before = best
                    ? sessions.Select(s => ReportMath.Value(s, ex, "Mean ms")).Where(v => v != null).DefaultIfEmpty().Min()
                    : prev != null ? ReportMath.Value(prev, ex, "Mean ms") : (double?)null;
                if (now == null && before == null) continue;
                // A positive change is colored Good, a negative one Danger, and zero or null
                // Muted.
                double? imp = ReportMath.Improvement(before, now, false);
                // Example: an improvement of 12.4 shows as +12%, and -3.2 as -3%.
                string text = imp == null ? "—" : (imp > 0 ? "+" : "") + imp.Value.ToString("0", Ci) + "%";
                add(Ui.Text(ex == ReportMath.AllExercises ? "All Exercises" : Movements.Name(ex), 14, ex == ReportMath.AllExercises ? FontWeights.Bold : FontWeights.Normal, "Ink"),
                    Ui.Text(Ms(before), 14), Ui.Text(Ms(now), 14, FontWeights.SemiBold, "Ink"),
                    Ui.Text(text, 14, FontWeights.SemiBold, imp > 0 ? "Good" : (imp < 0 ? "Danger" : "Muted")));
            }
            stack.Children.Add(grid);
            stack.Children.Add(Ui.Muted("Change: 줄어든 오차의 비율(반올림한 값 기준). +는 좋아짐.", 12));
            return stack;
        }

        /// <summary>One Pre/Mid/Post comparison set.</summary>
        internal sealed class Assessment
        {
            /// <summary>
            /// Id is the AssessmentId shared by its results, and Stage is taken from the group's
            /// first result.
            /// </summary>
            public string Id;
            public string Stage;
            public DateTime Started;
            /// <summary>
            /// The label counts filled steps against a fixed 14.
            /// </summary>
            public string Label { get { return Stage + " · " + Started.ToString("yyyy-MM-dd", Ci) + " · " + Steps.Count + "/14"; } }
            /// <summary>
            /// Metrics keyed by step number within 1..LtaMath.Steps. A step with no completed,
            /// non-skipped run is absent.
            /// </summary>
            public Dictionary<int, TaskMetrics> Steps = new Dictionary<int, TaskMetrics>();
        }

        /// <summary>LTA plan results grouped by assessment, latest attempt per task, Pre → Mid* → Post.</summary>
        internal static List<Assessment> Assessments(IEnumerable<ResultSummary> source)
        {
            var groups = new List<Assessment>();
            // Only LTA results with a non-empty AssessmentId are used, and results sharing an id
            // form one assessment.
            foreach (var g in source.Where(r => r.Kind == "LTA" && r.AssessmentId.Length > 0).GroupBy(r => r.AssessmentId))
            {
                // Started is the earliest start among all of the assessment's results, skipped or
                // incomplete ones included.
                var a = new Assessment { Id = g.Key, Stage = g.First().Stage, Started = g.Min(r => Store.ToReport(r).Started) };
                // Runs are visited in ordinal file order, so a later file overwrites an earlier
                // one for the same step. Step numbers outside 1..LtaMath.Steps are dropped.
                foreach (var r in g.Where(r => r.Completed && !r.Skipped).OrderBy(r => r.File, StringComparer.Ordinal))
                    if (r.Step >= 1 && r.Step <= LtaMath.Steps) a.Steps[r.Step] = Store.ToReport(r).Metrics;
                // An assessment is kept even when none of its runs qualified, which leaves Steps
                // empty.
                groups.Add(a);
            }
            // Pre sorts first and Post last, with every other stage in between. Ties within a
            // stage sort by start.
            return groups.OrderBy(a => a.Stage == "Pre" ? 0 : a.Stage == "Post" ? 2 : 1)
                         .ThenBy(a => a.Started).ToList();
        }

        static string StepLabel(int step)
        {
            // The last step is named explicitly; every other step takes the name of the movement
            // LtaMath maps it to.
            return step == LtaMath.Steps ? "Two Hands (repeat)" : Movements.Name(LtaMath.MovementOf(step));
        }

        /// <summary>
        /// Comparison over LTA records only: the three assessment tables side by side,
        /// Pre → Mid → Post improvement, and (when there are several Mids) a choice of the Mid to show.
        /// </summary>
        static UIElement LtaBlock(List<ResultSummary> source, string midChoice, Action<string> chooseMid, Action openReport)
        {
            var stack = new StackPanel();
            var openButton = Ui.Secondary("LTA report · Print / PDF");
            openButton.HorizontalAlignment = HorizontalAlignment.Left;
            openButton.Margin = new Thickness(0, 0, 0, 10);
            // openReport may be null, in which case the button does nothing.
            openButton.Click += (s, e) => { if (openReport != null) openReport(); };
            var heading = Ui.Columns(Ui.Star(1), GridLength.Auto);
            heading.Children.Add(Ui.At(Ui.Caption("LTA · Pre / Mid / Post"), 0));
            heading.Children.Add(Ui.At(openButton, 1));
            stack.Children.Add(heading);
            var assessments = Assessments(source);
            if (assessments.Count == 0)
            {
                stack.Children.Add(Ui.Muted("LTA 기록이 없습니다. 템플릿에서 + LTA Pre/Mid/Post로 " +
                                            "평가를 넣고 진행하면 여기서 비교합니다.", 14));
                return stack;
            }
            // Pre is the first Pre in sort order and Post the last Post. Any of pre, mid and post
            // may be null, and its column then shows none.
            var pre = assessments.FirstOrDefault(a => a.Stage == "Pre");
            var post = assessments.LastOrDefault(a => a.Stage == "Post");
            var mids = assessments.Where(a => a.Stage.StartsWith("Mid", StringComparison.Ordinal)).ToList();
            // The stored choice wins while it still matches a Mid; otherwise the last Mid in order
            // is used.
            var mid = mids.FirstOrDefault(a => a.Id == midChoice) ?? mids.LastOrDefault();
            // Chips appear only when there is more than one Mid; mid cannot be null here because
            // mids is not empty.
            if (mids.Count > 1)
            {
                var chips = new Chips(mids.Select((m, i) => new KeyValuePair<string, string>(
                    m.Id, m.Stage + " · " + m.Started.ToString("MM-dd", Ci))), mid.Id);
                // Selecting a chip calls back into the page, which stores the id and rebuilds.
                chips.Changed += id => chooseMid(id);
                stack.Children.Add(chips);
            }
            stack.Children.Add(LtaTable(pre, mid, post));
            stack.Children.Add(Ui.Muted("각 칸: 평균 오차 · 빠름 : 늦음 비율. 묶음은 과제마다 한 항씩 단순 평균하며, " +
                                        "빠진 과제가 있으면 비웁니다. 향상 = (Pre − Post) ÷ Pre.", 12));
            return stack;
        }

        internal static Grid LtaTable(Assessment pre, Assessment mid, Assessment post)
        {
            // Each of pre, mid and post becomes null or LtaMath's item list, indexed by steps
            // first and then groups. Every non-null list must hold at least Steps plus
            // Groups.Length items for the loop below.
            var sets = new[] { pre, mid, post }.Select(a => a == null ? null
                : LtaMath.Items(a.Steps, s => StepLabel(s))).ToArray();
            var grid = Ui.Columns(Ui.Star(1.5), Ui.Star(1.2), Ui.Star(1.2), Ui.Star(1.2), Ui.Star(0.8));
            int row = 0;
            // Adds a row of any number of cells. Cells after the first are right aligned, and
            // every cell keeps an 8-pixel gap on its right.
            Action<UIElement[]> add = cells =>
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                for (int c = 0; c < cells.Length; c++)
                {
                    var f = (FrameworkElement)cells[c];
                    f.Margin = new Thickness(0, 3, 8, 3);
                    if (c > 0) f.HorizontalAlignment = HorizontalAlignment.Right;
                    grid.Children.Add(Ui.At(f, c, row));
                }
                row++;
            };
            // A column head shows the stage name and start month-day, or none when that assessment
            // is missing.
            Func<Assessment, string, TextBlock> head = (a, name) =>
                Ui.Muted(name + (a == null ? " · none" : " · " + a.Started.ToString("MM-dd", Ci)), 13);
            add(new UIElement[] { Ui.Muted("Exercise / group", 13), head(pre, "Pre"), head(mid, mid != null ? mid.Stage : "Mid"),
                head(post, "Post"), Ui.Muted("Pre → Post", 13) });
            // Indexes below Steps are single steps and the rest are groups. For instance, if Steps
            // were 14 and Groups had 3 entries, i would run from 0 to 16, and i = 14 would be the
            // first group.
            int total = LtaMath.Steps + LtaMath.Groups.Length;
            for (int i = 0; i < total; i++)
            {
                // The label comes from the first present set. With no set present, it falls back
                // to a numbered step name or to the group name.
                string label = sets.Where(s => s != null).Select(s => s[i].Label).FirstOrDefault()
                    ?? (i < LtaMath.Steps ? (i + 1) + ". " + StepLabel(i + 1) : LtaMath.GroupNames[i - LtaMath.Steps]);
                // The improvement compares Pre with Post only; the Mid column never affects it.
                double? imp = LtaMath.Improvement(
                    sets[0] == null ? (double?)null : sets[0][i].Mean,
                    sets[2] == null ? (double?)null : sets[2][i].Mean);
                bool group = i >= LtaMath.Steps;
                add(new UIElement[] { Ui.Text(label, 13.5, group ? FontWeights.SemiBold : FontWeights.Normal, "Ink"),
                    Cell(sets[0], i), Cell(sets[1], i), Cell(sets[2], i),
                    Ui.Text(imp == null ? "—" : imp.Value.ToString("0", Ci) + "%", 13.5, FontWeights.SemiBold,
                            imp > 0 ? "Good" : (imp < 0 ? "Danger" : "Muted")) });
            }
            // Two closing rows, Best first and then Worst. Each uses LtaMath.Extreme per set: the
            // key is the mean in ms, and the value's strings are joined by commas.
            foreach (bool best in new[] { true, false })
            {
                var extremes = new List<UIElement> { Ui.Text(best ? "Best" : "Worst", 13.5, FontWeights.Bold, "Ink") };
                foreach (var s in sets)
                {
                    if (s == null) { extremes.Add(Ui.Muted("—", 13.5)); continue; }
                    var value = LtaMath.Extreme(s, best);
                    var text = Ui.Text(value.Key == null ? "—"
                        : value.Key.Value.ToString("0.0", Ci) + " ms · " + string.Join(", ", value.Value), 12.5);
                    text.TextAlignment = TextAlignment.Right;
                    extremes.Add(text);
                }
                // An empty fifth cell keeps the row's cell count equal to the Pre → Post layout.
                extremes.Add(Ui.Muted("", 12));
                add(extremes.ToArray());
            }
            return grid;
        }

        /// <summary>Mean ms plus early:late ratio for one LTA cell.</summary>
        static TextBlock Cell(List<LtaItem> set, int i)
        {
            // A missing set or a null mean shows a dash.
            if (set == null || set[i].Mean == null) return Ui.Muted("—", 13.5);
            var item = set[i];
            // Appends early:late when EarlyPercent is set. Example: mean 23.46 with 40 and 60
            // gives 23.5 ms · 40:60.
            var late = item.EarlyPercent == null ? ""
                : string.Format(Ci, " · {0:0}:{1:0}", item.EarlyPercent.Value, item.LatePercent.Value);
            var text = Ui.Text(item.Mean.Value.ToString("0.0", Ci) + " ms" + late, 13.5);
            text.TextWrapping = TextWrapping.NoWrap;
            return text;
        }

        /// <summary>
        /// Formats with one decimal, or returns a dash for null.
        /// </summary>
        static string Ms(double? v) { return v == null ? "—" : v.Value.ToString("0.0", Ci); }

        /// <summary>
        /// ST1/ST2 by visit, the best repeat of each kind per visit ("regularly developed short tests").
        /// </summary>
        static UIElement ShortTests(List<ResultSummary> rows, int limit = 12)
        {
            var stack = new StackPanel();
            stack.Children.Add(Ui.Caption("ST1 / ST2 by visit · Mean ms · SOB %"));
            // Only ST1 and ST2 results count; with none in the period, a message replaces the
            // table.
            var st = rows.Where(r => r.Kind == "ST1" || r.Kind == "ST2").ToList();
            if (st.Count == 0)
            {
                stack.Children.Add(Ui.Muted("ST 기록이 없습니다. 템플릿에서 과제 종류를 ST1·ST2로 두면 여기에 모입니다.", 14));
                return stack;
            }
            var grid = Ui.Columns(Ui.Star(1), Ui.Star(1.3), Ui.Star(1.3));
            int row = 0;
            // Adds a row of three cells, muted for the header. The two value columns are right
            // aligned.
            Action<string, string, string, bool> add = (a, b, c, head) =>
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var cells = new[] { head ? Ui.Muted(a, 13) : Ui.Text(a, 14),
                                    head ? Ui.Muted(b, 13) : Ui.Text(b, 14),
                                    head ? Ui.Muted(c, 13) : Ui.Text(c, 14) };
                for (int i = 0; i < 3; i++)
                {
                    cells[i].Margin = new Thickness(0, 3, 0, 3);
                    if (i > 0) cells[i].HorizontalAlignment = HorizontalAlignment.Right;
                    grid.Children.Add(Ui.At(cells[i], i, row));
                }
                row++;
            };
            add("Visit", "ST1", "ST2", true);
            // Visit 0 is shown as a dash.
            Func<System.Linq.IGrouping<int, ResultSummary>, string> visitLabel = visit => visit.Key > 0 ? "V" + visit.Key : "—";
            // Visits sort highest first, so a visit-0 group comes last. Only the first limit
            // groups are shown: 12 on screen and 30 in print.
            foreach (var visit in st.GroupBy(r => r.Visit).OrderByDescending(g => g.Key).Take(limit))
                add(visitLabel(visit), BestRepeat(visit, "ST1"), BestRepeat(visit, "ST2"), false);
            stack.Children.Add(grid);
            return stack;
        }

        /// <summary>Best (lowest mean) repeat of one ST kind in a visit: mean ms and SOB%.</summary>
        static string BestRepeat(System.Linq.IGrouping<int, ResultSummary> visit, string kind)
        {
            // Null means sort as double.MaxValue, so a repeat with a mean always wins over one
            // without. If the winner still has no mean, no repeat of that kind had one.
            var best = visit.Where(x => x.Kind == kind).OrderBy(x => x.MeanMs ?? double.MaxValue).FirstOrDefault();
            if (best == null || best.MeanMs == null) return "—";
            // Example: 32.04 ms with 40 hits and 10 SOB hits gives 32.0 · 25%; zero hits shows 0%.
            return string.Format(Ci, "{0:0.0} · {1:0}%", best.MeanMs.Value, best.Hits > 0 ? 100.0 * best.SobHits / best.Hits : 0);
        }

        static UIElement Records(List<ResultSummary> rows, int limit)
        {
            var stack = new StackPanel();
            // When rows exceed the limit, the caption says how many are shown and that printing
            // includes every row.
            stack.Children.Add(Ui.Caption("Records · newest first" + (rows.Count > limit ? " · " + limit + " of " + rows.Count + " (Print shows all)" : "")));
            // Takes the first limit rows in the order they are given.
            stack.Children.Add(RecordTable(rows.Take(limit).ToList()));
            return stack;
        }

        static Grid RecordTable(List<ResultSummary> rows)
        {
            var grid = Ui.Columns(Ui.Star(1.3), Ui.Star(0.6), Ui.Star(1.5), Ui.Star(0.7), Ui.Star(0.8),
                                  Ui.Star(0.8), Ui.Star(0.6), Ui.Star(0.6), Ui.Star(0.8));
            // Columns from Inputs onward are numeric and right aligned, in both the head and the
            // body.
            string[] heads = { "Date", "Kind", "Exercise", "Inputs", "Mean ms", "SOB %", "BTB", "Boost", "Late %" };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < heads.Length; c++)
            {
                var h = Ui.Muted(heads[c], 13);
                if (c >= 3) h.HorizontalAlignment = HorizontalAlignment.Right;
                grid.Children.Add(Ui.At(h, c, 0));
            }
            int r = 1;
            foreach (var s in rows)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // Inputs shows hits over evaluated. SOB % is SOB hits over hits, or a dash when
                // there are no hits, and stopped tasks are marked on the exercise name.
                string[] cells =
                {
                    s.EndedLocal, s.Kind + (s.Visit > 0 ? " V" + s.Visit : ""),
                    Movements.Name(s.MovementId) + (s.Completed ? "" : " (stopped)"),
                    s.Hits + "/" + s.Evaluated,
                    s.MeanMs == null ? "—" : s.MeanMs.Value.ToString("0.0", Ci),
                    s.Hits > 0 ? (100.0 * s.SobHits / s.Hits).ToString("0", Ci) : "—",
                    s.Btb.ToString(Ci), s.Boost.ToString(Ci),
                    s.LatePercent == null ? "—" : s.LatePercent.Value.ToString("0", Ci)
                };
                for (int c = 0; c < cells.Length; c++)
                {
                    var t = Ui.Text(cells[c], 13.5);
                    // No wrapping keeps every record on a single line per row.
                    t.TextWrapping = TextWrapping.NoWrap;
                    t.Margin = new Thickness(0, 4, 8, 4);
                    if (c >= 3) t.HorizontalAlignment = HorizontalAlignment.Right;
                    grid.Children.Add(Ui.At(t, c, r));
                }
                r++;
            }
            return grid;
        }

        void Print()
        {
            // Uses the dialog's own page settings; BuildDocument fixes the page size itself.
            var dialog = new PrintDialog();
            if (dialog.ShowDialog() != true) return;
            // The document is built after the dialog closes, from the chips' state at that moment.
            var document = BuildDocument();
            dialog.PrintDocument(document.DocumentPaginator, "DORLERIO Report · " + trainee.Name);
        }

        void PrintAnalysis(string kind)
        {
            var dialog = new PrintDialog();
            // A4 landscape is preset before the dialog opens, so the user starts from it.
            dialog.PrintTicket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
            dialog.PrintTicket.PageOrientation = PageOrientation.Landscape;
            if (dialog.ShowDialog() != true) return;
            // SessionReports receives every result, not the period-filtered list.
            dialog.PrintDocument(SessionReports.Document(kind, trainee, all).DocumentPaginator,
                "DORLERIO " + SessionReports.Title(kind) + " · " + trainee.Name);
        }

        /// <summary>
        /// The report as printed/PDF: A4 landscape pages of large charts and a records table, all from
        /// the trainee's local records. Same content as Reports, always selectable by date.
        /// </summary>
        public FixedDocument BuildDocument()
        {
            // Uses the on-screen period and exercise, but not the metric or baseline chips: four
            // fixed metrics are charted, and the comparison always uses the previous session.
            var rows = InPeriod();
            var sessions = Sessions(rows);
            int ex = int.Parse(exercise.Selected, Ci);
            var document = new FixedDocument();
            // 1123 × 794 device-independent pixels is A4 landscape (297 × 210 mm) at 96 pixels per
            // inch.
            var size = new Size(1123, 794);
            document.DocumentPaginator.PageSize = size;
            string title = "DORLERIO Report · " + trainee.Name + (trainee.ExternalId.Length > 0 ? " · " + trainee.ExternalId : "");
            string printed = DateTime.Now.ToString("yyyy-MM-dd HH:mm", Ci);

            // Each item becomes exactly one page, in list order.
            var items = new List<UIElement>
            {
                Ui.Stack(Orientation.Vertical, 12, ChartBlock(sessions, ex, "Mean ms", 230), ChartBlock(sessions, ex, "SOB %", 230)),
                Ui.Stack(Orientation.Vertical, 12, ChartBlock(sessions, ex, "BTB", 200), ChartBlock(sessions, ex, "Late %", 200)),
                Two(Comparison(sessions, false), ShortTests(rows, 30))
            };
            // The LTA comparison is in the report/print version too.
            var assessments = Assessments(all);
            // The LTA page is inserted first. It picks the Mid the same way LtaBlock does, from
            // midChoice or else the last Mid.
            if (assessments.Count > 0)
            {
                var mids = assessments.Where(a => a.Stage.StartsWith("Mid", StringComparison.Ordinal)).ToList();
                var chosen = mids.FirstOrDefault(a => a.Id == midChoice) ?? mids.LastOrDefault();
                items.Insert(0, Ui.Stack(Ui.Caption("LTA · Pre / Mid / Post · 각 칸: 평균 오차 · 빠름:늦음 %"),
                    LtaTable(assessments.FirstOrDefault(a => a.Stage == "Pre"), chosen,
                             assessments.LastOrDefault(a => a.Stage == "Post"))));
            }
            // Records are split into pages of 24 rows. For example, 50 rows give pages for 1–24,
            // 25–48 and 49–50; with no rows, no records page is added.
            const int rowsPerPage = 24;
            for (int start = 0; start < rows.Count; start += rowsPerPage)
                items.Add(Ui.Stack(Ui.Caption("Records · " + (start + 1) + "–" + Math.Min(rows.Count, start + rowsPerPage) + " of " + rows.Count),
                    RecordTable(rows.Skip(start).Take(rowsPerPage).ToList())));
            // Page numbers and the page total come from the final item count, so pages are created
            // only after every item has been added.
            for (int i = 0; i < items.Count; i++)
                document.Pages.Add(Page(size, title, printed, i + 1, items.Count, items[i]));
            return document;
        }

        static UIElement Two(UIElement left, UIElement right)
        {
            // Two columns in a 1.3 : 1 ratio with a 32-pixel gutter.
            var grid = Ui.Columns(Ui.Star(1.3), Ui.Px(32), Ui.Star(1));
            grid.Children.Add(Ui.At(left, 0));
            grid.Children.Add(Ui.At(right, 2));
            return grid;
        }

        static PageContent Page(Size size, string title, string printed, int number, int count, UIElement content)
        {
            var page = new FixedPage
            {
                Width = size.Width, Height = size.Height,
                Background = System.Windows.Media.Brushes.White
            };
            // The panel is inset 48 from the left and 40 from the top, and shrunk by twice those
            // amounts, so opposite margins are equal.
            var panel = new DockPanel
            {
                Width = size.Width - 96, Height = size.Height - 80,
                LastChildFill = true
            };
            var head = Ui.Columns(Ui.Star(1), GridLength.Auto);
            head.Children.Add(Ui.At(Ui.Text(title, 18, FontWeights.Bold, "Ink"), 0));
            head.Children.Add(Ui.At(Ui.Muted("Printed " + printed + " · Page " + number + " of " + count, 11), 1));
            head.Margin = new Thickness(0, 0, 0, 14);
            // The header docks to the top, and the content, added last, fills the rest because
            // LastChildFill is set.
            DockPanel.SetDock(head, Dock.Top);
            panel.Children.Add(head);
            panel.Children.Add(content);
            FixedPage.SetLeft(panel, 48);
            FixedPage.SetTop(panel, 40);
            page.Children.Add(panel);
            // Measure, Arrange and UpdateLayout lay the page out in code, so its charts and grids
            // have their sizes before the paginator prints them.
            page.Measure(size);
            page.Arrange(new Rect(size));
            page.UpdateLayout();
            // PageContent takes its FixedPage through IAddChild.
            var pageContent = new PageContent();
            ((System.Windows.Markup.IAddChild)pageContent).AddChild(page);
            return pageContent;
        }
    }
}
