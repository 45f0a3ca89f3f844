/*
 * Produces a set of PNG screenshots of the application. It seeds a fresh data folder with a
 * scripted trainee and simulated session results, opens the shell window, and, once the window has
 * first rendered, walks it through each screen and captures it. Run builds the data and shows the
 * shell, and its ContentRendered handler does every navigation step and capture in a fixed order.
 * The handler shares the store, the trainee, the seeded random generator and the last simulated
 * result with that setup code. Simulate and Frame push synthetic device frames through
 * SessionEngine, Settle pumps the dispatcher so layout and animation catch up, and Snap renders
 * window content to a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dorlerio.Core;

namespace Dorlerio.App
{
    /// <summary>
    /// Drives the application through scripted navigation and writes a PNG of each
    /// screen. It runs inside the real shell against a synthetic trainee with real
    /// result files on disk.
    /// </summary>
    internal static class Screens
    {
        /// <summary>
        /// Returns the exit code of application.Run, which blocks while the shell is shown. The
        /// handler closes the shell only after the last capture, so everything between here and
        /// that close happens before Run returns.
        /// </summary>
        public static int Run(Application application, string data, string output)
        {
            // The data folder is deleted with all its contents first, so each run starts from only
            // the templates and trainees seeded below. Anything already at that path is lost.
            if (Directory.Exists(data))
            {
                Directory.Delete(data, true);
            }
            // CreateDirectory does nothing when the output folder already exists, so PNGs with the
            // same names from an earlier run are overwritten by File.Create later.
            Directory.CreateDirectory(output);
            var store = new Store(data);
            var plan = TrainingPlan.ThirtyVisits();
            // Two templates are saved, the thirty-visit plan and one built by Empty(10), so the
            // templates screen has more than one entry.
            store.SaveTemplates(new List<TrainingPlan> { plan, TrainingPlan.Empty(10) });

            var trainee = new TraineeProfile
            {
                Name = "가상남아02 (합성 테스트)",
                ExternalId = "DORLERIO-2026-0001",
                BirthYear = 2018,
                LastMovementId = 1,
                LastOpenedUtc = DateTime.UtcNow.ToString("o"),
            };
            // The trainee's plan is built with CloneAsNew from the template under the template's
            // name. The loop below writes results onto this plan's tasks.
            trainee.Plan = plan.CloneAsNew(plan.Name);
            // A fixed seed makes the sequence of readings repeat from run to run. Every later
            // Random call, including those in the handler, draws from this one generator, so
            // adding or removing a call shifts every value after it.
            var random = new Random(7);
            // Holds the most recent simulated result, which the handler later shows on the result
            // page.
            SessionResult last = null;
            // Only the first 12 visits get results. The plan must have at least 12 visits, or
            // Visits[visit] throws.
            for (var visit = 0; visit < 12; visit++)
            {
                var v = trainee.Plan.Visits[visit];
                // Counts the non-LTA tasks seen so far in this visit, whether or not they got a
                // simulated session.
                var warmUps = 0;
                foreach (var task in v.Tasks)
                {
                    var test = task.Kind == "LTA";
                    // On visit index 11 the loop stops at the third non-LTA task, so that task and
                    // every later one in the visit, LTA or not, are left without results.
                    if (visit == 11 && !test && warmUps >= 2)
                    {
                        break;
                    }
                    // LTA tasks and the first four non-LTA tasks of a visit are simulated and
                    // saved, while later non-LTA tasks get made-up figures instead. For visit 3,
                    // the first two warm-ups play 54 beats and the next two play 120, with a
                    // spread of 1.25 - 3 * 0.045 = 1.115.
                    if (test || warmUps < 4)
                    {
                        // Earlier readings are the weaker ones. That is what
                        // makes the improvement chart slope the right way.
                        last = Simulate(random, test ? task.Settings.Repetitions
                                                     : warmUps < 2 ? 54 : 120, 1.25 - visit * 0.045);
                        // The file name, SOB rate and mean of the saved result are copied onto the
                        // task, so screens that read the plan see them.
                        var saved = store.SaveResult(trainee, task.MovementId, last, "BB BBC01.04", task);
                        task.ResultFile = saved.File;
                        task.SobRate = saved.SobRate;
                        task.MeanMs = saved.MeanMs;
                    }
                    else
                    {
                        // These tasks are marked with a placeholder file name and invented values.
                        // The SOB rate rises from 20 by 2 per visit plus 0 to 7 at random, and the
                        // mean drops by 1 per visit, so visit 5 gives a rate of 30 to 37 and a
                        // mean of 55.
                        task.ResultFile = "x";
                        task.SobRate = 20 + visit * 2 + random.Next(0, 8);
                        task.MeanMs = 60 - visit;
                    }
                    if (!test)
                    {
                        warmUps++;
                    }
                }
            }
            // The trainee is saved only after every visit has been filled, so the stored plan
            // carries all the result references set above.
            store.Save(trainee);
            // A second trainee with no plan data and a last-opened time three hours earlier gives
            // the trainee list two rows in a known order of recency.
            store.Save(new TraineeProfile
            {
                Name = "[Trainee B]", ExternalId = "DORLERIO-2026-0002",
                LastOpenedUtc = DateTime.UtcNow.AddHours(-3).ToString("o"),
            });

            // The window is pinned to 1280 by 800 at the top-left corner so every capture has the
            // same layout. Snap multiplies the content size by the display scaling to get pixels.
            var shell = new Shell(data, false)
            {
                Width = 1280,
                Height = 800,
                WindowStartupLocation = System.Windows.WindowStartupLocation.Manual,
                Left = 0,
                Top = 0,
            };
            // All captures run in ContentRendered, which fires after the window first draws, so
            // the visual tree exists when Snap and the search helpers walk it. The whole script
            // runs synchronously on the UI thread, and Settle pumps the dispatcher between steps.
            shell.ContentRendered += (sender, args) =>
            {
                Snap(shell, Path.Combine(output, "1-trainees.png"));
                // The trainee is read back from the store by the leading characters of its seeded
                // name, so the screens show the saved copy. First throws if no stored trainee
                // matches.
                trainee = System.Linq.Enumerable.First(store.Trainees(), t => t.Name.StartsWith("가상"));
                shell.OpenToday(trainee, null);
                Snap(shell, Path.Combine(output, "2-today.png"));

                // A task with something recorded, to show what the first panel looks like then.
                var recorded = trainee.Plan.Visits[trainee.Plan.CurrentVisit()].Tasks;
                // Picks the tenth task of the current visit, or the last task if the visit has
                // fewer than ten. An empty visit would give index -1 and throw.
                shell.OpenToday(trainee, recorded[Math.Min(recorded.Count - 1, 9)]);
                Snap(shell, Path.Combine(output, "2b-today-focus.png"));
                shell.OpenToday(trainee, null);
                shell.OpenSchedule();
                Snap(shell, Path.Combine(output, "3-schedule.png"));

                // The next task supplies the movement and settings reused by the setup screen and
                // by every training page below. It is dereferenced at once, so it must not be
                // null.
                var next = trainee.Plan.NextTask();
                shell.OpenSetup(next.MovementId, next);
                Snap(shell, Path.Combine(output, "4-setup.png"));
                // Every ScrollViewer in the shell is scrolled to its bottom, so the second setup
                // capture shows the lower part of the form.
                foreach (var viewer in Descendants<ScrollViewer>(shell))
                {
                    viewer.ScrollToBottom();
                }
                Settle(shell);
                Snap(shell, Path.Combine(output, "4b-setup-lower.png"));

                // The certification dialog for a sample session machine.
                var certify = new CertifyWindow("BB00EXAMPLE01", "BrainBeat", "BBC01.04",
                    new[] { "1111111111111111", "2222222222222222", "3333333333333333" })
                {
                    // The dialog is owned by the shell and shown without taking focus. Snap
                    // captures the dialog's own content, and the dialog is closed before the setup
                    // screen is closed.
                    Owner = shell,
                    ShowActivated = false,
                };
                certify.Show();
                Snap(certify, Path.Combine(output, "4c-certify.png"));
                certify.Close();
                shell.CloseSetup();

                shell.OpenPlans();
                Snap(shell, Path.Combine(output, "5-templates.png"));

                // The training screen itself, on the next movement the trainee plays.
                var tSettings = next.Settings.Copy();
                // The page is shown through ShowFull and settled before PrepareView is called, so
                // it has been laid out by the time it prepares its view.
                var page = new TrainingPage(null, tSettings, trainee.Name,
                                            next.Title + " · " + tSettings.Repetitions + " reps")
                {
                    Bench = true,
                    Day = DayStrip.For(trainee.Plan, next),
                };
                shell.ShowFull(page);
                Settle(shell);
                page.PrepareView();

                // A full lap of the target so the target graph has something on it.
                var engine = new SessionEngine(tSettings);
                // Beats count down, so beat numbers go from Repetitions - 1 toward 0. Each beat
                // sends frame 0x50 with no error and then frame 0x51 carrying the error.
                engine.Segment(tSettings.Repetitions, 0);
                // With 260 beats, the tight range from -12 to 12 applies to i = 255 through 259
                // and the range from -60 to 60 to all earlier beats.
                const int laps = 260;
                for (var i = 0; i < laps; i++)
                {
                    var beat = tSettings.Repetitions - 1 - i;
                    // Wide errors for most beats, tight ones for the last few.
                    var err = i >= laps - 5 ? random.Next(-12, 13) : random.Next(-60, 61);
                    // Each Receive result goes straight to Apply with the page's own clock. The
                    // engine gets a timestamp of 0 for every frame here, unlike Simulate, which
                    // spaces its frames out.
                    page.Apply(engine.Receive(Frame(0x50, beat, 0), 0, null), page.Now);
                    page.Apply(engine.Receive(Frame(0x51, beat, err), 0, null), page.Now);
                }
                Settle(shell);
                Snap(shell, Path.Combine(output, "6-training.png"));

                // The hidden adjustment panel, shown for one capture.
                var adjust = FindAdjust(page);
                if (adjust != null)
                {
                    adjust.Visibility = Visibility.Visible;
                    Snap(shell, Path.Combine(output, "7-adjust.png"));
                    // The panel is collapsed again so the background previews that follow do not
                    // include it.
                    adjust.Visibility = Visibility.Collapsed;
                }

                // Each stage background, plus the default wave.
                foreach (var look in new[] { "" }.Concat(StageBackgrounds.Looks.Select(l => l.Item1)))
                {
                    page.PreviewBackground(look);
                    Snap(shell, Path.Combine(output, "6b-background-" + (look.Length == 0 ? "wave" : look) + ".png"));
                }
                // The preview is reset to the default look before the feedback pages are built.
                page.PreviewBackground("");

                // Each feedback module at several points of a session: the share of
                // beats played, the error of the last beat, the spread of the others
                // and how long to let the view run before it is captured.
                var modules = new[]
                {
                    Tuple.Create("sky", 0.2, 9, 14, 900), Tuple.Create("sky", 0.7, 74, 14, 900), Tuple.Create("sky", 0.95, -36, 14, 900),
                    Tuple.Create("baseball", 0.3, 13, 40, 420), Tuple.Create("baseball", 0.35, 8, 40, 420),
                    Tuple.Create("baseball", 0.5, 42, 40, 420), Tuple.Create("baseball", 0.6, -160, 40, 300),
                    Tuple.Create("archery", 0.25, -12, 60, 380), Tuple.Create("archery", 0.3, -9, 60, 380),
                    Tuple.Create("archery", 0.43, -70, 60, 140),
                    Tuple.Create("rose", 0.2, 0, 40, 700), Tuple.Create("rose", 0.6, 12, 40, 700),
                    Tuple.Create("sea", 0.3, 6, 30, 900), Tuple.Create("sea", 0.5, 70, 30, 500), Tuple.Create("sea", 0.65, -40, 30, 300),
                    Tuple.Create("rocket", 0.3, 6, 30, 1000), Tuple.Create("rocket", 0.5, 70, 30, 400),
                    Tuple.Create("rocket", 0.65, -120, 30, 300),
                    Tuple.Create("aurora", 0.3, 6, 30, 900), Tuple.Create("aurora", 0.6, 50, 30, 600),
                    Tuple.Create("tree", 0.3, 6, 30, 900), Tuple.Create("tree", 0.7, -60, 30, 600),
                    Tuple.Create("treadmill", 0.3, 6, 30, 900), Tuple.Create("treadmill", 0.4, 45, 30, 700),
                    Tuple.Create("treadmill", 0.5, -140, 30, 500),
                };
                // Item5 is the wait in milliseconds. File names carry the share as a truncated
                // whole percent, so the baseball entry at 0.5 is saved as baseball-50.png, and two
                // entries with the same module and share would overwrite each other.
                foreach (var drawing in modules)
                {
                    // A module that FeedbackModules.Find does not return is skipped along with
                    // both of its captures.
                    if (FeedbackModules.Find(drawing.Item1) == null)
                    {
                        continue;
                    }
                    var mSettings = next.Settings.Copy();
                    mSettings.SetFeedback(drawing.Item1);
                    // Repetitions is fixed at 200 so that the beat numbers 199 - i match the count
                    // given to Segment.
                    mSettings.Repetitions = 200;
                    var mPage = new TrainingPage(null, mSettings, trainee.Name,
                                                 next.Title + " · 200 reps")
                    {
                        Bench = true,
                        Day = DayStrip.For(trainee.Plan, next),
                    };
                    shell.ShowFull(mPage);
                    Settle(shell);
                    mPage.PrepareView();
                    var mEngine = new SessionEngine(mSettings);
                    mEngine.Segment(200, 0);
                    // Random errors within the spread, with a fixed error on the last beat.
                    var settled = (int)(200 * drawing.Item2);
                    for (var i = 0; i < settled; i++)
                    {
                        var beat = 199 - i;
                        var err = i == settled - 1 ? drawing.Item3 : random.Next(-drawing.Item4, drawing.Item4 + 1);
                        mPage.Apply(mEngine.Receive(Frame(0x50, beat, 0), 0, null), mPage.Now);
                        mPage.Apply(mEngine.Receive(Frame(0x51, beat, err), 0, null), mPage.Now);
                    }
                    // Let the animation run for the given time before recording it.
                    var settleUntil = DateTime.Now.AddMilliseconds(drawing.Item5);
                    // The loop keeps pumping the dispatcher until the wall-clock deadline passes,
                    // so animations advance in real time. Captures can therefore differ slightly
                    // between runs even with the fixed seed.
                    while (DateTime.Now < settleUntil)
                    {
                        Settle(shell);
                    }
                    Snap(shell, Path.Combine(output, drawing.Item1 + "-" + (int)(drawing.Item2 * 100) + ".png"));
                    // The same view without the schedule panel.
                    mPage.ShowSchedulePanel(false);
                    Settle(shell);
                    Snap(shell, Path.Combine(output, drawing.Item1 + "-" + (int)(drawing.Item2 * 100) + "-noschedule.png"));
                }

                // The reward animations, captured at several times after the last beat.
                // The "-plain" entries use the same module with one late, large miss.
                foreach (var drawing in new[]
                {
                    Tuple.Create("sea", new[] { 250, 550, 850, 1150, 1450, 1900, 2400 }),
                    Tuple.Create("tree", new[] { 1500, 1560, 1620, 1680, 3000, 4500 }),
                    Tuple.Create("baseball", new[] { 500, 1100, 2600 }),
                    Tuple.Create("archery", new[] { 600, 1200 }),
                    Tuple.Create("rose", new[] { 500, 900, 1600 }),
                    Tuple.Create("treadmill", new[] { 200, 400, 600, 800, 1000, 1500, 1650, 1800, 1950 }),
                    Tuple.Create("treadmill-plain", new[] { 150, 380 }),
                    Tuple.Create("rose-plain", new[] { 500, 900 }),
                })
                {
                    // A -plain suffix, six characters long, is stripped to get the module name and
                    // selects the variant with one late miss. Otherwise both variants build the
                    // page the same way.
                    var plain = drawing.Item1.EndsWith("-plain", StringComparison.Ordinal);
                    var packName = plain
                        ? drawing.Item1.Substring(0, drawing.Item1.Length - 6) : drawing.Item1;
                    if (FeedbackModules.Find(packName) == null)
                    {
                        continue;
                    }
                    var dSettings = next.Settings.Copy();
                    dSettings.SetFeedback(packName);
                    dSettings.Repetitions = 200;
                    var dPage = new TrainingPage(null, dSettings, trainee.Name, next.Title + " · 200 reps")
                    {
                        Bench = true,
                        Day = DayStrip.For(trainee.Plan, next),
                    };
                    shell.ShowFull(dPage);
                    Settle(shell);
                    dPage.PrepareView();
                    dPage.ShowSchedulePanel(false);
                    var dEngine = new SessionEngine(dSettings);
                    dEngine.Segment(200, 0);
                    // Exact beats for a number of boost cycles.
                    var wrongs = Math.Max(1, dSettings.BoostEvery);
                    var total = plain ? wrongs * 3 + 1 : wrongs * 2;
                    for (var i = 0; i < total; i++)
                    {
                        // Plain variants wait a while, then miss badly once.
                        var err = plain && i == wrongs * 2 ? -150 : 0;
                        if (err != 0)
                        {
                            // Before the miss, the page runs on its own for 3.5 seconds of wall
                            // time while the dispatcher is pumped.
                            var pauseUntil = DateTime.Now.AddMilliseconds(3500);
                            while (DateTime.Now < pauseUntil)
                            {
                                Settle(shell);
                            }
                        }
                        dPage.Apply(dEngine.Receive(Frame(0x50, 199 - i, 0), 0, null), dPage.Now);
                        dPage.Apply(dEngine.Receive(Frame(0x51, 199 - i, err), 0, null), dPage.Now);
                    }
                    // Markers are measured from the end of the beat loop. Each capture waits until
                    // that many milliseconds have passed, and a marker that has already passed is
                    // captured at once, so the lists are kept in ascending order.
                    var startedAt = DateTime.Now;
                    foreach (var marker in drawing.Item2)
                    {
                        while ((DateTime.Now - startedAt).TotalMilliseconds < marker)
                        {
                            Settle(shell);
                        }
                        Snap(shell, Path.Combine(output, drawing.Item1 + "-reward-" + marker + ".png"));
                    }
                }

                // The result page gets the last simulated result, which comes from visit index 11,
                // together with the second task of that visit. The two empty callbacks leave its
                // buttons without effect.
                shell.ShowFull(new ResultPage(shell, trainee, 1, last, null, null,
                                              "Next: Two Feet", () => {}, () => {},
                                              trainee.Plan.Visits[11].Tasks[1]));
                Snap(shell, Path.Combine(output, "8-result.png"));

                // The first LTA task at step 4 in visit index 9 feeds the three LTA screens. First
                // throws if that visit has no such task.
                var between = System.Linq.Enumerable.First(
                    trainee.Plan.Visits[9].Tasks, t => t.Kind == "LTA" && t.Step == 4);
                shell.ShowFull(new LtaBetweenPage(between, 3, LtaMath.Steps, () => {}, () => {}, () => {}));
                Snap(shell, Path.Combine(output, "14-lta-between.png"));

                shell.ShowFull(new LtaResultPage(shell, trainee, between.AssessmentId, null,
                                                 "Next: Two Feet", () => {}));
                Snap(shell, Path.Combine(output, "15-lta-result.png"));
                shell.OpenLtaReport(trainee, between.AssessmentId);
                Snap(shell, Path.Combine(output, "16-lta-report.png"));
                // The LTA assessments are gathered from all of the trainee's stored results. The
                // individual sheet passes only the first of them and the comparison sheet passes
                // all of them, each drawn against the full list.
                var ltaAll = ReportsPage.Assessments(shell.Store.Results(trainee.Id));
                foreach (var set in new[]
                {
                    Tuple.Create("lta-print-individual", ltaAll.Take(1).ToList()),
                    Tuple.Create("lta-print-comparison", ltaAll),
                })
                {
                    var sheet = LtaReportPage.Document(trainee, ltaAll, set.Item2)
                                             .Pages[0].Child;
                    // Printed sheets are rendered at twice their size and at 192 DPI, which keeps
                    // the same physical size at double the pixel density regardless of the screen
                    // scaling that Snap uses. Only the first page of each document is saved.
                    var bmp = new RenderTargetBitmap((int)sheet.Width * 2, (int)sheet.Height * 2,
                                                     192, 192, PixelFormats.Pbgra32);
                    bmp.Render(sheet);
                    var enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(bmp));
                    using (var fs = File.Create(Path.Combine(output, set.Item1 + ".png")))
                    {
                        enc.Save(fs);
                    }
                }

                // One analysis sheet is written for each kind in SessionReports.Kinds, again
                // taking only the first page, at double resolution and with the kind in the file
                // name.
                foreach (var kind in SessionReports.Kinds)
                {
                    var sheet = SessionReports.Document(kind, trainee,
                                    shell.Store.Results(trainee.Id)).Pages[0].Child;
                    var bmp = new RenderTargetBitmap((int)sheet.Width * 2, (int)sheet.Height * 2,
                                                     192, 192, PixelFormats.Pbgra32);
                    bmp.Render(sheet);
                    var enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(bmp));
                    using (var fs = File.Create(Path.Combine(output, "analysis-" + kind + ".png")))
                    {
                        enc.Save(fs);
                    }
                }
                shell.ShowFull(null);

                shell.OpenToday(trainee, null);
                // A new trainees page is shown, and its New trainee button is clicked by raising
                // the Click event directly. If no button has that exact string caption, the
                // capture shows the page without the click.
                var trainees = new TraineesPage(shell);
                shell.ShowPage(trainees);
                var newButton = FindButton(trainees, "New trainee");
                if (newButton != null)
                {
                    newButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                }
                Snap(shell, Path.Combine(output, "9-new-trainee.png"));

                var reports = new ReportsPage(shell);
                shell.ShowPage(reports);
                Settle(shell);
                var doc = reports.BuildDocument();
                // Up to the first four pages of the report document are saved at 96 DPI, one pixel
                // per layout unit, as print-page-1.png onwards.
                for (var index = 0; index < doc.Pages.Count && index < 4; index++)
                {
                    var visual = doc.Pages[index].Child;
                    var bmp = new RenderTargetBitmap((int)visual.Width, (int)visual.Height,
                                                     96, 96, PixelFormats.Pbgra32);
                    bmp.Render(visual);
                    var enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(bmp));
                    using (var fs = File.Create(Path.Combine(output, "print-page-" + (index + 1) + ".png")))
                    {
                        enc.Save(fs);
                    }
                }
                Snap(shell, Path.Combine(output, "10-reports.png"));
                // Reaches the report's ScrollViewer by a fixed path: the shell's content Grid, its
                // first child Grid, and that grid's second child, which is a ContentControl. If
                // the shell's layout differs, these casts throw rather than yield null.
                var reportScroll = Find<ScrollViewer>((DependencyObject)((ContentControl)((Grid)((Grid)shell.Content).Children[0]).Children[1]).Content);
                if (reportScroll != null)
                {
                    // Fixed vertical offsets of 560 and 1250, followed by the end of the scroll
                    // range, give three more captures of the same reports page.
                    reportScroll.ScrollToVerticalOffset(560);
                    Snap(shell, Path.Combine(output, "13-reports-lta.png"));
                    reportScroll.ScrollToVerticalOffset(1250);
                    Snap(shell, Path.Combine(output, "11-reports-lower.png"));
                    reportScroll.ScrollToEnd();
                    Snap(shell, Path.Combine(output, "12-reports-end.png"));
                }

                // The shell is closed only after every file above has been written.
                shell.Close();
            };
            return application.Run(shell);
        }

        private static T Find<T>(DependencyObject root) where T : DependencyObject
        {
            // A depth-first search that tests each child before its own descendants and returns
            // the first match in that order, or null. The root itself is never tested.
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T)
                {
                    return (T)child;
                }
                var deeper = Find<T>(child);
                if (deeper != null)
                {
                    return deeper;
                }
            }
            return null;
        }

        private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
        {
            // Lazily yields every descendant of type T in the same order as Find, including
            // matches nested inside other matches. The root is not included.
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                var typed = child as T;
                if (typed != null)
                {
                    yield return typed;
                }
                foreach (var deeper in Descendants<T>(child))
                {
                    yield return deeper;
                }
            }
        }

        /// <summary>The adjustment panel is the border that is 560 wide.</summary>
        private static Border FindAdjust(DependencyObject root)
        {
            // Uses the same depth-first walk as Find but matches on a Width of exactly 560. A
            // Border with no explicit width reports NaN and never matches.
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                var border = child as Border;
                if (border != null && border.Width == 560)
                {
                    return border;
                }
                var deeper = FindAdjust(child);
                if (deeper != null)
                {
                    return deeper;
                }
            }
            return null;
        }

        private static Button FindButton(DependencyObject root, string text)
        {
            // Matches only buttons whose Content is a string equal to text by ordinal comparison.
            // A button whose caption is a TextBlock or any other element is not found.
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                var button = child as Button;
                if (button != null && text.Equals(button.Content as string))
                {
                    return button;
                }
                var deeper = FindButton(child, text);
                if (deeper != null)
                {
                    return deeper;
                }
            }
            return null;
        }

        /// <summary>
        /// Plays a whole session through a SessionEngine with fixed settings and returns the
        /// finished result. Beats count down from beats - 1 to 0 with timestamps 1107 apart, and
        /// each error frame arrives 30 after its beat frame.
        /// </summary>
        private static SessionResult Simulate(Random random, int beats, double spread = 1)
        {
            var settings = new SessionSettings
            {
                TempoBpm = 54,
                Repetitions = beats,
                CountIn = 0,
                SobMs = 15,
                DifficultyMs = 100,
            };
            var engine = new SessionEngine(settings);
            engine.Segment(beats, 0);
            for (var i = 0; i < beats; i++)
            {
                var beat = beats - 1 - i;
                engine.Receive(Frame(0x50, beat, 0), i * 1107, null);
                // Next(40) returns 0 for about one beat in 40, and that beat sends only its first
                // frame.
                if (random.Next(40) > 0)
                {
                    // The product of two uniform values leans toward 0, so raw errors run from -60
                    // up to just under 140 and crowd toward -60 before being scaled by spread.
                    // With a spread of 1.25, a product of 0.5 gives (100 - 60) * 1.25 = 50.
                    engine.Receive(Frame(0x51, beat,
                        (int)(((random.NextDouble() * random.NextDouble() * 200) - 60) * spread)),
                        i * 1107 + 30, null);
                }
            }
            // Finish closes the session and builds the result that Run saves to the store.
            return engine.Finish(true, "Completed");
        }

        private static McuFrame Frame(byte command, int counter, int error)
        {
            // Splits a signed error into Magnitude and Zone, using zone 1 for zero and positive
            // errors and zone 3 for negative ones. An error of -36 becomes magnitude 36 in zone 3,
            // and 0 becomes magnitude 0 in zone 1.
            return new McuFrame
            {
                Command = command,
                Counter = counter,
                Magnitude = Math.Abs(error),
                Zone = error >= 0 ? 1 : 3,
            };
        }

        private static void Settle(Window window)
        {
            // Lays out the window, then invokes an empty action at ApplicationIdle priority.
            // Invoke returns only after the dispatcher has run the queued work of higher priority,
            // including rendering, so pending updates are applied before the next step.
            window.UpdateLayout();
            window.Dispatcher.Invoke(() => {}, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private static void Snap(Window window, string file)
        {
            // Scales the bitmap by the device transform so the PNG matches screen pixels. At 150%
            // scaling M11 is 1.5, so content 1000 units wide gives 1500 pixels at 144 DPI. The
            // background rectangle is rendered first because content alone leaves transparent
            // pixels wherever it draws nothing.
            Settle(window);
            var matrix = PresentationSource.FromVisual(window).CompositionTarget.TransformToDevice;
            // The window's Content must be a FrameworkElement, or this cast throws.
            var content = (FrameworkElement)window.Content;
            var bmp = new RenderTargetBitmap((int)(content.ActualWidth * matrix.M11),
                                             (int)(content.ActualHeight * matrix.M22),
                                             96 * matrix.M11, 96 * matrix.M22,
                                             PixelFormats.Pbgra32);
            // Fill the window background, then render the content on top of it.
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                context.DrawRectangle(window.Background, null,
                    new System.Windows.Rect(0, 0, content.ActualWidth, content.ActualHeight));
            }
            bmp.Render(visual);
            bmp.Render(content);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using (var fs = File.Create(file))
            {
                enc.Save(fs);
            }
        }
    }
}
