using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Dorlerio.Feedback;

namespace Dorlerio.App
{
    // A hot-air balloon climbing through the clouds, 2D and frame-stepped. The balloon
    // swings sideways by the timing error and leans with its speed. The error shows under
    // it as "N ms", marked "Count-in" for the free beats. Each pulse scrolls the clouds by
    // one step, and the sky darkens to night as the exercise progresses. A counted card-2
    // hit sends a spinning gold star to the count on the panel. The dots under the count
    // track the streak toward the next boost, which rushes the balloon up with a rainbow
    // trail and a banner. With the rewards switched off, the star, the rush and the dots
    // are off.
    internal sealed class SkyClimbScene : Grid, IFeedbackScene
    {
        private const double W = 1422, H = 590;
        private const double Center = W / 2;
        private const double BalloonY = 250;
        private const double Reach = 380, Range = 300;
        private const double PulseMs = 260;
        private const double StarMs = 650;             // the star's flight after a catch
        private const double BoostMs = 1600, CloudStep = 64, RushSpeed = 0.9, RushLift = 40;
        private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

        private bool trailShown;

        // -- physics ----------------------------------------------------------------------
        private double x = Center, target = Center;
        private double velocity;
        private double scroll, scrollTarget;
        private double lastFrame = double.NaN;
        private double pulseAt = double.NegativeInfinity;
        private double boostAt = double.NegativeInfinity;

        private double progress;           // 0 day ... 1 night, set by Progress()
        private int caught, streak;
        private int boostEvery = 4;
        private bool pendingStar;
        private bool rewards = true;
        /// <summary>
        /// A fixed seed gives the same star and cloud layout every run.
        /// </summary>
        private readonly Random random = new Random(5);

        // -- sky -----------------------------------------------------------------------
        private readonly Canvas canvas = new Canvas { Width = W, Height = H, ClipToBounds = true };
        private readonly LinearGradientBrush sky = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0), EndPoint = new Point(0, 1)
        };
        private readonly GradientStop skyTop = new GradientStop(Colors.SkyBlue, 0);
        private readonly GradientStop skyBottom = new GradientStop(Colors.White, 1);
        private readonly Canvas starLayer = new Canvas
        {
            Width = W, Height = 1180, Opacity = 0,
            CacheMode = new BitmapCache() // 120 tiny shapes, cached
        };
        private readonly TranslateTransform starMove = new TranslateTransform();

        // -- clouds --------------------------------------------------------------------
        private readonly Path[] clouds = new Path[7];
        private readonly double[] cloudX = new double[7], cloudY = new double[7];
        private readonly Rectangle lane = new Rectangle { Height = H };
        private readonly TextBlock laneLabel = Label("SOB", 15, 0.75);

        // -- the balloon: a rainbow teardrop with a basket below --------------------------
        private readonly Canvas balloon = new Canvas();
        private readonly TranslateTransform balloonMove = new TranslateTransform();
        /// <summary>
        /// The tilt pivots at (0, 60), on the balloon's left edge at mid-height. It is applied
        /// before the move, in the balloon's own coordinates.
        /// </summary>
        private readonly RotateTransform balloonTilt = new RotateTransform(0, 0, 60);

        // -- error readout, below the balloon ---------------------------------------------
        private readonly TextBlock errorText = Label("", 26, 1);
        private readonly Border errorPill = new Border
        {
            CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(Color.FromArgb(85, 16, 24, 48)),
            Padding = new Thickness(0, 2, 0, 4)
        };
        private readonly TranslateTransform errorMove = new TranslateTransform();

        // -- the rush: a rainbow trail below the balloon, the colors of Rainbow() ---------
        private readonly Ellipse[] trail = new Ellipse[14];
        private readonly double[] trailX = new double[14];
        private readonly TranslateTransform[] trailMove = new TranslateTransform[14];

        // -- reward gauge, top right: ★ count, dot gauge underneath, boost banner ----------
        private readonly TextBlock starCount = Label("★ 0", 34, 1);
        private readonly StackPanel gauge = new StackPanel { Orientation = Orientation.Horizontal };
        private readonly TextBlock banner = Label("", 44, 1);
        private readonly ScaleTransform bannerScale = new ScaleTransform(1, 1);
        // A plain Border so the banner stays out of hit testing.
        private readonly Border bannerBox = new Border { IsHitTestVisible = false };

        // the stars flying from the balloon to the count
        private readonly Path[] flying = new Path[8];
        private readonly double[] flyStart = new double[8];
        private readonly Point[] flyFrom = new Point[8];

        public SkyClimbScene()
        {
            ClipToBounds = true;
            sky.GradientStops.Add(skyTop);
            sky.GradientStops.Add(skyBottom);
            canvas.Background = sky;

            // Two copies of every star, one H apart, so the scrolled layer wraps seamlessly.
            for (int i = 0; i < 60; i++)
            {
                double d = 1.5 + random.NextDouble() * 2.5;
                double sx = random.NextDouble() * W, sy = random.NextDouble() * H;
                for (int copy = 0; copy < 2; copy++)
                {
                    Ellipse star = new Ellipse { Width = d, Height = d, Fill = Brushes.White };
                    Canvas.SetLeft(star, sx);
                    // The second copy sits exactly H below the first. This matches the modulo in
                    // Animate that wraps the layer.
                    Canvas.SetTop(star, sy + copy * H);
                    starLayer.Children.Add(star);
                }
            }
            starLayer.RenderTransform = starMove;
            canvas.Children.Add(starLayer);

            for (int i = 0; i < clouds.Length; i++)
            {
                double s = 0.6 + random.NextDouble() * 0.8;
                clouds[i] = new Path
                {
                    Data = CloudGeometry(), Fill = Brushes.White, Opacity = 0.85,
                    CacheMode = new BitmapCache(), // 4 overlapping ellipses, baked once each
                    RenderTransform = new TransformGroup
                    {
                        Children = { new ScaleTransform(s, s), new TranslateTransform() }
                    }
                };
                // The x range runs from -150 to W + 50, so some clouds start partly off the left
                // edge.
                cloudX[i] = random.NextDouble() * (W + 200) - 150;
                // The rows are spaced evenly over the 750 px wrap span, so the clouds never bunch
                // when they wrap.
                cloudY[i] = i * (H + 160) / clouds.Length;
                canvas.Children.Add(clouds[i]);
            }

            lane.Fill = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255));
            lane.Stroke = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255));
            lane.StrokeThickness = 1.5;
            lane.StrokeDashArray = new DoubleCollection { 6, 6 };
            canvas.Children.Add(lane);
            Canvas.SetTop(laneLabel, 556);
            canvas.Children.Add(laneLabel);
            TextBlock early = Label("◀ Early", 17, 0.8);
            Canvas.SetLeft(early, 28);
            Canvas.SetTop(early, 554);
            canvas.Children.Add(early);
            TextBlock late = Label("Late ▶", 17, 0.8);
            Canvas.SetLeft(late, 1330);
            Canvas.SetTop(late, 554);
            canvas.Children.Add(late);

            for (int i = 0; i < trail.Length; i++)
            {
                trailMove[i] = new TranslateTransform();
                trail[i] = new Ellipse
                {
                    Width = 26, Height = 26, Opacity = 0,
                    Fill = new SolidColorBrush(Rainbow(i / (double)trail.Length)),
                    RenderTransform = trailMove[i]
                };
                canvas.Children.Add(trail[i]);
            }

            BuildBalloon();
            canvas.Children.Add(balloon);

            errorText.TextAlignment = TextAlignment.Center;
            errorText.Width = 200;
            errorText.Effect = null; // the pill is the contrast
            errorPill.Child = errorText;
            errorPill.RenderTransform = errorMove;
            canvas.Children.Add(errorPill);

            for (int i = 0; i < flying.Length; i++)
            {
                flying[i] = new Path
                {
                    Data = StarGeometry(16), Fill = new SolidColorBrush(Kit.Gold),
                    Stroke = Brushes.White, StrokeThickness = 1.5, Opacity = 0,
                    RenderTransform = new TranslateTransform()
                };
                flyStart[i] = double.NegativeInfinity;
                canvas.Children.Add(flying[i]);
            }
            Border gaugeBox = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(85, 16, 24, 48)),
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(18, 8, 18, 10),
                Child = new StackPanel { Children = { starCount, gauge } }
            };
            starCount.Foreground = new SolidColorBrush(Kit.SoftGold);
            Canvas.SetLeft(gaugeBox, 1212);
            Canvas.SetTop(gaugeBox, 18);
            canvas.Children.Add(gaugeBox);
            banner.Width = 600;
            banner.TextAlignment = TextAlignment.Center;
            banner.Foreground = new SolidColorBrush(Kit.SoftGold);
            bannerBox.Child = banner;
            bannerBox.Opacity = 0;
            bannerBox.CacheMode = new BitmapCache(1.3); // baked once per boost, eased here
            bannerBox.RenderTransform = bannerScale;
            bannerBox.RenderTransformOrigin = new Point(0.5, 0.5);
            Canvas.SetLeft(bannerBox, 411);
            Canvas.SetTop(bannerBox, 24);
            canvas.Children.Add(bannerBox);

            Children.Add(new Viewbox { Child = canvas, Stretch = Stretch.Uniform });
            SetGauge();
            // A default window of 15 ms until Begin supplies the task's.
            SetLane(15);
            Progress(0);
            Place();
        }

        private static TextBlock Label(string text, double size, double opacity)
        {
            return new TextBlock
            {
                Text = text, FontSize = size, FontWeight = FontWeights.Bold,
                Foreground = Brushes.White, Opacity = opacity, FontFamily = Ui.Font,
                Effect = new DropShadowEffect { BlurRadius = 6, ShadowDepth = 0, Opacity = 0.45 }
            };
        }

        // A teardrop in rainbow stops with a basket below, cached at 1.5x for the viewbox.
        private void BuildBalloon()
        {
            Path shape = new Path
            {
                Data = Geometry.Parse(
                    "M60,0 C100,0 120,30 120,62 C120,95 86,118 70,140 L50,140 C34,118 0,95 0,62 C0,30 20,0 60,0 Z")
            };
            LinearGradientBrush rainbow = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0), EndPoint = new Point(1, 0)
            };
            Color[] order = { Color.FromRgb(232, 74, 60), Color.FromRgb(245, 183, 46),
                Color.FromRgb(47, 181, 107), Color.FromRgb(37, 99, 201) };
            for (int i = 0; i < 4; i++)
            {
                rainbow.GradientStops.Add(new GradientStop(order[i], i / 4.0));
                // Each color stops just short of the next band's start, so the bands meet as hard
                // edges rather than blends.
                rainbow.GradientStops.Add(new GradientStop(order[i], (i + 1) / 4.0 - 0.001));
            }
            shape.Fill = rainbow;
            shape.Stroke = new SolidColorBrush(Color.FromArgb(96, 0, 0, 0));
            shape.StrokeThickness = 1.5;
            Ellipse sheen = new Ellipse
            {
                Width = 26, Height = 46,
                Fill = new SolidColorBrush(Color.FromArgb(85, 255, 255, 255))
            };
            Canvas.SetLeft(sheen, 22);
            Canvas.SetTop(sheen, 18);

            // the ropes, then the basket below them
            Path strings = new Path
            {
                Data = Geometry.Parse("M50,140 L48,164 M70,140 L72,164"),
                Stroke = new SolidColorBrush(Color.FromRgb(90, 64, 42)),
                StrokeThickness = 2
            };
            Border basket = new Border
            {
                Width = 34, Height = 22,
                CornerRadius = new CornerRadius(3, 3, 6, 6),
                Background = new SolidColorBrush(Color.FromRgb(156, 107, 60)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(106, 68, 34)),
                BorderThickness = new Thickness(1.5)
            };
            Canvas.SetLeft(basket, 43);
            Canvas.SetTop(basket, 162);

            balloon.Children.Add(shape);
            balloon.Children.Add(sheen);
            balloon.Children.Add(strings);
            balloon.Children.Add(basket);
            balloon.RenderTransform = new TransformGroup
            {
                Children = { balloonTilt, balloonMove }
            };
            // The balloon is cached at 1.5 times its size so it stays sharp when the Viewbox
            // scales it up.
            balloon.CacheMode = new BitmapCache { RenderAtScale = 1.5 };
        }

        private static Geometry CloudGeometry()
        {
            GeometryGroup group = new GeometryGroup { FillRule = FillRule.Nonzero };
            group.Children.Add(new EllipseGeometry(new Point(60, 50), 60, 30));
            group.Children.Add(new EllipseGeometry(new Point(110, 40), 50, 34));
            group.Children.Add(new EllipseGeometry(new Point(160, 54), 46, 26));
            group.Children.Add(new EllipseGeometry(new Point(95, 22), 34, 22));
            group.Freeze();
            return group;
        }

        // Five-point star: five outer and five inner points, radius r
        private static Geometry StarGeometry(double r)
        {
            PathFigure figure = new PathFigure { IsClosed = true, IsFilled = true };
            for (int k = 0; k < 10; k++)
            {
                double d = k % 2 == 0 ? r : r * 0.45;
                double a = -Math.PI / 2 + k * Math.PI / 5;
                Point p = new Point(d * Math.Cos(a), d * Math.Sin(a));
                if (k == 0) figure.StartPoint = p;
                else figure.Segments.Add(new LineSegment(p, true));
            }
            PathGeometry g = new PathGeometry(new[] { figure });
            g.Freeze();
            return g;
        }

        // The rainbow, by fraction 0..1, in six bands.
        private static Color Rainbow(double t)
        {
            Color[] bands =
            {
                Color.FromRgb(232, 74, 60), Color.FromRgb(245, 139, 46), Color.FromRgb(245, 208, 46),
                Color.FromRgb(47, 181, 107), Color.FromRgb(37, 99, 201), Color.FromRgb(122, 79, 216)
            };
            // The Min keeps t = 1 in the last band instead of indexing past the end.
            return bands[Math.Min(bands.Length - 1, (int)(t * bands.Length))];
        }

        private static Color Mix(Color a, Color b, double t)
        {
            t = Math.Max(0, Math.Min(1, t));
            // t is clamped first, so each channel stays between a and b and the byte casts cannot
            // wrap.
            return Color.FromRgb((byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t),
                (byte)(a.B + (b.B - a.B) * t));
        }

        // The error as an x: the side by its sign, the distance a 0.7 power of the error
        // up to Range, scaled to Reach.
        private static double PositionOf(double errorMs)
        {
            // Errors are clamped to Range, 300 ms, and the 0.7 power spreads small errors wider.
            // For example, 100 ms gives (1/3)^0.7 ≈ 0.46, which is about 175 px from center. An
            // early hit, with a positive error, moves left under Early, since the sign is subtracted.
            double t = Math.Min(Math.Abs(errorMs), Range) / Range;
            // A zero error has sign 0 and stays at Center.
            return Center - Math.Sign(errorMs) * Math.Pow(t, 0.7) * Reach;
        }

        // The reward layer off: no flying stars, no rush, no dots; just the climb.
        public bool Rewards
        {
            set
            {
                rewards = value;
                gauge.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public FrameworkElement View => this;

        // -- input side (main thread) -------------------------------------------------
        public void Begin(FeedbackTask task)
        {
            Reset();
            SetLane(task.SobMs);
            Streak(0, task.BoostEvery);
        }

        private void Reset()
        {
            target = x = Center;
            velocity = 0;
            caught = streak = 0;
            pulseAt = boostAt = double.NegativeInfinity;
            for (int i = 0; i < flying.Length; i++)
            {
                flyStart[i] = double.NegativeInfinity;
                flying[i].Opacity = 0;
            }
            errorText.Text = "";
            starCount.Text = "★ 0";
            Progress(0);
            SetGauge();
            Place();
        }

        // Each new pulse scrolls the clouds by one step.
        public void Pulse(double atMs)
        {
            // A pulse counts as new only when it is more than 1 ms after the last one. A repeated
            // report of the same pulse therefore does not scroll twice.
            if (atMs > pulseAt + 1) scrollTarget += CloudStep;
            pulseAt = atMs;
        }

        // Count-ins move the balloon too and are marked; only a card-2 hit counts as a catch.
        public void Hit(FeedbackHit hit)
        {
            bool intro = hit.CountIn;
            target = PositionOf(hit.ErrorMs);
            SetLane(hit.SobMs);
            string v = Math.Abs(hit.ErrorMs).ToString("0", Ci);
            errorText.Text = (intro ? "Count-in " : "") + v + " ms";
            if (!intro && hit.Card == 2)
            {
                // caught is counted whether or not rewards are on. The displayed count is the
                // card-2 score either way.
                caught++;
                // The star itself belongs to the rewards layer; the count text is the
                // card-2 score, so it stays right when the layer is off.
                if (rewards) pendingStar = true;
            }
            // With rewards off, no star is ever launched to update the count, so it is written
            // here on every hit.
            if (!rewards) starCount.Text = "★ " + caught.ToString(Ci);
        }

        public void Boost(int count)
        {
            banner.Text = "Boost ×" + count + "!";
            // NaN marks the boost as pending until the next Animate call, which stamps the real
            // start time.
            boostAt = double.NaN;
        }

        // Lights one dot per hit of the current streak toward the next boost.
        public void Streak(int current, int every)
        {
            streak = current;
            if (every != boostEvery)
            {
                // The dot count is clamped to 1..12. This also keeps the modulo below from
                // dividing by zero.
                boostEvery = Math.Max(1, Math.Min(12, every));
                SetGauge();
            }
            // The lit dots wrap around at each boost. A streak of 9 with boosts every 4 lights 1
            // dot.
            int lit = current % boostEvery;
            for (int i = 0; i < gauge.Children.Count; i++)
                ((Ellipse)gauge.Children[i]).Fill = i < lit
                    ? new SolidColorBrush(Kit.Gold)
                    : new SolidColorBrush(Color.FromArgb(80, 255, 255, 255));
        }

        // The lane covers the balloon's positions for errors within the SOB window.
        public void SetLane(int sobMs)
        {
            // This uses the same curve as PositionOf, so the lane edges fall exactly where a hit
            // at ±sobMs would place the balloon. The division is floating-point because Range is a
            // double.
            double reach = Math.Pow(Math.Min(sobMs, Range) / Range, 0.7) * Reach;
            lane.Width = reach * 2;
            Canvas.SetLeft(lane, Center - reach);
            Canvas.SetLeft(laneLabel, Center - 18);
        }

        // One dot per hit of a boost, under the count.
        private void SetGauge()
        {
            gauge.Children.Clear();
            for (int i = 0; i < boostEvery; i++)
                gauge.Children.Add(new Ellipse
                {
                    Width = 12, Height = 12, Margin = new Thickness(0, 6, 6, 0),
                    Fill = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255))
                });
        }

        // Day to dusk over the first 60 %, dusk to night after. The stars fade in from
        // 45 %, and the clouds thin from 55 % without vanishing.
        public void Progress(double fraction)
        {
            progress = Math.Max(0, Math.Min(1, fraction));
            Color day0 = Color.FromRgb(94, 174, 238), day1 = Color.FromRgb(212, 236, 255);
            Color night0 = Color.FromRgb(8, 12, 38), night1 = Color.FromRgb(38, 44, 102);
            Color mid0 = Color.FromRgb(70, 78, 160), mid1 = Color.FromRgb(246, 169, 107);
            // The two sky segments meet at the mid colors at 60 %, so the gradient changes without
            // a jump.
            if (progress < 0.6)
            {
                skyTop.Color = Mix(day0, mid0, progress / 0.6);
                skyBottom.Color = Mix(day1, mid1, progress / 0.6);
            }
            else
            {
                skyTop.Color = Mix(mid0, night0, (progress - 0.6) / 0.4);
                skyBottom.Color = Mix(mid1, night1, (progress - 0.6) / 0.4);
            }
            // The stars fade in linearly from 45 % progress and reach full opacity at 90 %.
            double dusk = Math.Max(0, (progress - 0.45) / 0.45);
            starLayer.Opacity = Math.Min(1, dusk);
            // The clouds thin linearly from 55 % to 100 % progress. The 0.15 floor keeps them at
            // 0.85 × 0.15 ≈ 0.13 opacity at night.
            double cloud = 0.85 * Math.Max(0.15, 1 - Math.Max(0, progress - 0.55) / 0.45);
            foreach (Path c in clouds) c.Opacity = cloud;
        }

        // A critically damped spring pulls the balloon to its target; it tilts with its speed.
        public bool Animate(double nowMs, bool expectBeats)
        {
            // The first frame after construction assumes 16 ms. Later steps are capped at 50 ms,
            // so a stall cannot throw the spring or the scroll far in one step.
            double dt = double.IsNaN(lastFrame) ? 16 : Math.Min(50, nowMs - lastFrame);
            lastFrame = nowMs;
            // A NaN boostAt set by Boost is resolved here, so the rush is timed from the first
            // frame the banner can be drawn rather than from the call. Until then rushTime is NaN,
            // every comparison on it is false and Rush returns 0.
            if (double.IsNaN(boostAt)) boostAt = nowMs; // first frame the boost is on screen
            const double k = 0.00012;
            // Damping of 2·sqrt(k) makes the spring critically damped, so the balloon settles
            // without overshooting. With k = 0.00012, c ≈ 0.0219 per ms.
            double c = 2 * Math.Sqrt(k);
            velocity += (k * (target - x) - c * velocity) * dt;
            x += velocity * dt;
            double pop = Fade(nowMs - pulseAt, PulseMs);
            // The tilt is the velocity scaled by 40 and clamped to ±14 degrees. A velocity
            // of 0.2 px/ms gives 8 degrees, and anything past 0.35 px/ms pins at 14.
            balloonTilt.Angle = Math.Max(-14, Math.Min(14, velocity * 40));
            double rushTime = nowMs - boostAt;
            double rush = rewards ? Rush(rushTime) : 0; // 0 while away from the boost

            scrollTarget += rush * RushSpeed * dt;
            // The scroll eases toward its target over roughly 120 ms, and a step is never larger
            // than the gap. At dt = 16 the scroll closes about 13 % of the gap each frame.
            scroll += (scrollTarget - scroll) * Math.Min(1, dt / 120);
            // The stars scroll at 0.35 of the cloud speed. The modulo keeps the offset within one
            // H, and the second copy of each star, one H lower, fills the gap. Since scroll only
            // grows, the result stays in -H..0.
            starMove.Y = (scroll * 0.35) % H - H;
            for (int i = 0; i < clouds.Length; i++)
            {
                TranslateTransform t = (TranslateTransform)((TransformGroup)clouds[i].RenderTransform).Children[1];
                // Each cloud row wraps over H + 160 = 750 px. Together with the 110 px lift, a
                // cloud leaves below the bottom edge before it shows again above the top.
                double span = (cloudY[i] + scroll) % (H + 160);
                t.X = cloudX[i];
                t.Y = span - 110;               // rows drift off the bottom and return from the top
            }

            Place(pop, rush);

            // Animation stops only once the spring and scroll have settled and no beats are
            // expected. Flights and rushes keep it running until they end.
            bool keepAnimating = expectBeats
                || Math.Abs(target - x) > 0.5 || Math.Abs(velocity) > 0.001
                || Math.Abs(scrollTarget - scroll) > 0.5;

            // A fresh catch: launch a star from the balloon in a free slot. The count waits
            // for the star to land, or updates at once when every slot is in flight.
            if (pendingStar)
            {
                pendingStar = false;
                bool launched = false;
                // A slot is free once its flight is over StarMs old or was never started, since
                // flyStart begins at -infinity.
                for (int i = 0; i < flying.Length && !launched; i++)
                {
                    if (nowMs - flyStart[i] <= StarMs) continue;
                    flyStart[i] = nowMs;
                    flyFrom[i] = new Point(x, BalloonY - 10);
                    launched = true;
                }
                // If all eight slots are busy, no star is launched, so the count updates straight
                // away instead of waiting for a landing that will never come.
                if (!launched) starCount.Text = "★ " + caught.ToString(Ci);
            }

            // Arcs from the balloon to the count, easing out, fading over the last stretch.
            Point to = new Point(1272, 48);
            for (int i = 0; i < flying.Length; i++)
            {
                double t = (nowMs - flyStart[i]) / StarMs;
                // Any slot outside its flight, before or after, is hidden. The count text is
                // refreshed once, at the moment a visible star vanishes, so the number changes
                // when the star reaches the counter.
                if (t < 0 || t > 1)
                {
                    if (flying[i].Opacity != 0)
                    {
                        flying[i].Opacity = 0;
                        starCount.Text = "★ " + caught.ToString(Ci); // the star lands here
                    }
                    continue;
                }
                keepAnimating = true;
                // Easing out: e = 1 - (1 - t)². At t = 0.5, e = 0.75, so the star covers most of
                // the path early.
                double e = 1 - (1 - t) * (1 - t);
                // The control point sits 160 px above the launch point, so the quadratic Bézier
                // arcs upward before curving toward the counter.
                Point over = new Point(flyFrom[i].X, flyFrom[i].Y - 160);
                double px = (1 - e) * (1 - e) * flyFrom[i].X + 2 * (1 - e) * e * over.X + e * e * to.X;
                double py = (1 - e) * (1 - e) * flyFrom[i].Y + 2 * (1 - e) * e * over.Y + e * e * to.Y;
                TranslateTransform m = (TranslateTransform)flying[i].RenderTransform;
                m.X = px;
                m.Y = py;
                // The star is fully opaque until 85 % of the flight, then fades linearly to 0 at t
                // = 1.
                flying[i].Opacity = t < 0.85 ? 1 : (1 - t) / 0.15;
            }

            // The rainbow trail + boost banner: the trail follows the balloon through the
            // boost's 1.6 s.
            bool rushing = rewards && rushTime >= 0 && rushTime <= BoostMs;
            bannerBox.Opacity = rushing
                ? (rushTime < 1200 ? 1 : (BoostMs - rushTime) / 400) : 0;
            bannerScale.ScaleX = bannerScale.ScaleY = 1 + 0.3 * Fade(rushTime, 300);
            // The trail history shifts one slot every frame, even outside a boost, so a new boost
            // starts with the balloon's recent path rather than stale positions.
            for (int i = trail.Length - 1; i > 0; i--) trailX[i] = trailX[i - 1];
            trailX[0] = x;
            // Once hidden, the trail is left untouched between boosts.
            if (rushing || trailShown)
            {
                for (int i = 0; i < trail.Length; i++)
                {
                    trail[i].Opacity = rushing
                        ? (1 - (double)i / trail.Length) * bannerBox.Opacity : 0;
                    trailMove[i].X = trailX[i] - 13;
                    // The dots spread further apart as the rush grows: 16 px per dot at rest and
                    // 30 px at full rush. They also rise with the balloon.
                    trailMove[i].Y = BalloonY + 120 - rush * RushLift + i * (16 + 14 * rush);
                }
                trailShown = rushing;
            }
            if (rushing) keepAnimating = true;

            return keepAnimating;
        }

        // Moves the balloon and the error readout.
        private void Place(double bob = 0, double rush = 0)
        {
            // These offsets center the balloon on x: the teardrop is 120 px wide, and the pill
            // text is 200 px wide.
            balloonMove.X = x - 60;
            balloonMove.Y = BalloonY - 90 + bob * 10 - rush * RushLift;
            errorMove.X = x - 100;
            errorMove.Y = BalloonY + 100 - rush * RushLift;
        }

        // 0 outside the boost: an ease in, a hold, an ease back down.
        private static double Rush(double t)
        {
            // Ease-out to 1 over 150 ms, hold until 720 ms, then a quadratic fall to 0 at 1600 ms,
            // matching BoostMs. The curve is continuous at each joint.
            if (t < 0 || t > BoostMs) return 0;
            if (t < 150)
            {
                double a = t / 150;
                return a * (2 - a);
            }
            if (t < 720) return 1;
            double b = (t - 720) / 880;
            return (1 - b) * (1 - b);
        }

        private static double Fade(double t, double length)
        {
            if (t < 0 || t > length) return 0;
            double u = 1 - t / length;
            return u * u;
        }
    }
}
