/*
 * Draws an animated night sky for the feedback host and turns heard tones and boosts into stars,
 * curtain flares and shooting stars. The module hands out a fresh AuroraScene, whose constructor
 * builds the fixed sky, curtains, meteor pool, hills and lake once. The host then calls Begin,
 * Hit, Boost and Streak, and calls Animate every frame. Hit and Boost only update counters and set
 * pending flags, and the next Animate call consumes them, so every visual change happens on the
 * frame path. The constellation arrays are rebuilt by NewConstellation when a finished chart
 * receives one more tone.
 */
using System;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Dorlerio.Feedback;

namespace Dorlerio.Feedback.Aurora
{
    /// <summary>
    /// Aurora Sky — a night sky with aurora curtains above hills and a lake.
    /// Every heard tone lights the next star of a constellation, and the
    /// finished chart swells briefly. Boost: the curtains flare and one shooting
    /// star falls; a new best streak runs a grand aurora with a shower of them.
    /// </summary>
    public sealed class AuroraModule : IFeedbackModule
    {
        public string Id { get { return "aurora"; } }
        public string Name { get { return "Aurora Sky"; } }
        public int Order { get { return 62; } }
        public int ApiVersion { get { return FeedbackApi.Version; } }

        /// <summary>
        /// Each call returns a new scene with its own state; only the static brushes and tables are
        /// shared between scenes.
        /// </summary>
        public IFeedbackScene CreateScene()
        {
            return new AuroraScene();
        }
    }

    internal sealed class AuroraScene : Canvas, IFeedbackScene
    {
        // ---- layout in the scene's own units ----
        const double W = 1422, H = 590;
        /// <summary>
        /// Top edge of the water rectangle; the reflection streaks are placed just below it.
        /// </summary>
        const double Lake = 470;                       // top of the lake
        /// <summary>
        /// All durations are in milliseconds and are compared against the same now value that
        /// Animate receives.
        /// </summary>
        const double FlareMs = 2400;                   // one boost: a moment of flare
        const double GrandMs = 4200;                   // the record boost
        const double ShootMs = 1100;                   // a shooting star
        const double LightMs = 650;                    // a new point of the chart
        const double StarSize = 44;
        /// <summary>
        /// Size of the shooting-star pool; a record boost asks for 14 of them, which leaves a few
        /// free slots for single-star boosts that overlap it.
        /// </summary>
        const int Meteors = 18;

        /// <summary>
        /// Path strings are built with string.Format, so the invariant culture keeps '.' as the
        /// decimal separator that Geometry.Parse expects.
        /// </summary>
        static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

        // star-chart shapes (normalised 0..1) and where on the sky they stand
        static readonly Point[][] Shapes =
        {
            new[] { new Point(0,0.55), new Point(.18,.30), new Point(.38,.45),
                    new Point(.55,.12), new Point(.75,.30), new Point(.85,.70),
                    new Point(.62,.90), new Point(.40,.75) },
            new[] { new Point(0,.20), new Point(.20,.25), new Point(.40,.15),
                    new Point(.60,.30), new Point(.62,.62), new Point(.85,.75),
                    new Point(1,.50), new Point(.80,.30) },
            new[] { new Point(.5,0), new Point(.42,.3), new Point(.15,.4),
                    new Point(.38,.55), new Point(.3,.9), new Point(.55,.68),
                    new Point(.8,.9), new Point(.7,.55), new Point(.92,.38), new Point(.60,.30) },
        };
        /// <summary>
        /// There are four places and three shapes, each indexed by its own wrapping counter, so the
        /// same shape-and-place pairing comes back only every 12 charts.
        /// </summary>
        static readonly Rect[] Places =
        {
            new Rect(470, 60, 420, 170),
            new Rect(760, 90, 380, 160),
            new Rect(520, 50, 300, 200),
            new Rect(900, 60, 300, 180),
        };

        /// <summary>
        /// Static and frozen, so every star and meteor head in every scene shares this one brush.
        /// </summary>
        static readonly Brush StarGlow = Glow();

        /// <summary>
        /// Both indices only grow and are used modulo their table length.
        /// </summary>
        int shapeIndex, placeIndex;
        /// <summary>
        /// lit is how many stars of the current chart are on, sobCount is the running total, streak
        /// is the current SOB run, btb is the best run, and lastRecordBtb is the best run already
        /// celebrated with a grand aurora.
        /// </summary>
        int lit, sobCount, streak, btb, lastRecordBtb;

        /// <summary>
        /// Accumulates clamped frame deltas so that drift and twinkle resume smoothly after a stall
        /// instead of jumping.
        /// </summary>
        double time;
        bool boostPending, sobPending;

        // the aurora curtains
        readonly Canvas[] bands = new Canvas[4];
        readonly TranslateTransform[] bandMove = new TranslateTransform[4];
        readonly ScaleTransform[] bandStretch = new ScaleTransform[4];

        // the chart
        readonly Canvas constellation = new Canvas();
        readonly ScaleTransform glowScale = new ScaleTransform(1, 1);
        /// <summary>
        /// These three arrays run in parallel per chart point; lines[0] stays null because line i
        /// joins point i-1 to point i.
        /// </summary>
        Ellipse[] stars = new Ellipse[0];
        Line[] lines = new Line[0];
        double[] litAt = new double[0];

        // shooting stars — a pool, so a boost never cuts another short
        readonly Canvas[] meteors = new Canvas[Meteors];
        readonly TranslateTransform[] meteorMove = new TranslateTransform[Meteors];
        /// <summary>
        /// Start time of each meteor; NegativeInfinity marks an idle slot, and a value in the
        /// future marks a staggered star that has not started yet.
        /// </summary>
        readonly double[] meteorAt = new double[Meteors];
        readonly double[] meteorX = new double[Meteors];
        readonly double[] meteorY = new double[Meteors];
        readonly double[] meteorLength = new double[Meteors];
        readonly Canvas reflection = new Canvas { Opacity = .35 };

        readonly RewardCounter counter = new RewardCounter("✦");
        readonly BoostBanner banner = new BoostBanner(44);
        /// <summary>
        /// The fixed seed makes the backdrop dots, reflections and meteor paths follow the same
        /// sequence each time a scene is built.
        /// </summary>
        readonly Random random = new Random(21);
        /// <summary>
        /// NaN means no frame has run yet; the NegativeInfinity start times make each elapsed time
        /// infinite, so every effect stays off until it is triggered.
        /// </summary>
        double lastNow = double.NaN, flareAt = double.NegativeInfinity, grandAt = double.NegativeInfinity, doneAt = double.NegativeInfinity;
        bool rewards = true;

        public AuroraScene()
        {
            // Clipping is needed because the curtain paths reach from x=-200 to W+300 and meteors
            // fly past the edges.
            Width = W; Height = H; ClipToBounds = true;

            // the night
            var sky = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            sky.GradientStops.Add(new GradientStop(Color.FromRgb(0x04, 0x0A, 0x1E), 0));
            sky.GradientStops.Add(new GradientStop(Color.FromRgb(0x0B, 0x1F, 0x3E), 0.6));
            sky.GradientStops.Add(new GradientStop(Color.FromRgb(0x14, 0x33, 0x52), 1));
            sky.Freeze(); Background = sky;

            // The 140 fixed dots are cached as one bitmap, so later frames do not redraw them one
            // by one.
            var backdrop = new Canvas { CacheMode = new BitmapCache(), IsHitTestVisible = false };
            for (int i = 0; i < 140; i++)
            {
                double d = .6 + random.NextDouble() * 1.6;
                Put(backdrop, new Ellipse
                {
                    Width = d * 2, Height = d * 2,
                    Fill = Kit.Frozen(Color.FromArgb((byte)random.Next(50, 170), 255, 255, 255)),
                }, random.NextDouble() * W, random.NextDouble() * 390);
            }
            Children.Add(backdrop);

            var curtainColors = new[]
            {
                Color.FromRgb(0x4C, 0xF2, 0xA8), Color.FromRgb(0x5C, 0xD6, 0xFF),
                Color.FromRgb(0xB0, 0x8C, 0xFF), Color.FromRgb(0xFF, 0x7E, 0xC8),
            };
            for (int i = 0; i < 4; i++)
            {
                // Example for band 0: y=100, the path starts at (-200,260) and its quadratic bumps
                // run from x=-200 to 1750 in 13 steps of 150, with control points at y=60 (at
                // y=120 for odd bands).
                double y = 100 + i * 45;
                var d = new StringBuilder(string.Format(Ci, "M-200,{0}", y + 160));
                for (double x = -200; x <= W + 300; x += 150)
                    d.Append(string.Format(Ci, " Q{0},{1} {2},{3}", x + 75, y - 40 + (i % 2) * 60, x + 150, y + 20));
                d.Append(string.Format(Ci, " L{0},{1} L-200,{1} Z", W + 300, y + 230));
                var c = curtainColors[i];
                var fill = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
                fill.GradientStops.Add(new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 0));
                // Alpha is zero at the top and bottom and peaks at 35% of the height, so each
                // curtain fades in both directions.
                fill.GradientStops.Add(new GradientStop(Color.FromArgb(144, c.R, c.G, c.B), .35));
                fill.GradientStops.Add(new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 1));
                fill.Freeze();
                bandMove[i] = new TranslateTransform();
                // Stretching is centred at mid-width on the path's starting height y+160, so a
                // grand aurora grows the curtain up and down from there.
                bandStretch[i] = new ScaleTransform(1, 1, W / 2, y + 160);
                bands[i] = new Canvas
                {
                    RenderTransform = new TransformGroup { Children = { bandStretch[i], bandMove[i] } },
                    CacheMode = new BitmapCache(),
                    Opacity = i == 3 ? 0 : .55,
                    IsHitTestVisible = false,
                };
                bands[i].Children.Add(new Path
                {
                    Data = Geometry.Parse(d.ToString()),
                    Fill = fill,
                    Effect = new BlurEffect { Radius = 26 },
                });
                Children.Add(bands[i]);
            }

            constellation.RenderTransform = glowScale;
            Children.Add(constellation);

            // shooting stars, pre-drawn with their tail trailing the head
            for (int i = 0; i < Meteors; i++)
            {
                meteorMove[i] = new TranslateTransform();
                meteors[i] = new Canvas
                {
                    RenderTransform = new TransformGroup
                    {
                        Children = { new RotateTransform(24), meteorMove[i] },
                    },
                    Opacity = 0, IsHitTestVisible = false,
                };
                // The horizontal gradient runs from transparent at the tail end to white at the
                // head.
                Put(meteors[i], new Rectangle
                {
                    Width = 200, Height = 3, RadiusX = 1.5, RadiusY = 1.5,
                    Fill = new LinearGradientBrush(Color.FromArgb(0, 255, 255, 255),
                        Colors.White, 0),
                }, -200, -1.5);
                Put(meteors[i], new Ellipse { Width = 14, Height = 14, Fill = StarGlow }, -7, -7);
                meteorAt[i] = double.NegativeInfinity;
                Children.Add(meteors[i]);
            }

            // the hills and the lake below them
            Put(this, new Path
            {
                Data = Geometry.Parse("M0,430 L160,330 L260,390 L420,280 L560,380 L700,300 L860,400 L1000,320 L1160,410 L1300,340 L1422,400 L1422,475 L0,475 Z"),
                Fill = Kit.Frozen(Color.FromRgb(0x0A, 0x16, 0x2A)),
            }, 0, 0);
            var water = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            water.GradientStops.Add(new GradientStop(Color.FromRgb(0x10, 0x2C, 0x48), 0));
            water.GradientStops.Add(new GradientStop(Color.FromRgb(0x06, 0x12, 0x22), 1));
            water.Freeze();
            Put(this, new Rectangle { Width = W, Height = 120, Fill = water }, 0, Lake);
            // The streaks are spread over x 0..1349 and y 480..579, inside the water.
            for (int i = 0; i < 22; i++)
            {
                Put(reflection, new Rectangle
                {
                    Width = 60 + random.Next(140), Height = 2,
                    Fill = Kit.Frozen(Color.FromArgb(112, 124, 232, 196)),
                }, random.Next(0, 1350), 480 + random.Next(0, 100));
            }
            Children.Add(reflection);

            Put(this, counter, W - 220, 18);
            Put(this, banner, 411, 26);
            // Builds the first chart so that Animate has arrays to walk before Begin is called.
            NewConstellation();
        }

        public FrameworkElement View { get { return this; } }

        static void Put(Canvas c, UIElement e, double x, double y)
        {
            Canvas.SetLeft(e, x); Canvas.SetTop(e, y); c.Children.Add(e);
        }

        static Brush Glow()
        {
            var g = new RadialGradientBrush();
            g.GradientStops.Add(new GradientStop(Colors.White, 0));
            g.GradientStops.Add(new GradientStop(Color.FromArgb(240, 255, 255, 255), .12));
            g.GradientStops.Add(new GradientStop(Color.FromArgb(144, 207, 230, 255), .3));
            g.GradientStops.Add(new GradientStop(Color.FromArgb(48, 168, 208, 255), .6));
            g.GradientStops.Add(new GradientStop(Color.FromArgb(0, 168, 208, 255), 1));
            g.Freeze(); return g;
        }

        /// <summary>
        /// Clears the old chart, takes the next shape and place, and maps each normalised point
        /// into the place rectangle. Example: point (.55,.12) in place (470,60,420,170) lands at
        /// (700.95,80.4). Lines are added before stars so that the stars draw over them, and every
        /// star starts unlit.
        /// </summary>
        void NewConstellation()
        {
            constellation.Children.Clear();
            var shape = Shapes[shapeIndex++ % Shapes.Length];
            var place = Places[placeIndex++ % Places.Length];
            stars = new Ellipse[shape.Length];
            lines = new Line[shape.Length];
            litAt = new double[shape.Length];

            var points = new Point[shape.Length];
            for (int i = 0; i < shape.Length; i++)
                points[i] = new Point(place.X + shape[i].X * place.Width,
                                      place.Y + shape[i].Y * place.Height);

            for (int i = 1; i < points.Length; i++)
            {
                lines[i] = new Line
                {
                    X1 = points[i - 1].X, Y1 = points[i - 1].Y,
                    X2 = points[i].X, Y2 = points[i].Y,
                    Stroke = Kit.Frozen(Color.FromArgb(144, 207, 230, 255)), StrokeThickness = 1.6,
                    Opacity = 0,
                };
                constellation.Children.Add(lines[i]);
            }
            for (int i = 0; i < points.Length; i++)
            {
                stars[i] = new Ellipse
                {
                    Width = StarSize, Height = StarSize, Fill = StarGlow, Opacity = .35,
                    RenderTransform = new ScaleTransform(.4, .4, StarSize / 2, StarSize / 2),
                };
                litAt[i] = double.NegativeInfinity;
                // Shifted by half the star size so that the ellipse is centred on its point.
                Put(constellation, stars[i], points[i].X - StarSize / 2, points[i].Y - StarSize / 2);
            }
            // Centring the swell on the place rectangle makes a finished chart grow in place
            // instead of drifting.
            glowScale.CenterX = place.X + place.Width / 2;
            glowScale.CenterY = place.Y + place.Height / 2;
            lit = 0;
        }

        /// <summary>
        /// Walks the pool in order and takes only slots whose last flight, plus this call's spread,
        /// cannot still be running. A single star starts at once, while larger counts are staggered
        /// randomly within spreadMs. If too few slots are free, fewer stars are launched than
        /// asked.
        /// </summary>
        void Launch(int count, double now, double spreadMs)
        {
            for (int launched = 0, i = 0; i < Meteors && launched < count; i++)
            {
                // For a slot still waiting on a staggered start, meteorAt lies in the future, so
                // the difference is negative and the slot is skipped.
                if (now - meteorAt[i] < ShootMs + spreadMs) continue;
                meteorAt[i] = now + (count == 1 ? 0 : random.NextDouble() * spreadMs);
                meteorX[i] = 80 + random.NextDouble() * 922;
                meteorY[i] = -20 + random.NextDouble() * 180;
                meteorLength[i] = 500 + random.NextDouble() * 400;
                launched++;
            }
        }

        public bool Rewards
        {
            set { rewards = value; counter.Rewards = value; }
        }

        /// <summary>
        /// Resets the counters, the chart order, the effect start times, the meteors and the banner
        /// for a new task; time and lastNow carry on.
        /// </summary>
        public void Begin(FeedbackTask task)
        {
            counter.Set(0);
            counter.SetGauge(task.BoostEvery);
            sobCount = streak = btb = lastRecordBtb = 0;
            shapeIndex = placeIndex = 0;
            flareAt = grandAt = doneAt = double.NegativeInfinity;
            for (int i = 0; i < Meteors; i++)
            {
                meteorAt[i] = double.NegativeInfinity; meteors[i].Opacity = 0;
            }
            boostPending = sobPending = false;
            banner.Clear();
            NewConstellation();
        }

        public void Pulse(double atMs) { }

        public void Hit(FeedbackHit hit)
        {
            // Count-in hits are ignored completely and leave the streak untouched.
            if (hit.CountIn) return;
            if (hit.Grade == Grade.SOB)
            {
                // Only SOB hits count and extend the streak. Any other grade resets the streak
                // but keeps the total.
                sobCount++; streak++;
                if (streak > btb) btb = streak;
                sobPending = true;
            }
            else streak = 0;
        }

        public void Boost(int count)
        {
            // The flag is set even with rewards off; Animate then clears it without any effect.
            boostPending = true;
            if (rewards) banner.Show(count);
        }

        public void Streak(int current, int boostEvery) { counter.Streak(current, boostEvery); }
        public void Progress(double fraction) { }

        public bool Animate(double now, bool expectBeats)
        {
            // The frame delta is clamped to 0..100 ms: a 250 ms gap adds only 100, and a backwards
            // clock adds 0.
            double dt = double.IsNaN(lastNow) ? 0 : Math.Min(100, Math.Max(0, now - lastNow));
            lastNow = now; time += dt;

            // a heard tone lights its point of the sky
            if (sobPending)
            {
                sobPending = false;
                counter.Set(sobCount);
                // A new chart is built only when a tone arrives after completion, so a finished
                // chart stays on screen and swells until then.
                if (lit >= stars.Length) NewConstellation();
                litAt[lit] = now;
                lit++;
                // Marks completion so that the whole chart swells once.
                if (lit == stars.Length) doneAt = now;
            }

            if (boostPending)
            {
                boostPending = false;
                if (rewards)
                {
                    // A grand aurora needs a best run that has not been celebrated yet and a run
                    // that is still at that best. Example: btb 8, lastRecordBtb 5 and streak 8
                    // give a grand aurora; the next boost at streak 8 only flares, because
                    // lastRecordBtb is now 8.
                    if (btb > lastRecordBtb && streak >= btb)
                    {
                        lastRecordBtb = btb; grandAt = now;
                        Launch(14, now, 2200);
                    }
                    else
                    {
                        flareAt = now; Launch(1, now, 0);
                    }
                }
            }

            for (int i = 0; i < stars.Length; i++)
            {
                // Unlit stars get age -1 so that they take the dim branch.
                double a = double.IsNegativeInfinity(litAt[i]) ? -1 : now - litAt[i];
                var scale = (ScaleTransform)stars[i].RenderTransform;
                if (a < 0) { stars[i].Opacity = .35; scale.ScaleX = scale.ScaleY = .4; if (i > 0) lines[i].Opacity = 0; }
                else
                {
                    double e = Kit.Fade(a, 1300);
                    double twinkle = .06 * Math.Sin(time / 300 + i * 1.7);
                    // The scale is 1 + 1.1 times the Kit.Fade value for the star's age over 1300
                    // ms, plus a per-star twinkle within ±0.06 whose phase is offset by index.
                    scale.ScaleX = scale.ScaleY = 1 + 1.1 * e + twinkle;
                    stars[i].Opacity = 1;
                    // The line to the previous star is fully drawn at half of LightMs, for example
                    // at 325 ms.
                    if (i > 0) lines[i].Opacity = Math.Min(1, a / LightMs * 2);
                }
            }
            // Before any completion doneAt is NegativeInfinity, so the elapsed time passed in is
            // infinite.
            double g = Kit.Fade(now - doneAt, 900);
            glowScale.ScaleX = glowScale.ScaleY = 1 + .06 * g;

            // boost: the curtain ripples once, the record runs a grand aurora
            double fa = (now - flareAt) / FlareMs;
            // A single sine hump over the effect's duration: at fa=.5 (1200 ms in) the flare is 1,
            // and it is 0 at both ends and outside them.
            double flare = fa >= 0 && fa <= 1 ? Math.Sin(fa * Math.PI) : 0;
            double ga = (now - grandAt) / GrandMs;
            double grand = ga >= 0 && ga <= 1 ? Math.Sin(ga * Math.PI) : 0;
            double flash = Math.Max(flare, grand);
            for (int i = 0; i < 4; i++)
            {
                // the curtains drift as a whole, and lean on every boost
                bandMove[i].X = Math.Sin(time / (2600 - i * 450) + i) * 60 - (i == 1 ? 40 : 0)
                    + flash * Math.Sin(time / (180 - 60 * grand) + i) * (30 + 40 * grand);
                // Example: at the peak of a grand aurora the bands stand 1.5 times taller; a plain
                // flare alone gives 1.15.
                bandStretch[i].ScaleY = 1 + .5 * grand + .15 * flare;
                bands[i].Opacity = i == 3 ? grand : .55 + .45 * flash;
            }
            reflection.Opacity = .3 + .5 * flash;

            // the meteors fly at an even pace and fade out at the end
            for (int i = 0; i < Meteors; i++)
            {
                // t is the flight progress from 0 to 1; a staggered start in the future gives t<0
                // and keeps the meteor hidden.
                double t = (now - meteorAt[i]) / ShootMs;
                if (t < 0 || t > 1)
                {
                    if (meteors[i].Opacity != 0) meteors[i].Opacity = 0;
                    continue;
                }
                // Full opacity for the first 75% of the flight, then a linear fade: t=.875 gives
                // .5.
                meteors[i].Opacity = t < .75 ? 1 : (1 - t) / .25;
                // The step ratio 0.9 to 0.40 points about 24° below horizontal, matching the
                // rotation, so the tail trails behind the head.
                meteorMove[i].X = meteorX[i] + meteorLength[i] * .9 * t;
                meteorMove[i].Y = meteorY[i] + meteorLength[i] * .40 * t;
            }

            banner.Animate(now);
            // Always asks for another frame, since the curtains and twinkle move continuously.
            return true;
        }
    }
}
