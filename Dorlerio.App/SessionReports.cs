/*
 * Builds a one-page landscape FixedDocument that compares a trainee's timing scores between a
 * baseline and the latest session. Document picks ShortFormBody or RegularBody by kind. Each body
 * turns session data into Line rows of two Scores: A is the baseline and B is the latest. It
 * renders those rows through Table and adds Notes. Page then wraps the body with a header and
 * footer, shrinking it to fit. Score.Of drops any task under the input minimum, so such rows
 * render as blank cells rather than numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Dorlerio.App {
  internal static class SessionReports {
    /// <summary>
    /// Report kind keys. Title returns the short-form title for any string other than the first
    /// three, while Document sends every kind but ShortForm to RegularBody.
    /// </summary>
    public const string Previous = "previous", Best = "best", FirstLta = "lta", ShortForm = "st";
    public static readonly string[] Kinds = { Previous, Best, FirstLta, ShortForm };
    /// <summary>
    /// Tasks with fewer hits than this yield no Score. The first note in Notes repeats the 20 as
    /// literal text, so the two must change together.
    /// </summary>
    private const int MinimumInputs = 20;
    /// <summary>
    /// Invariant culture keeps dates and numbers in the same format whatever the machine's locale
    /// is.
    /// </summary>
    private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;
    /// <summary>
    /// Frozen brushes are immutable, so one instance of each can be shared by every cell on the
    /// page.
    /// </summary>
    private static readonly Brush Ink = Frozen(0x1B, 0x22, 0x30), Soft = Frozen(0x4A, 0x52, 0x60),
      Rule = Frozen(0x8E, 0x96, 0xA3), HeadFill = Frozen(0xEE, 0xF1, 0xF5);

    public static string Title(string kind) {
      switch (kind) {
        case Previous: return "Comparison With Previous Session";
        case Best: return "Comparison With Best Scores In Current File";
        case FirstLta: return "Comparison With First LTA In Current File";
        default: return "Short Form Test Performance Analysis";
      }
    }

    /// <summary>
    /// One half of a table row: Rep is the hit count, Avg the mean, and Var and Sob may be missing.
    /// When supplies dates and breaks ties in BestOf.
    /// </summary>
    sealed class Score {
      public int Rep; public double Avg; public double? Var; public double? Sob; public DateTime When;
      /// <summary>
      /// Returns null when metrics are absent, the mean is null, or hits fall below the minimum.
      /// For example, 19 hits gives null and four blank cells.
      /// </summary>
      public static Score Of(Dorlerio.Core.TaskMetrics m, DateTime when) =>
        m == null || m.Hits < MinimumInputs || m.Mean == null ? null :
          new Score { Rep = m.Hits, Avg = m.Mean.Value, Var = m.StandardDeviation, Sob = m.SobPercentOfInputs, When = when };
      /// <summary>
      /// A skipped task counts as no score. The task's start time becomes the score date.
      /// </summary>
      public static Score Of(Dorlerio.Core.ReportTask t) => t == null || t.Skipped ? null : Of(t.Metrics, t.Started);
    }
    /// <summary>
    /// A null A or B blanks its own four cells and all three change cells.
    /// </summary>
    sealed class Line { public string Label; public Score A, B; }

    /// <summary>
    /// Keeps ST1/ST2 results with a positive visit and groups them by plan name plus visit, so
    /// visit 3 of two different plans stays in two sessions. Sessions are ordered by their earliest
    /// task start.
    /// </summary>
    static List<Dorlerio.Core.ReportSession> ShortFormVisits(IEnumerable<ResultSummary> all) =>
      all.Where(r => (r.Kind == "ST1" || r.Kind == "ST2") && r.Visit > 0)
        .GroupBy(r => r.PlanName + ":" + r.Visit)
        .Select(g => {
          // The key is a string such as "P:3", and the label is "V3".
          var session = new Dorlerio.Core.ReportSession { Key = g.Key, Label = "V" + g.First().Visit };
          // ST1 becomes exercise 1 and ST2 exercise 2, matching the task numbers 1 and 2 the
          // short-form tables request.
          foreach (var r in g) { var t = Store.ToReport(r); t.Exercise = r.Kind == "ST1" ? 1 : 2; session.Tasks.Add(t); }
          // Min cannot see an empty sequence here, because each group holds at least one result.
          session.Started = session.Tasks.Min(t => t.Started);
          return session;
        }).OrderBy(s => s.Started).ToList();

    /// <summary>
    /// The lowest Avg wins and equal averages go to the earliest date. For example, averages of 42
    /// and 38 pick 38. Returns null if no session has a qualifying score.
    /// </summary>
    static Score BestOf(IEnumerable<Dorlerio.Core.ReportSession> sessions, int task) =>
      sessions.Select(s => Score.Of(s.Best(task))).Where(s => s != null).OrderBy(s => s.Avg).ThenBy(s => s.When).FirstOrDefault();

    static string Date(DateTime d) => d.ToString("yyyy-MM-dd", Ci);

    /// <summary>
    /// Always produces exactly one page, whatever the kind.
    /// </summary>
    public static FixedDocument Document(string kind, TraineeProfile trainee, List<ResultSummary> all) {
      var size = new Size(1123, 794);              // A4 landscape at 96 dpi
      var doc = new FixedDocument();
      doc.DocumentPaginator.PageSize = size;
      var body = kind == ShortForm ? ShortFormBody(all) : RegularBody(kind, all);
      doc.Pages.Add(Page(size, trainee, kind, body));
      return doc;
    }

    static UIElement RegularBody(string kind, List<ResultSummary> all) {
      // The list is used oldest first: its last entry is the latest session and the one before it
      // is the previous.
      var sessions = ReportsPage.Sessions(all);
      var latest = sessions.LastOrDefault();
      var lines = new List<Line>();
      string aTitle, firstHead = "Exercises";
      // A comes from the first assessment's step metrics keyed by step number 1..Steps. B is the
      // latest session's best for the movement that step maps to, and the last step is labelled as
      // a two-hands repeat.
      if (kind == FirstLta) {
        var first = ReportsPage.Assessments(all).OrderBy(x => x.Started).FirstOrDefault();
        aTitle = "First LTA Date: " + (first == null ? "" : Date(first.Started));
        for (int m = 1; m <= Dorlerio.Core.LtaMath.Steps; m++) {
          Dorlerio.Core.TaskMetrics thisLta;
          lines.Add(new Line {
            Label = m + ". " + (m == Dorlerio.Core.LtaMath.Steps ? "Two Hands (repeat)" : Movements.Name(Dorlerio.Core.LtaMath.MovementOf(m))),
            A = first != null && first.Steps.TryGetValue(m, out thisLta) ? Score.Of(thisLta, first.Started) : null,
            B = latest == null ? null : Score.Of(latest.Best(Dorlerio.Core.LtaMath.MovementOf(m)))
          });
        }
      } else {
        // With a single session there is no previous one, so column A and its date stay blank.
        var previous = sessions.Count > 1 ? sessions[sessions.Count - 2] : null;
        aTitle = kind == Best ? "Best Score In Current File" : "Previous Session Date: " + (previous == null ? "" : Date(previous.Started));
        // One row per movement, numbered from 1 to the length of Movements.Names.
        for (int m = 1; m <= Movements.Names.Length; m++) {
          lines.Add(new Line {
            Label = m + ". " + Movements.Name(m),
            A = kind == Best ? BestOf(sessions, m) : (previous == null ? null : Score.Of(previous.Best(m))),
            B = latest == null ? null : Score.Of(latest.Best(m))
          });
        }
      }
      var stack = new StackPanel();
      // The note is added above the table, not instead of it; the table still renders with an
      // empty B.
      if (latest == null) { stack.Children.Add(Note("No regular training session in this file yet.", 12)); }
      stack.Children.Add(Table(firstHead, aTitle, "Latest Session Date: " + (latest != null ? Date(latest.Started) : ""), lines));
      stack.Children.Add(Notes(true, false));
      return stack;
    }

    /// <summary>
    /// Renders up to four tables, each against the latest visit: the previous visit, the best
    /// earlier scores (one or two tables), and the first visit.
    /// </summary>
    static UIElement ShortFormBody(List<ResultSummary> all) {
      var units = ShortFormVisits(all);
      var stack = new StackPanel();
      var latest = units.LastOrDefault();
      // With no visits at all, only the note and footnotes are returned, with no tables.
      if (latest == null) { stack.Children.Add(Note("No Short Form Test (ST1 / ST2) in this file yet.", 12)); stack.Children.Add(Notes(false, true)); return stack; }
      var previous = units.Count > 1 ? units[units.Count - 2] : null;
      // With a single visit, first and latest are the same, so the last table compares the latest
      // visit with itself.
      var first = units[0];
      var latestDate = "Latest SF Test Date: " + Date(latest.Started);
      // A null session blanks column A, while B always comes from the latest visit.
      Func<Dorlerio.Core.ReportSession, int, Line> compare = (s, task) => new Line {
        Label = task.ToString(Ci), A = s == null ? null : Score.Of(s.Best(task)), B = Score.Of(latest.Best(task))
      };
      stack.Children.Add(Section("Comparison With Previous Session"));
      stack.Children.Add(Table("Task", "Previous SF Test Date: " + (previous != null ? Date(previous.Started) : ""), latestDate,
        new List<Line> { compare(previous, 1), compare(previous, 2) }));
      stack.Children.Add(Section("Comparison With Best Task Scores In Current File**"));
      // Group the best scores by the session they come from.
      var earlier = units.Take(units.Count - 1).ToList();
      // Only visits before the latest count, so the latest can never be its own best. With one
      // visit, both scores are null.
      var best = new[] { 1, 2 }.Select(task => new { Task = task, Score = BestOf(earlier, task) }).ToList();
      // If both tasks' bests share a date, one table holds two rows; otherwise each task gets its
      // own table. Null scores group under an empty key, leaving the header date blank.
      foreach (var group in best.GroupBy(x => x.Score == null ? "" : Date(x.Score.When))) {
        var table = Table("Task", "Previous Best Scores: " + group.Key, latestDate,
          group.Select(x => new Line { Label = x.Task.ToString(Ci), A = x.Score, B = Score.Of(latest.Best(x.Task)) }).ToList());
        // The bottom margin separates consecutive best-score tables.
        table.Margin = new Thickness(0, 0, 0, 8);
        stack.Children.Add(table);
      }
      stack.Children.Add(Section("Comparison With First Short Form Test In Current File"));
      stack.Children.Add(Table("Task", "First SF Test In File Date: " + Date(first.Started), latestDate,
        new List<Line> { compare(first, 1), compare(first, 2) }));
      stack.Children.Add(Notes(false, true));
      return stack;
    }

    static Brush Frozen(byte r, byte g, byte b) { var brush = new SolidColorBrush(Color.FromRgb(r, g, b)); brush.Freeze(); return brush; }

    static TextBlock Text(string text, double size, FontWeight weight, Brush color) =>
      new TextBlock { Text = text, FontFamily = Ui.Font, FontSize = size, FontWeight = weight, Foreground = color,
        TextWrapping = System.Windows.TextWrapping.Wrap };

    static TextBlock Note(string text, double size) {
      var t = Text(text, size, FontWeights.Normal, Soft); t.Margin = new Thickness(0, 0, 0, 8); return t;
    }

    static TextBlock Section(string text) {
      var t = Text(text, 15, FontWeights.SemiBold, Ink);
      t.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
      t.Margin = new Thickness(0, 10, 0, 6);
      return t;
    }

    /// <summary>
    /// Passing ruled as false drops both the border and the header fill; this is used for the empty
    /// top-left corner.
    /// </summary>
    static Border Cell(string text, bool head, bool ruled = true) {
      var t = Text(text, head ? 11.5 : 12, head ? FontWeights.SemiBold : FontWeights.Normal, Ink);
      t.TextAlignment = System.Windows.TextAlignment.Center;
      t.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
      t.VerticalAlignment = System.Windows.VerticalAlignment.Center;
      return new Border {
        Child = t,
        MinHeight = 25, Padding = new Thickness(4, 3, 4, 3),
        BorderBrush = Rule, BorderThickness = new Thickness(ruled ? 0.5 : 0),
        Background = head && ruled ? HeadFill : null
      };
    }

    /// <summary>
    /// Banker's rounding turns 12.5 into 12 and 13.5 into 14. A null value becomes an empty cell.
    /// </summary>
    static string Whole(double? v) => v == null ? "" : Math.Round(v.Value, 0, MidpointRounding.ToEven).ToString("0", Ci);
    /// <summary>
    /// The flag tells ReportMath which direction counts as improvement. A null result leaves the
    /// cell blank, and "0" formats the percentage as a whole number.
    /// </summary>
    static string Change(double? a, double? b, bool higherIsBetter) {
      var change = Dorlerio.Core.ReportMath.Improvement(a, b, higherIsBetter);
      return change == null ? "" : change.Value.ToString("0", Ci) + "%";
    }

    /// <summary>
    /// Twelve columns: the label column is weighted 1.45 and the other eleven are equal. Row 0
    /// holds spanning group heads (A over 1-4, B over 5-8, change over 9-11), row 1 the sub-heads,
    /// and data starts at row 2.
    /// </summary>
    static Grid Table(string firstHead, string aTitle, string bTitle, List<Line> lines) {
      var cols = new List<GridLength> { Ui.Star(1.45) };
      // The eleven equal columns are four for A, four for B and three for the change.
      for (int i = 0; i < 11; i++) { cols.Add(Ui.Star(1)); }
      var grid = Ui.Columns(cols.ToArray());
      for (int i = 0; i < lines.Count + 2; i++) {
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      }
      // Sets the span before adding, so each cell covers the given number of columns from col.
      Action<Border, int, int, int> put = (cell, col, row, span) => {
        Grid.SetColumnSpan(cell, span);
        grid.Children.Add(Ui.At(cell, col, row));
      };
      put(Cell("", true, false), 0, 0, 1);
      put(Cell("A\n" + aTitle, true), 1, 0, 4);
      put(Cell("B\n" + bTitle, true), 5, 0, 4);
      put(Cell("% Performance Change From A to B*", true), 9, 0, 3);
      var heads = new[] { firstHead, "Rep.", "Task Avg", "Var Avg", "SOB%", "Rep.", "Task Avg", "Var Avg", "SOB%", "Task Avg", "Var Avg", "SOB%" };
      for (int i = 0; i < heads.Length; i++) { put(Cell(heads[i], true), i, 1, 1); }
      for (int r = 0; r < lines.Count; r++) {
        var line = lines[r]; var a = line.A; var b = line.B;
        // Lower Task Avg / Var Avg is better and more SOB% is better, for both columns.
        var cells = new[] {
          line.Label,
          a == null ? "" : a.Rep.ToString(Ci), a == null ? "" : Whole(a.Avg), a == null ? "" : Whole(a.Var), a == null ? "" : Whole(a.Sob),
          b == null ? "" : b.Rep.ToString(Ci), b == null ? "" : Whole(b.Avg), b == null ? "" : Whole(b.Var), b == null ? "" : Whole(b.Sob),
          a == null || b == null ? "" : Change(a.Avg, b.Avg, false),
          a == null || b == null ? "" : Change(a.Var, b.Var, false),
          a == null || b == null ? "" : Change(a.Sob, b.Sob, true)
        };
        for (int i = 0; i < cells.Length; i++) { put(Cell(cells[i], false), i, r + 2, 1); }
      }
      return grid;
    }

    /// <summary>
    /// The regular flag adds the best-of-session rule, and the short-form flag adds the
    /// double-asterisk footnote that the short-form section title points to.
    /// </summary>
    static UIElement Notes(bool regular, bool shortForm) {
      var stack = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
      stack.Children.Add(Text("NOTES", 12, FontWeights.SemiBold, Ink));
      var lines = new List<string> { "If fewer than 20 inputs of a task were measured, no data is reported for that task." };
      if (regular) { lines.Add("If a task was performed more than once in a session, the data from the performance with the best Task Avg is used."); }
      lines.Add("Task Avg = mean absolute timing error (ms). Var Avg = standard deviation of the signed errors (ms), as in IMPro. SOB% = inputs within the SOB window ÷ measured inputs.");
      lines.Add("* Positive values = performance improvement; negative (-) values = performance decrease; zero (0) = no significant change. Change is computed from the rounded values; Task Avg and Var Avg improve when they fall, SOB% when it rises. A zero baseline leaves the change blank.");
      if (shortForm) { lines.Add("** Based on the best Task Avg of each Short Form Test task (ST1 = task 1, ST2 = task 2) before the latest test."); }
      foreach (var text in lines) {
        var t = Text(text, 10.5, FontWeights.Normal, Soft);
        t.Margin = new Thickness(0, 2, 0, 0);
        stack.Children.Add(t);
      }
      return stack;
    }

    /// <summary>
    /// Leaves a 40-unit margin on every side, since the content is the page size minus 80 placed at
    /// (40, 40). The header uses three columns with equal stars on both sides, so the titles stay
    /// centred whatever the side texts' widths.
    /// </summary>
    static System.Windows.Documents.PageContent Page(Size size, TraineeProfile trainee, string kind, UIElement body) {
      var page = new FixedPage { Width = size.Width, Height = size.Height, Background = Brushes.White };
      var content = new DockPanel { Width = size.Width - 80, Height = size.Height - 80, LastChildFill = true };
      var header = new Grid();
      header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      // The trainee ID line appears only when ExternalId is non-empty.
      var who = Text("Trainee: " + trainee.Name + (trainee.ExternalId.Length > 0 ? "\nTrainee ID: " + trainee.ExternalId : ""), 12, FontWeights.Normal, Ink);
      var titles = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
      foreach (var line in kind == SessionReports.ShortForm
        ? new[] { Title(kind) }
        : new[] { "Regular Training Session Performance Analysis Report", Title(kind) }) {
        var title = Text(line, 20, FontWeights.SemiBold, Ink);
        title.TextAlignment = System.Windows.TextAlignment.Center;
        title.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        titles.Children.Add(title);
      }
      // Stamped with today's local date, not any session date.
      var report = Text("Report " + DateTime.Now.ToString("yyyy-MM-dd", Ci), 12, FontWeights.Normal, Ink);
      report.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
      header.Children.Add(Ui.At(who, 0, 0));
      header.Children.Add(Ui.At(titles, 1, 0));
      header.Children.Add(Ui.At(report, 2, 0));
      // Short-form reports get a smaller gap under the header.
      header.Margin = new Thickness(0, 0, 0, kind == ShortForm ? 4 : 28);
      DockPanel.SetDock(header, System.Windows.Controls.Dock.Top);
      content.Children.Add(header);
      var footer = Text("Page 1 of 1", 11, FontWeights.Normal, Soft);
      footer.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
      footer.Margin = new Thickness(0, 8, 0, 0);
      DockPanel.SetDock(footer, System.Windows.Controls.Dock.Bottom);
      content.Children.Add(footer);
      // Shrink a too-tall body so the report fits the page instead of clipping.
      double bodyWidth = size.Width - 80;
      ((FrameworkElement)body).Width = bodyWidth;
      // DownOnly lets Uniform shrink the body when it is taller than the space left between header
      // and footer, but never enlarges a short body.
      content.Children.Add(new Viewbox {
        Child = body, Stretch = System.Windows.Media.Stretch.Uniform,
        StretchDirection = StretchDirection.DownOnly, VerticalAlignment = VerticalAlignment.Top
      });
      FixedPage.SetLeft(content, 40);
      FixedPage.SetTop(content, 40);
      page.Children.Add(content);
      // Lays out the page at its full size before it is added to the document.
      page.Measure(size);
      page.Arrange(new Rect(size));
      page.UpdateLayout();
      var pc = new System.Windows.Documents.PageContent();
      ((System.Windows.Markup.IAddChild)pc).AddChild(page);
      return pc;
    }
  }
}
