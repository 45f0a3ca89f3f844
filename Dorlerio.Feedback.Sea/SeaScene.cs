/*
 * Draws a sunset sea with a boat and animates it once per frame. Hit and Boost only record state:
 * the latest hit, streak counters and pending flags. Animate, called each frame with a millisecond
 * timestamp, consumes those flags. It steers the boat toward the position given by the hit's
 * timing error, reshapes the lane, shows the millisecond pill and can start a surge with dolphin
 * leaps. Every motion step is scaled by the time since the previous Animate call, clamped to 0–100
 * ms, so movement follows elapsed time rather than frame count. Waves, foam and gulls cycle
 * through positions that wrap around. Begin resets scores and positions for a new task.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Dorlerio.Feedback.Sea {
	/// <summary>A boat on the sea seen from a fixed camera. Each hit steers the boat by its timing error
	/// toward a lane whose width follows the tolerance; a boost makes the boat surge with a wake and foam
	/// while dolphins leap beside it. Stars, gulls and a millisecond pill complete the scene.</summary>
	internal sealed class SeaScene : Canvas, IFeedbackScene {
		/// <summary>
		/// Center is half of W and the boat's resting x. Horizon is the top of the sea and BoatY is
		/// the boat's waterline. Depth maps Horizon to 0 and BoatY to 1.
		/// </summary>
		private const double W = 1422, H = 590, Center = 711, Horizon = 250, BoatY = 440;
		/// <summary>
		/// Reach is the largest sideways offset of the boat in pixels. Range is the error or
		/// tolerance in ms at which that offset saturates.
		/// </summary>
		private const double Reach = 380, Range = 300;
		/// <summary>
		/// All durations are in milliseconds. BigSurgeMs replaces SurgeMs when a boost sets a new
		/// best streak.
		/// </summary>
		private const double SurgeMs = 1400, BigSurgeMs = 2400, LeapMs = 1600;
		private const double PillMs = 1400;
		private const int Dolphins = 6, Waves = 34, Foam = 36, Gulls = 5;

		/// <summary>
		/// Accumulated radians that drive the boat's bobbing and rocking. It advances faster as
		/// speed rises.
		/// </summary>
		private double phase;
		private readonly Canvas stars = new Canvas { Opacity = 0.35, CacheMode = new BitmapCache(), IsHitTestVisible = false };
		private readonly Path lane = new Path { IsHitTestVisible = false };
		private readonly Path[] waves = new Path[Waves];
		/// <summary>
		/// Each wave's progress from the horizon (0) to the bottom edge (1). The values start
		/// evenly spaced and wrap back to 0.
		/// </summary>
		private readonly double[] waveU = new double[Waves];
		private readonly ScaleTransform[] waveScale = new ScaleTransform[Waves];
		private readonly TranslateTransform[] waveMove = new TranslateTransform[Waves];
		private readonly Path wake = new Path {
			IsHitTestVisible = false, Data = Geometry.Parse("M-22,0 L22,0 L130,320 L-130,320 Z"),
		};
		private readonly ScaleTransform wakeOpen = new ScaleTransform(1, 1, 0, 0);
		private readonly TranslateTransform wakeMove = new TranslateTransform();
		private readonly ScaleTransform[] foamSize = new ScaleTransform[Foam];
		private readonly TranslateTransform[] foamMove = new TranslateTransform[Foam];
		private readonly Ellipse[] foam = new Ellipse[Foam];
		/// <summary>
		/// Progress of each foam flake along the wake, from the boat (0) to past the bottom edge
		/// (1).
		/// </summary>
		private readonly double[] foamU = new double[Foam];
		/// <summary>
		/// Side of each flake in the range -1 to 1. It is re-drawn at random whenever the flake
		/// wraps.
		/// </summary>
		private readonly double[] foamSide = new double[Foam];
		private readonly Canvas boat = new Canvas();
		private readonly TranslateTransform boatMove = new TranslateTransform();
		private readonly ScaleTransform boatScale = new ScaleTransform(1, 1, 0, 0);
		private readonly RotateTransform boatRock = new RotateTransform(0, 0, 0);
		private readonly Canvas[] dolphins = new Canvas[Dolphins];
		private readonly TranslateTransform[] dolphinMove = new TranslateTransform[Dolphins];
		private readonly RotateTransform[] dolphinTurn = new RotateTransform[Dolphins];
		private readonly ScaleTransform[] dolphinScale = new ScaleTransform[Dolphins];
		private readonly double[] baseSize = new double[Dolphins];
		private readonly Ellipse[] splashes = new Ellipse[Dolphins];
		/// <summary>
		/// Start time in ms of each dolphin's run. NegativeInfinity marks an idle dolphin, and a
		/// future time delays its appearance.
		/// </summary>
		private readonly double[] dolphinAt = new double[Dolphins];
		/// <summary>
		/// Shared by all dolphins and set on each rewarded boost: 1 leap over LeapMs, or 2 leaps
		/// over twice that for a record.
		/// </summary>
		private int dolphinLeaps = 1;
		private double dolphinLength = LeapMs;
		private readonly ScaleTransform[] dolphinPitch = new ScaleTransform[Dolphins];
		private readonly TranslateTransform[] flukeMove = new TranslateTransform[Dolphins];
		private readonly ScaleTransform[] flukeFlip = new ScaleTransform[Dolphins];
		private double surgeLength = SurgeMs;
		private double surgePower = 1;
		private readonly Path[] gulls = new Path[Gulls];
		private readonly double[] gullX = new double[Gulls];
		private readonly double[] gullY = new double[Gulls];
		private readonly TextBlock pillText = Kit.Label("", 22, FontWeights.Bold, Colors.White);
		private readonly Border pill = new Border {
			CornerRadius = new CornerRadius(12), Background = Kit.Frozen(Color.FromArgb(112, 14, 30, 70)),
			Padding = new Thickness(10, 1, 10, 3), Opacity = 0, RenderTransform = new TranslateTransform(),
		};
		private readonly RewardCounter counter = new RewardCounter("⛵");
		private readonly BoostBanner banner = new BoostBanner(44);
		/// <summary>
		/// The fixed seed makes star, gull and initial foam layouts repeat for every scene built in
		/// the same runtime.
		/// </summary>
		private readonly Random random = new Random(7);

		/// <summary>
		/// NaN in lastNow means no frame has run yet, so the first Animate uses a delta of zero.
		/// </summary>
		private double boatX = Center, targetX = Center, speed = 1, targetSpeed = 1, lastNow = double.NaN;
		private double surgeAt = double.NegativeInfinity, pillAt = double.NegativeInfinity;
		/// <summary>
		/// sobCount counts SOB hits, streak counts consecutive SOB hits, and btb is the best streak
		/// so far. lastRecordBtb is the best streak already celebrated with a big surge.
		/// </summary>
		private int sobCount, streak, btb, lastRecordBtb;
		/// <summary>
		/// The pending flags carry Hit and Boost calls over to the next Animate, where the visual
		/// changes happen.
		/// </summary>
		private bool rewards = true, boostPending, hitPending;
		private FeedbackHit lastHit;

		public SeaScene() {
			Width = W;
			Height = H;
			ClipToBounds = true;
			Background = Vertical(Color.FromRgb(8, 22, 70), 0, Color.FromRgb(35, 88, 176), 0.42,
				Color.FromRgb(156, 203, 242), 0.78, Color.FromRgb(255, 226, 168), 1);
			// Places 110 stars of radius 0.6 to 2.1 in the upper 55% of the area above the
			// horizon.
			for (int i = 0; i < 110; i++) {
				double r = 0.6 + random.NextDouble() * 1.5;
				Put(stars, new Ellipse {
					Width = r * 2, Height = r * 2,
					Fill = Kit.Frozen(Color.FromArgb((byte)random.Next(90, 230), 255, 255, 255)),
				}, random.NextDouble() * W, random.NextDouble() * Horizon * 0.55);
			}
			Children.Add(stars);
			var clouds = new Canvas();
			clouds.Effect = new BlurEffect { Radius = 6 };
			// Each lump is x, y, width and height of one cloud ellipse.
			foreach (double[] lump in new[] {
				new[] { 80.0, 175, 380, 46 }, new[] { 300.0, 150, 300, 34 },
				new[] { 980.0, 160, 360, 40 }, new[] { 1150.0, 128, 260, 30 }, new[] { 560.0, 205, 240, 22 }, new[] { 880.0, 210, 220, 20 },
			}) {
				Put(clouds, new Ellipse {
					Width = lump[2], Height = lump[3],
					Fill = Vertical(Color.FromArgb(208, 244, 232, 244), 0, Color.FromArgb(192, 255, 184, 138), 1),
				}, lump[0], lump[1]);
			}
			var stage = new Canvas { CacheMode = new BitmapCache(), IsHitTestVisible = false };
			stage.Children.Add(clouds);
			Children.Add(stage);
			// The glow is 520 wide at Center - 260, and the 70-pixel sun at 676 is also centered
			// on x 711.
			Put(this, new Ellipse { Width = 520, Height = 300, Fill = new RadialGradientBrush(
				Color.FromArgb(192, 255, 244, 214), Color.FromArgb(0, 255, 224, 160)) }, Center - 260, 80);
			Put(this, new Ellipse { Width = 70, Height = 70, Fill = new RadialGradientBrush(
				Colors.White, Color.FromRgb(255, 232, 160)) }, 676, 208);
			// The sea fills from Horizon (250) down 340 px to the bottom edge at H (590).
			Put(this, new Rectangle {
				Width = W, Height = 340, Fill = Vertical(Color.FromRgb(44, 96, 180), 0, Color.FromRgb(20, 54, 130), 0.45,
					Color.FromRgb(10, 34, 94), 1),
			}, 0, Horizon);
			// Each iteration appends 36 px of two opposite quadratic bumps. The loop runs 39
			// times, so the line spans x -700 to 704 around its origin, and scaling keeps it
			// centered on waveMove.X.
			var curve = new System.Text.StringBuilder("M-700,0");
			for (double x = -700; x < 700; x += 36) curve.Append(" q9,-3 18,0 q9,3 18,0");
			var wave = Geometry.Parse(curve.ToString());
			wave.Freeze();
			for (int i = 0; i < Waves; i++) {
				waveU[i] = i / (double)Waves;
				waveScale[i] = new ScaleTransform(1, 1);
				waveMove[i] = new TranslateTransform();
				waves[i] = new Path {
					Data = wave, Stroke = Kit.Frozen(Color.FromArgb(176, 168, 204, 255)), StrokeThickness = 1.4,
					RenderTransform = new TransformGroup { Children = { waveScale[i], waveMove[i] } },
					IsHitTestVisible = false,
				};
				// The cache renders at double scale, which covers wave ScaleX values up to 1.85.
				waves[i].CacheMode = new BitmapCache(2);
				Children.Add(waves[i]);
			}
			lane.Fill = Vertical(Color.FromArgb(192, 255, 230, 154), 0, Color.FromArgb(128, 255, 200, 90), 0.6,
				Color.FromArgb(80, 255, 184, 74), 1);
			Children.Add(lane);
			wake.Fill = Vertical(Color.FromArgb(144, 255, 255, 255), 0, Color.FromArgb(16, 255, 255, 255), 1);
			wake.RenderTransform = new TransformGroup { Children = { wakeOpen, wakeMove } };
			wake.CacheMode = new BitmapCache();
			Children.Add(wake);
			for (int i = 0; i < Foam; i++) {
				// The scale center (7, 3) is the middle of the 14x6 ellipse, so flakes grow about
				// their center.
				foamSize[i] = new ScaleTransform(1, 1, 7, 3);
				foamMove[i] = new TranslateTransform();
				foam[i] = new Ellipse {
					Width = 14, Height = 6, Fill = Kit.Frozen(Color.FromArgb(208, 255, 255, 255)),
					RenderTransform = new TransformGroup { Children = { foamSize[i], foamMove[i] } },
					IsHitTestVisible = false,
				};
				foamU[i] = i / (double)Foam;
				foamSide[i] = random.NextDouble() * 2 - 1;
				Children.Add(foam[i]);
			}
			// Children order sets drawing order: sea, waves, lane, wake and foam sit under the
			// dolphins, which sit under the boat. Gulls, pill, counter and banner are drawn above.
			BuildDolphins();
			BuildBoat();
			for (int i = 0; i < Gulls; i++) {
				gullX[i] = 800 + random.NextDouble() * 500;
				gullY[i] = 120 + random.NextDouble() * 120;
				gulls[i] = new Path {
					Data = Geometry.Parse("M-12,0 Q-6,-7 0,0 Q6,-7 12,0"), Stroke = Kit.Frozen(Color.FromRgb(244, 246, 250)), StrokeThickness = 2.2,
					RenderTransform = new TransformGroup { Children = { new ScaleTransform(1, 1), new TranslateTransform() } },
					IsHitTestVisible = false,
				};
				Children.Add(gulls[i]);
			}
			pill.Child = pillText;
			Put(this, pill, 0, 150);
			Put(this, counter, 1202, 18);
			Put(this, banner, 411, 26);
			// Gives the lane a 15 ms width before Begin supplies the task's tolerance.
			SetLane(15);
		}

		public FrameworkElement View { get { return this; } }

		private static LinearGradientBrush Vertical(params object[] stops) {
			var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
			for (int i = 0; i < stops.Length; i += 2) brush.GradientStops.Add(new GradientStop((Color)stops[i], Convert.ToDouble(stops[i + 1], CultureInfo.InvariantCulture)));
			brush.Freeze();
			return brush;
		}

		private static void Put(Canvas c, UIElement e, double x, double y) {
			Canvas.SetLeft(e, x);
			Canvas.SetTop(e, y);
			c.Children.Add(e);
		}

		private static Path MakePath(string data, Brush fill, Color stroke, double thick) {
			return new Path { Data = Geometry.Parse(data), Fill = fill, Stroke = Kit.Frozen(stroke), StrokeThickness = thick };
		}

		/// <summary>
		/// Example: y = H (590) gives (590 - 250) / 190 ≈ 1.79, which is the lane's half-width
		/// factor at the bottom edge.
		/// </summary>
		private static double Depth(double y) { return (y - Horizon) / (BoatY - Horizon); }

		/// <summary>
		/// The boat's origin is the middle of its waterline, and every part is drawn upward at
		/// negative y. Rock and scale therefore pivot on the waterline before boatMove shifts the
		/// boat to boatX.
		/// </summary>
		private void BuildBoat() {
			var ink = Color.FromRgb(42, 46, 58);
			Put(boat, new Ellipse {
				Width = 96, Height = 18, Fill = Kit.Frozen(Color.FromArgb(80, 0, 16, 48)),
			}, -48, -8);
			Put(boat, MakePath("M-2,-228 L-2,-62 L-48,-66 Z",
				Vertical(Color.FromRgb(255, 255, 255), 0, Color.FromRgb(220, 226, 236), 1), Color.FromRgb(154, 164, 182), 1.6), 0, 0);
			Put(boat, MakePath("M3,-236 L3,-58 C30,-80 60,-110 68,-64 Z",
				Vertical(Color.FromRgb(255, 255, 255), 0, Color.FromRgb(230, 234, 242), 1), Color.FromRgb(154, 164, 182), 1.6), 0, 0);
			Put(boat, new Rectangle { Width = 5, Height = 200, Fill = Kit.Frozen(Color.FromRgb(90, 72, 56)) }, -2.5, -244);
			Put(boat, MakePath("M2,-244 L26,-238 L2,-232 Z", Kit.Frozen(Color.FromRgb(46, 108, 216)), ink, 1), 0, 0);
			Put(boat, MakePath("M-40,-46 C-40,-14 -24,0 0,0 C24,0 40,-14 40,-46 Z",
				Vertical(Color.FromRgb(255, 255, 255), 0, Color.FromRgb(200, 208, 220), 1), ink, 2.5), 0, 0);
			Put(boat, MakePath("M-40,-46 L40,-46 L34,-56 L-34,-56 Z", Kit.Frozen(Color.FromRgb(184, 134, 78)), ink, 2), 0, 0);
			Put(boat, new Rectangle {
				Width = 36, Height = 16, RadiusX = 3, RadiusY = 3,
				Fill = Kit.Frozen(Color.FromRgb(238, 240, 244)), Stroke = Kit.Frozen(ink), StrokeThickness = 1.5,
			}, -18, -72);
			Put(boat, new Rectangle { Width = 80, Height = 5, Fill = Kit.Frozen(Color.FromRgb(46, 108, 216)) }, -40, -36);
			boat.RenderTransform = new TransformGroup { Children = { boatRock, boatScale, boatMove } };
			boat.CacheMode = new BitmapCache();
			Put(this, boat, 0, BoatY);
		}

		/// <summary>
		/// Each dolphin is a canvas centered on its head ellipse. The body, flippers and fin sit in
		/// "upper", whose ScaleY fakes pitching, and the separate fluke is moved and flipped to
		/// stay at the body's tail end (y 60 unscaled).
		/// </summary>
		private void BuildDolphins() {
			var ink = Color.FromRgb(42, 68, 102);
			var body = Color.FromRgb(62, 98, 150);
			for (int i = 0; i < Dolphins; i++) {
				dolphinAt[i] = double.NegativeInfinity;
				var d = new Canvas { Opacity = 0, IsHitTestVisible = false };
				Put(d, new Ellipse {
					Width = 30, Height = 24, Fill = Kit.Frozen(body), Stroke = Kit.Frozen(ink), StrokeThickness = 2,
				}, -15, -12);
				var upper = new Canvas { CacheMode = new BitmapCache(2) };
				var under = new LinearGradientBrush { StartPoint = new Point(0, 0.5),
					EndPoint = new Point(1, 0.5), };
				under.GradientStops.Add(new GradientStop(Color.FromRgb(156, 192, 228), 0));
				under.GradientStops.Add(new GradientStop(body, 0.5));
				under.GradientStops.Add(new GradientStop(Color.FromRgb(156, 192, 228), 1));
				under.Freeze();
				Put(upper, MakePath("M-12,-18 L-32,-2 L-28,0 L-11,-8 Z M12,-18 L32,-2 L28,0 L11,-8 Z", Kit.Frozen(body), ink, 1.4), 0, 0);
				Put(upper, MakePath("M0,-62 C5,-62 7,-56 8,-50 C14,-44 18,-26 18,-6 C18,16 12,36 6,50 C4,55 3,58 3,60 L-3,60 C-3,58 -4,55 -6,50 C-12,36 -18,16 -18,-6 C-18,-26 -14,-44 -8,-50 C-7,-56 -5,-62 0,-62 Z",
					under, ink, 2), 0, 0);
				Put(upper, MakePath("M-2.6,14 L0,-26 L2.6,14 Z",
					Kit.Frozen(Color.FromRgb(46, 76, 122)), Color.FromArgb(0, 0, 0, 0), 0), 0, 0);
				dolphinPitch[i] = new ScaleTransform(1, 1);
				upper.RenderTransform = dolphinPitch[i];
				d.Children.Add(upper);
				flukeMove[i] = new TranslateTransform(0, 60);
				flukeFlip[i] = new ScaleTransform(1, 1);
				var fluke = MakePath("M0,-4 C-8,2 -24,2 -36,10 C-22,12 -10,10 0,4 C10,10 22,12 36,10 C24,2 8,2 0,-4 Z",
					Kit.Frozen(body), ink, 1.6);
				fluke.RenderTransform = new TransformGroup { Children = { flukeFlip[i], flukeMove[i] } };
				d.Children.Add(fluke);
				dolphinMove[i] = new TranslateTransform();
				dolphinTurn[i] = new RotateTransform(0);
				// Integer division pairs the dolphins: 0 and 1 get 0.75, 2 and 3 get 0.65, and 4
				// and 5 get 0.55.
				double size = 0.75 - i / 2 * 0.1;
				var scale = new ScaleTransform(size, size);
				dolphinScale[i] = scale;
				baseSize[i] = size;
				d.RenderTransform = new TransformGroup { Children = { scale, dolphinTurn[i], dolphinMove[i] } };
				dolphins[i] = d;
				splashes[i] = new Ellipse {
					Width = 60, Height = 14, Stroke = Kit.Frozen(Color.FromArgb(224, 255, 255, 255)), StrokeThickness = 3, Opacity = 0,
					RenderTransform = new TransformGroup { Children = { new ScaleTransform(1, 1, 30, 7), new TranslateTransform() } },
					IsHitTestVisible = false,
				};
				// Each splash is added before its dolphin, so the splash draws beneath it.
				Children.Add(splashes[i]);
				Children.Add(d);
			}
		}

		/// <summary>Water position, leap height and depth of dolphin <paramref name="i"/> at fraction
		/// <paramref name="t"/> of its run; the distance eases in and out.</summary>
		private void DolphinAt(int i, double t, out Point water, out double height, out double depth) {
			// Even dolphins swim on the left of the boat and odd ones on the right. Pair offsets
			// are 150, 240 and 330 px.
			double direction = i % 2 == 0 ? -1 : 1;
			double offset = 150 + i / 2 * 90;
			double eased = Kit.Smooth(t);
			// Eased progress carries the dolphin from y 470 up to 340, toward the horizon. Its
			// depth falls from 1 to 0.35, which shrinks both its size and its sideways offset.
			depth = 1 - 0.65 * eased;
			double y = 470 - 130 * eased;
			water = new Point(boatX + direction * offset * depth, y);
			double repeat = t * dolphinLeaps;
			double period = Math.Min(0.9999, repeat - Math.Floor(repeat));
			// Each leap is airborne for the first 80% of its period on a sine arch. Example:
			// period 0.4 gives sin(π/2) = 1, so height is 120 * depth. The last 20% stays at the
			// water.
			height = period < 0.8 ? 120 * depth * Math.Sin(period / 0.8 * Math.PI) : 0;
		}

		private void SetLane(int sobMs) {
			// Uses the same curve as PositionFor. Example: 15 ms gives 0.05^0.7 ≈ 0.123, so
			// laneHalf ≈ 46.7 and the bottom half-width ≈ 83.5. At BoatY the trapezoid's
			// half-width is laneHalf plus about 3.5 px from the 16 px top, so an error within
			// sobMs keeps the boat inside the lane.
			laneHalf = Math.Pow(Math.Min(sobMs, Range) / Range, 0.7) * Reach;
			double half = laneHalf * Depth(H);
			lane.Data = Geometry.Parse(string.Format(Ci, "M{0},{1} L{2},{1} L{3},{4} L{5},{4} Z",
				703, Horizon, 719, Center + half, H, Center - half));
		}

		/// <summary>
		/// Example: an error of 30 ms gives e = 0.1 and 0.1^0.7 ≈ 0.1995, an offset of about 76 px.
		/// The boat then targets x ≈ 635.
		/// </summary>
		private static double PositionFor(double errorMs) {
			double e = Math.Min(Math.Abs(errorMs), Range) / Range;
			// An early hit has positive error and moves the boat left; a late hit moves it right.
			// Zero error keeps it centered, and errors of 300 ms or more pin it at the 380 limit.
			return Center - Math.Sign(errorMs) * Math.Pow(e, 0.7) * Reach;
		}

		private double laneHalf;
		/// <summary>
		/// Invariant culture keeps a dot as the decimal separator in the path strings built by
		/// SetLane.
		/// </summary>
		private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

		/// <summary>
		/// Forwarded to the counter as well. While false, boosts show no banner, surge or dolphins.
		/// </summary>
		public bool Rewards { set { rewards = value; counter.Rewards = value; } }

		public void Begin(FeedbackTask task) {
			SetLane(task.SobMs);
			counter.Set(0);
			counter.SetGauge(task.BoostEvery);
			sobCount = streak = btb = lastRecordBtb = 0;
			boatX = targetX = Center;
			speed = targetSpeed = 1;
			surgeAt = pillAt = double.NegativeInfinity;
			for (int i = 0; i < Dolphins; i++) dolphinAt[i] = double.NegativeInfinity;
			boostPending = hitPending = false;
			lastHit = null;
			stars.Opacity = 0.35;
			banner.Clear();
		}

		/// <summary>
		/// Beat pulses have no visual effect in this scene.
		/// </summary>
		public void Pulse(double atMs) { }

		/// <summary>
		/// Every hit, count-in ones included, is stored and later moves the boat and shows the
		/// pill. Only non-count-in hits change the counts: SOB extends the streak and raises btb
		/// when exceeded, and any other grade resets the streak to 0.
		/// </summary>
		public void Hit(FeedbackHit hit) {
			lastHit = hit;
			hitPending = true;
			if (hit.CountIn) return;
			if (hit.Grade == Grade.SOB) {
				sobCount++;
				streak++;
				if (streak > btb) btb = streak;
			} else streak = 0;
		}

		/// <summary>
		/// The surge and dolphins start on the next Animate, and only if rewards is still on then.
		/// </summary>
		public void Boost(int count) {
			boostPending = true;
			if (rewards) banner.Show(count);
		}

		public void Streak(int current, int boostEvery) { counter.Streak(current, boostEvery); }

		/// <summary>
		/// Star opacity rises from 0.35 to 1 as the clamped fraction goes from 0 to 1.
		/// </summary>
		public void Progress(double fraction) { stars.Opacity = 0.35 + 0.65 * Kit.Clamp01(fraction); }

		public bool Animate(double now, bool expectBeats) {
			double delta = double.IsNaN(lastNow) ? 0 : Math.Min(100, Math.Max(0, now - lastNow));
			lastNow = now;
			// Only the latest hit since the previous frame is shown, because Hit overwrites
			// lastHit.
			if (hitPending && lastHit != null) {
				hitPending = false;
				SetLane(lastHit.SobMs);
				targetX = PositionFor(lastHit.ErrorMs);
				pillText.Text = Kit.Ms(lastHit.ErrorMs) + " ms";
				pillText.Foreground = Kit.Frozen(lastHit.Grade == Grade.SOB ? Colors.White
					: lastHit.Grade == Grade.OB ? Color.FromRgb(255, 224, 122) : Color.FromRgb(255, 160, 154));
				pillAt = now;
				counter.Set(sobCount);
			}
			if (boostPending) {
				boostPending = false;
				if (rewards) {
					// A boost is a record when the best streak has grown past the last celebrated
					// one and the current streak still equals it. Example: btb 8 with
					// lastRecordBtb 5 is a record, but another boost while still at 8 is not.
					bool record = btb > lastRecordBtb && streak >= btb;
					if (record) lastRecordBtb = btb;
					surgeAt = now;
					surgeLength = record ? BigSurgeMs : SurgeMs;
					surgePower = record ? 1.8 : 1;
					int count = record ? 6 : 2;
					// Start offsets are 0, 60, 160, 220, 320 and 380 ms for dolphins 0 to 5. A
					// normal boost restarts only the first pair.
					for (int i = 0; i < count; i++) dolphinAt[i] = now + i / 2 * 160 + i % 2 * 60;
					dolphinLeaps = record ? 2 : 1;
					dolphinLength = LeapMs * dolphinLeaps;
				}
			}
			double move = targetX - boatX;
			// The boat covers delta/240 of the remaining gap each frame, about 6.7% at 16 ms,
			// easing toward targetX.
			boatX += move * Math.Min(1, delta / 240);
			speed += (targetSpeed - speed) * Math.Min(1, delta / 700);
			// Bobbing runs at 0.7 + 0.15 * speed cycles per second.
			phase += delta / 1000 * Math.PI * 2 * (0.7 + 0.15 * speed);
			double s = (now - surgeAt) / surgeLength;
			// Lift follows a sine arch from 0 to surgePower and back over the surge. Before any
			// boost, surgeAt is -infinity, so s is infinite and lift stays 0.
			double lift = s >= 0 && s <= 1 ? Math.Sin(s * Math.PI) * surgePower : 0;
			boatMove.X = boatX;
			boatMove.Y = -40 * lift + Math.Sin(phase) * 3;
			// At record power 1.8 the boat rises 72 px and shrinks to about 0.78 of its size.
			boatScale.ScaleX = boatScale.ScaleY = 1 - 0.12 * lift;
			// The tilt leans toward the remaining move, capped at ±8°. Example: a gap of 100 px
			// adds 5°.
			boatRock.Angle = Math.Sin(phase * 0.9) * 2.5 + Math.Max(-8, Math.Min(8, move * 0.05));
			double flow = speed * (1 + 3.5 * lift);
			for (int i = 0; i < Waves; i++) {
				// At flow 1 a wave takes about 8.3 s (1 / 0.00012 ms) to travel from horizon to
				// bottom. Full record lift raises flow to 7.3.
				waveU[i] += delta * 0.00012 * flow;
				if (waveU[i] >= 1) waveU[i] -= 1;
				// The squared u bunches waves near the horizon for perspective. Opacity fades in
				// over the first eighth of the path and out over the last tenth.
				double u = waveU[i], water = Horizon + 340 * u * u;
				waveScale[i].ScaleX = 0.25 + 1.6 * u;
				waveScale[i].ScaleY = 0.4 + 1.6 * u;
				// Odd waves shift by 18 px, half of one 36 px wiggle, so neighboring rows are out
				// of step.
				waveMove[i].X = Center + (i % 2) * 18;
				waveMove[i].Y = water;
				waves[i].Opacity = (0.15 + 0.55 * u) * Math.Min(1, u * 8) * Math.Min(1, (1 - u) * 10);
			}
			double px = boatX, py = BoatY + boatMove.Y;
			double spread = 0.25 + 0.15 * speed + 0.25 * lift;
			// The wake's base scale was drawn for spread 0.4, the value at speed 1 with no lift.
			// Scaling about the wake's top point widens only the trailing end.
			wakeOpen.ScaleX = spread / 0.4;
			wakeMove.X = px;
			wakeMove.Y = py - 6;
			wake.Opacity = 0.55 + 0.25 * lift;
			for (int i = 0; i < Foam; i++) {
				foamU[i] += delta * 0.0006 * flow;
				if (foamU[i] >= 1) { foamU[i] -= 1; foamSide[i] = random.NextDouble() * 2 - 1; }
				double u = foamU[i];
				// Flakes fan out with their side, their distance below the boat and spread. The -7
				// centers the 14 px ellipse, and y ends 20 px past the bottom so flakes leave the
				// view before wrapping.
				foamMove[i].X = px + foamSide[i] * (H - py) * spread * u - 7;
				foamMove[i].Y = py + (H - py + 20) * u;
				foam[i].Opacity = (1 - u) * 0.9 * Math.Min(1, u * 10);
				foamSize[i].ScaleX = 0.7 + 1.9 * u;
				foamSize[i].ScaleY = 0.7 + 1.3 * u;
			}
			for (int i = 0; i < Dolphins; i++) {
				// Idle dolphins get t = -1, and staggered ones have a negative t until their start
				// time. Both are hidden, as are runs past t = 1.
				double t = double.IsNegativeInfinity(dolphinAt[i]) ? -1 : (now - dolphinAt[i]) / dolphinLength;
				var splashScale = (ScaleTransform)((TransformGroup)splashes[i].RenderTransform).Children[0];
				var splashMove = (TranslateTransform)((TransformGroup)splashes[i].RenderTransform).Children[1];
				if (t < 0 || t > 1) {
					if (dolphins[i].Opacity != 0 || splashes[i].Opacity != 0) {
						dolphins[i].Opacity = 0;
						splashes[i].Opacity = 0;
					}
					continue;
				}
				Point water;
				double dolphinHeight, dolphinDepth;
				DolphinAt(i, t, out water, out dolphinHeight, out dolphinDepth);
				Point ahead;
				double headHigh, headDepth;
				// Sampling 1% further along gives the sideways heading used to lean the dolphin.
				DolphinAt(i, Math.Min(1, t + 0.01), out ahead, out headHigh, out headDepth);
				double x = water.X, y = water.Y - dolphinHeight, across = ahead.X - water.X;
				dolphins[i].Opacity = Kit.Smooth(dolphinHeight / 28);
				double size = baseSize[i] * dolphinDepth;
				dolphinScale[i].ScaleX = dolphinScale[i].ScaleY = size;
				double repeat = t * dolphinLeaps;
				double dolphinPeriod = repeat - Math.Floor(repeat);
				// Pitch sweeps from 60° to -60° across the airborne part and holds at -60°
				// underwater. Offset by 25°, the sine runs from about 1.0 through 0.42 at the top
				// to -0.57, so body, fluke and lean flip as the dolphin noses down.
				double pitch = 60 * Math.Cos(Math.Min(1, dolphinPeriod / 0.8) * Math.PI);
				double sine = Math.Sin((pitch + 25) * Math.PI / 180);
				dolphinPitch[i].ScaleY = sine;
				flukeMove[i].Y = 60 * sine;
				flukeFlip[i].ScaleY = sine >= 0 ? 1 : -1;
				dolphinMove[i].X = x;
				dolphinMove[i].Y = y - 40 * size * Math.Abs(sine);
				dolphinTurn[i].Angle = Math.Max(-12, Math.Min(12, across * 4)) * (sine >= 0 ? 1 : -1);
				// Splashes appear at takeoff (first 15% of the period) and at re-entry (0.72 to
				// 0.95). Each grows and fades as splashAt goes from 0 to 1.
				double splashAt = dolphinPeriod < 0.15 ? dolphinPeriod / 0.15
					: dolphinPeriod > 0.72 && dolphinPeriod < 0.95 ? (dolphinPeriod - 0.72) / 0.23 : -1;
				if (splashAt >= 0) {
					splashes[i].Opacity = 0.8 * (1 - splashAt);
					splashScale.ScaleX = splashScale.ScaleY = (0.5 + 1.2 * splashAt) * dolphinDepth;
					// Subtracting half the 60x14 ellipse centers the splash on the water point.
					splashMove.X = water.X - 30;
					splashMove.Y = water.Y - 7;
				} else splashes[i].Opacity = 0;
			}
			for (int i = 0; i < Gulls; i++) {
				// Gulls drift left at 0.02 to 0.044 px/ms. After passing x 300 they reappear 40 px
				// beyond the right edge.
				gullX[i] -= delta * (0.02 + i * 0.006);
				if (gullX[i] < 300) gullX[i] = W + 40;
				var group = (TransformGroup)gulls[i].RenderTransform;
				((ScaleTransform)group.Children[0]).ScaleY = 0.5 + 0.5 * Math.Abs(Math.Sin(now / 260 + i));
				var gullMove = (TranslateTransform)group.Children[1];
				gullMove.X = gullX[i];
				gullMove.Y = gullY[i] + Math.Sin(now / 900 + i) * 8;
			}
			double pu = (now - pillAt) / PillMs;
			// The pill stays opaque for 70% of 1400 ms (980 ms), then fades linearly over the last
			// 420 ms.
			pill.Opacity = pu >= 0 && pu <= 1 ? (pu < 0.7 ? 1 : (1 - pu) / 0.3) : 0;
			((TranslateTransform)pill.RenderTransform).X = boatX - 40;
			((TranslateTransform)pill.RenderTransform).Y = boatMove.Y + 30 * lift;
			banner.Animate(now);
			// The scene always reports that it is still animating.
			return true;
		}
	}
}
