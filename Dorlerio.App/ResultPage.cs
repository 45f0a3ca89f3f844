/*
 * Builds the screen shown after a session as a two-row grid: the upper row holds a scrolling
 * column of result sections beside an optional schedule card, and the lower row is a fixed action
 * bar. The constructor reads this session's figures from SessionResult. It fills the comparison
 * notes under the tiles from the trainee's earlier results on the same movement, which it fetches
 * from shell.Store. ErrorChart plots every hit by beat position and timing error, coloured through
 * Store.CardOf, and SideBar counts the same hits into early and late shares. The buttons only call
 * the shell method and the delegates passed in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using Dorlerio.Core;

namespace Dorlerio.App
{
    internal sealed class ResultPage : Grid
    {
        /// <summary>
        /// Every figure on this page is formatted with the invariant culture, so decimal separators
        /// do not follow the machine's locale.
        /// </summary>
        private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

        /// <param name="task">The task this result is for; when given, the plan is shown beside the result.</param>
        public ResultPage(Shell shell, TraineeProfile trainee, int movementId, SessionResult result,
            ResultSummary summary, string saveError, string nextLabel, Action next, Action redoTask,
            PlanTask task = null)
        {
            Background = Ui.Brush("Ground");
            // Row 0 takes all the remaining height for the result; row 1 sizes itself to the
            // action bar.
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // The result itself, with the day's schedule beside it so the figure reads against the plan.
            var sections = new StackPanel { Margin = new Thickness(48, 32, 24, 12), MaxWidth = 1400 };
            // Column 0 scrolls the sections, while column 1 is Auto-sized, so it takes no width
            // when ScheduleCard returns null.
            var split = Ui.Columns(Ui.Star(1), GridLength.Auto);
            split.Children.Add(Ui.At(new ScrollViewer { Content = sections, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 0, 0));
            var progress = ScheduleCard(trainee.Plan, task);
            if (progress != null) split.Children.Add(Ui.At(progress, 1, 0));
            Children.Add(Ui.At(split, 0, 0));

            // Compare against this trainee's earlier sessions on the same movement.
            var earlier = shell.Store.Results(trainee.Id)
                .Where(r => r.MovementId == movementId && (summary == null || r.File != summary.File)).ToList();
            // The current summary's own file is filtered out above, so the session is not compared
            // with itself. latest is simply the first entry in the order Store.Results yields, and
            // Compare treats it as the previous result.
            var latest = earlier.FirstOrDefault();
            // This is the highest BTB among earlier results. On a tie, the first one in store
            // order wins because OrderByDescending is stable.
            var best = earlier.OrderByDescending(r => r.Btb).FirstOrDefault();

            // Heading.
            var heading = Ui.Columns(Ui.Star(1), GridLength.Auto);
            heading.Children.Add(Ui.At(Ui.Stack(Ui.Muted(trainee.Name + " · Daily Training", 13),
                Ui.Text(Movements.Name(movementId), 30, FontWeights.Bold, "Ink")), 0));
            // A save error outranks completion, so a completed but unsaved session still shows the
            // warning pill.
            var badge = saveError != null ? Ui.Pill("Not saved · " + saveError, "WarnSoft", "WarnInk")
                : result.Completed ? Ui.Pill("Completed · saved", "GoodSoft", "Good")
                : Ui.Pill("Stopped at beat " + result.EvaluatedBeats + " · saved", "WarnSoft", "WarnInk");
            badge.VerticalAlignment = VerticalAlignment.Bottom;
            heading.Children.Add(Ui.At(badge, 1));
            sections.Children.Add(heading);

            // Summary tiles.
            var stats = result.Stats;
            // Beats with no hit: 120 evaluated beats and 112 hits give 8, and the clamp keeps the
            // tile at zero if Hits ever exceeds EvaluatedBeats.
            int missed = Math.Max(0, result.EvaluatedBeats - stats.Hits);
            var tiles = new UniformGrid { Columns = 5, Margin = new Thickness(0, 22, 0, 0) };
            tiles.Children.Add(Tile("SOB rate", string.Format(Ci, "{0:0.#}%", stats.SobRate),
                stats.SobHits + " of " + result.EvaluatedBeats + " beats", "Good"));
            // A missing mean shows a dash, and Compare then falls back to its no-previous text.
            tiles.Children.Add(Tile("Mean error", stats.MeanAbsoluteMs.HasValue
                ? string.Format(Ci, "{0:0.#} ms", stats.MeanAbsoluteMs.Value) : "—", Compare(stats.MeanAbsoluteMs, latest), "Ink"));
            tiles.Children.Add(Tile("BTB", stats.BTB.ToString(Ci), best != null ? "Best before " + best.Btb : "First result for this movement", "Ink"));
            tiles.Children.Add(Tile("Boost", stats.BoostCount.ToString(Ci), "every " + result.Settings.BoostEvery + " SOB in a row", "Ink"));
            tiles.Children.Add(Tile("Missed", missed.ToString(Ci), "no input on the beat", "Ink"));
            sections.Children.Add(tiles);

            // ErrorChart draws into whatever ActualHeight layout gives it, so the height is fixed
            // here.
            var chart = new ErrorChart(result) { Height = 220 };
            sections.Children.Add(Section("Error by beat · early above, late below · band = SOB ±" + result.Settings.SobMs + " ms", chart));

            // Early/late distribution, for what was played and for the dots that were within SOB.
            sections.Children.Add(Section("Early / Late · all inputs and within SOB", Ui.Stack(
                Orientation.Vertical, 12,
                SideBar("All inputs", result.Hits),
                SideBar("Within SOB", result.Hits.Where(h => Store.CardOf(h, result.Settings) == 2)))));

            // Back goes through the shell, while Redo and Next only invoke the delegates passed
            // in, so the caller decides where they lead.
            var back = Ui.Secondary("Back to Today"); back.Click += (s, e) => shell.BackToToday();
            var again = Ui.Secondary("Redo task");
            again.Click += (s, e) => redoTask();
            var nextButton = new Button { Content = nextLabel + "  ›", Style = Ui.Style("Primary"), Height = 52 };
            nextButton.Click += (s, e) => next();
            // Both secondary buttons are matched to the primary button's 52 px so the row lines
            // up.
            back.Height = again.Height = 52;
            var actions = Ui.Row(12, back, again, nextButton);
            actions.HorizontalAlignment = HorizontalAlignment.Right;
            // The action bar sits in row 1 outside the ScrollViewer, so it stays in view while the
            // sections scroll.
            Children.Add(Ui.At(new Border
            {
                Child = actions, Background = Ui.Brush("Surface"), BorderBrush = Ui.Brush("Line"),
                BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(48, 14, 48, 14)
            }, 0, 1));
        }

        /// <summary>A shaded horizontal bar for one group: its name, an early/late stacked bar,
        /// and how many are on either side of zero.</summary>
        private static UIElement SideBar(string label, IEnumerable<TimingHit> hits)
        {
            // The hits are materialised once because they are counted several times below.
            var all = hits.ToList();
            // Positive ErrorMs counts as early and negative as late, matching ErrorChart, where
            // early is drawn above zero.
            int early = all.Count(h => h.ErrorMs > 0), late = all.Count(h => h.ErrorMs < 0);
            // Hits at exactly 0 ms fall in neither side. total is clamped to 1 so the percentages
            // cannot divide by zero when every hit is exact.
            int exact = all.Count - early - late, total = Math.Max(1, early + late);

            var grid = Ui.Columns(Ui.Px(110), Ui.Star(1), Ui.Px(250));
            grid.Children.Add(Ui.At(Middle(Ui.Text(label, 14, FontWeights.SemiBold, "Ink")), 0, 0));

            var track = new Grid { Height = 26 };
            // The two star columns split the track in the ratio early:late; 30 early and 10 late
            // give 3:1. A side with no hits gets a near-zero weight, so the other side fills the
            // bar.
            track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(early, 0.0001), GridUnitType.Star) });
            track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(late, 0.0001), GridUnitType.Star) });
            // Early is always orange and late always blue; the numbers beside the bar say which is which.
            var earlyBar = new Border { Background = new SolidColorBrush(Color.FromRgb(0xF4, 0xA2, 0x3C)), CornerRadius = new CornerRadius(8, 0, 0, 8) };
            var lateBar = new Border { Background = new SolidColorBrush(Color.FromRgb(0x4A, 0x7F, 0xD9)), CornerRadius = new CornerRadius(0, 8, 8, 0) };
            track.Children.Add(Ui.At(earlyBar, 0, 0));
            track.Children.Add(Ui.At(lateBar, 1, 0));
            // An empty group shows a muted message in place of the track.
            grid.Children.Add(Ui.At(all.Count == 0 ? Ui.Muted("No inputs", 13) : (UIElement)track, 1, 0));

            // Percentages are taken of early + late only: 30 early, 10 late and 2 exact read
            // "Early 75% (30) · Late 25% (10) · 0 ms 2".
            string numbers = all.Count == 0 ? ""
                : string.Format(Ci, "Early {0:0}% ({1}) · Late {2:0}% ({3}){4}",
                    100.0 * early / total, early, 100.0 * late / total, late, exact > 0 ? " · 0 ms " + exact : "");
            var caption = Ui.Text(numbers, 13.5, FontWeights.SemiBold, "Ink");
            caption.Margin = new Thickness(14, 0, 0, 0);
            grid.Children.Add(Ui.At(Middle(caption), 2, 0));
            return grid;
        }

        /// <summary>
        /// Centres the element vertically in its cell and returns the same instance, so it can be
        /// used inline.
        /// </summary>
        private static FrameworkElement Middle(FrameworkElement e)
        {
            e.VerticalAlignment = VerticalAlignment.Center;
            return e;
        }

        /// <summary>The whole day, next owed task marked ▶, the task just attempted in green.</summary>
        private static UIElement ScheduleCard(TrainingPlan plan, PlanTask task)
        {
            // No card is built without both a plan and a task, or when the task belongs to no
            // visit; the caller then leaves the side column empty.
            if (plan == null || task == null) return null;
            int visit = plan.VisitOf(task);
            if (visit < 0) return null;
            // Compared by reference in the loop to pick the row marked ▶.
            var next = plan.NextTask();
            var stack = new StackPanel();
            var day = plan.Visits[visit];
            stack.Children.Add(Ui.Caption("Today · " + plan.VisitName(visit) + " · "
                + day.Tasks.Count(t => !t.Open) + " of " + day.Tasks.Count + " done"));
            foreach (var t in day.Tasks)
            {
                bool isNext = t == next, isThis = t == task;
                // A recorded result wins over skipped, which wins over next; anything else gets an
                // open circle.
                string mark = t.ResultFile != null ? "✓" : t.Skipped ? "–" : isNext ? "▶" : "○";
                var line = Ui.Columns(Ui.Px(18), Ui.Star(1), GridLength.Auto);
                line.Children.Add(Ui.At(Ui.Text(mark, 12.5, FontWeights.Bold,
                    t.ResultFile != null ? "Good" : isNext ? "Accent" : "Muted"), 0));
                var name = Ui.Text(t.Title, 13, isNext || isThis ? FontWeights.Bold : FontWeights.Normal,
                    t.Skipped ? "Muted" : "Ink");
                name.TextWrapping = TextWrapping.NoWrap;
                name.TextTrimming = TextTrimming.CharacterEllipsis;
                line.Children.Add(Ui.At(name, 1));
                // The right column shows the task's SOB rate once it has one, otherwise its
                // planned repetition count.
                line.Children.Add(Ui.At(Ui.Muted(t.SobRate.HasValue
                    ? string.Format(Ci, "{0:0}%", t.SobRate.Value)
                    : t.Settings.Repetitions.ToString(Ci), 12), 2));
                // When the next task is also the one just attempted, the next-task highlight wins.
                stack.Children.Add(new Border
                {
                    Child = line, Padding = new Thickness(6, 2, 6, 2), CornerRadius = new CornerRadius(6),
                    Background = isNext ? Ui.Brush("AccentSoft") : isThis ? Ui.Brush("GoodSoft") : Brushes.Transparent
                });
            }
            // The day's list scrolls inside a 300 px card pinned to the top of its column.
            var card = Ui.Card(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 18, 18);
            card.Width = 300;
            card.Margin = new Thickness(0, 32, 48, 12);
            card.VerticalAlignment = VerticalAlignment.Top;
            return card;
        }

        /// <summary>Change in mean error against the previous result on the same movement.</summary>
        private static string Compare(double? mean, ResultSummary previous)
        {
            // A missing figure on either side yields the fallback text instead of a delta.
            if (mean == null || previous == null || previous.MeanMs == null) return "No previous result";
            double delta = mean.Value - previous.MeanMs.Value;
            // Equal or lower mean error shows ▼: 18.4 against 21.0 gives "▼ 2.6 vs previous".
            return string.Format(Ci, "{0} {1:0.#} vs previous", delta <= 0 ? "▼" : "▲", Math.Abs(delta));
        }

        private static Border Tile(string name, string value, string note, string valueBrush)
        {
            var number = Ui.Number(value, 38);
            number.Foreground = Ui.Brush(valueBrush);
            // Long figures shrink to fit instead of being clipped.
            var figure = new Viewbox { Child = number, StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = HorizontalAlignment.Left };
            var card = Ui.Card(Ui.Stack(Ui.Muted(name, 13), figure, Ui.Muted(note, 13)), 20, 18);
            // The right margin spaces the tiles apart inside the uniform grid.
            card.Margin = new Thickness(0, 0, 14, 0);
            return card;
        }

        private static Border Section(string caption, UIElement content)
        {
            var card = Ui.Card(Ui.Stack(Ui.Caption(caption), content), 24, 18);
            card.Margin = new Thickness(0, 18, 0, 0);
            return card;
        }

    }

    /// <summary>Error plotted across the session: zero in the middle, early above, late below,
    /// and the SOB window shaded. X is the beat's position, so pauses stay visible.</summary>
    internal sealed class ErrorChart : FrameworkElement
    {
        private readonly SessionResult result;

        public ErrorChart(SessionResult result) { this.result = result; }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            double mid = h / 2, range = 300;       // errors beyond ±300 ms are drawn at the edge
            // Clamps the error to ±range and scales it to half the height less 6 px: with h = 220,
            // mid is 110 and +150 ms lands at 110 − 0.5 × 104 = 58. The shaded band runs from
            // y(SobMs) down to y(-SobMs) and is kept at least 1 px tall.
            Func<double, double> y = err =>
                mid - (Math.Max(-range, Math.Min(range, err)) / range) * (mid - 6);

            // SOB window.
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(0x1A, 0x1F, 0x7A, 0x5C)), null,
                new Rect(0, y(result.Settings.SobMs), w, Math.Max(1, y(-result.Settings.SobMs) - y(result.Settings.SobMs))));
            // Half-pixel offsets put the top and bottom rules on whole device pixels.
            var rule = new Pen(Ui.Brush("Line"), 1); rule.Freeze();
            dc.DrawLine(rule, new Point(0, 0.5), new Point(w, 0.5));
            dc.DrawLine(rule, new Point(0, h - 0.5), new Point(w, h - 0.5));
            var zero = new Pen(Ui.Brush("Good"), 1);
            dc.DrawLine(zero, new Point(0, mid), new Point(w, mid));

            // Clamped so a session with no evaluated beats still divides safely; each beat gets an
            // equal slice of the width.
            int total = Math.Max(1, result.EvaluatedBeats);
            // Five grade brushes indexed by Store.CardOf, so it must return 0 to 4 here; they are
            // frozen because every dot reuses them.
            var brushes = new[] { new SolidColorBrush(Ui.GradeColors[0]), new SolidColorBrush(Ui.GradeColors[1]),
                new SolidColorBrush(Ui.GradeColors[2]), new SolidColorBrush(Ui.GradeColors[3]), new SolidColorBrush(Ui.GradeColors[4]) };
            foreach (var brush in brushes) brush.Freeze();
            // Dots shrink as the beat count grows, so dense sessions do not turn into a solid
            // smear.
            double dot = total > 1500 ? 1.6 : total > 400 ? 2.4 : 3.5;
            // (BeatIndex + 0.5) / total centres each dot in its beat's slot, so beat 0 of 200 on
            // 800 px sits at x = 2. Because x comes from BeatIndex, beats without a hit leave
            // visible gaps.
            foreach (var hit in result.Hits)
                dc.DrawEllipse(brushes[Store.CardOf(hit, result.Settings)], null,
                    new Point((hit.BeatIndex + 0.5) / total * w, y(hit.ErrorMs)), dot, dot);

            var typeface = new Typeface(Ui.Font, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            var muted = Ui.Brush("Muted");
            dc.DrawText(new FormattedText("+300 ms early", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 11.5, muted, 1), new Point(4, 4));
            dc.DrawText(new FormattedText("300 ms late", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 11.5, muted, 1), new Point(4, h - 18));
            // The message is drawn over the band and rules, so the empty chart keeps its frame.
            if (result.Hits.Count == 0)
            {
                var none = new FormattedText("No inputs were recorded", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 15, muted, 1);
                dc.DrawText(none, new Point((w - none.Width) / 2, mid - 30));
            }
        }
    }
}
