/*
 * Draws a rose-garden reward scene on a WPF Canvas. Graded hits add petals to the current rose on
 * a vine of ten. Each finished rose swells and sparkles, and a full vine fades out and comes back
 * empty. Hit, Boost and Pulse only record counts and start times, using NaN to mean "start on the
 * next frame". Animate, called every frame with the current time, turns those times into petal
 * growth, the bloom pulse, the vine turnover, a rising label and the particle pools, and reports
 * whether more frames are needed. All visuals are built once in the constructor and reused, and
 * Begin resets them for each task.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

// Rose Garden. Each hit unfolds a rose a little further: 20 petals open in
// concentric rings around the bud, every petal pops in, rows first, as the
// reward is earned. Ten roses hang on the vine; completing the last one
// fades the vine out and a fresh one fades in, and the next bud opens.
// Streak gauge = buds to the next rose, boost banner = showers of petals.
namespace Dorlerio.Feedback.RoseGarden
{
    internal sealed class RoseGardenScene : Canvas, IFeedbackScene
    {
        /// <summary>
        /// Canvas size in pixels; the hills, ground, trellis, label clamp and shower spread are
        /// laid out against these numbers.
        /// </summary>
        private const double W = 1422, H = 590;
        /// <summary>
        /// Petals earned per SOB and per OB hit, petals in a full rose, and roses on one vine.
        /// </summary>
        private const int SobPetals = 4, ObPetals = 1, PetalsPerRose = 20, RosesPerVine = 10;
        /// <summary>
        /// Animation lengths in milliseconds, all measured against the now passed to Animate.
        /// </summary>
        private const double UnfoldMs = 240, BloomMs = 700, TurnDelayMs = 800, TurnMs = 900,
                             PulseMs = 300, SparkMs = 900, ShowerMs = 2400, LabelMs = 1300,
                             FountainMs = 2600;
        /// <summary>
        /// Fountain gravity in px/ms²; its half, 0.0006, is the quadratic term in the rising part
        /// of the fountain path.
        /// </summary>
        private const double Gravity = 0.0012;
        /// <summary>
        /// Petals per ring, from the back ring to the front; 7 + 7 + 6 adds up to PetalsPerRose,
        /// and BuildRose fills petal slots in this order.
        /// </summary>
        private static readonly int[] Rings = { 7, 7, 6 };
        /// <summary>
        /// Full petal length per ring before the 0.52 scale in BuildRose, so the outer ring is the
        /// largest.
        /// </summary>
        private static readonly double[] Lengths = { 88, 65, 43 };
        private static readonly double[] Widths = { 48, 37, 26 };

        /// <summary>
        /// streak is the current run of SOB hits and btb the best run in this task; lastRecordBtb
        /// is the best run already celebrated with a fountain, so one record triggers only one
        /// fountain.
        /// </summary>
        private int streak, btb, lastRecordBtb;
        private bool fountainPending;

        /// <summary>
        /// petalsNow is the whole-petal target of the active rose, active the index of the rose
        /// being grown, bloomed the count shown on the counter, and vines the number of vines
        /// already turned over.
        /// </summary>
        private int petalsNow, active, bloomed, vines;
        /// <summary>
        /// Petal count the growth animation starts from: the rose's on-screen value when the hit
        /// arrived, so a new hit carries on from a half-finished unfold instead of jumping.
        /// </summary>
        private double growFrom;
        private bool showerPending, burstPending;
        /// <summary>
        /// Petal count the blooming rose had when it completed; its last unfold runs from here up
        /// to 20.
        /// </summary>
        private double bloomFrom;
        private readonly Canvas vine = new Canvas();
        private readonly Rose[] roses = new Rose[RosesPerVine];
        private readonly Particle[] sparks = new Particle[30];
        private readonly Particle[] petals = new Particle[36];
        private readonly Particle[] fountain = new Particle[60];
        private readonly RewardCounter counter = new RewardCounter("✿");
        private readonly BoostBanner banner = new BoostBanner(44);
        private readonly TextBlock label = Kit.Label("", 26, FontWeights.Bold,
            Color.FromRgb(138, 30, 60));
        private readonly Border labelBox = new Border { IsHitTestVisible = false };
        private readonly TranslateTransform labelMove = new TranslateTransform();
        /// <summary>
        /// Fixed seed, so spark, shower and fountain patterns repeat the same way in every run.
        /// </summary>
        private readonly Random random = new Random(9);
        /// <summary>
        /// Start times in ms. NegativeInfinity means idle, and NaN means "set to now on the next
        /// Animate".
        /// </summary>
        private double growAt = double.NegativeInfinity, bloomAt = double.NegativeInfinity,
                       completeAt = double.NegativeInfinity, turnAt = double.NegativeInfinity,
                       pulseAt = double.NegativeInfinity, showerAt = double.NegativeInfinity,
                       labelAt = double.NegativeInfinity;
        private bool rewards = true;
        private int bloomIndex = -1;

        public RoseGardenScene()
        {
            Width = W; Height = H;
            Kit.SetFocusX(this, 751);
            ClipToBounds = true;
            Background = new LinearGradientBrush(
                Color.FromRgb(221, 238, 250), Color.FromRgb(255, 246, 236), 90);

            // Children are added back to front: garden, vine, particle pools, label, counter, then
            // banner, so particles draw over the roses and the counter and banner stay on top.
            BuildGarden();
            Children.Add(vine);
            BuildVine();

            for (int i = 0; i < sparks.Length; i++)
                sparks[i] = MakeParticle(new Path
                {
                    Data = Kit.Star(7),
                    Fill = new SolidColorBrush(Kit.Gold),
                });
            for (int i = 0; i < petals.Length; i++)
                petals[i] = MakeParticle(new Path
                {
                    Data = PetalGeometry(18, 12),
                    Fill = Kit.Frozen(MainColor(i)),
                    Stroke = Kit.Frozen(Color.FromArgb(80, 96, 0, 24)), StrokeThickness = 0.6,
                });
            for (int i = 0; i < fountain.Length; i++)
                fountain[i] = MakeParticle(new Path
                {
                    Data = PetalGeometry(18, 12),
                    Fill = Kit.Frozen(MainColor(i + 3)),
                    Stroke = Kit.Frozen(Color.FromArgb(80, 96, 0, 24)), StrokeThickness = 0.6,
                });

            label.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 8, ShadowDepth = 0, Color = Colors.White, Opacity = 0.9,
            };
            labelBox.Child = label; labelBox.Opacity = 0; labelBox.RenderTransform = labelMove;
            labelBox.CacheMode = new BitmapCache();
            Children.Add(labelBox);
            SetLeft(counter, 1202); SetTop(counter, 18);
            Children.Add(counter);
            counter.Background = Kit.Frozen(Color.FromArgb(153, 90, 30, 52));
            banner.Foreground = Kit.Frozen(Color.FromRgb(216, 46, 106));
            banner.Glow(Colors.White, 10, 1);
            SetLeft(banner, 451); SetTop(banner, 20);
            Children.Add(banner);
            // Reset runs last because ClearVine needs the roses that BuildVine creates.
            Reset();
        }

        public FrameworkElement View { get { return this; } }

        /// <summary>
        /// Gives a shape its own rotate and move transforms and adds it to the canvas hidden. The
        /// rotation is applied first, so the shape spins about its own origin before it is moved
        /// into place.
        /// </summary>
        private Particle MakeParticle(Path shape)
        {
            var particle = new Particle { Move = new TranslateTransform(), Turn = new RotateTransform() };
            shape.RenderTransform = new TransformGroup { Children = { particle.Turn, particle.Move } };
            shape.Opacity = 0; shape.IsHitTestVisible = false;
            particle.Shape = shape;
            Children.Add(shape);
            return particle;
        }

        private static Color MainColor(int variant)
        {
            // Cycles three rose colours by index; roses and pool particles pass their index so
            // neighbours differ.
            switch (variant % 3)
            {
                case 0: return Color.FromRgb(184, 12, 45);
                case 1: return Color.FromRgb(220, 70, 129);
                default: return Color.FromRgb(236, 151, 84);
            }
        }
        /// <summary>
        /// Brightens or darkens a colour: red moves by d and green and blue by d/2, each clamped to
        /// 0..255. For example, (184,12,45) with +48 gives (232,36,69), and with -75 gives
        /// (109,0,8).
        /// </summary>
        private static Color Shade(Color c, int d) =>
            Color.FromRgb((byte)Math.Max(0, Math.Min(255, c.R + d)),
                (byte)Math.Max(0, Math.Min(255, c.G + d / 2)), (byte)Math.Max(0, Math.Min(255, c.B + d / 2)));

        // ---- Scene ------------------------------------------------------

        private void BuildGarden()
        {
            var sun = new Ellipse
            {
                Width = 420, Height = 420,
                Fill = new RadialGradientBrush(Color.FromArgb(144, 255, 241, 196),
                    Color.FromArgb(0, 255, 241, 196)),
            };
            SetLeft(sun, 820); SetTop(sun, -200);
            Children.Add(sun);

            var hills = new Path { Fill = Kit.Frozen(Color.FromRgb(111, 165, 106)) };
            var hillGeometry = new GeometryGroup();
            var rng = new Random(2);
            // Overlapping ellipses centred on y = 470, 60 to 84 px apart, from just left of the
            // canvas to past its right edge. The rectangle added next fills the gap between them
            // and the ground.
            for (double hx = -30; hx < 1482; hx += 60 + rng.Next(0, 25))
                hillGeometry.Children.Add(new EllipseGeometry(
                    new Point(hx, 470), 60 + rng.Next(0, 20), 46 + rng.Next(0, 26)));
            hillGeometry.Children.Add(new RectangleGeometry(new Rect(0, 470, W, 60)));
            hillGeometry.Freeze();
            hills.Data = hillGeometry;
            Children.Add(hills);

            var ground = new Rectangle
            {
                Width = W, Height = 80,
                Fill = new LinearGradientBrush(
                    Color.FromRgb(156, 203, 122), Color.FromRgb(132, 184, 102), 90),
            };
            SetTop(ground, 510);
            Children.Add(ground);

            // Trellis rails behind the vine.
            var trellis = new Path
            {
                Stroke = Kit.Frozen(Color.FromArgb(176, 255, 255, 255)), StrokeThickness = 3,
            };
            var rails = new GeometryGroup();
            // Nineteen pairs of crossing diagonals form the lattice; the rounded clip below trims
            // it to a panel behind the vine.
            for (int i = 0; i <= 18; i++)
            {
                rails.Children.Add(new LineGeometry(new Point(320 + i * 60, 90),
                    new Point(320 + i * 60 - 160, 560)));
                rails.Children.Add(new LineGeometry(new Point(320 + i * 60 - 160, 90),
                    new Point(320 + i * 60, 560)));
            }
            rails.Freeze();
            trellis.Data = rails;
            trellis.Clip = new RectangleGeometry(new Rect(330, 120, 1000, 420), 16, 16);
            trellis.Opacity = 0.55;
            Children.Add(trellis);
        }

        // The vine: sways from the ground up towards the top right, with
        // leaves along the stem and the roses on short stalks.
        private void BuildVine()
        {
            // Two cubic Bézier segments make up the stem. The same frozen geometry places leaves
            // and roses by fraction of its length.
            var curve = new PathGeometry();
            var spine = new PathFigure { StartPoint = new Point(380, 478) };
            spine.Segments.Add(new BezierSegment(new Point(520, 310), new Point(700, 460),
                new Point(860, 300), true));
            spine.Segments.Add(new BezierSegment(new Point(990, 180), new Point(1140, 340),
                new Point(1290, 200), true));
            curve.Figures.Add(spine);
            curve.Freeze();

            vine.Children.Add(new Path
            {
                Data = curve, Stroke = Kit.Frozen(Color.FromRgb(62, 107, 58)),
                StrokeThickness = 9, StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
            });
            // A thin, light copy of the stem nudged up and left acts as a highlight on the dark
            // stroke.
            vine.Children.Add(new Path
            {
                Data = curve, Stroke = Kit.Frozen(Color.FromArgb(112, 156, 208, 128)),
                StrokeThickness = 2.5,
                RenderTransform = new TranslateTransform(-1.5, -2),
            });

            // Leaves along the stem.
            for (int i = 0; i < 26; i++)
            {
                // Leaf fractions run from 0.04 to 0.965, and the tangent gives the stem direction
                // at each point.
                curve.GetPointAtFractionLength(0.04 + i * 0.037, out Point p, out Point t);
                // Alternate leaves are turned -55 and +125 degrees from the tangent, 180 degrees
                // apart, so they point to opposite sides of the stem.
                double angle = Math.Atan2(t.Y, t.X) * 180 / Math.PI + (i % 2 == 0 ? -55 : 125);
                var leaf = new Path
                {
                    Data = Geometry.Parse("M0,0 C8,-12 26,-12 36,0 C26,10 8,10 0,0 Z"),
                    Fill = Kit.Frozen(i % 3 == 0 ? Color.FromRgb(78, 140, 69) : Color.FromRgb(94, 158, 82)),
                };
                leaf.RenderTransform = new TransformGroup
                {
                    Children =
                    {
                        new RotateTransform(angle),
                        new TranslateTransform(p.X, p.Y),
                    },
                };
                vine.Children.Add(leaf);
            }

            // Roses hang on short stalks, alternating sides up the vine.
            for (int r = 0; r < RosesPerVine; r++)
            {
                // Rose r sits at fraction 0.06 + r * 0.1, so rose 0 is near the ground and rose 9
                // near the top right.
                curve.GetPointAtFractionLength(0.06 + r * 0.1, out Point p, out Point t);
                double side = r % 2 == 0 ? -1 : 1;
                // (-t.Y, t.X) is perpendicular to the tangent, so each rose is pushed off the stem
                // on alternating sides and lifted 6 px.
                var at = new Point(p.X - t.Y * side * 38, p.Y + t.X * side * 38 - 6);
                roses[r] = BuildRose(r, at);
                // The stalk is drawn in the rose's own coordinates, running from the stem point
                // back to the rose centre at (0,0).
                var stalk = new Line
                {
                    X1 = p.X - at.X, Y1 = p.Y - at.Y, X2 = 0, Y2 = 0,
                    Stroke = Kit.Frozen(Color.FromRgb(62, 107, 58)), StrokeThickness = 4,
                };
                // Inserted at index 0 so the stalk is painted behind the sepals and petals.
                roses[r].Shape.Children.Insert(0, stalk);
                vine.Children.Add(roses[r].Shape);
            }
        }

        // One rose petal, growing out of its point.
        private static Geometry PetalGeometry(double l, double w)
        {
            // The petal base sits just below the origin and its tip reaches up to about -1.1 * l.
            // Scaling a petal therefore grows it out of its base point, and rotating it fans it
            // around the rose centre.
            var p = new PathFigure
            {
                StartPoint = new Point(-w * 0.48, l * 0.18), IsClosed = true,
            };
            p.Segments.Add(new BezierSegment(
                new Point(-w * 0.95, -l * 0.1), new Point(-w * 1.05, -l * 0.8),
                new Point(-w * 0.6, -l * 0.94), true));
            p.Segments.Add(new BezierSegment(
                new Point(-w * 0.32, -l * 1.12), new Point(w * 0.1, -l * 0.88),
                new Point(w * 0.42, -l * 1.02), true));
            p.Segments.Add(new BezierSegment(
                new Point(w * 0.9, -l * 1.08), new Point(w * 1.12, -l * 0.55),
                new Point(w * 0.6, l * 0.1), true));
            p.Segments.Add(new BezierSegment(
                new Point(w * 0.28, l * 0.48), new Point(-w * 0.15, l * 0.52),
                new Point(-w * 0.48, l * 0.18), true));
            var geometry = new PathGeometry();
            geometry.Figures.Add(p);
            geometry.Freeze();
            return geometry;
        }

        // All 20 petals are there from the start; SetPetals unfolds them in
        // rings. Petals are added in order so painting order is back row to
        // front.
        private Rose BuildRose(int variant, Point at)
        {
            var rose = new Rose { At = at };
            rose.Shape = new Canvas();
            rose.Size = new ScaleTransform(1, 1);
            // Size is applied before the move, so bloom and pulse scaling swell the rose around
            // its own centre rather than the canvas origin.
            rose.Shape.RenderTransform = new TransformGroup
            {
                Children = { rose.Size, new TranslateTransform(at.X, at.Y) },
            };

            var baseColor = MainColor(variant);
            // Five sepals, 72 degrees apart, drawn before the petals so they show only as green
            // points behind them.
            for (int i = 0; i < 5; i++)
                rose.Shape.Children.Add(new Ellipse
                {
                    Width = 7.28, Height = 22.36, Fill = Kit.Frozen(Color.FromRgb(38, 100, 62)),
                    RenderTransform = new TransformGroup
                    {
                        Children =
                        {
                            new TranslateTransform(-3.64, 2.08),
                            new RotateTransform(i * 72 + 18),
                        },
                    },
                });

            int slot = 0;
            for (int ring = 0; ring < 3; ring++)
                for (int i = 0; i < Rings[ring]; i++, slot++)
                {
                    // All petals of one rose share the same gradient: the rose's colour lightened
                    // by 48 at the top and darkened by 75 at the edge.
                    var gradient = new RadialGradientBrush(Shade(baseColor, 48), Shade(baseColor, -75))
                    {
                        GradientOrigin = new Point(0.4, 0.15), Center = new Point(0.45, 0.25),
                        RadiusX = 0.8, RadiusY = 0.8,
                    };
                    gradient.Freeze();
                    // Each petal starts shrunk to 20% by 24%; SetPetals grows this transform to
                    // full size as the petal unfolds.
                    var open = new ScaleTransform(0.2, 0.24);
                    var petal = new Path
                    {
                        Data = PetalGeometry(Lengths[ring] * 0.52, Widths[ring] * 0.52),
                        Fill = gradient,
                        Stroke = Kit.Frozen(Color.FromArgb(105, Shade(baseColor, -95).R, 2, Shade(baseColor, -20).B)),
                        StrokeThickness = 0.8,
                        RenderTransform = new TransformGroup
                        {
                            Children =
                            {
                                open,
                                new TranslateTransform(0, (9 - ring * 3) * 0.52),
                                new RotateTransform(i * 360.0 / Rings[ring] + ring * 27 + (i % 3 - 1) * 3),
                            },
                        },
                        Opacity = 0,
                    };
                    rose.Petals[slot] = petal;
                    rose.Open[slot] = open;
                    rose.Shape.Children.Add(petal);
                }

            // The dark centre and the closed bud are added last so they cover the inner petal
            // bases; the bud fades away as the first petals open.
            rose.Shape.Children.Add(new Ellipse
            {
                Width = 9.36, Height = 11.96, Fill = Kit.Frozen(Shade(baseColor, -85)),
                RenderTransform = new TranslateTransform(-4.68, -6.24),
            });
            rose.Bud = new Path
            {
                Data = Geometry.Parse("M0,25 C-31,4 -32,-35 -8,-61 C25,-48 38,4 0,25 Z"),
                Fill = new LinearGradientBrush(baseColor, Shade(baseColor, -85), 0),
                RenderTransform = new ScaleTransform(0.52, 0.52),
            };
            rose.Shape.Children.Add(rose.Bud);
            return rose;
        }

        // count: 20.0 = fully open; the fractional part is the next petal
        // starting to unfold.
        private static void SetPetals(Rose rose, double count)
        {
            // Shown keeps the last value applied, so later growth can start from exactly what is
            // on screen.
            rose.Shown = count;
            for (int i = 0; i < PetalsPerRose; i++)
            {
                // Each petal i takes the part of count above i, clamped to 0..1. For count 10.5,
                // petals 0 to 9 are fully open, petal 10 is at opacity 0.675 and scale 0.6 by
                // 0.62, and petals 11 up are hidden.
                double o = Kit.Clamp01(count - i);
                rose.Petals[i].Opacity = o <= 0 ? 0 : 0.35 + 0.65 * o;
                rose.Open[i].ScaleX = 0.2 + 0.8 * o;
                rose.Open[i].ScaleY = 0.24 + 0.76 * o;
            }
            // The bud fades linearly over the first three petals, for example opacity 0.86 at
            // count 0 and 0.43 at 1.5, and stays hidden from count 3 on.
            rose.Bud.Opacity = count < 3 ? 0.86 * (1 - count / 3) : 0;
        }

        // ---- Rewards ----------------------------------------------------

        private void Reset()
        {
            // Sets all counters and start times back to idle, shows an empty vine with only its
            // first rose visible, and zeroes the counter.
            petalsNow = active = bloomed = vines = 0;
            bloomIndex = -1;
            growAt = bloomAt = completeAt = turnAt = pulseAt = showerAt = labelAt = double.NegativeInfinity;
            ClearVine();
            counter.Set(0);
            vine.Opacity = 1;
        }

        private void ClearVine()
        {
            for (int r = 0; r < RosesPerVine; r++)
            {
                SetPetals(roses[r], 0);
                // Only the first rose of an empty vine is shown; Hit reveals each later rose when
                // the one before it completes.
                roses[r].Shape.Visibility = r == 0 ? Visibility.Visible : Visibility.Hidden;
                roses[r].Size.ScaleX = roses[r].Size.ScaleY = 1;
                // Drops the bitmap cache that FinishBloom set, since the petals change again from
                // here on.
                roses[r].Shape.CacheMode = null;
            }
            active = petalsNow = 0;
            growFrom = 0;
        }

        public bool Rewards
        {
            // When false, Boost does nothing and a completed rose gives no sparkle burst, but
            // petals still grow.
            set { rewards = value; counter.Rewards = value; }
        }

        public void Begin(FeedbackTask task)
        {
            // Clears the vine and reward state, then idles every particle and zeroes the streak
            // record so a new task starts blank.
            Reset();
            counter.SetGauge(task.BoostEvery);
            banner.Clear();
            foreach (Particle s in sparks) { s.Start = double.NegativeInfinity; s.Shape.Opacity = 0; }
            foreach (Particle p in petals) { p.Start = double.NegativeInfinity; p.Shape.Opacity = 0; }
            foreach (Particle p in fountain) { p.Start = double.NegativeInfinity; p.Shape.Opacity = 0; }
            streak = btb = lastRecordBtb = 0;
        }

        public void Pulse(double atMs) => pulseAt = atMs;

        public void Hit(FeedbackHit hit)
        {
            // Count-in hits change nothing, not even the streak or the label.
            if (hit.CountIn)
                return;
            if (hit.Grade == Grade.SOB)
            {
                streak++;
                if (streak > btb)
                    btb = streak;
            }
            else
                streak = 0;

            int delta = hit.Grade == Grade.SOB ? SobPetals : hit.Grade == Grade.OB ? ObPetals : 0;
            label.Text = hit.Grade == Grade.SOB ? "+4 petals" : hit.Grade == Grade.OB ? "+1 petal" : "";
            label.Foreground = Kit.Frozen(hit.Grade == Grade.BB
                ? Color.FromRgb(106, 114, 124) : Color.FromRgb(138, 30, 60));
            // The label restarts for every hit that is not a count-in, including BB, which shows
            // empty text.
            labelAt = double.NaN;
            // No petals are added for a hit worth nothing, or while a full vine is waiting to turn
            // over; completeAt only goes back to idle halfway through the turn.
            if (delta == 0 || !double.IsNegativeInfinity(completeAt))
                return;

            // For example, with 8 petals shown and an SOB, growth runs from 8 to 12 over UnfoldMs.
            growFrom = roses[active].Shown;
            petalsNow = Math.Min(PetalsPerRose, petalsNow + delta);
            growAt = double.NaN;
            // Reaching the full count triggers the bloom. petalsNow is capped at PetalsPerRose, so
            // an SOB on 18 petals also completes the rose.
            if (petalsNow == PetalsPerRose)
            {
                // A bloom still running on the previous rose is finished at once, so only one rose
                // is ever blooming.
                if (bloomIndex >= 0)
                    FinishBloom();
                bloomed++; counter.Set(bloomed);
                bloomIndex = active;
                // The completed rose keeps its half-unfolded count, and the bloom animation
                // finishes opening it.
                bloomFrom = growFrom;
                bloomAt = double.NaN;
                burstPending = true;
                if (active + 1 < RosesPerVine)
                {
                    active++;
                    petalsNow = 0;
                    growFrom = 0;
                    // The new rose starts closed with no growth animation; any extra petals from
                    // the completing hit are not carried over.
                    growAt = double.NegativeInfinity;
                    roses[active].Shape.Visibility = Visibility.Visible;
                    SetPetals(roses[active], 0);
                }
                else
                    completeAt = double.NaN;
            }
        }

        public void Boost(int count)
        {
            if (!rewards)
                return;
            banner.Show(count);
            showerPending = true;
            // A fountain plays only when the best streak has beaten the last celebrated one and
            // the current streak is still at that best. For example, reaching 6 in a row triggers
            // it once, and a later boost on another run of 6 does not.
            if (btb > lastRecordBtb && streak >= btb)
            {
                lastRecordBtb = btb;
                fountainPending = true;
            }
        }

        public void Streak(int current, int boostEvery) => counter.Streak(current, boostEvery);

        public void Progress(double fraction) { }

        // SIMULATION TIME: the turn lands on the beat like everything else.
        public bool Animate(double now, bool expectBeats)
        {
            // Starts true when the caller expects beats, so frames keep coming even when nothing
            // here is moving.
            bool more = expectBeats;
            // Resolves the NaN start times to this frame's time, so every animation is timed from
            // the first frame that sees it.
            if (double.IsNaN(growAt)) growAt = now;
            if (double.IsNaN(bloomAt)) bloomAt = now;
            if (double.IsNaN(labelAt)) labelAt = now;
            if (double.IsNaN(completeAt)) completeAt = now;

            // Growth unfolds continuously, even past whole-petal steps, so a
            // rose grows petal by petal as the gauge fills.
            var rose = roses[active];
            double g = (now - growAt) / UnfoldMs;
            // Animates during the unfold window. Past the window it keeps applying while Shown is
            // not yet the target, so a frame that skipped the end still settles the rose on its
            // final count.
            if ((g >= 0 && g <= 1.0001) || (rose.Shown != petalsNow && g > 1))
            {
                SetPetals(rose, growFrom + (petalsNow - growFrom) * Kit.Smooth(g));
                more = true;
            }

            double bt = now - bloomAt;
            if (bloomIndex >= 0 && bt >= 0)
            {
                more = true;
                var blooming = roses[bloomIndex];
                // A single swell over BloomMs: sin(pi x) * (1 - x) with x = bt / 700 is 0 at both
                // ends. At 350 ms it is 0.5, so the rose scales to 1.175.
                double b = bt < BloomMs ? Math.Sin(bt / BloomMs * Math.PI) * (1 - bt / BloomMs) : 0;
                blooming.Size.ScaleX = blooming.Size.ScaleY = 1 + 0.35 * b;
                // The burst fires once, on the first frame of the bloom, from the rose's position
                // on the vine.
                if (burstPending)
                {
                    burstPending = false;
                    if (rewards)
                        Burst(blooming.At, 14, now);
                }
                // The completed rose finishes opening within UnfoldMs, well before the swell ends.
                if (bt < UnfoldMs)
                    SetPetals(blooming, bloomFrom + (PetalsPerRose - bloomFrom) * Kit.Smooth(bt / UnfoldMs));
                else if (blooming.Shown < PetalsPerRose)
                    SetPetals(blooming, PetalsPerRose);
                if (bt >= BloomMs)
                    FinishBloom();
            }

            // When the vine is full: a short pause, then the vine fades out
            // and comes back empty.
            if (!double.IsNegativeInfinity(completeAt) && double.IsNegativeInfinity(turnAt)
                && now - completeAt >= TurnDelayMs)
                turnAt = now;
            if (!double.IsNegativeInfinity(turnAt))
            {
                more = true;
                // k runs from 0 to 1 over TurnMs: the vine fades out in the first half and fades
                // back in during the second.
                double k = (now - turnAt) / TurnMs;
                if (k < 0.5)
                    vine.Opacity = 1 - k * 2;
                else
                {
                    if (bloomIndex >= 0)
                        FinishBloom();
                    // The completeAt guard clears the vine only once, on the first frame past the
                    // midpoint. Idling completeAt here lets hits grow the new first rose while the
                    // vine is still fading in.
                    if (!double.IsNegativeInfinity(completeAt))
                    {
                        vines++;
                        ClearVine();
                        completeAt = double.NegativeInfinity;
                    }
                    vine.Opacity = (k - 0.5) * 2;
                }
                if (k >= 1)
                {
                    turnAt = double.NegativeInfinity;
                    vine.Opacity = 1;
                }
            }

            double pk = Kit.Fade(now - pulseAt, PulseMs);
            // The beat pulse swells the active rose slightly, but not while that rose is blooming,
            // because the bloom owns its scale then.
            if (bloomIndex != active)
            {
                var pointed = roses[active];
                pointed.Size.ScaleX = pointed.Size.ScaleY = 1 + 0.07 * pk;
            }

            double lk = now - labelAt;
            // The label is fully opaque for 780 ms, then fades linearly over the last 520 ms of
            // LabelMs.
            labelBox.Opacity = lk < 0 || lk > LabelMs ? 0 : lk < 780 ? 1 : (LabelMs - lk) / 520;
            // The label sits above and to the right of the active rose, capped at x = 1232 so it
            // stays on the canvas, and rises 20 px over its lifetime.
            labelMove.X = Math.Min(1232, roses[active].At.X + 40);
            labelMove.Y = roses[active].At.Y - 70 - 20 * Kit.Clamp01(lk / LabelMs);
            if (labelBox.Opacity > 0)
                more = true;

            // A shower or fountain queued by Boost starts on the first frame the banner animates.
            if (banner.Animate(now))
            {
                more = true;
                if (showerPending) { showerPending = false; Shower(now); }
                if (fountainPending) { fountainPending = false; Fountain(now); }
            }

            foreach (var f in fountain)
            {
                double t = now - f.Start;
                if (t < 0 || t > FountainMs) { if (f.Shape.Opacity != 0) f.Shape.Opacity = 0; continue; }
                more = true;
                // Vy is negative, upward, in px/ms. For Vy = -1 the apex comes at about 833 ms.
                double fall = -f.Vy / Gravity;   // time to reach apex
                // Sideways speed drops to 30% after the apex, and the sway is scaled in from zero
                // during the climb so launches look straight.
                f.Move.X = f.X + f.Vx * Math.Min(t, fall) + 0.3 * f.Vx * Math.Max(0, t - fall)
                    + 12 * Math.Sin(t / UnfoldMs + f.Spin) * Kit.Clamp01(t / fall);
                // Before the apex this is a projectile with gravity 0.0012. After it the petal
                // drifts down at 0.09 px/ms from the apex height, Y - Vy² / (2 * Gravity), which
                // is 416.7 px above launch for Vy = -1, so the path stays continuous.
                f.Move.Y = t < fall ? f.Y + f.Vy * t + 0.0006 * t * t : f.Y - f.Vy * f.Vy / (2 * Gravity) + 0.09 * (t - fall);
                // Spin sets the start angle and whether the petal turns clockwise or
                // counter-clockwise.
                f.Turn.Angle = f.Spin * 60 + t * 0.4 * (f.Spin > 3 ? 1 : -1);
                f.Shape.Opacity = t < FountainMs - 780 ? 1 : (FountainMs - t) / 780;
            }
            foreach (var s in sparks)
            {
                double t = now - s.Start;
                if (t < 0 || t > SparkMs) { if (s.Shape.Opacity != 0) s.Shape.Opacity = 0; continue; }
                more = true;
                s.Move.X = s.X + s.Vx * t;
                // Sparks fly straight out from the rose with a light downward pull and fade
                // linearly over SparkMs.
                s.Move.Y = s.Y + s.Vy * t + 0.0002 * t * t;
                s.Shape.Opacity = 1 - t / SparkMs;
            }
            foreach (var p in petals)
            {
                double t = now - p.Start;
                if (t < 0 || t > ShowerMs) { if (p.Shape.Opacity != 0) p.Shape.Opacity = 0; continue; }
                more = true;
                // Shower petals fall at a steady speed with an 18 px side-to-side sway,
                // phase-shifted by Spin.
                p.Move.X = p.X + p.Vx * t + 18 * Math.Sin(t / 260 + p.Spin);
                p.Move.Y = p.Y + p.Vy * t;
                p.Turn.Angle = p.Spin * 60 + t * 0.25 * (p.Spin > 3 ? 1 : -1);
                p.Shape.Opacity = t < ShowerMs - 480 ? 1 : (ShowerMs - t) / 480;
            }
            // Also keeps frames coming while Kit.Fade reports the beat pulse is active.
            return more || pk > 0;
        }

        /// <summary>
        /// Per-rose visuals: the whole rose canvas, its swell scale, the bud, each petal with its
        /// unfold scale in slot order, its centre on the canvas, and the petal count last applied.
        /// </summary>
        private sealed class Rose
        {
            public Canvas Shape;
            public ScaleTransform Size;
            public Path Bud;
            public Path[] Petals = new Path[PetalsPerRose];
            public ScaleTransform[] Open = new ScaleTransform[PetalsPerRose];
            public Point At;
            public double Shown;
        }
        /// <summary>
        /// One pooled particle. Start is NegativeInfinity while idle; X and Y are the launch point,
        /// Vx and Vy are in px/ms, and Spin sets sway phase, start angle and turn direction.
        /// </summary>
        private sealed class Particle
        {
            public Path Shape;
            public TranslateTransform Move;
            public RotateTransform Turn;
            public double Start = double.NegativeInfinity, X, Y, Vx, Vy, Spin;
        }

        /// <summary>
        /// Snaps the blooming rose to fully open at normal size, caches it as a bitmap since it no
        /// longer changes, and marks no rose as blooming.
        /// </summary>
        private void FinishBloom()
        {
            var rose = roses[bloomIndex];
            SetPetals(rose, PetalsPerRose);
            rose.Size.ScaleX = rose.Size.ScaleY = 1;
            rose.Shape.CacheMode = new BitmapCache { RenderAtScale = 1.5 };
            bloomIndex = -1;
        }

        // Sparkles from the finished rose's petals.
        private void Burst(Point at, int count, double now)
        {
            // Only sparks whose last flight has ended are reused, so a burst may launch fewer than
            // count sparks while earlier ones are still flying.
            int used = 0;
            foreach (var s in sparks)
            {
                if (used == count)
                    break;
                if (now - s.Start < SparkMs) continue;
                // Random direction at 0.08 to 0.28 px/ms, with an extra 0.08 upward so sparks tend
                // to rise before gravity pulls them down.
                double a = random.NextDouble() * Math.PI * 2, v = 0.08 + random.NextDouble() * 0.2;
                s.Start = now; s.X = at.X; s.Y = at.Y;
                s.Vx = Math.Cos(a) * v; s.Vy = Math.Sin(a) * v - 0.08;
                ((SolidColorBrush)s.Shape.Fill).Color = random.Next(3) == 0 ? Colors.White : Kit.Gold;
                used++;
            }
        }

        // Streak record: petals fountain up from three points along the ground.
        private void Fountain(double now)
        {
            double[] launchX = { 371, 751, 1131 };
            for (int i = 0; i < fountain.Length; i++)
            {
                var f = fountain[i];
                int point = i % 3;
                // Particles are spread over three launch points by index. Each point starts 280 ms
                // after the one before, with up to 89 ms of random delay per petal.
                f.Start = now + point * 280 + random.Next(0, 90);
                // Launch starts at y = 600, just below the canvas bottom, so petals rise into
                // view.
                f.X = launchX[point] + random.Next(-20, 20); f.Y = 600;
                // Upward speed is 0.85 to 1.15 px/ms, with a small random sideways drift either
                // way.
                f.Vx = (random.NextDouble() - 0.5) * 0.5; f.Vy = -(0.85 + random.NextDouble() * 0.3);
                f.Spin = random.NextDouble() * 6;
            }
        }

        // Boost: petals fall from the top.
        private void Shower(double now)
        {
            foreach (var p in petals)
            {
                // Start times are spread over half a second so the petals don't fall as one sheet.
                p.Start = now + random.Next(0, 500);
                // Petals start 30 to 110 px above the top edge, across x = 300 to 1382, and fall
                // at 0.2 to 0.32 px/ms.
                p.X = 300 + random.NextDouble() * 1082; p.Y = -30 - random.NextDouble() * 80;
                p.Vx = (random.NextDouble() - 0.5) * 0.05; p.Vy = 0.2 + random.NextDouble() * 0.12;
                p.Spin = random.NextDouble() * 6;
            }
        }
    }
}
