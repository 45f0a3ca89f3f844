/*
 * Runs one practice session end to end in a window against connected devices and writes measured
 * timing to a text file. The session starts only once the device manager reports a client. If that
 * never happens, a 15-second timer writes a failure line and closes the window. On completion the
 * collected frame timestamps and latency samples are summarised. Closing the window by either path
 * disposes the devices and ends application.Run, whose exit code is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Dorlerio.Core;

namespace Dorlerio.App
{
    /// <summary>
    /// Verification that drives a full session against real devices and reports
    /// real numbers to an output file.
    /// </summary>
    internal static class LiveCheck
    {
        public static int Run(System.Windows.Application application, string output, string scene = "cards")
        {
            var devices = new DeviceManager(Dispatcher.CurrentDispatcher);
            var settings = new SessionSettings { TempoBpm = 54, Repetitions = 16, CountIn = 3, SobMs = 15, DifficultyMs = 100, Scene = scene };
            var page = new TrainingPage(devices, settings, "Live check", "Two Hands · 16 reps");
            var window = new Window { Content = page, Width = 1280, Height = 820, Title = "DORLERIO live check" };
            var frames = new List<double>();
            var latencies = new List<double>();
            // A timestamp is kept only when it differs from the last one recorded, so repeated
            // reports of the same frame add no zero-length gaps; the cost argument is ignored.
            page.FrameObserved = (at, cost) => { if (frames.Count == 0 || frames[frames.Count - 1] != at) frames.Add(at); };
            page.LatencyObserved = latencies.Add;
            var started = false;
            devices.Changed += () =>
            {
                // Changed can fire many times; the started flag makes Start run once, on the first
                // change that finds a client.
                if (!started && devices.Client != null)
                {
                    started = true;
                    page.Start();
                }
            };
            // If no MCU is present within 15 s, report that instead of hanging forever.
            var giveUp = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            // The timer stops itself on its first tick, so it fires once; if the session has
            // already started, that tick does nothing.
            giveUp.Tick += (_, _) => { giveUp.Stop(); if (!started) { System.IO.File.WriteAllText(output, "No MCU connected within 15 s."); window.Close(); } };
            page.Completed += result =>
            {
                var gaps = new List<double>();
                // Gaps are differences between consecutive timestamps: frames at 0, 16.7 and 33.4
                // give gaps 16.7 and 16.7, mean 16.7, max 16.7.
                for (var i = 1; i < frames.Count; i++) gaps.Add(frames[i] - frames[i - 1]);
                // Invariant culture keeps the decimal separator a dot whatever the machine locale
                // is.
                var invariant = System.Globalization.CultureInfo.InvariantCulture;
                // Empty lists report 0 for mean and max instead of calling Average or Max, which
                // throw on an empty sequence.
                System.IO.File.WriteAllLines(output, new[]
                {
                    string.Format(invariant, "completed {0} ({1}), evaluated {2}, hits {3}", result.Completed, result.StopReason, result.EvaluatedBeats, result.Hits.Count),
                    string.Format(invariant, "frames {0}, interval mean {1:0.0} ms, max {2:0.0}", frames.Count, gaps.Count > 0 ? gaps.Average() : 0, gaps.Count > 0 ? gaps.Max() : 0),
                    string.Format(invariant, "device update to next frame: {0} samples, mean {1:0.0} ms, max {2:0.0}", latencies.Count, latencies.Count > 0 ? latencies.Average() : 0, latencies.Count > 0 ? latencies.Max() : 0)
                });
                // Queued behind the frames the machine still has to draw, then everything is released.
                window.Dispatcher.BeginInvoke(new Action(window.Close), DispatcherPriority.Background);
            };
            // Device discovery and the give-up timer both begin only after the window has loaded,
            // so the 15 s counts from when the window is up.
            window.Loaded += (_, _) =>
            {
                devices.Start();
                giveUp.Start();
            };
            window.Closed += (_, _) => devices.Dispose();
            // Blocks in the WPF message loop until the window closes, through completion or the
            // give-up path.
            return application.Run(window);
        }
    }
}
