/*
 * Runs one live timing-training session on screen. It lays out a fixed 1422-unit-wide viewport
 * with a header, a progress bar with four milestone pins, a scene area (feedback scene, card
 * overlay and optional schedule panel), a stats HUD with controls, an adjust sheet and a
 * disconnect overlay. Start creates a SessionRunner and marshals its update, disconnect and finish
 * events to the dispatcher. Apply then feeds pulses into a BeatClock, hits into the active scene
 * and cards, and stats into ShowStats. OnFrame runs per rendered frame: it extrapolates pulses
 * once the clock locks, animates scene, cards and pins, and unhooks itself when idle. Scene
 * exceptions go through Safe and DisableScene, which drop the failing scene and fall back to the
 * cards scene.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Dorlerio.Core;
using Dorlerio.Feedback;

namespace Dorlerio.App
{
    /// <summary>
    /// The whole training screen as one Grid. It owns the current runner, beat clock and scene
    /// cache, and changes them only on the UI thread, because runner events are dispatched before
    /// they are used.
    /// </summary>
    internal sealed class TrainingPage : Grid
    {
        /// <summary>
        /// Design width of the viewport in device-independent units. The outer Viewbox scales
        /// everything uniformly, so the pin positions, progress width and scene shift are all
        /// computed in these units.
        /// </summary>
        public const double ScreenWidth = 1422;
        /// <summary>
        /// Height of the scene row. The scene host inside it is 36 units shorter (590), and
        /// UpdateFocus derives its crop margin from that difference.
        /// </summary>
        private const double StageHeight = 626;
        /// <summary>
        /// Raised from Finish with the session result, after the runner has been cleared and
        /// disposed.
        /// </summary>
        public event Action<SessionResult> Completed;

        private readonly DeviceManager devices;
        private readonly SessionSettings settings;
        private readonly Grid sceneHost = new Grid();
        /// <summary>
        /// Created scenes keyed by feedback id. A cached scene's view stays in sceneHost and is
        /// only hidden when another scene is chosen, so switching back reuses it. DisableScene is
        /// the only place that removes entries.
        /// </summary>
        private readonly Dictionary<string, IFeedbackScene> scenes = new Dictionary<string, IFeedbackScene>();
        /// <summary>
        /// The active scene. It is set by ShowScene, which the constructor calls before any other
        /// code reads it.
        /// </summary>
        private IFeedbackScene stage;
        /// <summary>
        /// Id of the active scene. It is also the key for the per-scene card preference and the
        /// reward sound choice.
        /// </summary>
        private string stageId = "";
        /// <summary>
        /// Last streak shown, replayed into a scene when ShowScene makes it visible.
        /// </summary>
        private int lastStreak;
        /// <summary>
        /// Last progress fraction (0 to 1), replayed into a newly shown scene like the streak.
        /// </summary>
        private double lastFraction;
        /// <summary>
        /// Last stats from the runner. The Apply button redraws with these after a change; it is
        /// null until the first stats arrive.
        /// </summary>
        private TimingStats lastStats;
        /// <summary>
        /// Progress beats that came with lastStats, used with it when redrawing after Apply.
        /// </summary>
        private int lastProgress;
        private readonly string taskCaption;
        /// <summary>
        /// One radio button per feedback module, filled by BuildAdjust. ShowScene syncs the checked
        /// state, DisableScene disables a failed one, and LockFeedback restricts the choice.
        /// </summary>
        private readonly Dictionary<string, RadioButton> feedbackChoices = new Dictionary<string, RadioButton>();
        private readonly Border statusPill = new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(14, 5, 14, 5),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        private readonly TextBlock statusText = Ui.Text("", 14, FontWeights.SemiBold, "Ink");
        private readonly Ellipse deviceDot = new Ellipse { Width = 10, Height = 10, Margin = new Thickness(0, 0, 8, 0) };
        private readonly TextBlock deviceText = Ui.Muted("", 15);
        /// <summary>
        /// Accent bar drawn over the grey line. ShowStats sets its width to ScreenWidth times the
        /// progress fraction, starting from 0.
        /// </summary>
        private readonly Border progress = new Border { Height = 6, HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
        /// <summary>
        /// Beats still to play, including count-in beats.
        /// </summary>
        private readonly TextBlock remaining = Ui.Number("—", 26);
        private readonly TextBlock mean = Ui.Number("—", 26);
        /// <summary>
        /// Count of SOB hits from the stats.
        /// </summary>
        private readonly TextBlock sob = Ui.Number("0", 26);
        private readonly TextBlock btb = Ui.Number("0", 26);
        private readonly TextBlock boost = Ui.Number("0", 26);
        /// <summary>
        /// Difficulty in ms as last passed to ShowStats.
        /// </summary>
        private readonly TextBlock difficulty = Ui.Number("—", 26);
        private readonly Button pause = new Button { Width = 60, Height = 60 };
        private readonly Button stop = new Button { Width = 46, Height = 46 };
        /// <summary>
        /// Card overlay drawn over the scene host. Apply shows each hit on it, and OnFrame animates
        /// it while it is visible.
        /// </summary>
        private readonly CardOverlay cards = new CardOverlay();
        /// <summary>
        /// Horizontal shift of the whole scene place. UpdateFocus sets it either to center the
        /// scene's focus point or to clear room for the schedule panel.
        /// </summary>
        private readonly TranslateTransform sceneShift = new TranslateTransform();
        private readonly Button cardsButton = new Button { Height = 40, Padding = new Thickness(14, 0, 14, 0) };
        private readonly Path pauseIcon = new Path { Fill = Brushes.White };
        /// <summary>
        /// Disconnect sheet. Suspended shows it; a reconnect or Finish hides it.
        /// </summary>
        private readonly Grid overlay = new Grid { Visibility = Visibility.Collapsed };
        private readonly TextBlock overlayBody = Ui.Muted("", 16);
        private readonly StackPanel dayDots = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBlock dayCaption = Ui.Muted("", 12.5);
        /// <summary>
        /// Four star pins marking each quarter of the repetitions.
        /// </summary>
        private readonly Path[] milestones = new Path[4];
        /// <summary>
        /// Per-pin scale used for the pop animation in OnFrame.
        /// </summary>
        private readonly ScaleTransform[] milestoneScale = new ScaleTransform[4];
        /// <summary>
        /// Pop start time per pin. Negative infinity means never popped. NaN means pending:
        /// ShowStats writes it, and the next frame replaces it with the frame time.
        /// </summary>
        private readonly double[] milestoneAt = { double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity };
        /// <summary>
        /// Adjust sheet, built in the constructor by BuildAdjust and placed over the scene row.
        /// </summary>
        private readonly Border adjust;
        private readonly Button adjustButton = new Button { Height = 44, Padding = new Thickness(16, 0, 16, 0) };
        /// <summary>
        /// Live difficulty stepper. It is created inside BuildAdjust, so it is null until that has
        /// run.
        /// </summary>
        private Stepper liveDifficulty;
        private readonly Border schedulePanel = new Border
        {
            Width = 186,
            Margin = new Thickness(14, 12, 0, 12),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12, 10, 10, 10),
            IsHitTestVisible = false
        };
        private readonly string traineeName;
        private readonly StackPanel scheduleRows = new StackPanel();
        private readonly TextBlock scheduleTitle = Ui.Text("", 15, FontWeights.Bold, "Ink");
        private readonly TextBlock scheduleProgress = Ui.Muted("", 13);
        private readonly TextBlock minutesLeft = Ui.Text("", 26, FontWeights.Bold, "Accent");
        private readonly Button scheduleButton = new Button { Height = 44, Padding = new Thickness(16, 0, 16, 0), Visibility = Visibility.Collapsed };
        /// <summary>
        /// Today's schedule, set through Day. Null means the schedule panel, its button and the
        /// minutes caption are not used.
        /// </summary>
        private DayStrip day;
        /// <summary>
        /// Number of pins already earned at the last ShowStats. Only pins at or above this index
        /// pop when newly earned.
        /// </summary>
        private int reached;
        /// <summary>
        /// The current session, or null when none. Event handlers compare against it so events from
        /// a replaced runner are ignored.
        /// </summary>
        private SessionRunner runner;
        /// <summary>
        /// Beat phase tracker, recreated per session in PrepareView. OnFrame checks it for null
        /// because frames can run before any session.
        /// </summary>
        private BeatClock beatClock;
        /// <summary>
        /// Number of beat sequences, counted from 0, that OnFrame may pulse. Beats at or past it
        /// are not extrapolated.
        /// </summary>
        private int segmentBeats;
        /// <summary>
        /// Boost count at the last stats update. A reward fires only when a new count exceeds it.
        /// </summary>
        private int lastBoost;
        /// <summary>
        /// Best BTB reached so far this session. It decides whether a boost reward plays as a
        /// record.
        /// </summary>
        private int recordBtb;
        /// <summary>
        /// True while a start, pause, resume, reattach or stop call is awaited. RefreshControls
        /// disables pause and stop, and PauseOrResume refuses to run.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Whether OnFrame is currently hooked to CompositionTarget.Rendering. This prevents
        /// subscribing it twice.
        /// </summary>
        private bool rendering;
        /// <summary>
        /// Arrival time of the oldest update not yet rendered, or NaN when none is pending.
        /// </summary>
        private double pendingSince = double.NaN;
        /// <summary>
        /// Shorthand for the accessibility name property, used to label the icon-only pause and
        /// stop buttons.
        /// </summary>
        private static readonly DependencyProperty AutomationPropertiesName = System.Windows.Automation.AutomationProperties.NameProperty;

        /// <summary>
        /// Builds the viewport row by row, then hooks keys and device events, shows the configured
        /// scene and puts the page into the Ready state. Devices may be null; then no device events
        /// are hooked and Now uses the bench stopwatch.
        /// </summary>
        public TrainingPage(DeviceManager devices, SessionSettings settings, string traineeName, string taskCaption)
        {
            this.devices = devices;
            this.settings = settings;
            this.traineeName = traineeName;
            this.taskCaption = taskCaption;
            Background = Ui.Brush("Stage");
            Focusable = true;

            // Total height is 58 + 26 + 626 + 90 = 800. The star row below therefore gets exactly
            // StageHeight.
            Grid viewport = new Grid { Width = ScreenWidth, Height = 58 + 26 + StageHeight + 90 };
            viewport.RowDefinitions.Add(new RowDefinition { Height = new GridLength(58) });
            viewport.RowDefinitions.Add(new RowDefinition { Height = new GridLength(26) });
            viewport.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            viewport.RowDefinitions.Add(new RowDefinition { Height = new GridLength(90) });

            // Equal star columns on both sides keep the status pill centered, whatever the widths
            // of the name and device texts.
            Grid chrome = Ui.Columns(Ui.Star(1), GridLength.Auto, Ui.Star(1));
            Border header = new Border
            {
                Child = chrome,
                Background = Ui.Brush("Surface"),
                BorderBrush = Ui.Brush("Line"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(32, 0, 32, 0)
            };
            TextBlock who = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = Ui.Font,
                FontSize = 15,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            who.Inlines.Add(new Run(traineeName) { FontWeight = FontWeights.Bold, Foreground = Ui.Brush("Ink") });
            // The trainee name in bold is followed by the task caption in muted text, on one
            // trimmed line.
            who.Inlines.Add(new Run("  ·  " + taskCaption) { Foreground = Ui.Brush("Muted") });
            // The day dots and caption sit under the name line and stay empty until Day is set.
            StackPanel identity = Ui.Stack(who, Ui.Row(8, dayDots, dayCaption));
            identity.VerticalAlignment = VerticalAlignment.Center;
            chrome.Children.Add(Ui.At(identity, 0, 0));
            statusPill.Child = statusText;
            chrome.Children.Add(Ui.At(statusPill, 1, 0));
            StackPanel device = Ui.Row(0, deviceDot, deviceText);
            device.HorizontalAlignment = HorizontalAlignment.Right;
            device.VerticalAlignment = VerticalAlignment.Center;
            deviceDot.VerticalAlignment = VerticalAlignment.Center;
            chrome.Children.Add(Ui.At(device, 2, 0));
            viewport.Children.Add(Ui.At(header, 0, 0));

            Border line = new Border { Background = Ui.Brush("Line"), Height = 6, VerticalAlignment = VerticalAlignment.Center };
            progress.Background = Ui.Brush("Accent");
            progress.VerticalAlignment = VerticalAlignment.Center;
            Grid progressArea = new Grid();
            progressArea.Children.Add(line);
            progressArea.Children.Add(progress);
            // Pins are drawn over the bar and ignore the mouse, so they never block clicks.
            Canvas pins = new Canvas { IsHitTestVisible = false };
            // Pins go at each quarter of the width: 355.5, 711 and 1066.5, with the fourth capped
            // from 1422 to 1410.
            for (int i = 0; i < 4; i++)
            {
                milestoneScale[i] = new ScaleTransform(1, 1);
                milestones[i] = new Path
                {
                    Data = Geometry.Parse("M0,-10 L2.9,-3.1 L9.5,-3.1 L4.2,1.2 L6.2,8.1 L0,4 L-6.2,8.1 L-4.2,1.2 L-9.5,-3.1 L-2.9,-3.1 Z"),
                    Fill = Brushes.White,
                    Stroke = Ui.Brush("Field"),
                    StrokeThickness = 1.5,
                    RenderTransform = milestoneScale[i]
                };
                // Capped at 1410 so the last pin at the right edge is not cut off by the 1422 px
                // width.
                Canvas.SetLeft(milestones[i], Math.Min(1410, ScreenWidth * (i + 1) / 4.0));
                // 13 is the middle of the 26-unit progress row. The star geometry is centered on
                // its origin, so each pin sits across the bar.
                Canvas.SetTop(milestones[i], 13);
                pins.Children.Add(milestones[i]);
            }
            progressArea.Children.Add(pins);
            viewport.Children.Add(Ui.At(progressArea, 0, 1));

            Grid scene = new Grid();
            schedulePanel.Visibility = Visibility.Collapsed;
            schedulePanel.HorizontalAlignment = HorizontalAlignment.Left;
            schedulePanel.VerticalAlignment = VerticalAlignment.Top;
            // The scene place has the fixed 1422 by 590 size that scenes are laid out in. The card
            // overlay is added after the scene host so it draws on top, and both move together
            // with sceneShift.
            Grid scenePlace = new Grid { Width = ScreenWidth, Height = StageHeight - 36, RenderTransform = sceneShift };
            scenePlace.Children.Add(sceneHost);
            scenePlace.Children.Add(cards);
            scene.ClipToBounds = true;
            // UniformToFill scales the 590-high place up to fill the 626 row. The ClipToBounds set
            // just above crops the overflow at the sides.
            scene.Children.Add(new Viewbox { Child = scenePlace, Stretch = Stretch.UniformToFill, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            // The schedule panel is outside the Viewbox, so it is neither scaled nor shifted with
            // the scene.
            scene.Children.Add(schedulePanel);
            // Clicking anywhere in the scene ends card editing, just as Escape does.
            scene.MouseLeftButtonDown += delegate { cards.EndEditing(); };
            viewport.Children.Add(Ui.At(scene, 0, 2));

            Grid hud = Ui.Columns(Ui.Star(1), Ui.Star(1), Ui.Star(1), Ui.Star(1), Ui.Star(1), Ui.Star(1));
            string[] labels = { "Remaining", "Mean (ms)", "SOB", "BTB", "Boost", "Difficulty" };
            TextBlock[] values = { remaining, mean, sob, btb, boost, difficulty };
            for (int i = 0; i < labels.Length; i++)
                hud.Children.Add(Ui.At(Ui.Stack(Ui.Muted(labels[i], 13), values[i]), i, 0));
            pause.Style = Ui.Style("Round");
            pause.Background = Ui.Brush("Accent");
            pause.Content = pauseIcon;
            pause.SetValue(AutomationPropertiesName, "Pause");
            stop.Style = Ui.Style("Round");
            stop.Background = Ui.Brush("Surface");
            stop.BorderBrush = Ui.Brush("Field");
            stop.BorderThickness = new Thickness(1);
            stop.Content = new System.Windows.Shapes.Rectangle { Width = 14, Height = 14, RadiusX = 2, RadiusY = 2, Fill = Ui.Brush("Ink") };
            stop.SetValue(AutomationPropertiesName, "Stop");
            TextBlock keyLegend = Ui.Muted("Space  Pause\nF11  Full screen", 12);
            keyLegend.TextAlignment = TextAlignment.Right;
            keyLegend.VerticalAlignment = VerticalAlignment.Center;
            keyLegend.Margin = new Thickness(0, 0, 16, 0);
            adjustButton.Style = Ui.Style("Secondary");
            adjustButton.Content = "Adjust";
            adjustButton.ToolTip = "Difficulty·음량·피드백을 훈련 중에 바로 바꿉니다";
            // The Adjust button toggles the adjust sheet; the sheet's Done button only hides it.
            adjustButton.Click += delegate { adjust.Visibility = adjust.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible; };
            scheduleButton.Style = Ui.Style("Secondary");
            scheduleButton.Content = "Schedule";
            scheduleButton.ToolTip = "오늘 일정 보이기 / 숨기기";
            scheduleButton.Click += delegate
            {
                // Unlike ShowSchedulePanel, this toggle is saved to DisplayPrefs. BuildSchedule
                // then reuses it the next time a day is set.
                bool show = schedulePanel.Visibility != Visibility.Visible;
                schedulePanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                DisplayPrefs.Current.ShowSchedule = show;
                DisplayPrefs.Current.Save();
                // The scene shift depends on whether the panel is showing, so it is recomputed
                // after every toggle.
                UpdateFocus();
            };
            cardsButton.Style = Ui.Style("Secondary");
            cardsButton.ToolTip = "이 시각 피드백에서 5개 카드 보이기 / 숨기기 · 카드를 더블클릭하면 크기 조절";
            cardsButton.Click += delegate
            {
                DisplayPrefs prefs = DisplayPrefs.Current;
                // The card toggle is stored per feedback scene id.
                prefs.Cards[stageId] = !prefs.CardsOn(stageId);
                prefs.Save();
                ShowCardsState();
                // Focus returns to the page so its KeyDown handler, and not the clicked button,
                // receives Space.
                Keyboard.Focus(this);
            };
            // These overrides bring both buttons to the 40-unit height of the cards button.
            adjustButton.Height = 40;
            scheduleButton.Height = 40;
            // Controls from left to right: Schedule, Cards, Adjust, the key legend, then Pause and
            // Stop.
            StackPanel controlButtons = Ui.Row(12, scheduleButton, cardsButton, adjustButton, keyLegend, pause, stop);
            controlButtons.VerticalAlignment = VerticalAlignment.Center;
            Grid hudBar = Ui.Columns(Ui.Star(1), GridLength.Auto);
            pause.VerticalAlignment = stop.VerticalAlignment = VerticalAlignment.Center;
            hudBar.Children.Add(Ui.At(hud, 0, 0));
            hud.VerticalAlignment = VerticalAlignment.Center;
            hudBar.Children.Add(Ui.At(controlButtons, 1, 0));
            viewport.Children.Add(Ui.At(new Border { Child = hudBar, Background = Ui.Brush("Surface"), BorderBrush = Ui.Brush("Line"), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(32, 0, 32, 0) }, 0, 3));

            // BuildAdjust must run before the first ShowScene, because it fills feedbackChoices
            // and creates liveDifficulty, both of which ShowScene and ShowStats use.
            adjust = BuildAdjust();
            Grid.SetRow(adjust, 2);
            // Added after the HUD, so it draws above the scene in the same row.
            viewport.Children.Add(adjust);

            // A translucent backdrop (alpha 0x99) lets the frozen scene show through behind the
            // disconnect sheet.
            overlay.Background = new SolidColorBrush(Color.FromArgb(0x99, 0xF4, 0xF6, 0xF9));
            Button endButton = Ui.Secondary("End and save");
            endButton.HorizontalAlignment = HorizontalAlignment.Center;
            endButton.Margin = new Thickness(0, 12, 0, 0);
            // Ends the interrupted session through the same path as the Stop button, with its own
            // reason text.
            endButton.Click += delegate { Stop("Ended after MCU was disconnected."); };
            TextBlock heading = Ui.Text("MCU 연결이 끊겨 멈췄습니다", 26, FontWeights.Bold, "Ink");
            heading.HorizontalAlignment = HorizontalAlignment.Center;
            overlayBody.TextAlignment = TextAlignment.Center;
            overlayBody.HorizontalAlignment = HorizontalAlignment.Center;
            Border sheet = Ui.Sheet(Ui.Stack(Orientation.Vertical, 14, heading, overlayBody, endButton));
            sheet.Width = 600;
            sheet.HorizontalAlignment = HorizontalAlignment.Center;
            sheet.VerticalAlignment = VerticalAlignment.Center;
            overlay.Children.Add(sheet);
            Grid.SetRow(overlay, 1);
            // The overlay covers the progress, scene and HUD rows but leaves the header visible,
            // so the device indicator can show a reconnect.
            Grid.SetRowSpan(overlay, 3);
            viewport.Children.Add(overlay);
            // The outer Viewbox scales the whole 1422 by 800 design to the window while keeping
            // its aspect ratio.
            Children.Add(new Viewbox { Child = viewport, Stretch = Stretch.Uniform });

            pause.Click += delegate { PauseOrResume(); };
            stop.Click += delegate { Stop("Stopped by user."); };
            // Space toggles pause. Escape is consumed only while a card is being edited, so
            // otherwise it stays free for other handlers.
            KeyDown += (s, e) =>
            {
                if (e.Key == Key.Space) { e.Handled = true; PauseOrResume(); }
                else if (e.Key == Key.Escape && cards.Editing) { e.Handled = true; cards.EndEditing(); }
            };
            // Focus is taken on load so Space works without a click first.
            Loaded += delegate { Keyboard.Focus(this); };
            if (devices != null)
            {
                devices.Changed += DeviceChanged;
                // Unhooking on Unloaded stops the device manager from calling into a page that is
                // gone.
                Unloaded += delegate { devices.Changed -= DeviceChanged; };
            }
            // This sets stage and stageId before the ShowStats call below sends the streak and
            // progress to the scene.
            ShowScene(FeedbackModules.IdOf(settings));
            // Pins follow the rewards setting; the Rewards switch in the adjust sheet changes this
            // later.
            foreach (Path pin in milestones) pin.Visibility = settings.ShowRewards ? Visibility.Visible : Visibility.Collapsed;
            ShowDevice();
            Status("Ready", "AccentSoft", "AccentDark");
            // Initial numbers: no progress and the full count-in, so Remaining shows repetitions
            // plus count-in.
            ShowStats(new TimingStats(), 0, settings.CountIn, settings.DifficultyMs);
            RefreshControls();
        }

        /// <summary>
        /// Single time base for arrival times, frame times and the beat clock. It is the device
        /// manager's clock when one exists, otherwise a local stopwatch.
        /// </summary>
        public double Now => devices == null ? benchClock.Elapsed.TotalMilliseconds : devices.Clock.Elapsed.TotalMilliseconds;
        /// <summary>
        /// Bench mode labels the device as Benchmark, mutes reward sounds, and lets OnFrame animate
        /// with no runner.
        /// </summary>
        public bool Bench;
        private readonly Stopwatch benchClock = Stopwatch.StartNew();

        /// <summary>
        /// Called per frame with the frame's rendering time and the time spent in the handler.
        /// While set, it keeps OnFrame hooked.
        /// </summary>
        public Action<double, double> FrameObserved;
        /// <summary>
        /// Called with the delay in ms from an update's arrival to the next frame.
        /// </summary>
        public Action<double> LatencyObserved;

        /// <summary>
        /// Starts a session on the current device. Without a client or with a limits problem it
        /// only shows a warning. The runner is stored and the view reset before the events are
        /// hooked and the device is started.
        /// </summary>
        public async void Start()
        {
            if (devices?.Client == null)
            {
                Status("Connect an MCU", "WarnSoft", "WarnInk");
                return;
            }
            // A non-null message means this device kind cannot run these settings; the session is
            // not created.
            string problem = McuLimits.Problem(devices.Client.Device.Kind, settings, settings.DifficultyMs);
            if (problem != null)
            {
                Status(problem, "WarnSoft", "WarnInk");
                return;
            }
            // Assigning runner before hooking the events means updates raised during StartAsync
            // already pass the runner == session check.
            SessionRunner session = new SessionRunner(devices.Client, settings);
            runner = session;
            PrepareView();
            session.Updated += delegate(SessionUpdate update)
            {
                double at = Now;
                // The arrival time is taken on the runner's thread before dispatching, so UI queue
                // delay does not shift the beat timing. Updates from a runner that has since been
                // replaced are dropped.
                Dispatcher.BeginInvoke((Action)delegate { if (runner == session) Apply(update, at); });
            };
            // Suspended does not check whether the session is still current; Finish does.
            session.Disconnected += delegate { Dispatcher.BeginInvoke((Action)(() => Suspended(session))); };
            // Finish runs on the UI thread and ignores results from a runner that is no longer
            // current.
            session.Finished += delegate(SessionResult result) { Dispatcher.BeginInvoke((Action)(() => Finish(session, result))); };
            Status("Setting up MCU", "AccentSoft", "AccentDark");
            busy = true;
            RefreshControls();
            // Busy is held for the whole device setup, so pause and stop stay disabled until
            // StartAsync returns.
            try { await session.StartAsync(); } finally { busy = false; RefreshControls(); }
        }

        /// <summary>
        /// Shows the disconnect overlay and explains where training resumes. Example: with a
        /// count-in of 4 and 37 beats evaluated, the text names 4 count-in beats and beat 38.
        /// </summary>
        private void Suspended(SessionRunner session)
        {
            // The next beat shown to the user is one past the beats already evaluated.
            overlayBody.Text = "USB를 다시 꽂으면 카운트인 " + settings.CountIn + "박 뒤 "
                + (session.Engine.EvaluatedBeats + 1) + "번째 박부터 자동으로 이어집니다.\n"
                + "같은 MCU가 아니어도 지원 MCU 한 대면 됩니다. 기록한 박은 안전하게 보관 중입니다.";
            overlay.Visibility = Visibility.Visible;
            Status("Paused · MCU lost", "WarnSoft", "WarnInk");
            // RefreshControls reads runner.Interrupted here to decide whether pause stays enabled.
            RefreshControls();
        }

        /// <summary>
        /// Handler for device manager changes. It refreshes the device label and, for an
        /// interrupted session, reattaches it to the newly connected client.
        /// </summary>
        private async void DeviceChanged()
        {
            ShowDevice();
            SessionRunner session = runner;
            // A reconnect only matters for an interrupted session with a client present. Otherwise
            // only the device label is refreshed.
            if (session == null || !session.Interrupted || devices.Client == null) return;
            // The overlay is hidden before reattaching, so any later failure shows only in the
            // status pill.
            overlay.Visibility = Visibility.Collapsed;
            Status("Reconnected · count-in", "AccentSoft", "AccentDark");
            // The beat clock is reset before a count-in so that the old phase is not extrapolated
            // across the gap. It relocks from fresh pulses.
            beatClock.Reset();
            busy = true;
            RefreshControls();
            try { await session.ReattachAsync(devices.Client); }
            catch (Exception ex) { Status(ex.GetBaseException().Message, "WarnSoft", "WarnInk"); }
            finally { busy = false; RefreshControls(); }
        }

        private async void PauseOrResume()
        {
            SessionRunner session = runner;
            // While busy, or while the MCU is lost, pausing is ignored so that concurrent start,
            // pause and reattach calls do not overlap.
            if (session == null || busy || session.Interrupted) return;
            // Busy is set before the first await, so a second Space press during the call returns
            // at the guard.
            busy = true;
            RefreshControls();
            try
            {
                // The clock is reset before resuming for the same reason as on reconnect. Status
                // is set after PauseAsync completes, so a failure leaves the old status.
                if (session.Paused) { Status("Count-in", "AccentSoft", "AccentDark"); beatClock.Reset(); await session.ResumeAsync(); }
                else { await session.PauseAsync(); Status("Paused", "WarnSoft", "WarnInk"); }
            }
            catch (Exception ex) { Status(ex.GetBaseException().Message, "WarnSoft", "WarnInk"); }
            finally { busy = false; RefreshControls(); }
        }

        /// <summary>
        /// Stops the current session with a reason. A failure is shown in the status pill, and busy
        /// keeps pause and stop disabled while the call runs.
        /// </summary>
        private async void Stop(string reason)
        {
            SessionRunner session = runner;
            if (session == null) return;
            busy = true;
            RefreshControls();
            try { await session.StopAsync(reason); }
            catch (Exception ex) { Status(ex.GetBaseException().Message, "WarnSoft", "WarnInk"); }
            finally { busy = false; RefreshControls(); }
        }

        /// <summary>
        /// Synchronous stop for window close. It waits on the UI thread, so the page is blocked for
        /// up to the 3 s limit.
        /// </summary>
        public void StopForClose()
        {
            SessionRunner session = runner;
            if (session == null) return;
            // Blocks for at most 3 s during close. Errors and timeouts are swallowed so the window
            // still closes.
            try { session.StopAsync("Window closed.").Wait(3000); } catch { }
        }

        /// <summary>
        /// Ends the page's ownership of a finished session: it clears and disposes the runner,
        /// hides the overlay and raises Completed.
        /// </summary>
        private void Finish(SessionRunner session, SessionResult result)
        {
            // Ignores a finish from a runner that is no longer current. The runner is cleared
            // before the handler runs, so Completed sees no active session.
            if (runner != session) return;
            runner = null;
            session.Dispose();
            overlay.Visibility = Visibility.Collapsed;
            var handler = Completed;
            handler?.Invoke(result);
        }

        /// <summary>
        /// Resets all per-session view state before updates arrive. Start calls it before hooking
        /// the runner's events.
        /// </summary>
        public void PrepareView()
        {
            // A fresh clock per session, seeded with the tempo, so no phase carries over from an
            // earlier run.
            beatClock = new BeatClock(settings.TempoBpm);
            // Before the first pulse, the segment is assumed to be the count-in plus all
            // repetitions.
            segmentBeats = settings.Repetitions + settings.CountIn;
            // Boost, pin, record and streak baselines go back to zero, so the first stats of the
            // new session are compared from scratch.
            lastBoost = 0;
            reached = 0;
            recordBtb = 0;
            lastStreak = 0;
            lastFraction = 0;
            // The scene restarts with a task built from the current settings.
            Safe(() => stage.Begin(Task()));
            cards.Clear();
            ShowStats(new TimingStats(), 0, settings.CountIn, settings.DifficultyMs);
            // Frames start now so the scene animates during the count-in.
            StartRendering();
        }

        /// <summary>
        /// Applies one runner update on the UI thread. arrivedMs was read from Now on the runner's
        /// thread, so it shares the beat clock's time base.
        /// </summary>
        public void Apply(SessionUpdate update, double arrivedMs)
        {
            // Auto-pause returns before any hit or stat in the same update is applied.
            if (update.AutoPaused)
            {
                // Auto-pause shows a warning and refreshes the controls so the pause button shows
                // its paused state.
                Status("Auto paused · too many missed beats", "WarnSoft", "WarnInk");
                RefreshControls();
                return;
            }
            if (update.Pulse)
            {
                // On each pulse the expected segment length is re-derived from the live position,
                // so the frame loop knows how many beats to extrapolate. Example: beat 9 seen,
                // count-in 3 left, 40 of 100 reps done gives 9+1+2+60 = 72 beats.
                segmentBeats = update.BeatSequence + 1 + Math.Max(0, update.CountInRemaining - 1) + (settings.Repetitions - update.Progress);
                // The beat sequence and arrival time feed the clock's phase and period estimate,
                // which OnFrame extrapolates from.
                beatClock.Observe(update.BeatSequence, arrivedMs);
                // While the clock is not yet locked, pulses come straight from the device; once
                // locked, OnFrame drives them instead so they are not shown twice.
                if (!beatClock.Locked)
                    Safe(() => stage.Pulse(arrivedMs));
                // The status shows the count-in countdown until it reaches 0, then the training
                // tempo.
                if (update.CountInRemaining > 0)
                    Status("Count-in " + update.CountInRemaining, "AccentSoft", "AccentDark");
                else
                    Status("Training · " + settings.TempoBpm + " BPM", "AccentSoft", "AccentDark");
            }
            // When an update carries both, the scored hit is used and the count-in hit is ignored.
            // Count-in hits are flagged so scenes can tell them apart.
            if (update.Hit != null)
            {
                FeedbackHit hit = ToFeedback(update.Hit, false);
                Safe(() => stage.Hit(hit));
                cards.Show(hit);
            }
            else if (update.CountInHit != null)
            {
                FeedbackHit hit = ToFeedback(update.CountInHit, true);
                Safe(() => stage.Hit(hit));
                cards.Show(hit);
            }
            if (update.Stats != null)
            {
                // The reward fires only when the boost count rises. A record needs a new best BTB
                // that the current streak has just reached.
                if (update.Stats.BoostCount > lastBoost)
                {
                    // The count is copied to a local so the lambda passed to Safe captures this
                    // value.
                    int count = update.Stats.BoostCount;
                    Safe(() => stage.Boost(count));
                    // Example: BTB rising from 12 to 13 with a current streak of 13 is a record.
                    // BTB 13 with streak 5 is not, because the best run is not the live one.
                    bool record = update.Stats.BTB > recordBtb && update.Stats.CurrentStreak >= update.Stats.BTB;
                    if (record) recordBtb = update.Stats.BTB;
                    // Reward sound needs rewards shown, reward sound on and no bench mode. The
                    // sound chosen follows the active scene's id.
                    if (settings.ShowRewards && settings.RewardSound && !Bench) RewardAudio.Play(stageId, record, settings.RewardVolume);
                }
                // Stored on every stats update, not only on a rise, so a later rise is measured
                // from the latest count.
                lastBoost = update.Stats.BoostCount;
                lastStats = update.Stats;
                lastProgress = update.Progress;
                // The effective difficulty from the runner is shown, which may differ from the
                // settings when difficulty changes during the session.
                ShowStats(update.Stats, update.Progress, update.CountInRemaining, update.EffectiveDifficulty);
            }
            if (update.AutoPauseRequested)
                Status("Missed-beat limit reached", "WarnSoft", "WarnInk");
            // Only the first update since the last frame is timed, so latency is measured from the
            // oldest unrendered update.
            if (double.IsNaN(pendingSince)) pendingSince = arrivedMs;
            // Hooks OnFrame if it had unhooked itself, so this update is rendered.
            StartRendering();
        }

        /// <summary>
        /// Shows a background on every cached FeedbackStage scene without saving it. Scenes of
        /// other kinds are skipped.
        /// </summary>
        public void PreviewBackground(string value)
        {
            foreach (IFeedbackScene scene in scenes.Values)
                if (scene is FeedbackStage staged) staged.ShowBackground(value);
        }

        /// <summary>
        /// Saves the chosen background to the display preferences and applies it to every cached
        /// FeedbackStage scene.
        /// </summary>
        private void SetStageBackground(string value)
        {
            DisplayPrefs.Current.Background = value; DisplayPrefs.Current.Save();
            foreach (IFeedbackScene scene in scenes.Values)
                if (scene is FeedbackStage staged) staged.ShowBackground(value);
        }

        /// <summary>
        /// Difficulty from the last ShowStats call, readable from outside the page.
        /// </summary>
        public int LastDifficulty { get; private set; }

        /// <summary>
        /// Redraws the HUD, progress bar, scene progress, schedule minutes and pins from one set of
        /// stats. Example: 100 repetitions, 40 progress beats and 0 count-in show Remaining 60 and
        /// fraction 0.4.
        /// </summary>
        private void ShowStats(TimingStats stats, int progressBeats, int countInRemaining, int difficultyMs)
        {
            LastDifficulty = difficultyMs;
            CultureInfo culture = CultureInfo.InvariantCulture;
            remaining.Text = (Math.Max(0, settings.Repetitions - progressBeats) + Math.Max(0, countInRemaining)).ToString(culture);
            // Mean absolute error with at most one decimal; a dash when there is no mean yet.
            mean.Text = stats.MeanAbsoluteMs.HasValue ? stats.MeanAbsoluteMs.Value.ToString("0.#", culture) : "—";
            sob.Text = stats.SobHits.ToString(culture);
            btb.Text = stats.BTB.ToString(culture);
            boost.Text = stats.BoostCount.ToString(culture);
            difficulty.Text = difficultyMs.ToString(culture);
            // Capped at 1 so the bar and pins do not run past the end when progress exceeds the
            // repetition count.
            double fraction = Math.Min(1, progressBeats / (double)settings.Repetitions);
            // Example: fraction 0.4 gives a 568.8-unit bar in the 1422 design width.
            progress.Width = ScreenWidth * fraction;
            lastStreak = stats.CurrentStreak;
            // The scene receives the streak together with BoostEvery, so it can show progress
            // toward the next boost.
            Safe(() => stage.Streak(lastStreak, settings.BoostEvery));
            if (day != null)
            {
                // Same beat count as the Remaining field: unplayed repetitions plus remaining
                // count-in beats.
                double left = Math.Max(0, settings.Repetitions - progressBeats) + Math.Max(0, countInRemaining);
                // Beats left divided by BPM is minutes at the current tempo, plus the day's later
                // sessions. Example: 120 beats at 60 BPM with 10 later minutes shows "~12 min
                // left".
                double minutes = left / settings.TempoBpm + day.LaterMinutes;
                // Anything under a minute reads as "< 1 min left"; otherwise minutes are rounded
                // up.
                minutesLeft.Text = minutes < 1 ? "< 1 min left" : "~" + Math.Ceiling(minutes).ToString(culture) + " min left";
            }
            lastFraction = fraction;
            Safe(() => stage.Progress(fraction));
            // The stepper is not overwritten while the user is typing in it.
            if (liveDifficulty != null && !liveDifficulty.IsKeyboardFocusWithin) liveDifficulty.Value = difficultyMs;
            // The small epsilon keeps an exact quarter from falling just short through rounding.
            // Example: 75 of 100 reps gives 3 pins, and 100 of 100 gives all 4.
            int done = (int)Math.Floor(fraction * 4 + 1e-9);
            // Every pin is recolored on each call, so pins that are no longer earned turn back to
            // white.
            for (int i = 0; i < 4; i++)
            {
                bool earned = i < done;
                // Earned pins are filled gold with a darker gold outline; unearned ones are white
                // with the field outline.
                milestones[i].Fill = earned ? new SolidColorBrush(Kit.Gold) : Brushes.White;
                milestones[i].Stroke = earned ? new SolidColorBrush(Color.FromRgb(0xD9, 0x96, 0x10)) : Ui.Brush("Field");
                // NaN marks a pin reached in this call; OnFrame swaps it for the current frame
                // time, which starts its 600 ms pop. Pins already at or below 'reached' are not
                // popped again.
                if (earned && i >= reached) milestoneAt[i] = double.NaN;     // celebrate newly reached pins
            }
            // Reached follows done both up and down, so if progress falls back, pins can pop again
            // when re-earned.
            reached = done;
        }

        /// <summary>Where this session fits in the day. Sets the "session n of m" dots and the captions.</summary>
        public DayStrip Day
        {
            // The dots are cleared and BuildSchedule runs before the null check, so setting null
            // also hides the schedule panel and its button.
            set
            {
                dayDots.Children.Clear();
                day = value;
                BuildSchedule();
                if (value == null) { dayCaption.Text = ""; return; }
                dayCaption.Text = value.Caption;
                // States and Titles are indexed together. State 3 (the current session) gets a
                // larger accent dot, 1 a Good dot, 2 a Line dot, and any other value a white dot
                // with an outline.
                for (int i = 0; i < value.States.Count; i++)
                {
                    int state = value.States[i];
                    Ellipse dot = new Ellipse
                    {
                        Width = state == 3 ? 12 : 8,
                        Height = state == 3 ? 12 : 8,
                        Margin = new Thickness(0, 0, 4, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        Fill = state == 3 ? Ui.Brush("Accent") : state == 1 ? Ui.Brush("Good") : state == 2 ? Ui.Brush("Line") : Brushes.White,
                        Stroke = state == 0 ? Ui.Brush("Field") : null,
                        StrokeThickness = 1.5,
                        ToolTip = value.Titles[i]
                    };
                    dayDots.Children.Add(dot);
                }
            }
        }

        /// <summary>
        /// Rebuilds the schedule panel from day. Names, States and Reps are read by the same index,
        /// so they must have the same length.
        /// </summary>
        private void BuildSchedule()
        {
            scheduleRows.Children.Clear();
            bool has = day != null && day.Names.Count > 0;
            // The panel shows only when there are sessions today and the saved preference allows
            // it. UpdateFocus then re-derives the scene shift.
            schedulePanel.Visibility = has && DisplayPrefs.Current.ShowSchedule ? Visibility.Visible : Visibility.Collapsed;
            // Called before the early return, so the scene shift is updated even when there is no
            // schedule.
            UpdateFocus();
            scheduleButton.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            if (!has) return;
            // A mostly opaque white (alpha 0xD9) keeps the panel readable over the scene.
            schedulePanel.Background = new SolidColorBrush(Color.FromArgb(0xD9, 0xFF, 0xFF, 0xFF));
            // States 1 and 2 count as done; 3 marks the current session.
            int done = day.States.Count(s => s == 1 || s == 2);
            scheduleTitle.Text = "TODAY · " + day.VisitName;
            // Current is zero-based. Example: Current 2 with two sessions done reads "2 of 5 done
            // · this is 3".
            scheduleProgress.Text = done + " of " + day.Names.Count + " done · this is " + (day.Current + 1);
            for (int i = 0; i < day.Names.Count; i++)
            {
                int state = day.States[i];
                // The row mark follows the same state codes as the day dots. Done and skipped rows
                // use muted text; the current row is bold on a soft accent background.
                string mark = state == 3 ? "▶" : state == 2 ? "–" : state == 1 ? "✓" : "○";
                TextBlock icon = Ui.Text(mark, 11.5, FontWeights.Bold,
                    state == 3 ? "Accent" : state == 1 ? "Good" : "Muted");
                icon.Width = 16;
                TextBlock name = Ui.Text(day.Names[i], 12, state == 3 ? FontWeights.Bold : FontWeights.Normal,
                    state == 1 || state == 2 ? "Muted" : "Ink");
                name.TextWrapping = TextWrapping.NoWrap;
                name.TextTrimming = TextTrimming.CharacterEllipsis;
                TextBlock reps = Ui.Muted(day.Reps[i].ToString(CultureInfo.InvariantCulture), 11);
                Grid row = Ui.Columns(Ui.Px(16), Ui.Star(1), GridLength.Auto);
                row.Children.Add(Ui.At(icon, 0, 0));
                row.Children.Add(Ui.At(name, 1, 0));
                row.Children.Add(Ui.At(reps, 2, 0));
                Border rowBox = new Border
                {
                    Child = row,
                    Padding = new Thickness(5, 1, 5, 1),
                    CornerRadius = new CornerRadius(6),
                    Background = state == 3 ? Ui.Brush("AccentSoft") : Brushes.Transparent
                };
                scheduleRows.Children.Add(rowBox);
            }
            // Rows scroll inside a viewer with a hidden scroll bar. The negative left margin lines
            // up the rows' padding with the text above.
            ScrollViewer list = new ScrollViewer { Content = scheduleRows, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, Margin = new Thickness(-5, 6, 0, 0) };
            DockPanel column = new DockPanel();
            // These font sizes override the ones set at field creation, for the narrow 186-unit
            // panel.
            minutesLeft.FontSize = 20;
            scheduleProgress.FontSize = 11.5;
            TextBlock trainee = Ui.Text(traineeName, 15, FontWeights.Bold, "Ink");
            trainee.TextWrapping = TextWrapping.Wrap;
            trainee.MaxHeight = 42;
            trainee.TextTrimming = TextTrimming.CharacterEllipsis;
            // The title line is a new TextBlock holding scheduleTitle's text at this moment.
            // minutesLeft and scheduleProgress are the live fields that ShowStats and this method
            // update.
            StackPanel top = Ui.Stack(
                trainee,
                Ui.Text(scheduleTitle.Text, 11, FontWeights.SemiBold, "Accent"),
                minutesLeft,
                scheduleProgress);
            DockPanel.SetDock(top, Dock.Top);
            column.Children.Add(top);
            column.Children.Add(list);
            schedulePanel.Child = column;
        }

        /// <summary>
        /// Enables only the radio button for the given id and disables all others. An id with no
        /// button disables every choice.
        /// </summary>
        public void LockFeedback(string id)
        {
            foreach (KeyValuePair<string, RadioButton> pair in feedbackChoices)
                pair.Value.IsEnabled = pair.Key == id;
        }

        /// <summary>
        /// Builds the collapsed adjust sheet: difficulty, repetitions, SOB, master volume, feedback
        /// choice, rewards, reward sound and background. Its controls write to settings and the
        /// current runner.
        /// </summary>
        private Border BuildAdjust()
        {
            // The second argument follows the same max(20, SOB) rule that Apply later writes to
            // Minimum.
            liveDifficulty = new Stepper(settings.DifficultyMs, Math.Max(20, settings.SobMs), 300, 10) { Width = 170 };
            // With auto difficulty the runner sets difficulty itself, so the stepper is read-only.
            liveDifficulty.IsEnabled = !settings.AutoDifficulty;
            liveDifficulty.Changed += async v =>
            {
                SessionRunner session = runner;
                // Difficulty changes are not sent while paused or when they match the runner's
                // current value. The second check also stops the echo from ShowStats setting the
                // stepper.
                if (session == null || session.Paused || v == session.CurrentDifficulty) return;
                try { await session.SetDifficultyAsync(v); }
                catch (Exception ex) { Status(ex.GetBaseException().Message, "WarnSoft", "WarnInk"); }
            };
            Slider volume = new Slider { Minimum = 0, Maximum = 127, Width = 170 };
            // The starting volume is the saved first-channel volume, else the device's current
            // master value, else 64.
            volume.Value = settings.Volumes[0] ?? (devices?.Client != null ? devices.Client.MasterRaw : 64);
            volume.VerticalAlignment = VerticalAlignment.Center;
            volume.IsMoveToPointEnabled = true;
            TextBlock volumeText = Ui.Text(((int)volume.Value).ToString(CultureInfo.InvariantCulture), 14, FontWeights.SemiBold, "Ink");
            DispatcherTimer volumeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            // Each change restarts the 200 ms timer, so the device is only written once the slider
            // settles.
            volume.ValueChanged += delegate { volumeText.Text = ((int)volume.Value).ToString(CultureInfo.InvariantCulture); volumeTimer.Stop(); volumeTimer.Start(); };
            // Runs once after the slider settles. Without a session it only plays a preview. With
            // a session it sets the live volume first and previews only if that succeeds.
            volumeTimer.Tick += async delegate
            {
                volumeTimer.Stop();
                // Stored even with no session running, so the next session starts at this volume.
                settings.Volumes[0] = (int)volume.Value;                     // the next session starts here
                SessionRunner session = runner;
                McuClient client = devices?.Client;
                if (session == null)                                         // not training now — confirm by hearing
                {
                    await SoundPreview.McuAsync(client, 1, (int)volume.Value, true);
                    return;
                }
                try
                {
                    await session.SetVolumeRawAsync(1, (int)volume.Value);    // the running feedback follows at once
                }
                catch (Exception ex) { Status(ex.GetBaseException().Message, "WarnSoft", "WarnInk"); return; }
                await SoundPreview.McuAsync(client, 1, (int)volume.Value, false);   // and the button confirms it
            };

            string active = FeedbackModules.IdOf(settings);
            UniformGrid choices = new UniformGrid { Columns = 3 };
            foreach (IFeedbackModule module in FeedbackModules.All)
            {
                // The id is copied per iteration so each Checked handler captures its own module
                // id.
                string id = module.Id;
                RadioButton button = new RadioButton
                {
                    Content = Badges.Feedback(module.Id, module.Name),
                    GroupName = "live-feedback",
                    Style = Ui.Style("Segment"),
                    IsChecked = active == id,
                    Padding = new Thickness(6, 0, 6, 0)
                };
                // The stageId check makes a programmatic check from ShowScene a no-op instead of a
                // second switch.
                button.Checked += delegate { if (stageId != id) ShowScene(id); };
                feedbackChoices[id] = button;
                choices.Children.Add(button);
            }

            Border segment = new Border { Background = Ui.Brush("Ground"), CornerRadius = new CornerRadius(12), Padding = new Thickness(4), Child = choices, Width = 380 };

            CheckBox rewardsBox = new CheckBox { Style = Ui.Style("Switch"), IsChecked = settings.ShowRewards };
            rewardsBox.Click += delegate
            {
                settings.ShowRewards = rewardsBox.IsChecked == true;
                // The loop runs over a copy, because DisableScene removes entries from scenes
                // while it is iterating.
                foreach (KeyValuePair<string, IFeedbackScene> pair in scenes.ToList())
                {
                    // Each scene is updated on its own; one failing scene is disabled without
                    // stopping the others.
                    try { pair.Value.Rewards = settings.ShowRewards; }
                    catch (Exception ex) { DisableScene(pair.Key, ex); }
                }
                // Pins follow the same switch as the scenes' reward display.
                foreach (Path pin in milestones) pin.Visibility = settings.ShowRewards ? Visibility.Visible : Visibility.Collapsed;
            };

            Button done = Ui.Secondary("Done");
            done.Click += delegate { adjust.Visibility = Visibility.Collapsed; Keyboard.Focus(this); };

            Stepper reps = new Stepper(settings.Repetitions, 1, 3240, 10) { Width = 170 };
            ComboBox sob = new ComboBox { Width = 90 };
            // Preset SOB widths in ms. The current value is appended if missing, so the combo box
            // can select it.
            foreach (int value in new[] { 5, 10, 15, 20, 25, 30, 40, 50, 60, 70 }) sob.Items.Add(value);
            if (!sob.Items.Contains(settings.SobMs)) sob.Items.Add(settings.SobMs);
            sob.SelectedItem = settings.SobMs;
            Button apply = new Button { Content = "Apply", Style = Ui.Style("Secondary"), Height = 40, Padding = new Thickness(18, 0, 18, 0), IsEnabled = false };
            // Apply is enabled only when repetitions or SOB differ from the saved settings.
            Action dirty = delegate { apply.IsEnabled = reps.Value != settings.Repetitions || (sob.SelectedItem is int chosen && chosen != settings.SobMs); };
            // Both edits re-check whether Apply should be enabled.
            reps.Changed += value => dirty();
            sob.SelectionChanged += delegate { dirty(); };
            apply.Click += async delegate
            {
                SessionRunner session = runner;
                int repetitions = reps.Value;
                // Values are read before the null check, but with no session, Apply does nothing.
                int sobMs = (int)sob.SelectedItem;
                if (session == null) return;
                // The new count must exceed the beats already evaluated, otherwise the session
                // would already be past its end.
                if (repetitions <= session.Engine.EvaluatedBeats)
                {
                    Status("Repetitions must be more than the " + session.Engine.EvaluatedBeats + " beats done", "WarnSoft", "WarnInk");
                    return;
                }
                // SOB wider than the difficulty window is refused.
                if (sobMs > session.CurrentDifficulty)
                {
                    Status("SOB cannot be larger than Difficulty " + session.CurrentDifficulty + " ms", "WarnSoft", "WarnInk");
                    return;
                }
                // Apply is disabled while the change runs, so it cannot be sent twice.
                apply.IsEnabled = false;
                Status("Applying · restarting after 2 beats", "AccentSoft", "AccentDark");
                try
                {
                    // Settings and the difficulty floor are updated only after the runner accepts
                    // the change, so a failure leaves them as they were.
                    await session.ChangeAsync(repetitions, sobMs, 2);
                    settings.Repetitions = repetitions;
                    settings.SobMs = sobMs;
                    // The difficulty floor follows SOB, with a minimum of 20 ms.
                    liveDifficulty.Minimum = Math.Max(20, sobMs);
                    // After a change the device restarts with a 2-beat count-in, so remaining time
                    // is shown as if 2 count-in beats are left.
                    ShowStats(lastStats ?? new TimingStats(), lastProgress, 2, session.CurrentDifficulty);
                }
                catch (Exception ex) { Status(ex.GetBaseException().Message, "WarnSoft", "WarnInk"); }
                // Re-checks against the possibly updated settings: after success Apply stays
                // disabled; after failure it is re-enabled because the edits still differ.
                dirty();
                RefreshControls();
            };
            // Two columns: fixed 110-unit labels and the controls. AddRow adds one auto-height row
            // per call.
            Grid grid = Ui.Columns(Ui.Px(110), Ui.Star(1));
            // The unit label reads Auto when difficulty is automatic.
            AddRow(grid, 0, "Difficulty", Ui.Row(8, liveDifficulty, Middle(Ui.Muted(settings.AutoDifficulty ? "Auto" : "ms", 13))));
            AddRow(grid, 1, "Repetitions", reps);
            AddRow(grid, 2, "SOB ± ms", Ui.Row(10, sob, apply));
            AddRow(grid, 3, "Master volume", Ui.Row(10, volume, Middle(volumeText)));
            AddRow(grid, 4, "Feedback", segment);
            AddRow(grid, 5, "Rewards", rewardsBox);
            CheckBox rewardSoundBox = new CheckBox { Style = Ui.Style("Switch"), IsChecked = settings.RewardSound, VerticalAlignment = VerticalAlignment.Center };
            // The reward volume slider is usable only while reward sound is on.
            Slider rewardVolume = new Slider { Minimum = 0, Maximum = 100, Width = 150, Value = settings.RewardVolume, VerticalAlignment = VerticalAlignment.Center, IsMoveToPointEnabled = true, IsEnabled = settings.RewardSound };
            TextBlock rewardVolumeText = Ui.Text(settings.RewardVolume.ToString(CultureInfo.InvariantCulture), 14, FontWeights.SemiBold, "Ink");
            rewardSoundBox.Click += delegate
            {
                settings.RewardSound = rewardSoundBox.IsChecked == true;
                rewardVolume.IsEnabled = settings.RewardSound;
                // Turning the sound on plays a normal, non-record reward once as a preview.
                if (settings.RewardSound) RewardAudio.Play(stageId, false, settings.RewardVolume);
            };
            // Debounced preview, so moving the slider plays the reward at the new volume only
            // after it settles.
            DispatcherTimer rewardPreview = SoundPreview.Debounce(() => RewardAudio.Play(stageId, false, settings.RewardVolume));
            rewardVolume.ValueChanged += delegate
            {
                // The volume is stored on every change, so the next reward uses it even before the
                // preview plays.
                settings.RewardVolume = (int)rewardVolume.Value;
                rewardVolumeText.Text = settings.RewardVolume.ToString(CultureInfo.InvariantCulture);
                SoundPreview.Restart(rewardPreview);
            };
            AddRow(grid, 6, "Reward sound", Ui.Row(10, rewardSoundBox, rewardVolume, Middle(rewardVolumeText)));
            WrapPanel backgrounds = new WrapPanel { Width = 380 };
            // Builds a background swatch button that saves and applies its value when clicked.
            Func<string, string, Brush, Button> swatch = (value, label, look) =>
            {
                Button add = new Button
                {
                    Width = 52, Height = 30, Margin = new Thickness(0, 0, 6, 4),
                    ToolTip = label, Background = look, BorderBrush = Ui.Brush("Field"),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                add.Click += delegate { SetStageBackground(value); };
                return add;
            };
            // The wave swatch is added only when its image is available.
            if (StageBackgrounds.Wave() != null)
                backgrounds.Children.Add(swatch("", "오렌지 웨이브 (기본)",
                    new ImageBrush(StageBackgrounds.Wave()) { Stretch = Stretch.UniformToFill }));
            // Each look tuple supplies the stored value, the tooltip label and, through the value,
            // the swatch brush.
            foreach (Tuple<string, string, Color, Color, bool> look in StageBackgrounds.Looks)
                backgrounds.Children.Add(swatch(look.Item1, look.Item2, StageBackgrounds.Brush(look.Item1)));
            Button choose = new Button
            {
                Content = "사진…", Style = Ui.Style("Secondary"), Height = 30, Padding = new Thickness(10, 0, 10, 0),
                Margin = new Thickness(0, 0, 0, 4), ToolTip = "내 사진을 배경으로"
            };
            choose.Click += delegate
            {
                OpenFileDialog dialog = new OpenFileDialog { Filter = "사진|*.jpg;*.jpeg;*.png;*.bmp" };
                // Cancelling the dialog changes nothing.
                if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
                // The imported picture's value is saved and applied. Import errors are shown in
                // the status pill instead of being thrown.
                try { SetStageBackground(StageBackgrounds.Import(dialog.FileName)); }
                catch (Exception ex) { Status("사진을 쓰지 못했습니다: " + ex.GetBaseException().Message, "WarnSoft", "WarnInk"); }
            };
            backgrounds.Children.Add(choose);
            AddRow(grid, 7, "Background\n(Pulse·Cards)", backgrounds);

            StackPanel column = Ui.Stack(Orientation.Vertical, 10,
                Ui.Text("Adjust while training", 17, FontWeights.Bold, "Ink"),
                grid,
                Ui.Muted("Difficulty·음량·피드백은 바로 적용됩니다. 반복·SOB는 Apply를 누르면 MCU가 잠깐 멈췄다가 2박 뒤 이어집니다. 템포는 정지 후 Redo에서 바꿉니다.", 12.5),
                done);
            // The sheet content scrolls once it grows past 560 units, so all rows remain
            // reachable.
            Border sheet = Ui.Sheet(new ScrollViewer { Content = column, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 560 });
            sheet.Width = 560;
            sheet.Padding = new Thickness(22, 18, 22, 18);
            sheet.HorizontalAlignment = HorizontalAlignment.Right;
            sheet.VerticalAlignment = VerticalAlignment.Bottom;
            sheet.Margin = new Thickness(0, 0, 24, 12);
            // The sheet starts hidden; the Adjust button toggles it.
            sheet.Visibility = Visibility.Collapsed;
            return sheet;
        }

        /// <summary>
        /// Makes id the active scene. A cached scene is restarted with Begin; otherwise it is
        /// created, sized and cached. All other scenes are hidden, and the choice is written to
        /// settings. Any exception disables that id and falls back to cards.
        /// </summary>
        private void ShowScene(string id)
        {
            IFeedbackScene next;
            if (!scenes.TryGetValue(id, out next))
            {
                try
                {
                    IFeedbackModule module = FeedbackModules.Find(id);
                    // An unknown id falls back to the cards scene. The guard stops a loop if
                    // "cards" itself is not found.
                    if (module == null) { if (id != "cards") ShowScene("cards"); return; }
                    // A new scene gets the rewards setting and a task before its view enters the
                    // tree.
                    next = module.CreateScene();
                    next.Rewards = settings.ShowRewards;
                    next.Begin(Task());
                    // Views are sized to the 1422 by 590 scene place they are hosted in.
                    next.View.Width = ScreenWidth;
                    next.View.Height = StageHeight - 36;
                    next.View.HorizontalAlignment = HorizontalAlignment.Center;
                    next.View.VerticalAlignment = VerticalAlignment.Center;
                    sceneHost.Children.Add(next.View);
                    scenes[id] = next;
                }
                catch (Exception ex) { DisableScene(id, ex); return; }
            }
            else
            {
                try { next.Begin(Task()); }
                catch (Exception ex) { DisableScene(id, ex); return; }
            }
            // Only the chosen scene's view stays visible; the others stay cached but collapsed.
            foreach (KeyValuePair<string, IFeedbackScene> pair in scenes)
                pair.Value.View.Visibility = pair.Key == id ? Visibility.Visible : Visibility.Collapsed;
            stage = next;
            stageId = id;
            // The settings record the choice, so the next FeedbackModules.IdOf(settings) returns
            // this id.
            settings.SetFeedback(id);
            // The card toggle and focus point depend on the new scene, so both are refreshed.
            ShowCardsState();
            UpdateFocus();
            RadioButton choice;
            // Checking the radio button here re-enters Checked, but the stageId guard at its
            // handler stops a second ShowScene.
            if (feedbackChoices.TryGetValue(id, out choice) && choice.IsChecked != true) choice.IsChecked = true;
            // A new or re-shown scene is given the last streak and progress so it does not start
            // blank mid-session.
            Safe(() => { stage.Streak(lastStreak, settings.BoostEvery); stage.Progress(lastFraction); });
            // Hooks the frame loop so the newly shown scene starts animating.
            StartRendering();
        }

        /// <summary>Show or hide the run-page schedule.</summary>
        public void ShowSchedulePanel(bool show)
        {
            // Sets visibility only; unlike the Schedule button, this does not change the saved
            // preference.
            schedulePanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            UpdateFocus();
        }

        /// <summary>
        /// Centers the card overlay on the scene's focus point and recomputes the scene shift.
        /// </summary>
        private void UpdateFocus()
        {
            if (stage == null) return;
            // The focus x is in scene-place units, the same space as cards and sceneShift.
            double focus = Kit.GetFocusX(stage.View);
            cards.SetCenter(focus);
            // The stage Viewbox uses UniformToFill on a host 36 px shorter than the row, so it
            // scales up by 626/590 and crops the sides. With the schedule shown, the scene is
            // shifted by the cropped margin so its left edge stays visible. Otherwise the scene's
            // focus point is centered.
            const double ViewboxScale = StageHeight / (StageHeight - 36);
            // Example: scale 626/590 ≈ 1.061 makes the place about 1508.8 wide; the 86.8 overflow
            // split per side is about 43.4, which is about 40.9 before scaling.
            double marginInViewbox = (ScreenWidth * ViewboxScale - ScreenWidth) / 2 / ViewboxScale;
            // Example without the panel: a focus of 600 gives a shift of 711 − 600 = 111.
            sceneShift.X = schedulePanel.Visibility == Visibility.Visible ? marginInViewbox : ScreenWidth / 2 - focus;
        }

        /// <summary>
        /// Applies the saved card preference for the active scene and updates the toggle button.
        /// </summary>
        private void ShowCardsState()
        {
            // The scene id only decides whether the button shows; cards.On still comes from the
            // preference.
            bool cardsScene = stageId == "cards";
            // The cards scene always shows cards, so it has no toggle button.
            bool on = DisplayPrefs.Current.CardsOn(stageId);
            cards.On = on;
            cardsButton.Visibility = cardsScene ? Visibility.Collapsed : Visibility.Visible;
            // A check mark on the button shows that the cards are on.
            cardsButton.Content = on ? "Cards ✓" : "Cards";
        }

        /// <summary>
        /// Snapshot of the current settings handed to a scene's Begin; a null task caption becomes
        /// an empty movement text.
        /// </summary>
        private FeedbackTask Task()
        {
            return new FeedbackTask
            {
                Movement = taskCaption ?? "",
                TempoBpm = settings.TempoBpm,
                Repetitions = settings.Repetitions,
                SobMs = settings.SobMs,
                DifficultyMs = settings.DifficultyMs,
                BoostEvery = settings.BoostEvery
            };
        }

        /// <summary>
        /// Turns a runner hit into a scene hit. Example: card 2 is SOB; cards 1 and 3 are OB; any
        /// other card is BB.
        /// </summary>
        private FeedbackHit ToFeedback(TimingHit hit, bool countIn)
        {
            // The card is computed from the hit together with the current settings.
            int card = Store.CardOf(hit, settings);
            // The hit's own SOB and difficulty are used when positive; otherwise the current
            // settings fill them in.
            return new FeedbackHit
            {
                ErrorMs = hit.ErrorMs,
                Card = card,
                Grade = card == 2 ? Grade.SOB : (card == 1 || card == 3 ? Grade.OB : Grade.BB),
                SobMs = hit.SobMs > 0 ? hit.SobMs : settings.SobMs,
                DifficultyMs = hit.DifficultyMs > 0 ? hit.DifficultyMs : settings.DifficultyMs,
                BeatIndex = hit.BeatIndex,
                CountIn = countIn
            };
        }

        /// <summary>
        /// Runs a call into the active scene. Any exception disables that scene instead of escaping
        /// into dispatcher or frame code.
        /// </summary>
        private void Safe(Action call)
        {
            try { call(); }
            catch (Exception ex) { SceneFailed(ex); }
        }

        /// <summary>
        /// Disables whichever scene is active when a wrapped call fails.
        /// </summary>
        private void SceneFailed(Exception ex)
        {
            DisableScene(stageId, ex);
        }

        /// <summary>
        /// Logs the failure, removes the scene's view and cache entry, disables its radio button,
        /// reports the switch and falls back to cards. A later ShowScene for the same id would
        /// create it anew.
        /// </summary>
        private void DisableScene(string id, Exception ex)
        {
            App.Log("Feedback '" + id + "' failed: " + ex);
            IFeedbackScene scene;
            if (scenes.TryGetValue(id, out scene))
            {
                sceneHost.Children.Remove(scene.View);
                scenes.Remove(id);
            }
            RadioButton choice;
            if (feedbackChoices.TryGetValue(id, out choice)) choice.IsEnabled = false;
            Status(FeedbackModules.NameOf(id) + " stopped · switched to Timing Cards", "WarnSoft", "WarnInk");
            // Cards are the fallback. If the cards scene itself fails, there is no further
            // fallback.
            if (id != "cards") ShowScene("cards");
        }

        /// <summary>
        /// Sets vertical centering on the element and returns the same element, for inline use in
        /// row builders.
        /// </summary>
        private static FrameworkElement Middle(FrameworkElement element)
        {
            element.VerticalAlignment = VerticalAlignment.Center;
            return element;
        }

        /// <summary>
        /// Appends an auto-height row and places the label and field in it. The row argument must
        /// match the number of rows already added, which holds for the 0 to 7 calls in BuildAdjust.
        /// </summary>
        private static void AddRow(Grid grid, int row, string label, FrameworkElement field)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            TextBlock name = Ui.Muted(label, 14);
            name.VerticalAlignment = VerticalAlignment.Center;
            // The bottom margin spaces the rows; left alignment keeps fields at their natural
            // width.
            field.Margin = new Thickness(0, 0, 0, 10);
            field.HorizontalAlignment = HorizontalAlignment.Left;
            grid.Children.Add(Ui.At(name, 0, row));
            grid.Children.Add(Ui.At(field, 1, row));
        }

        /// <summary>
        /// Sets the status pill text and colors. The two strings are brush keys looked up through
        /// Ui.Brush.
        /// </summary>
        private void Status(string text, string background, string foreground)
        {
            statusText.Text = text;
            statusText.Foreground = Ui.Brush(foreground);
            statusPill.Background = Ui.Brush(background);
        }

        /// <summary>
        /// Shows a green dot and the short device name while a client exists. Otherwise it shows a
        /// warning dot with Benchmark in bench mode or No MCU.
        /// </summary>
        private void ShowDevice()
        {
            bool connected = devices != null && devices.Client != null;
            deviceDot.Fill = Ui.Brush(connected ? "Good" : "Warn");
            deviceText.Text = connected ? DeviceManager.ShortName(devices.Client.Device.Kind) : (Bench ? "Benchmark" : "No MCU");
        }

        /// <summary>
        /// Syncs the pause icon, accessible name and enabled state of pause and stop with runner,
        /// busy and Interrupted.
        /// </summary>
        private void RefreshControls()
        {
            bool active = runner != null;
            bool paused = active && runner.Paused;
            // A play triangle is shown while paused, two bars otherwise.
            pauseIcon.Data = Geometry.Parse(paused ? "M3,0 L21,11 L3,22 Z" : "M2,0 H8 V22 H2 Z M14,0 H20 V22 H14 Z");
            pause.SetValue(AutomationPropertiesName, paused ? "Resume" : "Pause");
            // Pause additionally requires an uninterrupted device; Stop stays available during a
            // disconnect so the session can be ended.
            pause.IsEnabled = active && !busy && !runner.Interrupted;
            stop.IsEnabled = active && !busy;
        }

        /// <summary>
        /// Hooks OnFrame to the per-frame rendering event unless it is already hooked.
        /// </summary>
        private void StartRendering()
        {
            if (rendering) return;
            rendering = true;
            CompositionTarget.Rendering += OnFrame;
        }

        /// <summary>
        /// Per-frame work: latency report, extrapolated pulses, scene, card and pin animation, and
        /// frame timing. It unhooks itself when idle.
        /// </summary>
        private void OnFrame(object sender, EventArgs e)
        {
            // One reading of Now is used for the whole frame, so every animation sees the same
            // time.
            double now = Now;
            // Reports how long it took from an update arriving to the next rendered frame. This is
            // measured once per pending update.
            if (!double.IsNaN(pendingSince))
            {
                Action<double> latency = LatencyObserved;
                if (latency != null) latency(now - pendingSince);
                // Cleared so the next update starts a new latency measurement.
                pendingSince = double.NaN;
            }
            // In bench mode frames animate with no runner.
            bool playing = Bench || (runner != null && !runner.Paused);
            // Frames drive pulses only when playing and the clock is locked; before that, Apply
            // pulses from device updates.
            if (playing && beatClock != null && beatClock.Locked)
            {
                // Extrapolates the current beat from the locked clock. Example: first beat at 1000
                // ms, period 500 ms, now 2740 ms gives floor(1740/500) = 3, pulsed at TimeOf(3).
                int sequence = (int)Math.Floor((now - beatClock.TimeOf(0)) / beatClock.PeriodMs);
                // Beats before the first one or past the segment end are not pulsed, so the scene
                // never flashes after the last expected beat.
                if (sequence >= 0 && sequence < segmentBeats)
                {
                    // The pulse carries the beat's predicted time, not the frame time, so scenes
                    // can place it precisely.
                    double at = beatClock.TimeOf(sequence);
                    Safe(() => stage.Pulse(at));
                }
            }
            bool active = false;
            // If the scene throws, it is disabled and active is forced true so the loop keeps
            // running for the fallback scene.
            try { active = stage.Animate(now, playing); }
            catch (Exception ex) { SceneFailed(ex); active = true; }
            // Cards animate only while visible, and any card still moving keeps the loop alive.
            if (cards.Visibility == Visibility.Visible && cards.Animate(now)) active = true;
            for (int i = 0; i < 4; i++)
            {
                // A pending pin starts its pop at this frame's time.
                if (double.IsNaN(milestoneAt[i])) milestoneAt[i] = now;
                double age = now - milestoneAt[i];
                // A half sine over 600 ms grows the pin to 1.9× and back again. Pins still at
                // negative infinity or past 600 ms stay at 1.
                double pop = age >= 0 && age < 600 ? Math.Sin(age / 600 * Math.PI) : 0;
                // Example: 300 ms into the pop, sin(π/2) = 1 gives scale 1.9; at 150 ms, about
                // 1.64.
                milestoneScale[i].ScaleX = milestoneScale[i].ScaleY = 1 + 0.9 * pop;
                // A pin that is still popping keeps the frame loop running.
                if (pop > 0) active = true;
            }
            System.Action<double, double> observe = FrameObserved;
            if (observe != null)
            {
                // Rendering time is used when the event carries it; otherwise Now is reported
                // instead.
                RenderingEventArgs frame = e as RenderingEventArgs;
                // The second argument is the time spent inside this handler, measured from the
                // frame start.
                observe(frame != null ? frame.RenderingTime.TotalMilliseconds : now, Now - now);
            }
            // The handler unhooks itself once nothing animates and no frame observer is attached.
            // StartRendering hooks it again on the next update.
            if (!active && observe == null)
            {
                CompositionTarget.Rendering -= OnFrame;
                // Cleared so the next StartRendering hooks the handler again.
                rendering = false;
            }
        }
    }
}
