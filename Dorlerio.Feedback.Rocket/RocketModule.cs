/*
 * Draws a timing-feedback scene in WPF. A rocket climbs through space and slides sideways by each
 * hit's timing error, inside a corridor whose width comes from the SOB window. RocketModule only
 * reports identity and ordering and builds a fresh RocketScene on each CreateScene call. Hit,
 * Boost and Progress only record state and set flags. Animate runs once per frame on a millisecond
 * clock: it applies those flags, eases position and speed, and drives the stars, planets, sparks,
 * warp effects and timing pill. Begin resets the counters, speed, effects and lane that a run
 * changes.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Dorlerio.Feedback;

namespace Dorlerio.Feedback.Rocket
{
    /// <summary>Space scene: a small rocket rides a corridor sized by the SOB window and drifts
    /// off centre by each hit's timing error. SOB hits speed it up and other grades slow it.
    /// A Boost surges it, and a Boost on a new best streak warps it. Planets pass as the run
    /// progresses.
    /// </summary>
    public sealed class RocketModule : IFeedbackModule
    {
        public string Id { get { return "rocket"; } }
        public string Name { get { return "Space Rocket"; } }
        public int Order { get { return 61; } }
        public int ApiVersion { get { return FeedbackApi.Version; } }
        /// <summary>
        /// Every scene seeds its Random with 9, so all scenes get the same star field and streak
        /// layout.
        /// </summary>
        public IFeedbackScene CreateScene() { return new RocketScene(); }
    }

    /// <summary>
    /// The scene is the canvas it draws on, and View returns it. The constructor adds children in
    /// order, which sets the drawing order from sky and stars at the back to banner at the front.
    /// </summary>
    internal sealed class RocketScene : Canvas, IFeedbackScene
    {
        private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

        /// <summary>
        /// Scene size in device-independent pixels. Center is W / 2, so a zero error puts the
        /// rocket mid-screen.
        /// </summary>
        private const double W = 1422, H = 590;
        /// <summary>
        /// Reach is the largest sideways offset in px, and Range is the error in ms that reaches
        /// it. RocketY is the rocket's pivot height, also used to place the sparks, warp ring and
        /// pill.
        /// </summary>
        private const double Center = 711, RocketY = 300, Reach = 380, Range = 300;
        /// <summary>
        /// Lifetimes in ms of the surge swell, the warp, the timing pill and each spark.
        /// </summary>
        private const double SurgeMs = 1100, WarpMs = 2600, PillMs = 1400, SparkMs = 800;
        private const int Stages = 4;
        /// <summary>
        /// Progress splits into Stages equal parts, each with one planet and one nebula. PassMs is
        /// how long a stage change takes to cross-fade and move the planets.
        /// </summary>
        private const double PassMs = 2400;

        public FrameworkElement View { get { return this; } }

        /// <summary>
        /// Setting this also gates the counter. When false, Boost shows no banner and Animate plays
        /// no surge or warp, though the pending boost flag is still consumed.
        /// </summary>
        public bool Rewards { set { rewards = value; counter.Rewards = value; } }

        /// <summary>
        /// Resets what a run changes, but not phase, lastNow or the star and moon scroll, so motion
        /// carries on across runs. Sparks are hidden at once rather than left to finish.
        /// </summary>
        public void Begin(FeedbackTask task)
        {
            SetLane(task.SobMs);
            counter.Set(0);
            counter.SetGauge(task.BoostEvery);
            // btb holds the run's best streak, and lastRecordBtb the best streak already rewarded
            // with a warp. Both start at 0, so the first boost with a non-zero streak warps.
            sobCount = streak = btb = lastRecordBtb = 0;
            rocketX = targetX = Center;
            speed = targetSpeed = 1;
            // Negative infinity makes now minus start infinite, so every timed effect reads as
            // long finished until it is triggered.
            surgeAt = warpAt = pillAt = double.NegativeInfinity;
            boostPending = hitPending = false;
            lastHit = null;
            stage = 0; previousStage = -1; stageAt = double.NegativeInfinity;
            progress = 0;
            for (int i = 0; i < sparks.Length; i++)
            {
                sparkStart[i] = double.NegativeInfinity;
                sparks[i].Opacity = 0;
            }
            banner.Clear();
        }

        public void Pulse(double atMs) { }

        /// <summary>
        /// Rocket, pill and counter visuals change later in Animate. Score state (count, streak,
        /// best, target speed) changes here, so every hit counts even when several land within one
        /// frame.
        /// </summary>
        public void Hit(FeedbackHit hit)
        {
            lastHit = hit;
            hitPending = true;
            if (hit.CountIn) return;                 // count-in beats steer the rocket but don't score

            if (hit.Grade == Grade.SOB)
            {
                sobCount++; streak++;
                // btb tracks the longest SOB streak this run. Animate compares it with streak to
                // choose between warp and surge.
                if (streak > btb) btb = streak;
                // Speed stays within 0.6..3.4. An SOB hit adds 0.18, a BB hit takes 0.45 and any
                // other grade takes 0.15.
                targetSpeed = Math.Min(3.4, targetSpeed + 0.18);
            }
            else
            {
                streak = 0;
                // Any non-SOB grade breaks the streak. Example: from 1.0, a BB gives 0.55, which
                // clamps to 0.6, and an OB gives 0.85.
                targetSpeed = Math.Max(0.6, targetSpeed - (hit.Grade == Grade.BB ? 0.45 : 0.15));
            }
        }

        /// <summary>
        /// The banner shows at once, while the spark burst and surge or warp wait for the next
        /// Animate. Several boosts within one frame play one effect.
        /// </summary>
        public void Boost(int count)
        {
            boostPending = true;
            if (rewards) banner.Show(count);
        }

        public void Streak(int current, int boostEvery) { counter.Streak(current, boostEvery); }
        /// <summary>
        /// AnimateScenery turns this clamped fraction into a stage and a planet scale.
        /// </summary>
        public void Progress(double fraction) { progress = Kit.Clamp01(fraction); }

        /// <summary>
        /// Returns true on every frame. dt is the ms since the previous call. It is 0 on the first
        /// call and clamped to 0..100, so a stall or a clock stepping back can't make the rocket or
        /// scenery jump.
        /// </summary>
        public bool Animate(double now, bool expectBeats)
        {
            double dt = double.IsNaN(lastNow) ? 0 : Math.Min(100, Math.Max(0, now - lastNow));
            lastNow = now;

            // Hit only records the latest hit, and the visual update happens here once per frame.
            // If several hits arrive between frames, only the last one moves the rocket and sets
            // the pill, while the counter still shows every SOB hit.
            if (hitPending && lastHit != null)
            {
                hitPending = false;
                // The lane is refreshed from each hit, so a changed SOB window resizes the
                // corridor.
                SetLane(lastHit.SobMs);
                targetX = PositionFor(lastHit.ErrorMs);
                pillText.Text = Kit.Ms(lastHit.ErrorMs) + " ms";
                // White for SOB, yellow for OB and pink-red for every other grade.
                pillText.Foreground = Kit.Frozen(lastHit.Grade == Grade.SOB ? Colors.White
                    : lastHit.Grade == Grade.OB ? Color.FromRgb(255, 224, 122) : Color.FromRgb(255, 160, 154));
                pillAt = now;
                // sobCount was already raised by Hit for each scored hit, including ones this
                // frame skipped visually.
                counter.Set(sobCount);
            }

            if (boostPending)
            {
                boostPending = false;
                if (rewards)
                {
                    // Warps only when the current streak equals the run's best and that best beats
                    // the last warped one. Example: with 8 warped earlier, a boost at streak 10
                    // (btb 10) warps and records 10. A boost after the streak broke and rebuilt to
                    // 5 gets a surge.
                    if (btb > lastRecordBtb && streak >= btb)
                    {
                        lastRecordBtb = btb;
                        warpAt = now;
                        // Sparks start 70 px below the pivot, near the flame. A warp gets twice as
                        // many as a surge.
                        Burst(rocketX, RocketY + 70, 24, now);
                    }
                    else
                    {
                        surgeAt = now;
                        Burst(rocketX, RocketY + 70, 12, now);
                    }
                }
            }

            // Ease toward the last hit's position and the target speed.
            double gap = targetX - rocketX;
            // Position closes dt/240 of the remaining gap per frame. At 16 ms that is about 6.7%,
            // so a move is nearly settled within a second. Speed follows more slowly at dt/700.
            rocketX += gap * Math.Min(1, dt / 240.0);
            speed += (targetSpeed - speed) * Math.Min(1, dt / 700.0);

            // phase advances 1.6 full cycles per second and drives the bob and the flame flicker.
            phase += (dt / 1000.0) * Math.PI * 2 * 1.6;
            double surge = (now - surgeAt) / SurgeMs;
            // Each effect is a sine hump: 0 at its start, 1 halfway and 0 at its end. It stays 0
            // outside its window, including before it ever fires.
            double surgeE = surge >= 0 && surge <= 1 ? Math.Sin(surge * Math.PI) : 0;
            double warp = (now - warpAt) / WarpMs;
            double warpE = warp >= 0 && warp <= 1 ? Math.Sin(warp * Math.PI) : 0;

            // During a warp the rocket shakes up to 4 px sideways, on top of a ±3 px vertical bob.
            rocketMove.X = rocketX + warpE * Math.Sin(now / 24) * 4;
            rocketMove.Y = Math.Sin(phase) * 3;
            // Tilt leans into the remaining gap, and a gap of 225 px or more hits the 18 degree
            // cap.
            rocketTilt.Angle = Math.Max(-18, Math.Min(18, gap * 0.08));
            // At speed 1 with no effect running, the flame is about 0.88 tall, flickering by
            // ±0.08. A warp peak adds 2.4.
            flameScale.ScaleY = 0.7 + 0.18 * speed + 1.0 * surgeE + 2.4 * warpE + 0.08 * Math.Sin(phase * 3);
            flameScale.ScaleX = 0.9 + 0.1 * Math.Sin(phase * 2.3) + 0.35 * surgeE + 0.8 * warpE;

            // The white flash fades from 0.75 to 0 over the first quarter of the warp, 650 ms.
            flash.Opacity = warp >= 0 && warp < 0.25 ? 0.75 * (1 - warp / 0.25) : 0;
            warpRing.Opacity = warp >= 0 && warp <= 0.6 ? 1 - warp / 0.6 : 0;
            // Ring scale keeps growing to the end of the warp, but its opacity is already 0 past
            // 60% (1560 ms).
            warpRingScale.ScaleX = warpRingScale.ScaleY = 0.3 + 9.0 * Math.Max(0, Math.Min(1, warp));

            // drift multiplies all scroll speeds. At peak it is 5 times speed in a surge and 17
            // times in a warp. The streak lines show fully in a warp and reach at most 0.35 in a
            // surge.
            double drift = speed * (1 + 4 * surgeE + 16 * warpE);
            streaks.Opacity = Math.Max(warpE, 0.35 * surgeE);
            AnimateScenery(now, dt, drift);
            // starSpeed is px per ms at drift 1, so the far layer moves 30 px per second. The
            // modulo by H matches the copy drawn one H apart, so the wrap is invisible.
            for (int i = 0; i < 2; i++)
                starMove[i].Y = (starMove[i].Y + dt * starSpeed[i] * drift) % H;
            // The moon starts 160 px above the top and wraps after 990 px, when its top is at 830,
            // below the 590 px scene.
            moonMove.Y = (moonMove.Y + dt * 0.02 * drift) % 990;

            for (int i = 0; i < sparks.Length; i++)
            {
                double age = now - sparkStart[i];
                // Dead sparks are hidden, and Opacity is written only when it isn't already 0.
                if (age < 0 || age > SparkMs)
                {
                    if (sparks[i].Opacity != 0) sparks[i].Opacity = 0;
                    continue;
                }
                TranslateTransform t = (TranslateTransform)sparks[i].RenderTransform;
                // Velocity is in px per ms, so position is linear in age while opacity falls to 0
                // at SparkMs.
                t.X = sparkX[i] + sparkVx[i] * age;
                t.Y = sparkY[i] + sparkVy[i] * age;
                sparks[i].Opacity = 1 - age / SparkMs;
            }

            double q = (now - pillAt) / PillMs;
            // The pill stays fully shown for the first 70% (980 ms), then fades linearly to 0 over
            // the last 420 ms.
            pill.Opacity = q >= 0 && q <= 1 ? (q < 0.7 ? 1 : (1 - q) / 0.3) : 0;
            ((TranslateTransform)pill.RenderTransform).X = rocketX - 40;
            ((TranslateTransform)pill.RenderTransform).Y = 0;

            banner.Animate(now);
            return true;
        }

        // Lane: |error| 0 is the centre, ±sobMs is the corridor edge.
        private void SetLane(int sobMs)
        {
            // Uses the same 0.7 power curve as PositionFor, so an error of exactly ±sobMs lands on
            // a guide line. Example: sobMs 15 gives 0.05^0.7 ≈ 0.123, laneHalf ≈ 47 px and a 93 px
            // corridor. Windows of 300 ms or more span the full ±380 px. Math.Min with the double
            // Range widens sobMs, so the division isn't integer.
            laneHalf = Math.Pow(Math.Min(sobMs, Range) / Range, 0.7) * Reach;
            corridor.Width = laneHalf * 2;
            Canvas.SetLeft(corridor, Center - laneHalf);
            Canvas.SetLeft(guides[0], Center - laneHalf);
            Canvas.SetLeft(guides[1], Center + laneHalf);
        }

        /// <summary>
        /// Depends only on the error, not on the lane. A wider SOB window widens the corridor,
        /// while a given error keeps the same spot.
        /// </summary>
        private static double PositionFor(double errorMs)
        {
            double f = Math.Min(Math.Abs(errorMs), Range) / Range;
            // Positive (early) errors move left of Center and negative ones move right. For
            // example, +60 ms gives f = 0.2, 0.2^0.7 ≈ 0.324 and about 123 px, so x ≈ 588. Errors
            // beyond ±300 ms clamp to x = 331 or 1091, and an error of 0 stays at Center.
            return Center - Math.Sign(errorMs) * Math.Pow(f, 0.7) * Reach;
        }

        /// <summary>
        /// Reuses spark slots whose last start is at least SparkMs ago, scanning in index order,
        /// and fires fewer than count if fewer are free. Angles are π/2 ± 1.1 rad, which points
        /// down the screen since y grows downward. Speeds run from 0.15 to 0.40 px per ms, so a
        /// spark travels 120 to 320 px in its 800 ms life.
        /// </summary>
        private void Burst(double x, double y, int count, double now)
        {
            for (int emitted = 0, i = 0; i < sparks.Length && emitted < count; i++)
            {
                if (now - sparkStart[i] < SparkMs) continue;
                double angle = Math.PI / 2 + (random.NextDouble() - 0.5) * 2.2;
                double v = 0.15 + random.NextDouble() * 0.25;
                sparkStart[i] = now; sparkX[i] = x; sparkY[i] = y;
                sparkVx[i] = Math.Cos(angle) * v; sparkVy[i] = Math.Sin(angle) * v;
                emitted++;
            }
        }

        // ───────────────────────────────────────────── scene

        // Far to near; nebulae cross-faded over the run's progress.
        private readonly Canvas[] starLayers = new Canvas[2];
        private readonly TranslateTransform[] starMove = new TranslateTransform[2];
        /// <summary>
        /// The near layer scrolls faster than the far one, giving parallax.
        /// </summary>
        private readonly double[] starSpeed = { 0.03, 0.07 };
        /// <summary>
        /// The streak lines never move. Only this canvas's opacity changes, during a surge or warp.
        /// </summary>
        private readonly Canvas streaks = new Canvas { Opacity = 0, IsHitTestVisible = false };
        private readonly Rectangle corridor = new Rectangle { Height = H };
        private readonly Line[] guides = new Line[2];

        private readonly Canvas[] nebulae = new Canvas[4];

        // Planets fly past as the run progresses, one per stage.
        private readonly Canvas[] planets = new Canvas[4];
        private readonly TranslateTransform[] planetMove = new TranslateTransform[4];
        private readonly ScaleTransform[] planetScale = new ScaleTransform[4];
        /// <summary>
        /// A previousStage of -1 means no stage change has happened yet, so the first stage shows
        /// at once without a pass.
        /// </summary>
        private int stage, previousStage = -1;
        private double stageAt = double.NegativeInfinity;   // clock of the last stage change
        private double progress;

        private readonly Rectangle flash = new Rectangle
            { Width = W, Height = H, Fill = Brushes.White, Opacity = 0, IsHitTestVisible = false };
        private readonly Ellipse warpRing = new Ellipse
            { Width = 200, Height = 200, StrokeThickness = 10, Opacity = 0, IsHitTestVisible = false };
        /// <summary>
        /// Scaled about (100, 100), the ring's centre, so it grows outward from the middle.
        /// </summary>
        private readonly ScaleTransform warpRingScale = new ScaleTransform(1, 1, 100, 100);

        private readonly Canvas moon = new Canvas();
        private readonly TranslateTransform moonMove = new TranslateTransform();
        private readonly Canvas rocket = new Canvas();
        private readonly TranslateTransform rocketMove = new TranslateTransform();
        /// <summary>
        /// The pivot (0, 120) in rocket coordinates lands at y = RocketY, since the rocket sits at
        /// RocketY - 120. The 0.7 scale uses the same point.
        /// </summary>
        private readonly RotateTransform rocketTilt = new RotateTransform(0, 0, 120);
        /// <summary>
        /// Scaled from (0, 162), the flame's top edge at the hull base, so stretching lengthens it
        /// downward while it stays attached.
        /// </summary>
        private readonly ScaleTransform flameScale = new ScaleTransform(1, 1, 0, 162);

        /// <summary>
        /// Parallel arrays, one slot per spark, holding start time, start point and velocity.
        /// </summary>
        private readonly Path[] sparks = new Path[24];
        private readonly double[] sparkStart = new double[24];
        private readonly double[] sparkVx = new double[24], sparkVy = new double[24];
        private readonly double[] sparkX = new double[24], sparkY = new double[24];

        private readonly TextBlock pillText = Kit.Label("", 22, FontWeights.Bold, Colors.White);
        private readonly Border pill = new Border
        {
            CornerRadius = new CornerRadius(12),
            Background = Kit.Frozen(Color.FromArgb(112, 16, 24, 48)),
            Padding = new Thickness(10, 1, 10, 3),
            Opacity = 0,
            RenderTransform = new TranslateTransform()
        };
        private readonly RewardCounter counter = new RewardCounter("\U0001F680");
        private readonly BoostBanner banner = new BoostBanner(44);
        private readonly Random random = new Random(9);

        private double rocketX = Center, targetX = Center;
        private double speed = 1, targetSpeed = 1;
        private double lastNow = double.NaN;
        private double surgeAt = double.NegativeInfinity, warpAt = double.NegativeInfinity;
        private double pillAt = double.NegativeInfinity;
        private double phase;
        private double laneHalf;
        private int sobCount, streak, btb, lastRecordBtb;
        private bool rewards = true, boostPending, hitPending;
        private FeedbackHit lastHit;

        /// <summary>
        /// Only the current and previous stages are drawn. If the stage changes again before a pass
        /// ends, the older one vanishes at once.
        /// </summary>
        private void AnimateScenery(double now, double dt, double rush)
        {
            // Planets fly past: the current one eases in from above and the last sinks away.
            int target = Math.Min(Stages - 1, (int)(progress * Stages));
            if (target != stage) { previousStage = stage; stage = target; stageAt = now; }
            double e = Kit.Smooth((now - stageAt) / PassMs);   // 0 → 1 across one pass
            for (int i = 0; i < Stages; i++)
            {
                // Nebulae cross-fade: the current one fades in with e and the previous one out
                // with 1 - e. With no earlier stage, the current one is fully shown.
                nebulae[i].Opacity = i == stage ? (previousStage < 0 ? 1 : e)
                    : i == previousStage ? 1 - e : 0;
                if (i == stage)
                {
                    planetMove[i].Y = previousStage < 0 ? 0 : -700 * (1 - e);
                    // The planet grows from 0.6 to 1.2 as progress crosses its stage. For example,
                    // progress 0.375 is halfway through stage 1 and gives 0.9.
                    planetScale[i].ScaleX = planetScale[i].ScaleY = 0.6 + 0.6 * (progress * Stages - stage);
                    planets[i].Opacity = 1;
                }
                else if (i == previousStage && e < 1)
                {
                    // The leaving planet sinks 900 px while fading out over the pass.
                    planetMove[i].Y = 900 * e;
                    planets[i].Opacity = 1 - e;
                }
                else
                {
                    planets[i].Opacity = 0;
                }
            }
        }

        private void BuildScenery()
        {
            Color[][] pairs =
            {
                new[] { Color.FromRgb(140, 92, 255), Color.FromRgb(60, 124, 255) },
                new[] { Color.FromRgb(44, 212, 192), Color.FromRgb(60, 156, 255) },
                new[] { Color.FromRgb(255, 108, 140), Color.FromRgb(255, 168, 76) },
                new[] { Color.FromRgb(108, 255, 156), Color.FromRgb(200, 108, 255) },
            };

            for (int i = 0; i < Stages; i++)
            {
                // Each nebula is three soft blobs shifted a little per stage, and only stage 0
                // starts visible.
                Canvas c = new Canvas { Width = W, Height = H, Opacity = i == 0 ? 1 : 0, CacheMode = new BitmapCache(), IsHitTestVisible = false };
                Put(c, Blob(900, 420, pairs[i][0]), -200, 40 + i * 30);
                Put(c, Blob(700, 380, pairs[i][1]), 760, 220 - i * 20);
                Put(c, Blob(500, 260, pairs[i][0]), 420, -80);
                nebulae[i] = c;
                // Inserted at indices 0 to 3, before the star layers already added, so the nebulae
                // draw behind the stars.
                Children.Insert(i, c);
            }

            Func<int, Canvas> makePlanet = stage =>
            {
                Canvas c = new Canvas();
                switch (stage)
                {
                    case 0:                                     // gas giant
                        Put(c, Ball(230, Color.FromRgb(255, 184, 108), Color.FromRgb(217, 91, 58)), 0, 0);
                        Put(c, new Ellipse { Width = 360, Height = 70,
                            Stroke = Kit.Frozen(Color.FromArgb(200, 255, 224, 168)), StrokeThickness = 9,
                            RenderTransform = new RotateTransform(-14, 180, 35) }, -65, 80);
                        break;
                    case 1:                                     // ice world with craters
                        Put(c, Ball(200, Color.FromRgb(216, 244, 255), Color.FromRgb(90, 156, 224)), 15, 15);
                        double[][] craters = { new double[]{60,60,34}, new double[]{130,110,24}, new double[]{80,140,18} };
                        foreach (double[] cr in craters)
                            Put(c, new Ellipse { Width = cr[2], Height = cr[2] * 0.8,
                                Fill = Kit.Frozen(Color.FromArgb(80, 44, 92, 156)) }, cr[0], cr[1]);
                        break;
                    case 2:                                     // banded red planet
                        Ellipse globe = Ball(250, Color.FromRgb(255, 200, 156), Color.FromRgb(184, 74, 58));
                        Put(c, globe, -10, -10);
                        for (int band = 0; band < 4; band++)       // dark bands clipped to the disc
                        {
                            Put(c, new Rectangle { Width = 250, Height = 14,
                                Fill = Kit.Frozen(Color.FromArgb(72, 140, 46, 34)),
                                Clip = new EllipseGeometry(new Point(125, 125 - (60 + band * 40) + 10), 125, 125),
                                RenderTransform = new RotateTransform(-8, 125, 7) }, -10, 50 + band * 40);
                        }
                        break;
                    default:                                    // green planet, moons and ring
                        Put(c, Ball(210, Color.FromRgb(200, 255, 200), Color.FromRgb(58, 156, 108)), 10, 10);
                        Put(c, Ball(56, Color.FromRgb(240, 230, 255), Color.FromRgb(156, 140, 200)), 230, -20);
                        Put(c, new Ellipse { Width = 330, Height = 60,
                            Stroke = Kit.Frozen(Color.FromArgb(144, 200, 184, 255)), StrokeThickness = 5,
                            RenderTransform = new RotateTransform(12, 165, 30) }, -50, 90);
                        break;
                }
                return c;
            };
            for (int i = 0; i < Stages; i++)
            {
                planets[i] = makePlanet(i);
                // Planets after the first start 900 px up, out of view, until their stage arrives.
                planetMove[i] = new TranslateTransform(0, i == 0 ? 0 : -900);
                planetScale[i] = new ScaleTransform(0.8, 0.8, 115, 115);
                // Scale comes before the translation in the group, so the slide distance isn't
                // scaled.
                planets[i].RenderTransform = new TransformGroup { Children = { planetScale[i], planetMove[i] } };
                planets[i].CacheMode = new BitmapCache(2);          // cached at double resolution
                planets[i].IsHitTestVisible = false;
                // Added after the star layers, so planets draw in front of them.
                Put(this, planets[i], 1060, 200);
            }
        }

        private static void Put(Canvas c, UIElement e, double x, double y)
        {
            Canvas.SetLeft(e, x); Canvas.SetTop(e, y); c.Children.Add(e);
        }
        private static Path MakePath(string data, Brush fill, Color stroke, double thick)
        {
            return new Path { Data = Geometry.Parse(data), Fill = fill,
                Stroke = Kit.Frozen(stroke), StrokeThickness = thick };
        }
        /// <summary>
        /// A vertical gradient from transparent at the top to alpha 192 at the bottom gives each
        /// streak a fading tail.
        /// </summary>
        private static Brush Fade(Color c)
        {
            LinearGradientBrush b = new LinearGradientBrush
                { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            b.GradientStops.Add(new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 0));
            b.GradientStops.Add(new GradientStop(Color.FromArgb(192, c.R, c.G, c.B), 1));
            b.Freeze();
            return b;
        }
        /// <summary>
        /// Soft glow with alpha 144 at the centre, fading to transparent at the rim.
        /// </summary>
        private static Ellipse Blob(double w, double h, Color c)
        {
            return new Ellipse { Width = w, Height = h, Fill = new RadialGradientBrush(
                Color.FromArgb(144, c.R, c.G, c.B), Color.FromArgb(0, c.R, c.G, c.B)) };
        }
        /// <summary>
        /// The gradient origin at (0.3, 0.3) puts the lit side at the upper left.
        /// </summary>
        private static Ellipse Ball(double size, Color light, Color dark)
        {
            return new Ellipse { Width = size, Height = size, Fill = new RadialGradientBrush
                { GradientOrigin = new Point(0.3, 0.3), Center = new Point(0.5, 0.5),
                    RadiusX = 0.5, RadiusY = 0.5, GradientStops = { new GradientStop(light, 0), new GradientStop(dark, 1) } } };
        }

        /// <summary>
        /// Drawn around x = 0, the rocket's centre line, so rocketMove.X puts the middle of the
        /// rocket at rocketX. The flame is added first and so sits behind the hull.
        /// </summary>
        private void BuildRocket()
        {
            Color trim = Color.FromRgb(58, 69, 94);
            // A transparent stroke of width 0 leaves only the gradient fill, and the blur softens
            // its edges.
            Path flame = MakePath("M-26,162 C-20,215 0,250 0,272 C0,250 20,215 26,162 Z",
                new LinearGradientBrush(Color.FromRgb(255, 242, 154), Color.FromRgb(255, 106, 31), 90),
                Color.FromArgb(0, 0, 0, 0), 0);
            flame.Effect = new BlurEffect { Radius = 3 };
            Canvas flameLayer = new Canvas { RenderTransform = flameScale,
                CacheMode = new BitmapCache(2), IsHitTestVisible = false };
            flameLayer.Children.Add(flame);
            Put(rocket, flameLayer, 0, 0);
            Put(rocket, MakePath("M0,-20 C-30,30 -40,90 -42,160 L42,160 C40,90 30,30 0,-20 Z",
                new LinearGradientBrush(Colors.White, Color.FromRgb(201, 210, 226), 0), trim, 3), 0, 0);
            Put(rocket, MakePath("M0,-20 C-14,0 -22,20 -26,40 L26,40 C22,20 14,0 0,-20 Z",
                Kit.Frozen(Color.FromRgb(229, 57, 53)), trim, 3), 0, 0);
            Put(rocket, new Ellipse { Width = 36, Height = 36,
                Fill = new RadialGradientBrush(Color.FromRgb(191, 235, 255), Color.FromRgb(62, 142, 216)),
                Stroke = Kit.Frozen(trim), StrokeThickness = 4 }, -18, 58);
            Put(rocket, MakePath("M-42,110 L-76,170 L-42,160 Z M42,110 L76,170 L42,160 Z",
                Kit.Frozen(Color.FromRgb(229, 57, 53)), trim, 3), 0, 0);

            // Order matters: the scale and tilt act about the pivot before the sideways move.
            rocket.RenderTransform = new TransformGroup
                { Children = { new ScaleTransform(0.7, 0.7, 0, 120), rocketTilt, rocketMove } };
            Put(this, rocket, 0, RocketY - 120);
        }

        public RocketScene()
        {
            Width = W;
            Height = H;
            ClipToBounds = true;

            LinearGradientBrush sky = new LinearGradientBrush
                { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            sky.GradientStops.Add(new GradientStop(Color.FromRgb(7, 11, 42), 0));
            sky.GradientStops.Add(new GradientStop(Color.FromRgb(26, 30, 85), 0.6));
            sky.GradientStops.Add(new GradientStop(Color.FromRgb(59, 42, 110), 1));
            sky.Freeze();
            Background = sky;

            // Two star layers, each drawn twice one screen apart so the scroll wraps seamlessly.
            for (int i = 0; i < 2; i++)
            {
                starMove[i] = new TranslateTransform();
                starLayers[i] = new Canvas { Width = W, Height = H * 2, RenderTransform = starMove[i],
                    CacheMode = new BitmapCache(), IsHitTestVisible = false };
                // The far layer gets 90 small, dimmer stars and the near layer 45 larger, brighter
                // ones. Random.Next excludes its upper bound, so alpha tops out at 254.
                int count = i == 0 ? 90 : 45;
                for (int s = 0; s < count; s++)
                {
                    double radius = i == 0 ? 0.8 + random.NextDouble() : 1.4 + random.NextDouble() * 1.4;
                    double x = random.NextDouble() * W;
                    double y = random.NextDouble() * H;
                    Color color = Color.FromArgb((byte)random.Next(i == 0 ? 90 : 160, 255), 255, 255, 255);
                    // Each star is drawn at y and y + H, and the layer starts at -H, so any scroll
                    // offset from 0 to H shows a full field.
                    foreach (double offset in new[] { 0.0, H })
                        Put(starLayers[i], new Ellipse { Width = radius * 2, Height = radius * 2,
                            Fill = Kit.Frozen(color) }, x, y + offset);
                }
                Canvas.SetTop(starLayers[i], -H);
                Children.Add(starLayers[i]);
            }

            // 40 streak lines, 90 to 209 px tall, starting up to 60 px above the top.
            for (int i = 0; i < 40; i++)
                Put(streaks, new Rectangle { Width = 2, Height = 90 + random.Next(120),
                    Fill = Fade(Color.FromRgb(200, 224, 255)) }, random.NextDouble() * W, random.NextDouble() * H - 60);

            BuildScenery();

            Put(moon, new Ellipse { Width = 70, Height = 70,
                Fill = new RadialGradientBrush(Color.FromRgb(230, 233, 242), Color.FromRgb(154, 162, 184))
                    { GradientOrigin = new Point(0.3, 0.3) } }, 0, 0);
            Put(moon, new Ellipse { Width = 14, Height = 12,
                Fill = Kit.Frozen(Color.FromArgb(80, 85, 94, 117)) }, 18, 22);
            Put(moon, new Ellipse { Width = 9, Height = 8,
                Fill = Kit.Frozen(Color.FromArgb(80, 85, 94, 117)) }, 42, 40);
            moon.RenderTransform = moonMove;
            Put(this, moon, 380, -160);

            // Added after the moon, so the streaks draw over it.
            Children.Add(streaks);

            corridor.Fill = Kit.Frozen(Color.FromArgb(28, 140, 216, 255));
            // Placed at Center only until SetLane sizes and moves it.
            Put(this, corridor, Center, 0);
            for (int i = 0; i < 2; i++)
            {
                guides[i] = new Line { X1 = 0, Y1 = 0, X2 = 0, Y2 = H,
                    Stroke = Kit.Frozen(Color.FromArgb(144, 140, 216, 255)), StrokeThickness = 2,
                    StrokeDashArray = new DoubleCollection { 6, 8 } };
                Put(this, guides[i], Center, 0);
            }

            BuildRocket();

            for (int i = 0; i < sparks.Length; i++)
            {
                sparks[i] = new Path { Data = Geometry.Parse("M0,-8 L2,-2 L8,0 L2,2 L0,8 L-2,2 L-8,0 L-2,-2 Z"),
                    Fill = Kit.Frozen(Color.FromRgb(255, 216, 106)), Opacity = 0,
                    RenderTransform = new TranslateTransform(), IsHitTestVisible = false };
                sparkStart[i] = double.NegativeInfinity;
                Children.Add(sparks[i]);
            }

            pill.Child = pillText;
            warpRing.Stroke = new RadialGradientBrush(Color.FromArgb(255, 200, 240, 255), Color.FromArgb(96, 140, 108, 255));
            warpRing.RenderTransform = warpRingScale;
            // Centred on the middle column at Center. The ring does not follow the rocket
            // sideways.
            Put(this, warpRing, Center - 100, RocketY - 60);
            // The flash is added after the rocket and sparks, so it covers them.
            Children.Add(flash);
            // The pill's top is fixed, and Animate sets its X from rocketX each frame.
            Put(this, pill, 0, RocketY - 120);
            Put(this, counter, 1202, 18);
            Put(this, banner, 411, 26);
            // A 15 ms lane gives the corridor a size before the first Begin.
            SetLane(15);
        }
    }
}
