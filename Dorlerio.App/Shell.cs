/*
 * The main window builds its whole layout in code: a sidebar with navigation radio buttons, update
 * button, trainee card, device status and exit, then a page area, with two overlay layers stacked
 * above both. Navigation swaps pages by setting the page area's content. Setup and schedule sheets
 * go into the sheet layer, and training, result and LTA screens go into the full layer. OpenToday
 * sets the current Trainee that Setup, Schedule, StartTraining, Skip and BackToToday all read, so
 * it has to run before any of them. A run flows from StartTraining through the training page's
 * Completed event, which saves the outcome and shows either a result page or the next LTA step,
 * each leading back to Today.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Dorlerio.Core;

namespace Dorlerio.App
{
	internal sealed class Shell : Window
	{
		public readonly Store Store;
		public readonly DeviceManager Devices;
		/// <summary>
		/// Set only by OpenToday and TraineeChanged. It is null until a trainee is opened and again
		/// after that trainee is removed, which is why Today navigation stays disabled while it is
		/// null.
		/// </summary>
		public TraineeProfile Trainee { get; private set; }

		readonly Grid layout;
		readonly ContentControl page;
		/// <summary>
		/// Holds at most one sheet, because ShowSheet clears it before adding. Its translucent
		/// background dims everything behind the sheet.
		/// </summary>
		readonly Grid sheetLayer;
		/// <summary>
		/// Added to the root grid after sheetLayer, so its pages draw above both the sheets and the
		/// layout.
		/// </summary>
		readonly ContentControl fullLayer;
		readonly RadioButton navToday;
		readonly RadioButton navTrainees;
		readonly RadioButton navPlans;
		readonly RadioButton navReports;
		readonly Ellipse deviceDot;
		readonly TextBlock deviceStatus;
		readonly TextBlock deviceDetail;
		readonly TextBlock traineeName;
		readonly TextBlock traineeId;
		readonly Border traineeCard;
		readonly Button update;
		/// <summary>
		/// Overwritten by each update check. It is null when no newer release was found.
		/// </summary>
		Updater.Release pendingUpdate;
		/// <summary>
		/// Set once an install is confirmed and cleared only when preparation fails. While set, it
		/// blocks new checks and repeated installs.
		/// </summary>
		bool updating;
		/// <summary>
		/// The WindowState saved on entering full screen, so that a maximized window comes back
		/// maximized.
		/// </summary>
		WindowState windowedState;
		/// <summary>
		/// Non-null only while a run is in progress; the Completed handler clears it. It blocks
		/// updates and is stopped when the window closes.
		/// </summary>
		TrainingPage training;

		/// <summary>
		/// With connect false, device discovery, the update check, licence refresh and background
		/// copying never start, but the Trainees page still opens on Loaded.
		/// </summary>
		public Shell(string dataDirectory, bool connect = true)
		{
			Store = new Store(dataDirectory);
			Devices = new DeviceManager(Dispatcher);
			Title = "DORLERIO";
			Icon = Ui.AppIcon();
			Width = 1280;
			Height = 820;
			MinWidth = 1060;
			MinHeight = 680;
			WindowStartupLocation = WindowStartupLocation.CenterScreen;
			Background = Ui.Brush("Ground");
			FontFamily = Ui.Font;
			TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);

			layout = Ui.Columns(Ui.Px(220), Ui.Star());
			page = new ContentControl();
			// Sheets and focus mode cover the whole window, navigation included.
			sheetLayer = new Grid { Visibility = Visibility.Collapsed, Background = new SolidColorBrush(Color.FromArgb(0x47, 0x1d, 0x1f, 0x23)) };
			fullLayer = new ContentControl { Visibility = Visibility.Collapsed };

			// Sidebar
			var nav = new StackPanel { Margin = new Thickness(16, 28, 16, 20) };
			var version = Ui.Muted("v" + App.InfoVersion, 12);
			version.Cursor = Cursors.Hand;
			version.ToolTip = "클릭: 업데이트 확인";
			version.MouseLeftButtonUp += (_, _) => CheckUpdate(asked: true);
			var header = Ui.Row(8, Ui.Text("DORLERIO", 26, FontWeights.Bold, "Ink"), version);
			header.Margin = new Thickness(12, 0, 0, 24);
			nav.Children.Add(header);
			navToday = Nav("Today");
			navTrainees = Nav("Trainees");
			navPlans = Nav("Templates");
			navReports = Nav("Reports");
			nav.Children.Add(navToday);
			nav.Children.Add(navTrainees);
			nav.Children.Add(navPlans);
			nav.Children.Add(navReports);
			// Today stays disabled until OpenToday sets a trainee, because its Checked handler
			// needs Trainee.
			navToday.IsEnabled = false;
			// Each Checked handler builds a fresh page, so no page state survives switching away
			// and back.
			navPlans.Checked += (_, _) => ShowPage(new PlansPage(this));
			navToday.Checked += (_, _) => { if (Trainee != null) ShowPage(new TodayPage(this, Trainee)); };
			navTrainees.Checked += (_, _) => ShowPage(new TraineesPage(this));
			navReports.Checked += (_, _) => ShowPage(new ReportsPage(this));

			deviceDot = new Ellipse { Width = 10, Height = 10, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
			deviceStatus = Ui.Text("", 13, FontWeights.SemiBold, "Ink");
			deviceDetail = Ui.Muted("", 12.5);
			var device = new Border
			{
				Background = Ui.Brush("Ground"), CornerRadius = new CornerRadius(12), Padding = new Thickness(12),
				Child = Ui.Row(0, deviceDot, Ui.Stack(deviceStatus, deviceDetail)),
			};
			var exit = Ui.Secondary("Exit DORLERIO");
			exit.HorizontalAlignment = HorizontalAlignment.Stretch;
			exit.Margin = new Thickness(0, 10, 0, 0);
			exit.Click += (_, _) => { if (MessageBox.Show(this, "RNT를 종료할까요?", "DORLERIO", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK) Close(); };

			traineeName = Ui.Text("", 16, FontWeights.Bold, "Ink");
			traineeId = Ui.Muted("", 12.5);
			traineeCard = new Border
			{
				CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 0, 0, 10),
				Cursor = Cursors.Hand, Visibility = Visibility.Collapsed,
				Background = Ui.Brush("AccentSoft"),
				Child = Ui.Stack(Ui.Text("TRAINEE", 11, FontWeights.SemiBold, "Accent"), traineeName, traineeId),
				ToolTip = "클릭: 이 훈련자의 Today",
			};
			traineeCard.MouseLeftButtonUp += (_, _) => { if (Trainee != null) OpenToday(Trainee); };

			update = Ui.Primary("Update");
			update.HorizontalAlignment = HorizontalAlignment.Stretch;
			update.Margin = new Thickness(0, 0, 0, 10);
			update.Visibility = Visibility.Collapsed;
			update.Click += (_, _) => InstallUpdate();
			var bottom = Ui.Stack(update, traineeCard, device, exit);
			bottom.Margin = new Thickness(16, 0, 16, 20);
			bottom.VerticalAlignment = VerticalAlignment.Bottom;

			var navPanel = new Grid { Background = Ui.Brush("Surface") };
			navPanel.Children.Add(nav);
			navPanel.Children.Add(bottom);
			var navBorder = new Border { Child = navPanel, BorderBrush = Ui.Brush("Line"), BorderThickness = new Thickness(0, 0, 1, 0) };

			// Later children of a Grid draw on top, so the order below puts the sheet and full
			// layers over the layout.
			layout.Children.Add(Ui.At(navBorder, 0));
			layout.Children.Add(Ui.At(page, 1));
			var root = new Grid();
			root.Children.Add(layout);
			root.Children.Add(sheetLayer);
			root.Children.Add(fullLayer);
			Content = root;
			Devices.Changed += ShowDevice;
			// Called once here so the card shows a status before the first Changed event.
			ShowDevice();
			KeyDown += OnKey;

			// The shell wires UI at once, then finishes comparatively heavy work
			// quietly: USB discovery, update checks, licence refresh and copying
			// demo videos. None of these needs to delay the first task's screen.
			Loaded += (_, _) =>
			{
				if (connect)
				{
					Devices.Start();
					CheckUpdate(false);
					McuLicense.RefreshAsync();
					Task.Run(delegate { PcIdentity.Parts(); DemoVideos.EnsureCopied(); });
				}
				// Checking Trainees raises its Checked handler, which shows the first page. Until
				// then the page area is empty.
				navTrainees.IsChecked = true;
			};
			Closing += (_, e) => { if (training != null) training.StopForClose(); };
			Closed += (_, _) => Devices.Dispose();
		}

		/// <summary>
		/// An automatic check stays silent and only logs failures. When asked is true (a click on
		/// the version text), a found release goes straight to InstallUpdate, otherwise the
		/// up-to-date version or the error is reported.
		/// </summary>
		async void CheckUpdate(bool asked)
		{
			if (updating) return;
			try
			{
				pendingUpdate = await Updater.CheckAsync();
				// A later check that finds nothing hides the button again.
				update.Visibility = pendingUpdate != null ? Visibility.Visible : Visibility.Collapsed;
				if (pendingUpdate != null) { update.Content = "Update to v" + pendingUpdate.Version; update.ToolTip = pendingUpdate.Notes; }
				if (asked)
				{
					if (pendingUpdate != null) InstallUpdate();
					else MessageBox.Show(this, "최신 버전입니다 (v" + App.InfoVersion + ").", "DORLERIO", MessageBoxButton.OK, MessageBoxImage.Information);
				}
			}
			catch (Exception e)
			{
				App.Log("update check: " + e.GetBaseException().Message);
				if (asked) MessageBox.Show(this, "업데이트 서버에 연결하지 못했습니다.\n" + e.GetBaseException().Message, "DORLERIO", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}

		/// <summary>
		/// Refused while a run is active. After confirmation it disables the button and awaits
		/// PrepareAsync. On failure it restores the button and label so the user can retry.
		/// </summary>
		async void InstallUpdate()
		{
			if (pendingUpdate == null || updating) return;
			if (training != null)
			{
				MessageBox.Show(this, "훈련이 끝난 뒤 업데이트하세요.", "DORLERIO");
				return;
			}
			// Notes are appended after a blank line only when they are non-empty.
			string notes = pendingUpdate.Notes.Length > 0 ? "\n\n" + pendingUpdate.Notes : "";
			if (MessageBox.Show(this, "v" + pendingUpdate.Version + "(으)로 업데이트할까요? RNT가 잠시 닫혔다가 다시 열립니다. 기록(data)은 그대로 둡니다." + notes, "DORLERIO 업데이트", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
			updating = true;
			update.IsEnabled = false;
			update.Content = "Downloading…";
			try
			{
				await Updater.PrepareAsync(pendingUpdate);
				// Closing here runs the Closing and Closed handlers, which dispose Devices.
				Close();
			}
			catch (Exception e)
			{
				App.Log("update: " + e);
				MessageBox.Show(this, "업데이트하지 못했습니다.\n" + e.GetBaseException().Message, "DORLERIO", MessageBoxButton.OK, MessageBoxImage.Warning);
				updating = false;
				update.IsEnabled = true;
				update.Content = "Update to v" + pendingUpdate.Version;
			}
		}

		/// <summary>
		/// The shared GroupName makes the buttons mutually exclusive. Checked fires only when a
		/// button becomes checked, so OpenToday and OpenPlans call ShowPage themselves when theirs
		/// is already checked.
		/// </summary>
		static RadioButton Nav(string text)
		{
			return new RadioButton { Content = text, GroupName = "nav", Style = Ui.Style("Nav"), Margin = new Thickness(0, 0, 0, 4) };
		}

		void ShowDevice()
		{
			// The dot shows Good only while a client is connected, and Warn otherwise.
			deviceDot.Fill = Ui.Brush(Devices.Client != null ? "Good" : "Warn");
			deviceStatus.Text = Devices.Status;
			deviceDetail.Text = Devices.Detail;
		}

		public void ShowPage(UIElement content)
		{
			page.Content = content;
		}

		/// <summary>
		/// Stamps LastOpenedUtc in round-trip "o" format and saves it. If Today is not yet checked
		/// and there is no focus, checking navToday lets its handler build the page. With a focus,
		/// the page the handler builds is at once replaced by one built with that focus.
		/// </summary>
		public void OpenToday(TraineeProfile trainee, PlanTask focus = null)
		{
			Trainee = trainee;
			traineeName.Text = trainee.Name;
			traineeId.Text = trainee.ExternalId;
			traineeCard.Visibility = Visibility.Visible;
			trainee.LastOpenedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
			// A failed save is ignored so the trainee still opens. The timestamp stays only in
			// memory.
			try { Store.Save(trainee); }
			catch (Exception) { }
			navToday.IsEnabled = true;
			if (navToday.IsChecked == true || focus != null)
			{
				navToday.IsChecked = true;
				ShowPage(new TodayPage(this, trainee, focus));
			}
			else navToday.IsChecked = true;   // the Today checked handler opens Today
		}

		// Called after a trainee is saved elsewhere — keeps the header identity
		// card in step when editing the one who's open.
		public void TraineeChanged(TraineeProfile trainee, bool removed)
		{
			// Matches by Id, so edits to any other trainee are ignored.
			if (Trainee == null || Trainee.Id != trainee.Id) return;
			// Removal clears the card and disables Today, but leaves the current page as it is.
			if (removed) { Trainee = null; traineeCard.Visibility = Visibility.Collapsed; navToday.IsEnabled = false; return; }
			Trainee = trainee;
			traineeName.Text = trainee.Name;
			traineeId.Text = trainee.ExternalId;
		}

		public void OpenPlans()
		{
			// Follows the same pattern as OpenToday, so asking for Plans while already there
			// rebuilds the page.
			if (navPlans.IsChecked == true) ShowPage(new PlansPage(this));
			else navPlans.IsChecked = true;
		}

		public void OpenSetup(int movementId, PlanTask task)
		{
			// Uses the current Trainee. The sheet hugs the right edge with 32-pixel margins.
			var setup = new SetupSheet(this, Trainee, movementId, task)
			{
				HorizontalAlignment = HorizontalAlignment.Right,
				Margin = new Thickness(0, 32, 32, 32),
			};
			ShowSheet(setup);
		}

		// ETC → Schedule; opens centered, over the navigation and content.
		public void OpenSchedule()
		{
			var schedule = new ScheduleSheet(this, Trainee)
			{
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center,
			};
			ShowSheet(schedule);
		}

		void ShowSheet(UIElement sheet)
		{
			// Opening a sheet replaces whichever sheet was showing.
			sheetLayer.Children.Clear();
			sheetLayer.Children.Add(sheet);
			sheetLayer.Visibility = Visibility.Visible;
		}

		/// <summary>
		/// Closes any sheet, including the schedule. The Escape key uses it too.
		/// </summary>
		public void CloseSetup()
		{
			sheetLayer.Visibility = Visibility.Collapsed;
			sheetLayer.Children.Clear();
		}

		// Setup → Get ready → Measure, filling the whole window so the task itself owns
		// the screen. The certificate is checked again right before the run, not just
		// before setup opened.
		public async void StartTraining(int movementId, SessionSettings settings, PlanTask task)
		{
			// The licence check runs only when a device is connected; with no client the run
			// starts unchecked. On NotPaired or Stale it returns before CloseSetup, so the setup
			// sheet stays open.
			McuClient device = Devices.Client;
			if (device != null)
			{
				McuCheck check = await McuLicense.CheckAsync(device.Serial);
				if (check == McuCheck.NotPaired) { new CertifyWindow(device) { Owner = this }.ShowDialog(); return; }
				if (check == McuCheck.Stale)
				{
					MessageBox.Show(this, "인증 목록을 " + McuLicense.MaxAge.Days + "일 넘게 확인하지 못했습니다.\n인터넷에 연결한 뒤 다시 시작하세요. 훈련 기록은 그대로 있습니다.", "DORLERIO", MessageBoxButton.OK, MessageBoxImage.Warning);
					return;
				}
			}
			CloseSetup();
			// Captured in a local so the Completed handler updates this trainee even if Trainee
			// changes later.
			var trainee = Trainee;
			DayStrip day = DayStrip.For(trainee.Plan, task);
			string title = task != null ? task.Title : Movements.Name(movementId);
			string subtitle = title + " · " + settings.Repetitions + " reps";
			// A fixed feedback for the task's kind overrides the settings and is also locked on
			// the training page.
			string fixedFeedback = task != null ? PlanTask.FixedFeedback(task.Kind) : null;
			if (fixedFeedback != null) settings.SetFeedback(fixedFeedback);
			// The first run copies the current display preferences into the trainee. The callback
			// passed to Use saves the trainee and logs failures.
			if (trainee.Display == null) trainee.Display = DisplayPrefs.Current.Copy();
			DisplayPrefs.Use(trainee.Display, delegate
			{
				try { Store.Save(trainee); }
				catch (Exception e) { App.Log("display: " + e.GetBaseException().Message); }
			});
			// The local is kept for the handler because the field is cleared inside it.
			var trainingPage = training = new TrainingPage(Devices, settings, trainee.Name, subtitle) { Day = day };
			if (fixedFeedback != null) training.LockFeedback(fixedFeedback);
			trainingPage.Completed += result =>
			{
				// The handler clears the run, resets the display, remembers the settings and
				// saves, then saves the result, updates the task and branches.
				training = null;
				// Gone — the next task must not inherit today's Display.
				DisplayPrefs.Use(null, null);
				// Personal stays as the starting point of the next task, current or not.
				trainee.RememberPersonal(settings);
				trainee.RememberLast(settings, task != null ? task.Kind : "RT", trainingPage.LastDifficulty);
				try { Store.Save(trainee); }
				catch (Exception e) { App.Log("remember: " + e.GetBaseException().Message); }
				ResultSummary saved = null;
				string saveError = null;
				try
				{
					// The hardware label is the short device kind plus the trimmed firmware, or
					// empty with no device.
					string hardware = Devices.Client != null ? DeviceManager.ShortName(Devices.Client.Device.Kind) + " " + Devices.Client.Firmware.Trim() : "";
					// A failure is kept in saveError and passed to the result page rather than
					// thrown.
					saved = Store.SaveResult(trainee, movementId, result, hardware, task);
				}
				catch (Exception e) { saveError = e.GetBaseException().Message; }
				// The plan step records the run, so it disappears exactly like the
				// task it came from — the same rows shown in Setup.
				if (task != null && saved != null && result.Completed)
				{
					task.ResultFile = saved.File;
					task.SobRate = saved.SobRate;
					task.MeanMs = saved.MeanMs;
					task.Skipped = false;
					try { Store.Save(trainee); }
					catch (Exception e) { saveError = "schedule: " + e.GetBaseException().Message; }
				}
				// LTA tasks never reach ResultPage, whether or not the run completed.
				if (task != null && task.Kind == "LTA")
				{
					AfterLtaStep(trainee, task, result.Completed);
					return;
				}

				PlanTask nextTask = trainee.Plan != null ? trainee.Plan.NextTask() : null;
				// Cycles through the movements. With 5 names, movement 5 gives 5 % 5 + 1 = 1, and
				// movement 2 gives 3.
				int nextMovement = movementId % Movements.Names.Length + 1;
				string nextLabel = nextTask != null ? "Next: " + nextTask.Title : "Next: " + Movements.Name(nextMovement);
				// Next opens Setup for the plan's next task, or for the next movement when there
				// is none. The other delegate reopens Setup for the same movement and task.
				Action next = nextTask != null
					? delegate { BackToToday(nextTask.MovementId, nextTask); }
					: delegate { BackToToday(nextMovement, null); };
				fullLayer.Content = new ResultPage(this, trainee, movementId, result, saved, saveError, nextLabel, next,
					delegate { BackToToday(movementId, task); }, task);
			};
			fullLayer.Content = training;
			fullLayer.Visibility = Visibility.Visible;
			// Started only after the page is in the visible layer.
			training.Start();
		}

		// LTA tasks are linked blocks. Completing one advances the visit directly into
		// the next; any terminal step shows the assessment combination immediately.
		void AfterLtaStep(TraineeProfile trainee, PlanTask step, bool completed)
		{
			// Gathers every task sharing this assessment across all visits in plan order. The
			// first Open one is the next step.
			List<PlanTask> steps = trainee.Plan.Visits.SelectMany(v => v.Tasks)
				.Where(t => t.AssessmentId == step.AssessmentId).ToList();
			PlanTask nextStep = steps.FirstOrDefault(t => t.Open);
			if (completed && nextStep != null)
			{
				// Counts steps that are no longer Open. With 4 steps and one of them closed, the
				// between page shows 1 of 4.
				int current = steps.Count(t => !t.Open);
				fullLayer.Content = new LtaBetweenPage(nextStep, current, steps.Count,
					delegate { StartTraining(nextStep.MovementId, nextStep.Settings.Copy(), nextStep); },
					delegate { Skip(nextStep); AfterLtaStep(trainee, step, true); },
					// Never leave by deleting knowledge: reach the current pair and
					// the per-task results that produced it without starting anything.
					delegate { ShowLtaResult(trainee, step.AssessmentId); });
				fullLayer.Visibility = Visibility.Visible;
				return;
			}
			ShowLtaResult(trainee, step.AssessmentId);
		}

		/// <summary>
		/// A retake is offered only while an open step remains, and it starts the first one with
		/// copied settings. Without a next plan task, Next simply returns to Today.
		/// </summary>
		void ShowLtaResult(TraineeProfile trainee, string assessmentId)
		{
			List<PlanTask> steps = trainee.Plan.Visits
				.SelectMany(v => v.Tasks)
				.Where(t => t.AssessmentId == assessmentId)
				.ToList();
			PlanTask open = steps.FirstOrDefault(t => t.Open);
			PlanTask nextTask = trainee.Plan.NextTask();
			Action retake = open == null ? null : delegate { StartTraining(open.MovementId, open.Settings.Copy(), open); };
			// Used only when everything is finished: there is then no task to measure,
			// and this returns to Today rather than starting the next thing.
			string nextLabel = nextTask != null ? "Next: " + nextTask.Title : "Back to Today";
			Action next = nextTask != null
				? delegate { BackToToday(nextTask.MovementId, nextTask); }
				: delegate { BackToToday(); };
			fullLayer.Content = new LtaResultPage(this, trainee, assessmentId, retake, nextLabel, next);
			fullLayer.Visibility = Visibility.Visible;
		}

		// Mark a task as deliberately passed over. It just stops waiting to be done.
		public void Skip(PlanTask task)
		{
			// Tasks that already have a result are never marked skipped. The save uses the current
			// Trainee.
			if (task == null || task.ResultFile != null) return;
			task.Skipped = true;
			try { Store.Save(Trainee); }
			catch (Exception e) { App.Log("skip: " + e.GetBaseException().Message); }
		}

		// From the LTA result: the full pairing + CES report for one assessment.
		// Back returns to the result, where the combination was first shown.
		public void OpenLtaReport(TraineeProfile trainee, string focusAssessmentId)
		{
			// The back delegate restores whatever the full layer showed before. If that was null,
			// ShowFull collapses the layer.
			var previous = fullLayer.Content as UIElement;
			ShowFull(new LtaReportPage(this, trainee, focusAssessmentId, delegate { ShowFull(previous); }));
		}

		public void ShowFull(UIElement content)
		{
			fullLayer.Content = content;
			// Null content hides the layer.
			fullLayer.Visibility = content == null ? Visibility.Collapsed : Visibility.Visible;
		}

		/// <summary>
		/// Clears the full layer and reopens Today for the current Trainee. With no arguments it
		/// opens Today only; with a movement it also opens Setup.
		/// </summary>
		public void BackToToday(int? setupMovementId = null, PlanTask task = null)
		{
			fullLayer.Visibility = Visibility.Collapsed;
			fullLayer.Content = null;
			OpenToday(Trainee);
			if (setupMovementId.HasValue) OpenSetup(setupMovementId.Value, task);
		}

		/// <summary>
		/// Escape first leaves full screen, then closes a sheet. It never closes the full layer,
		/// and when neither case applies it stays unhandled.
		/// </summary>
		void OnKey(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.F11) { ToggleFullScreen(); e.Handled = true; }
			else if (e.Key == Key.Escape)
			{
				if (WindowStyle == WindowStyle.None) { ToggleFullScreen(); e.Handled = true; }
				else if (sheetLayer.Visibility == Visibility.Visible) { CloseSetup(); e.Handled = true; }
			}
		}

		void ToggleFullScreen()
		{
			// WindowStyle None serves as the full-screen flag.
			if (WindowStyle == WindowStyle.None)
			{
				WindowStyle = WindowStyle.SingleBorderWindow;
				ResizeMode = ResizeMode.CanResize;
				WindowState = windowedState;
			}
			else
			{
				windowedState = WindowState;
				WindowStyle = WindowStyle.None;
				ResizeMode = ResizeMode.NoResize;
				WindowState = WindowState.Normal; // Re-maximize after the style change.
				WindowState = WindowState.Maximized;
			}
		}
	}
}
