/*
 * Shows a countdown screen before the next assessment stage and calls start by itself after five
 * seconds unless a button is pressed first. A one-second DispatcherTimer decrements the remaining
 * count and refreshes the text. Every button stops that timer before calling its own callback, so
 * the countdown cannot call start afterwards as well. The timer runs only while the page is
 * loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Dorlerio.App
{
    /// <summary>
    /// The pause between two LTA stages. It names the stage about to begin and gives you a five
    /// second window to start, skip or end the assessment, with a prominent Start.
    /// Silence for those five seconds is what tells us the next stage is what you want to begin.
    /// </summary>
    internal sealed class LtaBetweenPage : Grid
    {
        private const int Seconds = 5;
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Nothing resets this count, so if the page is loaded again the countdown resumes where it
        /// stopped.
        /// </summary>
        private int left = Seconds;

        public LtaBetweenPage(PlanTask next, int done, int total, Action start, Action skip, Action end)
        {
            Background = Ui.Brush("Stage");
            var countdown = Ui.Text("", 18, FontWeights.SemiBold, "Muted");
            countdown.HorizontalAlignment = HorizontalAlignment.Center;

            var title = Ui.Text(next.Title, 40, FontWeights.Bold, "Ink");
            title.HorizontalAlignment = HorizontalAlignment.Center;
            title.TextAlignment = TextAlignment.Center;
            // Example: stage "Mid", 3 done of 14 reads "LTA Mid · 3 of 14 steps done".
            var stage = Ui.Text("LTA " + next.Stage + " · " + done + " of " + total + " steps done",
                15, FontWeights.SemiBold, "Accent");
            stage.HorizontalAlignment = HorizontalAlignment.Center;
            var detail = Ui.Muted(
                next.Settings.Repetitions + " beats at " + next.Settings.TempoBpm + " BPM"
                    + (next.Settings.FeedbackSound ? " · feedback sound on" : ""), 15);
            detail.HorizontalAlignment = HorizontalAlignment.Center;

            var begin = new Button { Content = Ui.PlayLabel("Start now", 20), Style = Ui.Style("Primary"), Height = 60, Padding = new Thickness(30, 0, 30, 0) };
            var skipButton = Ui.Secondary("Skip this step");
            skipButton.Height = 52;
            var endButton = Ui.Secondary("End LTA");
            endButton.Height = 52;
            // Shared by all three buttons so a user choice always cancels the automatic start
            // before its own action runs.
            Action stopTimer = () => timer.Stop();
            begin.Click += (_, _) => { stopTimer(); start(); };
            skipButton.Click += (_, _) => { stopTimer(); skip(); };
            endButton.Click += (_, _) => { stopTimer(); end(); };
            // Listed end, skip, begin, so Start sits at the right end of the row.
            var buttons = Ui.Row(12, new UIElement[] { endButton, skipButton, begin });
            buttons.HorizontalAlignment = HorizontalAlignment.Center;

            // Index 1 of this stack is the "Next step" caption, which is centred after the stack
            // is built.
            var content = Ui.Stack(Orientation.Vertical, 14,
                stage,
                Ui.Muted("Next step", 15),
                title,
                detail,
                countdown,
                buttons);
            ((FrameworkElement)content.Children[1]).HorizontalAlignment = HorizontalAlignment.Center;
            content.VerticalAlignment = VerticalAlignment.Center;
            content.HorizontalAlignment = HorizontalAlignment.Center;
            Children.Add(content);

            Action tick = () => countdown.Text = "Starts in " + left + " s";
            // Run once up front so the first "Starts in 5 s" is visible before any tick.
            tick();
            // Trace: "5" shows at load, then ticks bring left to 4, 3, 2 and 1 and update the
            // text. The fifth tick makes it 0, stops the timer and calls start without updating
            // the text, about five seconds after load.
            timer.Tick += (_, _) =>
            {
                left--;
                if (left <= 0) { timer.Stop(); start(); return; }
                tick();
            };
            Loaded += (_, _) => timer.Start();
            // Stopping on Unloaded keeps a page taken off screen from calling start later.
            Unloaded += (_, _) => timer.Stop();
        }
    }
}
