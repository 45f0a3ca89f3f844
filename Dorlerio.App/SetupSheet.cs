/*
 * Builds the floating setup card where session settings for one trainee are chosen, either for a
 * planned task or, with no task, for a movement's own defaults. The constructor creates and wires
 * every control, then calls Load, which fills them from stored settings with the trainee's
 * personal and last-used values laid on top; the loading flag keeps those programmatic changes
 * from playing sound previews. Start reads the controls back into a new SessionSettings, refuses
 * to go on without a connected MCU or when McuLimits reports a problem, saves the values to the
 * task or to the movement's defaults through shell.Store, and only then calls shell.StartTraining.
 * Close and Skip hand control back to the Shell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Dorlerio.Core;

namespace Dorlerio.App {
    // Setup as a floating sheet (card with a soft shadow), not a full screen.
    internal sealed class SetupSheet : Border {
        readonly Shell shell;
        readonly TraineeProfile trainee;
        /// <summary>
        /// With no task, picking another movement reloads that movement's saved settings, and Start
        /// writes the values into trainee.Defaults rather than into a task.
        /// </summary>
        readonly PlanTask task;     // null = browsing mode

        readonly ComboBox movement = new ComboBox();
        readonly Stepper reps = new Stepper(50, 1, 3240, 1), countIn = new Stepper(5, 0, 20, 1),
            tempo = new Stepper(54, 30, 150, 1), boostEvery = new Stepper(4, 1, 20, 1),
            autoPause = new Stepper(0, 0, 100, 1);
        /// <summary>
        /// Both pickers hold boxed ints from the option arrays, and every handler and Start casts
        /// SelectedItem straight to int, so nothing else may be added to them.
        /// </summary>
        readonly ComboBox sob = new ComboBox(), difficulty = new ComboBox();
        /// <summary>
        /// Every read uses IsChecked == true, so an unset (null) switch counts as off.
        /// </summary>
        readonly CheckBox auto = Switch(), sound = Switch(), rewards = Switch(), setVolumes = Switch(), rewardSound = Switch();
        readonly Slider rewardVolume = new Slider { Minimum = 0, Maximum = 100, SmallChange = 1, LargeChange = 10,
            IsSnapToTickEnabled = true, TickFrequency = 1, VerticalAlignment = VerticalAlignment.Center, IsMoveToPointEnabled = true };
        readonly TextBlock rewardVolumeText = Ui.Text("", 14, FontWeights.SemiBold, "Ink");
        readonly Grid rewardVolumeRow = Ui.Columns(Ui.Px(70), Ui.Star(1), Ui.Px(40));       // greyed out beside the Reward-sound switch
        /// <summary>
        /// Load raises it around Fill, and the slider ValueChanged handlers skip restarting their
        /// preview timers while it is set.
        /// </summary>
        bool loading;            // slider moves while filling are not a preview
        /// <summary>
        /// Keyed by feedback module Id, the same key that Fill compares with and SelectedFeedback
        /// returns.
        /// </summary>
        readonly Dictionary<string, RadioButton> feedbackChoices = new Dictionary<string, RadioButton>();
        /// <summary>
        /// Slot i matches the label at the same position in the constructor and is sent to the MCU
        /// as sound number i + 1.
        /// </summary>
        readonly Slider[] volumes = new Slider[5];
        readonly TextBlock[] volumeValues = new TextBlock[5];
        readonly TextBlock problem = Ui.Text("", 13.5, FontWeights.SemiBold, "Danger");
        readonly StackPanel more = new StackPanel { Visibility = Visibility.Collapsed };

        /// <summary>
        /// Kept in ascending order: the SOB and difficulty handlers take First or Last over these
        /// arrays to find the nearest allowed neighbour.
        /// </summary>
        static readonly int[] SobOptions = { 5, 10, 15, 20, 25, 30, 40, 50, 60, 70 };
        static readonly int[] DifficultyOptions = { 20, 30, 40, 50, 60, 80, 100, 120, 150, 200, 250, 300 };

        public SetupSheet(Shell shell, TraineeProfile trainee, int movementId, PlanTask task) {
            this.shell = shell; this.trainee = trainee; this.task = task;
            Width = 520;
            CornerRadius = new CornerRadius(24);
            Background = Ui.Brush("Surface");
            Effect = new System.Windows.Media.Effects.DropShadowEffect {
                BlurRadius = 48, ShadowDepth = 12, Opacity = 0.22, Direction = 270
            };

            // Movement ids are 1-based, so item k holds movement k + 1, and SelectedIndex + 1
            // turns a selection back into an id.
            for (int i = 1; i <= Movements.Names.Length; i++)
                movement.Items.Add(Badges.Named(i, new TextBlock { Text = Movements.Name(i) }, 22));
            movement.SelectedIndex = movementId - 1;
            // An LTA task runs its fixed movement; there is no picker.
            movement.IsEnabled = task == null || task.Kind != "LTA";
            // Only in browsing mode does switching movement refill the form; a task keeps its own
            // values whatever movement is shown.
            movement.SelectionChanged += (_, _) => { if (task == null) Load(trainee.SettingsFor(movement.SelectedIndex + 1)); };
            // MCU miss windows: 5–70 ms SOB, 20–300 ms difficulty.
            foreach (int o in SobOptions) sob.Items.Add(o);
            foreach (int o in DifficultyOptions) difficulty.Items.Add(o);
            // Guarded: during Load() both pickers refill together and must not "fight".
            sob.SelectionChanged += (_, _) => {
                // Keeps SOB no larger than difficulty: choosing SOB 40 while difficulty is 30
                // moves difficulty to 40, the smallest option not below it. That change fires the
                // difficulty handler, which then finds nothing to fix, so the two never loop.
                if (sob.SelectedItem != null && difficulty.SelectedItem != null
                    && (int)sob.SelectedItem > (int)difficulty.SelectedItem)
                    difficulty.SelectedItem = DifficultyOptions.First(d => d >= (int)sob.SelectedItem);
            };
            // The mirror rule: choosing difficulty 20 while SOB is 30 drops SOB to 20, the largest
            // option not above it. Both lookups always find a match, since SOB 5 fits under any
            // difficulty and difficulty 300 sits above every SOB.
            difficulty.SelectionChanged += (_, _) => {
                if (sob.SelectedItem != null && difficulty.SelectedItem != null
                    && (int)sob.SelectedItem > (int)difficulty.SelectedItem)
                    sob.SelectedItem = SobOptions.Last(o => o <= (int)difficulty.SelectedItem);
            };

            // The close mark: "cancel — not done yet", distinct from Skip.
            var close = new Button { Content = "×", Style = Ui.Style("Round"), Width = 44, Height = 44, FontSize = 20,
                Background = Ui.Brush("Ground"), Foreground = Ui.Brush("Muted") };
            AutomationProperties.SetName(close, "Close");
            // Closes without saving anything.
            close.Click += (_, _) => shell.CloseSetup();

            string eyebrow = "DAILY TRAINING";
            // For the second of five tasks in a visit this reads "<VISIT NAME> · TASK 2 OF 5", and
            // " · REDO" is added once the task already has a ResultFile.
            if (task != null && trainee.Plan != null) {
                int v = trainee.Plan.VisitOf(task);
                eyebrow = trainee.Plan.VisitName(v).ToUpperInvariant() + " · TASK "
                    + (trainee.Plan.Visits[v].Tasks.IndexOf(task) + 1) + " OF "
                    + trainee.Plan.Visits[v].Tasks.Count
                    + (task.ResultFile != null ? " · REDO" : "");
            }
            var top = Ui.Columns(Ui.Star(1), GridLength.Auto);
            top.Children.Add(Ui.At(Ui.Stack(
                Ui.Text(eyebrow, 13, FontWeights.SemiBold, "Accent"),
                Ui.Text(task != null ? task.Title : "Task Setup", 24, FontWeights.Bold, "Ink")), 0));
            top.Children.Add(Ui.At(close, 1));

            var form = new UniformGrid { Columns = 2 };
            form.Children.Add(Field("Repetitions", reps));
            form.Children.Add(Field("Count-in", countIn));
            form.Children.Add(Field("Tempo (BPM)", tempo));
            form.Children.Add(Field("Auto Difficulty", SwitchBox(auto, "Off / On")));
            form.Children.Add(Field("SOB ± ms", sob));
            form.Children.Add(Field("Difficulty ms", difficulty));
            auto.Click += (_, _) => difficulty.IsEnabled = true;

            // "Visual feedback": one segment per installed feedback module.
            var feedback = new Border { Background = Ui.Brush("Ground"), CornerRadius = new CornerRadius(12), Padding = new Thickness(4) };
            var choices = new UniformGrid { Columns = 3 };
            // All segments share the GroupName "feedback", so checking one unchecks the others.
            foreach (var mode in FeedbackModules.All) {
                var seg = Segment(mode.Name);
                seg.Content = Badges.Feedback(mode.Id, mode.Name);
                seg.Margin = new Thickness(0, 2, 0, 2);
                feedbackChoices[mode.Id] = seg;
                choices.Children.Add(seg);
            }
            feedback.Child = choices;

            // Moving the volume slider previews the reward sound for the chosen feedback.
            DispatcherTimer rewardPreview = SoundPreview.Debounce(() =>
                RewardAudio.Play(SelectedFeedback(), false, (int)rewardVolume.Value));
            // The number beside the slider is updated even while loading; only the sound preview
            // waits for the user.
            rewardVolume.ValueChanged += (_, _) => {
                rewardVolumeText.Text = ((int)rewardVolume.Value)
                    .ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (!loading) SoundPreview.Restart(rewardPreview);
            };
            // The volume slider shares this row and greys out with the switch.
            rewardSound.Click += (_, _) => {
                // Click fires only for user toggles, so Fill sets this same enabled and opacity
                // state itself when it changes IsChecked in code.
                rewardVolumeRow.IsEnabled = rewardSound.IsChecked == true;
                rewardVolumeRow.Opacity = rewardVolumeRow.IsEnabled ? 1 : 0.4;
            };
            var volumeLabel = Ui.Muted("Volume", 14);
            volumeLabel.VerticalAlignment = VerticalAlignment.Center;
            rewardVolumeText.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            rewardVolumeText.VerticalAlignment = VerticalAlignment.Center;
            rewardVolumeRow.Children.Add(Ui.At(volumeLabel, 0));
            rewardVolumeRow.Children.Add(Ui.At(rewardVolume, 1));
            rewardVolumeRow.Children.Add(Ui.At(rewardVolumeText, 2));

            // ToggleRow returns a Border around a two-column Grid. Adding two auto rows leaves the
            // title and switch in row 0 and puts the volume row in row 1, spanning both columns.
            var reward = ToggleRow("Reward sound", "Boost·새 BTB 때 PC 스피커로 나는 소리 (Rewards 켬일 때)", rewardSound);
            ((Grid)reward.Child).RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            ((Grid)reward.Child).RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rewardVolumeRow.Margin = new Thickness(0, 10, 0, 0);
            Grid.SetRow(rewardVolumeRow, 1);
            Grid.SetColumnSpan(rewardVolumeRow, 2);
            ((Grid)reward.Child).Children.Add(rewardVolumeRow);

            // Reward sound comes last because its row also carries the volume slider.
            var toggles = Ui.Stack(Orientation.Vertical, 8,
                ToggleRow("Feedback sound", "MCU가 SOB·OB·BB 소리를 냅니다", sound),
                ToggleRow("Rewards", "연속 SOB 게이지, Boost 축하 효과, 진행 별", rewards),
                reward);

            var moreToggle = Ui.Secondary("More · sound volumes, Boost, auto pause");
            moreToggle.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            // Shows or hides the extra settings; the values inside are still read by Start while
            // they are hidden.
            moreToggle.Click += (_, _) => more.Visibility =
                more.Visibility == Visibility.Collapsed ? Visibility.Visible : Visibility.Collapsed;

            // Each main slider sounds its own tone while you drag it (MCU /sound N).
            string[] labels = { "Master", "Beat", "BB sound", "OB sound", "SOB sound" };
            // Five volume rows are built, one per label.
            var volumeRows = new StackPanel();
            for (int i = 0; i < 5; i++) {
                // A per-pass copy: the lambdas below would otherwise share the loop variable and
                // all see 5 by the time they run.
                int index = i;
                volumes[i] = new Slider { Minimum = 0, Maximum = 127, SmallChange = 1, LargeChange = 8,
                    IsSnapToTickEnabled = true, TickFrequency = 1, VerticalAlignment = VerticalAlignment.Center };
                volumeValues[i] = Ui.Text("", 14, FontWeights.SemiBold, "Ink");
                // The preview plays only when custom volumes are switched on; it sends sound
                // number index + 1 and the slider value to the MCU client.
                DispatcherTimer preview = SoundPreview.Debounce(async () => {
                    if (setVolumes.IsChecked != true) return;
                    await SoundPreview.McuAsync(shell.Devices.Client, index + 1, (int)volumes[index].Value, setVolume: true);
                });
                volumes[i].ValueChanged += (_, _) => {
                    volumeValues[index].Text = ((int)volumes[index].Value)
                        .ToString(System.Globalization.CultureInfo.InvariantCulture);
                    if (!loading) SoundPreview.Restart(preview);
                };
                var row = Ui.Columns(Ui.Px(90), Ui.Star(1), Ui.Px(40));
                row.Margin = new Thickness(0, 0, 0, 6);
                var label = Ui.Muted(labels[index], 14);
                label.VerticalAlignment = VerticalAlignment.Center;
                volumeValues[index].HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                volumeValues[index].VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(Ui.At(label, 0));
                row.Children.Add(Ui.At(volumes[index], 1));
                row.Children.Add(Ui.At(volumeValues[index], 2));
                volumeRows.Children.Add(row);
            }
            // Same greying pattern as the reward volume row; Fill reaches volumeRows through
            // setVolumes.Tag to set it in code.
            setVolumes.Click += (_, _) => { volumeRows.IsEnabled = setVolumes.IsChecked == true; volumeRows.Opacity = volumeRows.IsEnabled ? 1 : 0.4; };
            var adaptive = new UniformGrid { Columns = 2 };
            adaptive.Children.Add(Field("Boost every (SOB in a row)", boostEvery));
            adaptive.Children.Add(Field("Auto pause after misses (0 = off)", autoPause));
            more.Children.Add(ToggleRow("Set sound volumes", "끄면 MCU의 현재 음량을 그대로 씁니다 (0–127)", setVolumes));
            more.Children.Add(volumeRows);
            more.Children.Add(adaptive);
            more.Margin = new Thickness(0, 4, 0, 0);
            // volumeRows is local to the constructor, so it is stored in Tag for Fill to find.
            setVolumes.Tag = volumeRows;

            var startButton = new Button { Content = Ui.PlayLabel("Start training", 19),
                Style = Ui.Style("Primary"), Height = 60, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
            startButton.Click += (_, _) => Start();

            // Everything here scrolls; the footer built below stays outside the ScrollViewer.
            var content = Ui.Stack(Orientation.Vertical, 14,
                top,
                Field("Movement", Ui.Row(10, movement, DemoVideos.Button(() => movement.SelectedIndex + 1, 44))),
                form,
                FeedbackBlock(feedback),
                toggles,
                moreToggle,
                more);
            // Tells where the chosen values will be saved.
            string conclusion = task != null
                ? "바꾼 값은 " + trainee.Name + "의 스케줄 이 과제에 저장됩니다."
                : "시작하면 이 값이 " + trainee.Name + "의 이 동작 기본값으로 저장됩니다.";
            var bottom = Ui.Stack(Orientation.Vertical, 10,
                Ui.Muted(conclusion, 12.5),
                problem,
                startButton);
            // Skip is offered only for an open task: the sheet closes, the task is marked skipped,
            // and Today reopens at that task, in that order.
            if (task != null && task.Open) {
                var skip = new Button { Content = "Skip this task", Style = Ui.Style("Secondary"), Height = 44,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
                skip.Click += (_, _) => { shell.CloseSetup(); shell.Skip(task); shell.OpenToday(trainee, task); };
                bottom.Children.Add(skip);
            }
            bottom.Margin = new Thickness(32, 12, 32, 28);
            // The footer no longer rides along with the content: scrolling the
            // parameters can never scroll the Start button away.
            var sheet = new Grid();
            // Row 0 takes the remaining height for the scrolling content; row 1 sizes to the
            // footer.
            sheet.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            sheet.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            sheet.Children.Add(Ui.At(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(32, 28, 32, 8) }, 0));
            sheet.Children.Add(Ui.At(bottom, 0, 1));
            Child = sheet;
            // Runs last so that every control and handler already exists when the values go in.
            Load(task != null ? task.Settings : trainee.SettingsFor(movementId));
            // Deferred until the sheet is loaded into the visual tree, when the button can take
            // focus.
            Loaded += (_, _) => startButton.Focus();
        }

        static StackPanel FeedbackBlock(Border choices) {
            var block = Ui.Stack(Orientation.Vertical, 6, Ui.Muted("Visual feedback", 13), choices);
            // Names the feedback modules that failed to load, below the segments of those that
            // did.
            if (FeedbackModules.Problems.Count > 0)
                block.Children.Add(Ui.Text("불러오지 못한 피드백 모듈: "
                    + string.Join(" · ", FeedbackModules.Problems),
                    12.5, FontWeights.Normal, "WarnInk"));
            return block;
        }

        static CheckBox Switch() {
            return new CheckBox { Style = Ui.Style("Switch"), VerticalAlignment = VerticalAlignment.Center };
        }

        static RadioButton Segment(string text) {
            return new RadioButton { Content = text, GroupName = "feedback", Style = Ui.Style("Segment") };
        }

        static StackPanel Field(string label, FrameworkElement input) {
            var panel = Ui.Stack(Orientation.Vertical, 6, Ui.Muted(label, 13), input);
            panel.Margin = new Thickness(0, 0, 12, 12);
            return panel;
        }

        static Border SwitchBox(CheckBox box, string label) {
            var row = Ui.Columns(Ui.Star(1), GridLength.Auto);
            var text = Ui.Muted(label, 15);
            text.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(Ui.At(text, 0));
            row.Children.Add(Ui.At(box, 1));
            return new Border { Child = row, Height = 44, BorderBrush = Ui.Brush("Field"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 0, 8, 0) };
        }

        static Border ToggleRow(string title, string note, CheckBox box) {
            var row = Ui.Columns(Ui.Star(1), GridLength.Auto);
            row.Children.Add(Ui.At(Ui.Stack(
                Ui.Text(title, 15, FontWeights.SemiBold, "Ink"),
                Ui.Muted(note, 13)), 0));
            row.Children.Add(Ui.At(box, 1));
            return new Border { Child = row, Background = Ui.Brush("Ground"), CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 8) };
        }

        void Load(SessionSettings s) {
            loading = true;
            // The finally clears loading even if Fill throws, so previews cannot stay muted.
            try { Fill(s); } finally { loading = false; }
        }

        void Fill(SessionSettings s) {
            // Works on a copy so that applying personal and last values never changes the stored
            // task or default object.
            s = s.Copy();
            // Personal values go on first and last-used values for this kind on top; browsing mode
            // uses the kind "RT", the same key Start passes to RememberLast.
            trainee.ApplyPersonal(s);              // the therapist's standing defaults
            trainee.ApplyLast(s, task != null ? task.Kind : "RT");
            reps.Value = s.Repetitions;
            countIn.Value = s.CountIn;
            tempo.Value = s.TempoBpm;
            // A stored value that is not an option snaps to the nearest one: 33 becomes 30 (3 away
            // against 7). OrderBy is stable, so a tie such as 45 goes to the earlier, smaller
            // option, 40.
            Select(sob, SobOptions.Contains(s.SobMs) ? s.SobMs : SobOptions.OrderBy(o => Math.Abs(o - s.SobMs)).First());
            // Runs after SOB, so the stored difficulty wins: with SOB 50 and difficulty 30, the
            // SOB handler first raises difficulty to 50, then this line sets 30 and the difficulty
            // handler lowers SOB to 30.
            Select(difficulty, DifficultyOptions.Contains(s.DifficultyMs) ? s.DifficultyMs : DifficultyOptions.OrderBy(o => Math.Abs(o - s.DifficultyMs)).First());
            auto.IsChecked = s.AutoDifficulty;
            sound.IsChecked = s.FeedbackSound;
            rewards.IsChecked = s.ShowRewards;
            rewardSound.IsChecked = s.RewardSound;
            rewardVolume.Value = s.RewardVolume;
            rewardVolumeText.Text = s.RewardVolume.ToString(System.Globalization.CultureInfo.InvariantCulture);
            rewardVolumeRow.IsEnabled = s.RewardSound;
            rewardVolumeRow.Opacity = s.RewardSound ? 1 : 0.4;
            string shown = FeedbackModules.IdOf(s);
            // Only a task can pin feedback; in browsing mode every segment stays enabled.
            string pinned = task != null ? PlanTask.FixedFeedback(task.Kind) : null;
            if (pinned != null) shown = pinned;               // a task kind may pin its feedback
            // If no module's Id matches, nothing is checked and SelectedFeedback falls back to
            // "cards".
            foreach (var choice in feedbackChoices) {
                choice.Value.IsChecked = choice.Key == shown;
                // A pinned feedback can't be changed here.
                choice.Value.IsEnabled = pinned == null || choice.Key == pinned;
            }
            // One stored volume is enough to turn on custom volumes, and Start then saves all five
            // sliders.
            bool custom = s.Volumes.Any(v => v.HasValue);
            setVolumes.IsChecked = custom;
            int[] mcuDefaults = { 64, 114, 101, 114, 127 };
            // A slot with no stored volume shows the matching entry of mcuDefaults on its slider.
            for (int i = 0; i < 5; i++) volumes[i].Value = s.Volumes[i] ?? mcuDefaults[i];
            // Mirrors the setVolumes Click handler, which does not fire for this programmatic
            // change.
            if (setVolumes.Tag is UIElement vr) { vr.IsEnabled = custom; vr.Opacity = custom ? 1 : 0.4; }
            boostEvery.Value = s.BoostEvery;
            autoPause.Value = s.AutoPauseMisses;
            // Clears any message from an earlier Start.
            problem.Text = "";
        }
        /// <summary>
        /// Works because the items are boxed ints, and a boxed int equals another with the same
        /// value.
        /// </summary>
        static void Select(ComboBox box, int value) { box.SelectedItem = value; }

        /// <summary>
        /// Returns the Id of the checked segment, or "cards" when none is checked.
        /// </summary>
        string SelectedFeedback() {
            return feedbackChoices.Where(p => p.Value.IsChecked == true).Select(p => p.Key)
                .DefaultIfEmpty("cards").First();
        }

        void Start() {
            problem.Text = "";
            // The casts need both pickers to have a selection, which Fill always gives them from
            // the option arrays.
            var s = new SessionSettings {
                Repetitions = reps.Value, CountIn = countIn.Value, TempoBpm = tempo.Value,
                SobMs = (int)sob.SelectedItem, DifficultyMs = (int)difficulty.SelectedItem,
                AutoDifficulty = auto.IsChecked == true, FeedbackSound = sound.IsChecked == true,
                ShowRewards = rewards.IsChecked == true, BoostEvery = boostEvery.Value,
                AutoPauseMisses = autoPause.Value,
                RewardSound = rewardSound.IsChecked == true,
                RewardVolume = (int)rewardVolume.Value
            };
            s.SetFeedback(SelectedFeedback());
            // With custom volumes off, s.Volumes is left as the new SessionSettings created it.
            if (setVolumes.IsChecked == true)
                for (int i = 0; i < 5; i++) s.Volumes[i] = (int)volumes[i].Value;

            var client = shell.Devices.Client;
            // Stops before anything is saved and keeps the sheet open with the message.
            if (client == null) { problem.Text = "MCU가 연결되지 않았습니다. USB를 확인하세요."; return; }
            // A non-null result is the text to show, and the session does not start.
            string why = McuLimits.Problem(client.Device.Kind, s, s.DifficultyMs);
            if (why != null) { problem.Text = why; return; }

            // Save only once the session is allowed to start.
            trainee.RememberPersonal(s);
            // Uses the same kind key as Fill's ApplyLast, so these values come back the next time
            // this kind is set up.
            trainee.RememberLast(s, task != null ? task.Kind : "RT", 0);
            int movementId = movement.SelectedIndex + 1;
            if (task != null) {
                task.Settings = s.Copy();      // values chosen for this task are not the default
                task.MovementId = movementId;
            } else {
                // Defaults are keyed by the invariant text of the movement id, e.g. "3".
                trainee.Defaults[movementId.ToString(System.Globalization.CultureInfo.InvariantCulture)] = s.Copy();
            }
            // Recorded in both modes, task and browsing.
            trainee.LastMovementId = movementId;
            // Training starts only after a successful save; on failure the innermost exception's
            // message is shown and the method returns.
            try { shell.Store.Save(trainee); }
            catch (Exception e) { problem.Text = "설정을 저장하지 못했습니다: " + e.GetBaseException().Message; return; }
            // Passes the movement that is selected now, which for a task was just stored in
            // task.MovementId.
            shell.StartTraining(movementId, s, task);
        }
    }
}
