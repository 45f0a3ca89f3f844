/*
 * Builds a WPF page that shows one trainee's LTA assessments as toggle chips and renders the
 * checked ones as a single result or as a side-by-side comparison. The constructor loads the
 * assessments once, makes one chip per assessment and calls Refresh, which every chip click runs
 * again. Selected turns the checked chips into a list ordered by start time, so the earliest is
 * the baseline and the latest the target. Report draws the on-screen table with theme styles.
 * Print passes the same selection to Document, which puts the table that Paper builds, with fixed
 * print brushes and ruled cells, on one A4 page. Both tables have one row per task, one per group,
 * then Best and Worst rows.
 */
using Dorlerio.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace Dorlerio.App {
    // Selected LTA history.
    internal sealed class LtaReportPage : Grid {
        /// <summary>
        /// The trainee and assessment list are fixed at construction; every later redraw and print
        /// reads these same objects.
        /// </summary>
        private readonly TraineeProfile trainee;
        private readonly List<ReportsPage.Assessment> assessments;
        /// <summary>
        /// Holds the chips in the same order as assessments; each chip's Tag is its assessment,
        /// which is all Selected needs.
        /// </summary>
        private readonly List<ToggleButton> picks = new List<ToggleButton>();
        /// <summary>
        /// The report's only slot inside the card; Refresh swaps its Content rather than rebuilding
        /// the page.
        /// </summary>
        private readonly ContentControl host = new ContentControl();
        public LtaReportPage(Shell shell, TraineeProfile trainee, string focusId, Action close) {
            this.trainee = trainee;
            Background = Ui.Brush("Ground");
            // Loaded once, so results saved while the page is open do not appear. Every "#n" label
            // on the page is this list's index plus one, found through IndexOf.
            assessments = ReportsPage.Assessments(shell.Store.Results(trainee.Id));
            // Row 0 holds the header, chips and hint at their natural height; row 1 gives the
            // scrolling report all remaining height.
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var header = Ui.Columns(Ui.Star(), GridLength.Auto);
            header.Children.Add(Ui.At(Ui.Stack(Ui.Muted(trainee.Name, 13), Ui.Text("LTA Report", 28, FontWeights.Bold, "Ink")), 0, 0));
            var back = Ui.Secondary("Close"); back.Height = 44; back.Click += (s, e) => close();
            var print = Ui.Primary("Print / PDF"); print.Height = 44; print.Margin = new Thickness(10, 0, 0, 0);
            print.Click += (s, e) => Print();
            var buttons = Ui.Row(0, back, print);
            buttons.VerticalAlignment = VerticalAlignment.Bottom;
            header.Children.Add(Ui.At(buttons, 1, 0));

            var select = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
            for (int i = 0; i < assessments.Count; i++) {
                var item = assessments[i];
                // With no focus id every chip starts checked. With one, the focused assessment and
                // every assessment whose Stage is "Pre" start checked, so it opens next to the Pre
                // results.
                var chip = new ToggleButton {
                    Content = "#" + (i + 1) + " " + item.Stage + " · " + item.Started.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " · " + item.Steps.Count + "/14",
                    Style = Ui.Style("Chip"), Margin = new Thickness(0, 0, 8, 8), Tag = item,
                    IsChecked = focusId == null || item.Id == focusId || (item.Stage == "Pre" && focusId != null)
                };
                // Click is raised after the toggle flips IsChecked, so Refresh already sees the
                // new state.
                chip.Click += (s, e) => Refresh();
                picks.Add(chip);
                select.Children.Add(chip);
            }
            // The Korean hint tells the user that one chip gives an individual result and more
            // give a comparison, first as baseline and last as target.
            var top = Ui.Stack(header, select, Ui.Muted("하나를 고르면 개별 결과, 둘 이상을 고르면 비교입니다 (처음 = 기준, 마지막 = 목표).", 12.5));
            top.Margin = new Thickness(40, 28, 40, 6);
            Children.Add(Ui.At(top, 0, 0));

            // The cast below relies on Ui.Card returning a Border; the margin goes on the card so
            // the scroll bar stays at the page edge.
            var scroll = new ScrollViewer { Content = Ui.Card(host, 28, 18), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            ((Border)scroll.Content).Margin = new Thickness(40, 8, 40, 28);
            Children.Add(Ui.At(scroll, 0, 1));
            // Draws the initial selection; after this only chip clicks redraw.
            Refresh();
        }

        /// <summary>
        /// Sorts by Started, not by chip order, because Paper and Report treat index 0 as baseline
        /// and the last entry as target. Checking #3 and then #1, where #1 started first, still
        /// gives baseline #1.
        /// </summary>
        private List<ReportsPage.Assessment> Selected() => picks.Where(p => p.IsChecked == true)
            .Select(p => (ReportsPage.Assessment)p.Tag).OrderBy(a => a.Started).ToList();

        private void Refresh() {
            // Three outcomes: no assessments at all, assessments but none checked, or the report
            // for the current selection.
            host.Content = assessments.Count == 0 ? Ui.Muted("LTA 기록이 없습니다.", 15) as UIElement
                : Selected().Count == 0 ? Ui.Muted("평가를 하나 이상 고르세요.", 15) as UIElement : Report(trainee, assessments, Selected());
        }

        private void Print() {
            var chosen = Selected();
            // With nothing checked the click does nothing; the button itself stays enabled.
            if (chosen.Count == 0) return;
            var dialog = new PrintDialog();
            // A4 portrait is set on the ticket before the dialog opens so it is the default shown;
            // Document builds its page at A4 size on its own.
            dialog.PrintTicket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
            dialog.PrintTicket.PageOrientation = PageOrientation.Portrait;
            if (dialog.ShowDialog() != true) return;
            // Prints the list read at click time, so the printout matches the chips then checked.
            dialog.PrintDocument(Document(trainee, assessments, chosen).DocumentPaginator, "DORLERIO LTA · " + trainee.Name);
        }

        // One A4 sheet: the 14 task rows and the group rows.
        internal static FixedDocument Document(TraineeProfile trainee, List<ReportsPage.Assessment> all, List<ReportsPage.Assessment> chosen) {
            // 794 × 1123 is A4 in WPF's 96-per-inch units: 210 mm ≈ 793.7 and 297 mm ≈ 1122.5.
            var page = new Size(794, 1123);
            var doc = new FixedDocument();
            doc.DocumentPaginator.PageSize = page;
            var fixedPage = new FixedPage { Width = page.Width, Height = page.Height, Background = System.Windows.Media.Brushes.White };
            var sheet = Paper(trainee, all, chosen);
            // Fixing the sheet width at 718 (794 − 2 × 38) makes text wrap to the printable width
            // before the Viewbox sees the sheet's height.
            sheet.Width = page.Width - 76;
            // Uniform with DownOnly shrinks a sheet taller than 1047 as a whole to fit, and leaves
            // a shorter one at natural size, pinned to the top. The document always has one page.
            var holder = new Viewbox { Child = sheet, Width = page.Width - 76, Height = page.Height - 76, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, VerticalAlignment = VerticalAlignment.Top };
            FixedPage.SetLeft(holder, 38); FixedPage.SetTop(holder, 38);
            fixedPage.Children.Add(holder);
            // Layout is run before the page goes into PageContent, so the paginator gets measured
            // and arranged content.
            fixedPage.Measure(page); fixedPage.Arrange(new Rect(page)); fixedPage.UpdateLayout();
            var content = new PageContent();
            ((System.Windows.Markup.IAddChild)content).AddChild(fixedPage);
            doc.Pages.Add(content);
            return doc;
        }

        /// <summary>
        /// A frozen brush cannot change, so the static print brushes below can be shared by every
        /// sheet that is built.
        /// </summary>
        private static Brush Frozen(byte r, byte g, byte b) {
            var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }
        private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;
        /// <summary>
        /// Fixed print colours used only by the paper sheet; only the font comes from Ui.
        /// </summary>
        private static readonly Brush Ink = Frozen(27, 34, 48), Soft = Frozen(74, 82, 96), Rule = Frozen(169, 177, 190), HeadFill = Frozen(238, 241, 245);
        private static TextBlock Line(string text, double size, Brush color, FontWeight weight) => new TextBlock {
            Text = text, FontFamily = Ui.Font, FontSize = size, Foreground = color, FontWeight = weight, TextWrapping = TextWrapping.Wrap
        };
        /// <summary>
        /// Each cell draws only its right and bottom edge; the outer border in Paper supplies left
        /// and top, so adjacent cells never double a line. A null fill leaves the cell transparent,
        /// and each string becomes its own centred line.
        /// </summary>
        private static Border PaperCell(double size, FontWeight weight, Brush fill, params string[] lines) {
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            foreach (var line in lines) {
                var row = Line(line, size, Ink, weight);
                // BlockLineHeight with 1.12 × size gives each line the same spacing, e.g. 11.2 for
                // 10-point text.
                row.TextAlignment = TextAlignment.Center; row.LineHeight = size * 1.12;
                row.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
                stack.Children.Add(row);
            }
            return new Border { Child = stack, Background = fill, BorderBrush = Rule, BorderThickness = new Thickness(0, 0, 1, 1), Padding = new Thickness(4, 3, 4, 3), MinHeight = 30 };
        }

        /// <summary>
        /// Null becomes a dash; otherwise Number's formatting plus a percent sign.
        /// </summary>
        private static string Percent(double? v) => v == null ? "—" : Number(v.Value) + "%";
        /// <summary>
        /// An undefined mean gives a single dash. Otherwise there is a ms line and an E/L line; E/L
        /// is chosen on EarlyPercent alone, while LatePercent still goes through Percent and shows
        /// a dash when null.
        /// </summary>
        private static string[] ItemLines(LtaItem item) => item.Mean == null ? new[] { "—" }
            : new[] { Number(item.Mean.Value) + " ms", item.EarlyPercent != null ? "E/L " + Percent(item.EarlyPercent) + "/" + Percent(item.LatePercent) : "E/L —" };
        /// <summary>
        /// Turns "7. Something" into "Task 7". A label with no ". ", one that starts with it, or
        /// one whose prefix is not an integer comes back unchanged, as group names do.
        /// </summary>
        private static string ItemName(string label) {
            var dot = label.IndexOf(". ", StringComparison.Ordinal);
            int n;
            return dot > 0 && int.TryParse(label.Substring(0, dot), out n) ? "Task " + n : label;
        }

        private static FrameworkElement Paper(TraineeProfile trainee, List<ReportsPage.Assessment> all, List<ReportsPage.Assessment> chosen) {
            bool sequence = chosen.Count > 1;
            // One item list per chosen assessment, indexed like the table rows: positions 0 to
            // Steps − 1 are tasks, then one position per group.
            var lta = chosen.Select(a => LtaMath.Items(a.Steps, StepLabel)).ToList();
            // The number is the position in the full list, so an assessment keeps its label
            // whatever else is selected.
            Func<ReportsPage.Assessment, string> label = a => "#" + (all.IndexOf(a) + 1) + " " + a.Stage;
            Func<ReportsPage.Assessment, string> when = a => a.Started.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

            var sheet = new StackPanel();
            sheet.Children.Add(Line(sequence ? "DORLERIO LTA Selected Assessment Comparison" : "DORLERIO LTA Individual Result", 25, Ink, FontWeights.Bold));
            var facts = Ui.Columns(Ui.Star(), Ui.Star());
            facts.Margin = new Thickness(0, 10, 0, 0);
            facts.Children.Add(Ui.At(new StackPanel {
                Children = { Line("Trainee: " + trainee.Name, 13, Ink, FontWeights.Normal), Line("Trainee ID: " + (trainee.ExternalId.Length > 0 ? trainee.ExternalId : "—"), 13, Ink, FontWeights.Normal) }
            }, 0, 0));
            // A full birth date wins, then the year if above zero, then a dash.
            var birth = trainee.BirthDate.Length > 0 ? trainee.BirthDate : (trainee.BirthYear > 0 ? trainee.BirthYear.ToString(Ci) : "—");
            facts.Children.Add(Ui.At(new StackPanel {
                Children = { Line(chosen.Count + " selected saved assessment(s)", 13, Ink, FontWeights.Normal), Line("Date of birth: " + birth, 13, Ink, FontWeights.Normal),
                    Line("Gender: " + (trainee.Gender.Length > 0 ? trainee.Gender : "—"), 13, Ink, FontWeights.Normal) }
            }, 1, 0));
            sheet.Children.Add(facts);
            var order = Line("First result to Latest result (inclusive)", 10.5, Soft, FontWeights.Normal); order.Margin = new Thickness(0, 12, 0, 6);
            sheet.Children.Add(order);
            // One line per chosen assessment; the task count is added only when it has fewer than
            // LtaMath.Steps steps.
            foreach (var a in chosen) sheet.Children.Add(Line(label(a) + " | " + when(a) + " | ID " + a.Id +
                (a.Steps.Count < LtaMath.Steps ? " | " + a.Steps.Count + " of 14 tasks" : ""), 9.5, Ink, FontWeights.Normal));
            if (sequence) sheet.Children.Add(Line("Baseline: " + label(chosen[0]) + "; target: " + label(chosen[chosen.Count - 1]) + ". Mean change = (baseline - target) / baseline × 100.", 11, Ink, FontWeights.SemiBold));

            // A label column, one column per assessment and, in a comparison, a change column. A
            // single result uses 1.42 : 4 so its one value column is wide.
            var columns = new List<GridLength> { Ui.Star(sequence ? 1.4 : 1.42) };
            for (int i = 0; i < chosen.Count; i++) columns.Add(Ui.Star(sequence ? 1 : 4));
            if (sequence) columns.Add(Ui.Star(0.88));
            var grid = Ui.Columns(columns.ToArray());
            int row = 0;
            // Each call appends an auto-height row and fills columns from 0 in order; the captured
            // counter means rows appear in call order.
            Action<Border[]> add = cells => {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                for (int c = 0; c < cells.Length; c++) grid.Children.Add(Ui.At(cells[c], c, row));
                row++;
            };
            var headerRow = new List<Border> { PaperCell(10.5, FontWeights.SemiBold, HeadFill, "Exercise / Measurement") };
            foreach (var a in chosen) headerRow.Add(PaperCell(10.5, FontWeights.SemiBold, HeadFill, label(a), when(a)));
            if (sequence) headerRow.Add(PaperCell(10.5, FontWeights.SemiBold, HeadFill, "Mean change %",
                "#" + (all.IndexOf(chosen[0]) + 1) + " -> #" + (all.IndexOf(chosen[chosen.Count - 1]) + 1)));
            add(headerRow.ToArray());
            // s covers tasks first, then groups. Task rows show 1-based numbers and names; group
            // rows show the group name and its member task numbers.
            for (int s = 0; s < LtaMath.Steps + LtaMath.Groups.Length; s++) {
                bool group = s >= LtaMath.Steps;
                var cells = new List<Border> { group
                    ? PaperCell(10, FontWeights.Normal, null, LtaMath.GroupNames[s - LtaMath.Steps], "Tasks " + string.Join(", ", LtaMath.Groups[s - LtaMath.Steps]))
                    : PaperCell(10, FontWeights.Normal, null, (s + 1) + ". " + StepLabel(s + 1)) };
                foreach (var participant in lta) cells.Add(PaperCell(10, FontWeights.Normal, null, ItemLines(participant[s])));
                if (sequence) {
                    // Only the first and last selected assessments feed the change; any in between
                    // show values but do not affect it.
                    var delta = LtaMath.Improvement(lta[0][s].Mean, lta[lta.Count - 1][s].Mean);
                    cells.Add(PaperCell(10, FontWeights.Normal, null, delta != null ? Number(delta.Value) + "%" : "—"));
                }
                add(cells.ToArray());
            }
            // true comes first so Best is above Worst. Extreme's Key is the extreme mean, or null
            // when nothing is defined; its Value holds the labels sharing that mean.
            foreach (var pick in new[] { true, false }) {
                var cells = new List<Border> { PaperCell(10, FontWeights.Normal, null, pick ? "Best" : "Worst") };
                foreach (var participant in lta) {
                    var extreme = LtaMath.Extreme(participant, pick);
                    var defined = participant.Count(x => x.Mean != null);
                    // The defined count covers every row of that assessment, tasks and groups
                    // alike.
                    cells.Add(extreme.Key != null
                        ? PaperCell(10, FontWeights.Normal, null, Number(extreme.Key.Value) + " ms", string.Join(", ", extreme.Value.Select(ItemName)), defined + " / 22 defined items")
                        : PaperCell(10, FontWeights.Normal, null, "—"));
                }
                // A dash keeps the row as wide as the grid, since Best and Worst have no change
                // score.
                if (sequence) cells.Add(PaperCell(10, FontWeights.Normal, null, "—"));
                add(cells.ToArray());
            }
            // Adds the left and top edges that the cells leave off.
            var outer = new Border { Child = grid, BorderBrush = Rule, BorderThickness = new Thickness(1, 1, 0, 0), Margin = new Thickness(0, 10, 0, 0) };
            sheet.Children.Add(outer);
            var notes = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            // The third note is empty for a single result and is dropped by the length check.
            foreach (var note in new[] {
                "msec = arithmetic mean of the listed task means (no input weighting). E/L = arithmetic mean of task percentages; each task percentage uses nonzero signed inputs only (0 msec inputs are excluded). A missing/incomplete/skipped task or zero valid inputs leaves its mean undefined (—); zero directional inputs leave E/L undefined. A group averages the tasks that are defined and is undefined only when none is.",
                "Best / Worst compare all defined msec values among the 14 task rows and 8 computed group means (22 items); lower is best, higher is worst. Missing values are excluded and equal means are all listed.",
                sequence ? "Positive change means lower mean msec; a zero or undefined baseline leaves change undefined. Best / Worst do not have a change score." : "" })
                if (note.Length > 0) { var line = Line(note, 8.5, Soft, FontWeights.Normal); line.Margin = new Thickness(0, 0, 0, 3); notes.Children.Add(line); }
            sheet.Children.Add(notes);
            return sheet;
        }

        /// <summary>
        /// Steps are 1-based. The last step is labelled as the repeated two-hands task; every other
        /// step takes its movement's name.
        /// </summary>
        private static string StepLabel(int step) => step == LtaMath.Steps ? "Two Hands (repeat)" : Movements.Name(LtaMath.MovementOf(step));
        /// <summary>
        /// Up to two decimals with trailing zeros dropped: 12.3456 gives "12.35", 40 gives "40".
        /// </summary>
        private static string Number(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// The on-screen version of Paper with the same rows and order, but theme text, shaded
        /// group rows and signed, coloured change values.
        /// </summary>
        private static FrameworkElement Report(TraineeProfile trainee, List<ReportsPage.Assessment> all, List<ReportsPage.Assessment> chosen) {
            bool sequence = chosen.Count > 1;
            var lta = chosen.Select(a => LtaMath.Items(a.Steps, StepLabel)).ToList();
            Func<ReportsPage.Assessment, int> number = a => all.IndexOf(a) + 1;
            Func<ReportsPage.Assessment, string> label = a => "#" + number(a) + " " + a.Stage;
            var stack = new StackPanel();
            var head = Ui.Columns(Ui.Star(), GridLength.Auto);
            head.Children.Add(Ui.At(Ui.Stack(Ui.Text(sequence ? "DORLERIO LTA Selected Assessment Comparison" : "DORLERIO LTA Individual Result", 22, FontWeights.Bold, "Ink"),
                Ui.Text(trainee.Name + (trainee.ExternalId.Length > 0 ? "  ·  ID " + trainee.ExternalId : ""), 14.5, FontWeights.SemiBold, "Ink")), 0, 0));
            var demo = Ui.Stack(Ui.Muted(chosen.Count + " selected assessment" + (chosen.Count == 1 ? "" : "s"), 12.5),
                Ui.Muted("Date of birth " + (trainee.BirthDate.Length > 0 ? trainee.BirthDate : trainee.BirthYear > 0 ? trainee.BirthYear.ToString(Ci) : "—"), 12.5),
                Ui.Muted("Gender " + (trainee.Gender.Length > 0 ? trainee.Gender : "—"), 12.5));
            // The foreach casts every child to TextBlock, so these Ui.Muted results must be
            // TextBlocks or the loop throws.
            foreach (TextBlock line in demo.Children) line.HorizontalAlignment = HorizontalAlignment.Right;
            head.Children.Add(Ui.At(demo, 1, 0));
            stack.Children.Add(head);

            var facts = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };
            // The ID is cut to its first 8 characters, with Math.Min keeping shorter IDs whole;
            // unlike the paper sheet, the task count is always shown.
            foreach (var a in chosen) facts.Children.Add(Ui.Muted(label(a) + "  |  " + a.Started.ToString("yyyy-MM-dd HH:mm", Ci) + "  |  " + a.Id.Substring(0, Math.Min(8, a.Id.Length)) + "  ·  " + a.Steps.Count + " of 14 tasks", 12.5));
            if (sequence) facts.Children.Add(Ui.Text("Baseline: " + label(chosen[0]) + "; target: " + label(chosen[chosen.Count - 1]) + ".  Mean change = (baseline − target) ÷ baseline × 100", 12.5, FontWeights.SemiBold, "Ink"));
            stack.Children.Add(facts);

            var columns = new List<GridLength> { Ui.Star(1.6) };
            for (int i = 0; i < chosen.Count; i++) columns.Add(Ui.Star(1.15));
            if (sequence) columns.Add(Ui.Star(0.9));
            var grid = Ui.Columns(columns.ToArray());
            int row = 0;
            // When shade is set, a background Border goes into the row first, so it sits behind
            // the cells. It spans all cells and reaches 6 beyond each side. The first column is
            // left-aligned with extra right space; the others are centred.
            Action<UIElement[], bool> addRow = (cells, shade) => {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                if (shade) grid.Children.Add(Ui.At(new Border { Background = Ui.Brush("Ground"), Margin = new Thickness(-6, 0, -6, 0) }, 0, row));
                if (shade) Grid.SetColumnSpan(grid.Children[grid.Children.Count - 1], cells.Length);
                for (int c = 0; c < cells.Length; c++) {
                    var cell = (FrameworkElement)cells[c];
                    cell.Margin = c == 0 ? new Thickness(0, 4, 10, 4) : new Thickness(5, 4, 5, 4);
                    if (c > 0) cell.HorizontalAlignment = HorizontalAlignment.Center;
                    grid.Children.Add(Ui.At(cell, c, row));
                }
                row++;
            };
            var header = new List<UIElement> { Ui.Text("Exercise / Measurement", 12.5, FontWeights.SemiBold, "Muted") };
            foreach (var a in chosen) { var st = Ui.Stack(Ui.Text(label(a), 12.5, FontWeights.SemiBold, "Muted"), Ui.Muted(a.Started.ToString("yyyy-MM-dd HH:mm", Ci), 11.5)); foreach (TextBlock line in st.Children) line.HorizontalAlignment = HorizontalAlignment.Center; header.Add(st); }
            if (sequence) { var s = Ui.Stack(Ui.Text("Mean change %", 12.5, FontWeights.SemiBold, "Muted"), Ui.Muted("#" + number(chosen[0]) + " → #" + number(chosen[chosen.Count - 1]), 11.5)); foreach (TextBlock line in s.Children) line.HorizontalAlignment = HorizontalAlignment.Center; header.Add(s); }
            addRow(header.ToArray(), false);
            // Added after the header so it draws over row 0: a one-pixel line on that row's bottom
            // edge across every column.
            grid.Children.Add(Ui.At(new Border { Height = 1, Background = Ui.Brush("Line"), VerticalAlignment = VerticalAlignment.Bottom }, 0, 0));
            Grid.SetColumnSpan(grid.Children[grid.Children.Count - 1], columns.Count);

            int total = LtaMath.Steps + LtaMath.Groups.Length;
            for (int s = 0; s < total; s++) {
                bool group = s >= LtaMath.Steps;
                var rowLabel = group ? Ui.Stack(Ui.Text(LtaMath.GroupNames[s - LtaMath.Steps], 13.5, FontWeights.SemiBold, "Ink"), Ui.Muted("Tasks " + string.Join(", ", LtaMath.Groups[s - LtaMath.Steps].Select(x => x.ToString(Ci))), 11.5))
                    : Ui.Text((s + 1) + ". " + StepLabel(s + 1), 13.5) as UIElement;
                var cells = new List<UIElement> { rowLabel };
                foreach (var participant in lta) cells.Add(Cell(participant[s], 13.5, 12.5));
                // Two fixed decimals, a "+" on positive values, coloured Good above zero, Danger
                // below and Muted at zero; 12.5 shows as "+12.50%".
                if (sequence) { var delta = LtaMath.Improvement(lta[0][s].Mean, lta[lta.Count - 1][s].Mean); cells.Add(Ui.Text(delta == null ? "—" : (delta > 0 ? "+" : "") + delta.Value.ToString("0.00", Ci) + "%", 13.5, FontWeights.SemiBold, delta > 0 ? "Good" : delta < 0 ? "Danger" : "Muted")); }
                // Group rows are the only shaded ones.
                addRow(cells.ToArray(), group);
            }

            foreach (var pick in new[] { true, false }) {
                var cells = new List<UIElement> { Ui.Text(pick ? "Best" : "Worst", 13.5, FontWeights.Bold, "Ink") };
                foreach (var participant in lta) {
                    var extreme = LtaMath.Extreme(participant, pick);
                    var defined = participant.Count(x => x.Mean != null);
                    // The screen lists item labels as returned, while the paper sheet shortens
                    // them with ItemName.
                    var c = extreme.Key == null ? Ui.Stack(Ui.Muted("—", 13.5)) : Ui.Stack(Ui.Text(Number(extreme.Key.Value) + " ms", 13.5, FontWeights.SemiBold, "Ink"), Ui.Muted(string.Join(", ", extreme.Value), 11.5), Ui.Muted(defined + " / 22 defined items", 11.5));
                    foreach (TextBlock line in c.Children) { line.HorizontalAlignment = HorizontalAlignment.Center; line.TextAlignment = TextAlignment.Center; }
                    cells.Add(c);
                }
                if (sequence) cells.Add(Ui.Muted("—", 13.5));
                addRow(cells.ToArray(), false);
            }

            stack.Children.Add(grid);
            var notes = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            string[] noteText = {
                "Each cell: mean absolute error in ms, then E/L = share of early / late inputs among inputs with a direction (0 ms inputs are left out).",
                "A task counts only when it was completed with valid inputs; a missing, skipped or stopped task is blank (—).",
                "A group's ms is the plain mean of its tasks' means (each task one term, not weighted by inputs); its E/L is the mean of the tasks' percentages. Blank tasks are left out, so a group averages the tasks that were measured and is blank only when none was.",
                "Best / Worst: the lowest / highest ms among the defined items of the 14 tasks and 8 groups (22 items); ties are all listed.",
                sequence ? "Mean change = (baseline − target) ÷ baseline × 100, first vs last selected assessment, 2 decimals; positive means the error shrank (improvement). Blank if either side is blank or the baseline is 0. Best / Worst and E/L have no change." : ""
            };
            // Drops the empty comparison note for a single result.
            foreach (var n in noteText.Where(n => n.Length > 0)) notes.Children.Add(Ui.Muted("· " + n, 11.5));
            stack.Children.Add(notes);
            return stack;
        }

        /// <summary>
        /// An undefined mean shows a dash. Otherwise the ms line and an E/L line one point smaller
        /// than small. LatePercent.Value is read whenever EarlyPercent has a value, so both must be
        /// defined together.
        /// </summary>
        private static FrameworkElement Cell(LtaItem item, double body, double small) {
            if (item.Mean == null) return Ui.Muted("—", body);
            var stack = Ui.Stack(Ui.Text(Number(item.Mean.Value) + " ms", body, FontWeights.SemiBold, "Ink"),
                Ui.Muted(item.EarlyPercent != null ? "E/L " + Number(item.EarlyPercent.Value) + "% / " + Number(item.LatePercent.Value) + "%" : "E/L —", small - 1));
            foreach (TextBlock line in stack.Children) line.HorizontalAlignment = HorizontalAlignment.Center;
            return stack;
        }
    }
}
