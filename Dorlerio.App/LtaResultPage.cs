/*
 * Builds the result screen for one assessment. It reads the trainee's stored results, groups them
 * into assessments through ReportsPage.Assessments, and picks the current assessment by id plus
 * one Pre, one Mid and one Post assessment. Those three go to ReportsPage.LtaTable. A scrolling
 * top row holds the header, step-count chip and table, and a fixed bottom row holds the navigation
 * buttons, whose callbacks come from the caller or go to the shell.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Dorlerio.Core;

namespace Dorlerio.App
{
    /// <summary>
    /// The result of one LTA stage, shown between stages and again after the last one, with the
    /// Pre / Mid / Post comparison table underneath.
    /// </summary>
    internal sealed class LtaResultPage : Grid
    {
        public LtaResultPage(Shell shell, TraineeProfile trainee, string assessmentId,
            Action continueLta, string nextLabel, Action next)
        {
            Background = Ui.Brush("Ground");
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var assessments = ReportsPage.Assessments(shell.Store.Results(trainee.Id));
            // If no assessment has the given id, current is null: the title shows no stage, the
            // chip counts 0 steps, and the Mid filter admits every Mid.
            var current = assessments.FirstOrDefault(a => a.Id == assessmentId);
            // Pre takes the first and Post the last matching assessment, in the order Assessments
            // returns them.
            var pre = assessments.FirstOrDefault(a => a.Stage == "Pre");
            var post = assessments.LastOrDefault(a => a.Stage == "Post");
            // While a Mid stage is the one you are looking at, the comparison is Pre against that
            // Mid stage, not against an earlier one.
            var mid = assessments.LastOrDefault(a => a.Stage.StartsWith("Mid", StringComparison.Ordinal)
                && (current == null || a.Started <= current.Started));
            // Example: with Pre, Mid 1, Mid 2 and Post stored, viewing Mid 1 compares Pre with Mid
            // 1. Viewing Post keeps the Mids started no later than Post and uses the last of them
            // in list order, Mid 2.
            if (current != null && current.Stage.StartsWith("Mid", StringComparison.Ordinal)) mid = current;

            var stack = new StackPanel { Margin = new Thickness(48, 32, 48, 12) };
            var stage = current == null ? "" : current.Stage;
            var header = Ui.Columns(new GridLength(1, GridUnitType.Star), GridLength.Auto);
            header.Children.Add(Ui.At(Ui.Stack(
                Ui.Muted(trainee.Name, 13),
                Ui.Text("LTA " + stage + " result", 30, FontWeights.Bold, "Ink")), 0, 0));
            var done = current == null ? 0 : current.Steps.Count;
            // The good brushes are used only when done equals LtaMath.Steps; any other count,
            // including 0, gets the warning brushes.
            var chip = Ui.Pill(done + " of 14 steps completed", done == LtaMath.Steps ? "GoodSoft" : "WarnSoft",
                done == LtaMath.Steps ? "Good" : "WarnInk");
            chip.VerticalAlignment = VerticalAlignment.Bottom;
            header.Children.Add(Ui.At(chip, 1, 0));
            stack.Children.Add(header);

            var table = ReportsPage.LtaTable(pre, mid, post);
            var card = Ui.Card(Ui.Stack(
                Ui.Caption("Mean error · early : late %  ·  Pre / Mid / Post"),
                table,
                Ui.Muted("빠진 단계가 있으면 그 단계가 들어간 묶음은 비웁니다. 향상 = (Pre − Post) ÷ Pre.", 12)), 24, 18);
            card.Margin = new Thickness(0, 20, 0, 0);
            stack.Children.Add(card);

            // Row 0 is star-sized, so the scroll viewer takes all the height the bottom bar
            // leaves.
            Children.Add(Ui.At(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 0, 0));

            var home = Ui.Secondary("Back to Today");
            home.Height = 52;
            home.Click += (_, _) => shell.BackToToday();
            var report = Ui.Secondary("LTA report");
            report.Height = 52;
            report.Click += (_, _) => shell.OpenLtaReport(trainee, assessmentId);
            var buttons = Ui.Row(12, home, report);
            // Continue LTA appears only when the caller supplies a continuation. It is added after
            // the row is built and gets its own 12-unit left margin, the same gap passed to
            // Ui.Row.
            if (continueLta != null)
            {
                var continueButton = Ui.Secondary("Continue LTA");
                continueButton.Height = 52;
                continueButton.Click += (_, _) => continueLta();
                buttons.Children.Add(continueButton);
                continueButton.Margin = new Thickness(12, 0, 0, 0);
            }
            // The primary button always comes last, labelled with the caller's nextLabel plus a
            // trailing arrow.
            var go = new Button { Content = nextLabel + "  ›", Style = Ui.Style("Primary"), Height = 52, Margin = new Thickness(12, 0, 0, 0) };
            go.Click += (_, _) => next();
            buttons.Children.Add(go);
            buttons.HorizontalAlignment = HorizontalAlignment.Right;
            // The bar goes in the Auto-height row, with a one-unit top border separating it from
            // the scrolled content.
            Children.Add(Ui.At(new Border
            {
                Child = buttons,
                Background = Ui.Brush("Surface"), BorderBrush = Ui.Brush("Line"),
                BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(48, 14, 48, 14)
            }, 0, 1));
        }
    }
}
