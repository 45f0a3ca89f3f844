/*
 * Draws a baseball stadium on a fixed-size WPF canvas and turns rhythm feedback into animation
 * there. Hit only records the outcome and updates the home-run and run tallies; the next Animate
 * frame turns the stored hit into a ball flight from a pool of four. Landing home runs burst star
 * sparks, Boost raises a banner that Animate follows with three timed fireworks, and a new longest
 * run starts a crowd wave. Begin resets the per-task state. Animate returns whether anything is
 * still moving so the caller knows whether to keep drawing frames.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Dorlerio.Feedback.Baseball;

internal sealed class BaseballScene : Canvas, IFeedbackScene
{
    /// <summary>
    /// Canvas size and key points in canvas pixels; flights start 20 px above the plate at (PlateX,
    /// PlateY - 20), and FenceY is the top of the first mowing stripe.
    /// </summary>
    const double W = 1422, H = 590, PlateX = 751, PlateY = 462, FenceY = 170;
    static readonly Color Grass = Color.FromRgb(47, 143, 78);
    static readonly Color GrassDark = Color.FromRgb(35, 115, 62);

    /// <summary>
    /// PulseMs is the plate-ring fade length; SparkMs is each spark's lifetime, and a spark slot
    /// can be reused by Burst once it is older than this.
    /// </summary>
    const double PulseMs = 320, SparkMs = 900;
    const int WaveColumns = 36;
    const double WaveMs = 3600; // one sweep around the bowl
    const int TailSamples = 28;  // comet body: more samples, smoother taper
    const double TailLength = 0.42; // the tail trails this fraction of the arc

    public FrameworkElement View => this;

    /// <summary>
    /// homeRuns rises as soon as Hit reports a home run; shownHomeRuns is what the counter shows,
    /// which lags by the home-run balls still in flight so the number ticks up on landing.
    /// </summary>
    int homeRuns, shownHomeRuns;
    bool lastBoostShown;
    /// <summary>
    /// bestRun is the longest run this task; recordRun is the best run that has already had a wave,
    /// so each new record earns exactly one wave.
    /// </summary>
    int run, bestRun, recordRun; // runs end on any out, not on a boost
    /// <summary>
    /// Round-robin index into balls; a fifth swing reuses the oldest slot even if that ball is
    /// still flying.
    /// </summary>
    int nextBall;
    /// <summary>
    /// Hit only stores the hit here because a flight needs the frame clock; a second Hit before the
    /// next frame replaces the first.
    /// </summary>
    FeedbackHit pendingHit;
    readonly Ball[] balls = new Ball[4];
    readonly Spark[] sparks = new Spark[60];
    readonly Ellipse plateRing = new() { Width = 90, Height = 30, StrokeThickness = 4, Opacity = 0 };
    readonly ScaleTransform plateRingScale = new(1, 1, 45, 15);
    readonly RewardCounter counter = new("HR");
    readonly BoostBanner banner = new(44);
    /// <summary>
    /// Fixed seed, so spark spreads and firework jitter repeat identically each time the scene is
    /// created.
    /// </summary>
    readonly System.Random random = new(11);
    /// <summary>
    /// Negative infinity makes now - pulseAt infinite until the first Pulse.
    /// </summary>
    double pulseAt = double.NegativeInfinity;
    /// <summary>
    /// Milliseconds per beat, replaced in Begin from the task tempo; flight durations derive from
    /// it.
    /// </summary>
    double period = 1111;
    int sobMs = 15, difficultyMs = 100;
    bool rewards = true;

    readonly Rectangle[] waveColumn = new Rectangle[WaveColumns];
    readonly TranslateTransform[] waveLift = new TranslateTransform[WaveColumns];
    /// <summary>
    /// Negative infinity means no wave, NaN means Boost requested one and Animate should stamp the
    /// start time, and any other value is the start time in ms.
    /// </summary>
    double waveAt = double.NegativeInfinity;
    /// <summary>
    /// A value of 3 means no fireworks are pending; Animate resets it to 0 when a new banner
    /// appears.
    /// </summary>
    int fireworkStep = 3;

    /// <summary>
    /// Children are added back to front: background, stadium, plate ring, ball trails and heads,
    /// sparks, then counter and banner, so the counter and banner always draw above the action.
    /// </summary>
    public BaseballScene()
    {
        Width = W;
        Height = H;
        ClipToBounds = true;
        Kit.SetFocusX(this, PlateX); // the ball arrives at the batter, not the bowl's middle

        Background = new LinearGradientBrush(Color.FromRgb(11, 21, 46), Color.FromRgb(28, 49, 94), 90);
        BuildStadium();

        plateRing.Stroke = Kit.Frozen(Color.FromArgb(192, 255, 255, 255));
        plateRing.RenderTransform = plateRingScale;
        // The scale transform's centre (45, 15) is the ring's own centre, so the ring grows around
        // the plate instead of drifting.
        Place(plateRing, PlateX - 45, PlateY - 15);

        // Each trail is added before its head so the head draws on top. The trail brush uses
        // absolute mapping so Comet can set its ends in canvas coordinates. The head scales about
        // (14, 14), the middle of its 28 px circle, before it is translated, so it shrinks in
        // place.
        for (var i = 0; i < balls.Length; i++)
        {
            var ball = new Ball
            {
                TrailFill = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute },
                HeadMove = new TranslateTransform(),
                HeadSize = new ScaleTransform(1, 1, 14, 14),
            };
            ball.TrailFill.GradientStops.Add(new GradientStop(Color.FromArgb(240, 255, 244, 204), 0));
            ball.TrailFill.GradientStops.Add(new GradientStop(Color.FromArgb(144, 255, 216, 122), 0.45));
            ball.TrailFill.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 200, 96), 1));
            ball.Trail = new Path { Fill = ball.TrailFill, Opacity = 0, IsHitTestVisible = false };
            Children.Add(ball.Trail);
            var transform = new TransformGroup();
            transform.Children.Add(ball.HeadSize);
            transform.Children.Add(ball.HeadMove);
            ball.Head = new Ellipse
            {
                Width = 28, Height = 28, Opacity = 0, RenderTransform = transform, IsHitTestVisible = false,
                Stroke = Kit.Frozen(Color.FromRgb(200, 58, 47)), StrokeThickness = 1.5,
                Fill = new RadialGradientBrush(Colors.White, Color.FromRgb(221, 221, 214))
                {
                    GradientOrigin = new Point(0.35, 0.3),
                },
            };
            Children.Add(ball.Head);
            balls[i] = ball;
        }
        // Each spark gets its own unfrozen SolidColorBrush because Burst recolours it on every
        // launch.
        for (var i = 0; i < sparks.Length; i++)
        {
            var spark = new Spark { Move = new TranslateTransform() };
            spark.Shape = new Path
            {
                Data = Kit.Star(7), Fill = new SolidColorBrush(Kit.Gold), Opacity = 0,
                RenderTransform = spark.Move, IsHitTestVisible = false,
            };
            Children.Add(spark.Shape);
            sparks[i] = spark;
        }

        Place(counter, W - 220, 18);
        Place(banner, (W - 520) / 2, 30);
    }

    void Place(UIElement e, double x, double y) { SetLeft(e, x); SetTop(e, y); Children.Add(e); }

    // Two tiers of shading, a warm glow bloom over the scoreboards, and the crowd itself:
    // one seated band and one standing band that do the stadium wave.
    void BuildStadium()
    {
        Place(new Rectangle { Width = W, Height = 180, Fill = new LinearGradientBrush(Color.FromRgb(20, 30, 56), Color.FromRgb(36, 44, 72), 90) }, 0, 60);
        Place(new Rectangle { Width = W, Height = 120, Opacity = 0.35, Fill = CrowdBrush(standing: false) }, 0, 84);
        var standing = CrowdBrush(standing: true);
        // 36 columns each W/36 (about 39.5 px) wide, plus 1 px of overlap to hide seams. They all
        // share one standing-crowd brush and stay invisible until Animate drives the wave.
        for (var c = 0; c < WaveColumns; c++)
        {
            waveLift[c] = new TranslateTransform();
            waveColumn[c] = new Rectangle
            {
                Width = W / WaveColumns + 1, Height = 120, Fill = standing, Opacity = 0,
                RenderTransform = waveLift[c], IsHitTestVisible = false,
            };
            Place(waveColumn[c], c * (W / WaveColumns), 84);
        }
        // Two scoreboards centred at x 470 and 1210, each under a soft glow ellipse 300 px wide.
        foreach (var cx in new[] { 470.0, 1210.0 })
        {
            var glow = new Ellipse
            {
                Width = 300,
                Height = 160,
                Fill = new RadialGradientBrush(
                    Color.FromArgb(112, 255, 244, 208),
                    Color.FromArgb(0, 255, 244, 208)),
            };
            Place(glow, cx - 150, -40);
            var board = new Rectangle { Width = 70, Height = 18, RadiusX = 4, RadiusY = 4, Fill = Kit.Frozen(Color.FromRgb(255, 246, 218)) };
            Place(board, cx - 35, 22);
        }
        Place(new Rectangle { Width = W, Height = 440, Fill = new LinearGradientBrush(Color.FromRgb(23, 74, 43), Color.FromRgb(31, 94, 55), 90) }, 0, 150);

        // Fair territory is one closed figure from just below the plate to the left corner, then a
        // quadratic fence curve to the right corner. The right corner at x 1451 lies past W and is
        // cut off by ClipToBounds.
        var field = new PathGeometry();
        var fielders = new PathFigure { StartPoint = new Point(PlateX, PlateY + 6), IsClosed = true };
        fielders.Segments.Add(new LineSegment(new Point(51, 162), true));
        fielders.Segments.Add(new QuadraticBezierSegment(new Point(PlateX, 50), new Point(1451, 162), true));
        field.Figures.Add(fielders);
        var grass = new Path { Data = field, Fill = new LinearGradientBrush(GrassDark, Grass, 90) };
        Children.Add(grass);
        // Six copies of the field shape, each clipped to a 31 px band every 62 px from FenceY, so
        // lighter and plain stripes alternate.
        for (var i = 0; i < 6; i++)
        {
            var stripes = new Path { Data = field, Fill = Kit.Frozen(Color.FromArgb(20, 255, 255, 255)), Clip = new RectangleGeometry(new Rect(0, FenceY + i * 62, W, 31)) };
            Children.Add(stripes);
        }

        // The warning track reuses the fence curve: a wide dark stroke plus a thin gold line
        // lifted 8 px.
        var warning = new PathGeometry();
        var track = new PathFigure { StartPoint = new Point(51, 162) };
        track.Segments.Add(new QuadraticBezierSegment(new Point(PlateX, 50), new Point(1451, 162), true));
        warning.Figures.Add(track);
        Children.Add(new Path { Data = warning, Stroke = Kit.Frozen(Color.FromRgb(24, 74, 44)), StrokeThickness = 16 });
        Children.Add(new Path { Data = warning, Stroke = Kit.Frozen(Kit.Gold), StrokeThickness = 3, RenderTransform = new TranslateTransform(0, -8) });

        // Foul lines run from the plate to x PlateX ± 700 at y 162, which are the same corners
        // used by the field figure.
        foreach (var side in new[] { -1, 1 })
            Children.Add(new Line { X1 = PlateX, Y1 = PlateY, X2 = PlateX + side * 700, Y2 = 162, Stroke = Kit.Frozen(Color.FromArgb(208, 255, 255, 255)), StrokeThickness = 3 });

        // The diamond and infield are drawn around the origin, then moved to (PlateX, PlateY -
        // 70), where the mound also sits.
        var diamond = new Path { Data = Geometry.Parse("M0,-110 L190,0 L0,62 L-190,0 Z"), Fill = Kit.Frozen(Color.FromRgb(185, 126, 78)), Opacity = 0.95, RenderTransform = new TranslateTransform(PlateX, PlateY - 70) };
        Children.Add(diamond);
        var infield = new Path { Data = Geometry.Parse("M0,-80 L130,-8 L0,32 L-130,-8 Z"), Fill = Kit.Frozen(Grass), RenderTransform = new TranslateTransform(PlateX, PlateY - 70) };
        Children.Add(infield);
        var mound = new Ellipse { Width = 54, Height = 20, Fill = Kit.Frozen(Color.FromRgb(196, 138, 88)) };
        Place(mound, PlateX - 27, PlateY - 92);
        // Bases at x 926 and 576 (PlateX ± 175) and second base 176 px above the plate, each
        // rotated 45° about its own centre.
        foreach (var (cx, cy) in new[] { (926.0, PlateY - 70), (PlateX, PlateY - 176), (576.0, PlateY - 70) })
        {
            var corner = new Rectangle { Width = 16, Height = 16, Fill = Brushes.White, RenderTransform = new RotateTransform(45, 8, 8) };
            Place(corner, cx - 8, cy - 8);
        }
        var plate = new Path { Data = Geometry.Parse("M-14,-6 L14,-6 L14,2 L0,9 L-14,2 Z"), Fill = Brushes.White, RenderTransform = new TranslateTransform(PlateX, PlateY) };
        Children.Add(plate);
    }

    // A strip of mismatched crowd dots; tiled across the bowl. The standing band adds raised arms.
    static Brush CrowdBrush(bool standing)
    {
        // Seed 3 gives both the seated and the standing brush the same dot layout; standing fans
        // differ only in brighter tones, larger dots and arms.
        var content = new DrawingGroup();
        var random = new System.Random(3);
        using (var dc = content.Open())
        {
            // The transparent rectangle makes the drawing cover the whole 60 by 30 cell rather
            // than only the dots' extent.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, 60, 30));
            for (var i = 0; i < 14; i++)
            {
                var tone = standing ? 190 : 120;
                var color = Color.FromRgb((byte)random.Next(tone, 256), (byte)random.Next(tone, 256), (byte)random.Next(tone, 256));
                var at = new Point(random.NextDouble() * 60, random.NextDouble() * 30);
                dc.DrawEllipse(Kit.Frozen(color), null, at, standing ? 2.6 : 2.2, standing ? 2.6 : 2.2);
                if (standing) // raised arms: a short bar above each standing fan
                    dc.DrawLine(new Pen(Kit.Frozen(color), 1.4), new Point(at.X - 3, at.Y - 7), new Point(at.X + 3, at.Y - 7));
            }
        }
        var brush = new DrawingBrush(content) { TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 60, 30), ViewportUnits = BrushMappingMode.Absolute };
        // Frozen so one brush can be shared by the seated band and all the wave columns.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Turning rewards off disables Boost and home-run bursts here and passes the setting to the
    /// counter.
    /// </summary>
    public bool Rewards { set { rewards = value; counter.Rewards = value; } }

    public void Begin(FeedbackTask task)
    {
        // Tempo in beats per minute becomes ms per beat: 120 bpm gives 500 ms. Max(1, …) keeps a
        // zero or negative tempo from dividing by zero.
        period = 60000.0 / System.Math.Max(1, task.TempoBpm);
        sobMs = task.SobMs;
        difficultyMs = task.DifficultyMs;
        homeRuns = shownHomeRuns = 0;
        counter.Set(0);
        counter.SetGauge(task.BoostEvery);
        // Balls are marked landed so Animate does not count them as home runs in flight.
        foreach (var b in balls) { b.Start = double.NegativeInfinity; b.Landed = true; b.Head.Opacity = 0; b.Trail.Opacity = 0; }
        foreach (var s in sparks) { s.Start = double.NegativeInfinity; s.Shape.Opacity = 0; }
        pulseAt = double.NegativeInfinity;
        banner.Clear();
        pendingHit = null;
        run = bestRun = recordRun = 0;
        waveAt = double.NegativeInfinity;
        foreach (var column in waveColumn) column.Opacity = 0;
    }

    public void Pulse(double atMs) => pulseAt = atMs;

    /// <summary>
    /// Count-in hits leave every tally alone but still produce a flight. A graded SOB adds a home
    /// run and extends the run; any other grade resets the run to 0.
    /// </summary>
    public void Hit(FeedbackHit hit)
    {
        if (hit.Grade == Grade.SOB && !hit.CountIn) homeRuns++;
        if (!hit.CountIn)
        {
            if (hit.Grade == Grade.SOB) { run++; if (run > bestRun) bestRun = run; }
            else run = 0; // any other outcome is an out and ends the inning
        }
        pendingHit = hit;
    }

    public void Boost(int count)
    {
        if (!rewards) return;
        banner.Show(count);
        lastBoostShown = true;
        // A wave needs a best run longer than the last one celebrated, and the current run must
        // still be that best run. For example, a run of 3 ends in an out, then 5 straight SOBs
        // follow: bestRun 5, run 5, recordRun 3, so the wave starts and recordRun becomes 5.
        if (bestRun > recordRun && run >= bestRun)
        {
            recordRun = bestRun;
            waveAt = double.NaN; // new longest run: launch the stadium wave (next frame has the clock)
        }
    }
    // The banner and fireworks shrug off the odd skipped or duplicate frame: launches are gated
    // by time and by a small step counter, never by exact frame equality.

    public void Streak(int current, int boostEvery) => counter.Streak(current, boostEvery);
    /// <summary>
    /// Progress is accepted and ignored by this scene.
    /// </summary>
    public void Progress(double fraction) { }

    void Swing(FeedbackHit hit, double now)
    {
        sobMs = hit.SobMs;
        difficultyMs = hit.DifficultyMs;
        var ball = balls[nextBall];
        nextBall = (nextBall + 1) % balls.Length;
        // Positive error sends the ball left and negative error sends it right; zero error flies
        // straight out at x PlateX.
        var direction = -System.Math.Sign(hit.ErrorMs);
        double distance = System.Math.Abs(hit.ErrorMs);
        if (hit.Grade == Grade.SOB)
        {
            // Home runs land at y 100, beyond the fence, offset by up to 170 px at an error of
            // sobMs. For example, sobMs 15 and error +6 give an offset of -68, so the ball lands
            // at x 683.
            ball.To = new Point(PlateX + direction * 170 * System.Math.Min(1, distance / System.Math.Max(1, sobMs)), 100);
            ball.Apex = 190;
        }
        else if (hit.Grade == Grade.OB)
        {
            // The share runs from 0 at sobMs to 1 at difficultyMs. With sobMs 15, difficultyMs 100
            // and error -50, the share is 35/85 ≈ 0.41, so the ball lands near x 1065, y 297 with
            // a lower apex.
            var share = Kit.Clamp01((distance - sobMs) / System.Math.Max(1, difficultyMs - sobMs));
            ball.To = new Point(PlateX + direction * (190 + 300 * share), 260 + 90 * share);
            ball.Apex = 150;
        }
        else { ball.To = new Point(PlateX + direction * 690, 302); ball.Apex = 110; }
        // A flight lasts 0.84 of a beat, clamped to 450–1300 ms; a 500 ms beat gives 420, which is
        // raised to 450.
        ball.Duration = System.Math.Max(450, System.Math.Min(1300, period * 0.84));
        ball.Start = now;
        ball.Landed = false;
        // Matches the homeRuns increment in Hit exactly, so Animate can subtract home runs still
        // in the air.
        ball.HomeRun = hit.Grade == Grade.SOB && !hit.CountIn;
    }

    // Comet tail: the last TailLength of the flight, drawn so it is widest at the head and tapers to a
    // point at the tail.
    void Comet(Ball b, double t, Point head, double fade)
    {
        // t is flight progress from 0 to 1, and the tail starts TailLength behind it. Below 0.01
        // of arc, early in the flight, the trail is hidden.
        const int n = TailSamples;
        var tail = System.Math.Max(0, t - TailLength);
        if (t - tail < 0.01) { b.Trail.Opacity = 0; return; }
        var left = new Point[n + 1];
        var right = new Point[n + 1];
        for (var i = 0; i <= n; i++)
        {
            var at = t - (t - tail) * i / n; // i = 0 is the head (progress t), i = n the tail
            var here = BallAt(b, at);
            // The local direction comes from the point 0.01 of progress earlier; at progress 0
            // both points coincide, and the 0.001 floor on len prevents a division by zero.
            var prev = BallAt(b, System.Math.Max(0, at - 0.01));
            var dx = here.X - prev.X;
            var dy = here.Y - prev.Y;
            var len = System.Math.Max(0.001, System.Math.Sqrt(dx * dx + dy * dy));
            var g = at * (1.8 - 0.8 * at); // arc gravity: 0 at release, 1 at landing
            // Width tapers along the trail AND with flight progress, so landing is a needle, not a stub.
            var half = 11 * (1 - 0.62 * g) * (1 - (double)i / n);
            left[i] = new Point(here.X - dy / len * half, here.Y + dx / len * half);
            right[i] = new Point(here.X + dy / len * half, here.Y - dx / len * half);
        }
        var body = new StreamGeometry();
        using (var ctx = body.Open())
        {
            // The outline goes down the left edge from head to tail, then back up the right edge,
            // forming one closed filled polygon.
            ctx.BeginFigure(left[0], true, true);
            for (var i = 1; i <= n; i++) ctx.LineTo(left[i], false, false);
            for (var i = n; i >= 0; i--) ctx.LineTo(right[i], false, false);
        }
        body.Freeze();
        b.Trail.Data = body; // the glow comes from the gradient brush, not a second geometry
        // Gradient from head to tail end: near-opaque cream at the head fading to transparent at
        // the tip.
        b.TrailFill.StartPoint = head;
        b.TrailFill.EndPoint = BallAt(b, tail);
        b.Trail.Opacity = fade;
    }

    Point BallAt(Ball b, double t)
    {
        // a = t(1.8 - 0.8t) eases the flight: a is 0 at t 0 and 1 at t 1, starting at slope 1.8
        // and ending at slope 0.2, so the ball slows as it drops.
        var a = t * (1.8 - 0.8 * t);
        var x = PlateX + (b.To.X - PlateX) * a;
        // The height follows the straight line from launch to landing, lifted by a parabola that
        // peaks Apex px above it at a 0.5. At t 0.5, a is 0.7 and the lift is 0.84 × Apex.
        var y = (PlateY - 20) + (b.To.Y - PlateY + 20) * a - b.Apex * 4 * a * (1 - a);
        return new Point(x, y);
    }

    static readonly Color[] FireworkColors =
    {
        Kit.Gold, Color.FromRgb(111, 195, 255), Color.FromRgb(255, 122, 182),
    };

    /// <summary>
    /// Scans the pool in order, relaunching only sparks older than SparkMs and stopping after count
    /// launches. If fewer are free, fewer fly.
    /// </summary>
    void Burst(Point at, int count, double now, Color color)
    {
        var released = 0;
        foreach (var s in sparks)
        {
            if (released == count) break;
            if (now - s.Start < SparkMs) continue;
            var angle = random.NextDouble() * System.Math.PI * 2;
            // Speeds are 0.12–0.37 px/ms with a 0.08 upward bias; one spark in three turns white.
            var speed = 0.12 + random.NextDouble() * 0.25;
            s.Start = now; s.X = at.X; s.Y = at.Y;
            s.Vx = System.Math.Cos(angle) * speed; s.Vy = System.Math.Sin(angle) * speed - 0.08;
            ((SolidColorBrush)s.Shape.Fill).Color = random.Next(3) == 0 ? Colors.White : color;
            released++;
        }
    }

    public bool Animate(double now, bool expectBeats)
    {
        var active = expectBeats;
        // Any stored hit launches with this frame's time as its start.
        if (pendingHit is { } pending) { Swing(pending, now); pendingHit = null; }

        var ring = Kit.Fade(now - pulseAt, PulseMs);
        plateRing.Opacity = ring;
        // The scale is 1 + 0.8(1 - ring), so it reaches 1.8 as the ring opacity falls to 0.
        plateRingScale.ScaleX = plateRingScale.ScaleY = 1 + 0.8 * (1 - ring);

        foreach (var b in balls)
        {
            // raw from 0 to 1 is the flight; from 1 to 1.35 the ball rests while fading linearly
            // (raw 1.175 gives opacity 0.5). Idle balls with Start at negative infinity give a raw
            // outside this range and stay hidden.
            var raw = (now - b.Start) / b.Duration;
            if (raw < 0 || raw > 1.35)
            {
                if (b.Head.Opacity != 0) { b.Head.Opacity = 0; b.Trail.Opacity = 0; }
                continue;
            }
            active = true;
            var fade = raw <= 1 ? 1 : 1 - (raw - 1) / 0.35; // linger a moment once it lands
            var p = BallAt(b, System.Math.Min(1, raw));
            var gravity = System.Math.Min(1, raw) * (1.8 - 0.8 * System.Math.Min(1, raw)); // 0 at release, 1 at landing
            b.HeadMove.X = p.X - 14;
            b.HeadMove.Y = p.Y - 14;
            // Shrink toward landing so the ball reads as falling away into the field.
            b.HeadSize.ScaleX = b.HeadSize.ScaleY = 1 - 0.62 * gravity;
            b.Head.Opacity = fade;
            Comet(b, System.Math.Min(1, raw), p, fade);
            // Landed flips only once per flight, so each home run bursts a single time.
            if (!b.Landed && raw >= 1)
            {
                b.Landed = true;
                if (b.HomeRun && rewards) Burst(p, 16, now, Kit.Gold);
            }
        }

        var inFlight = 0;
        foreach (var b in balls) if (b.HomeRun && !b.Landed) inFlight++;
        // For example, with two home runs scored and one still flying, the counter shows 1 until
        // that ball lands.
        if (homeRuns - inFlight != shownHomeRuns)
        {
            shownHomeRuns = homeRuns - inFlight;
            counter.Set(shownHomeRuns);
        }

        // Fireworks fly once the boost banner shows: gold, blue, pink, left to right.
        if (banner.Animate(now))
        {
            active = true;
            var age = banner.Age(now);
            // Boost sets lastBoostShown; the first frame where the banner's age is at least 0
            // rearms the three-step fireworks.
            if (lastBoostShown && age >= 0) { lastBoostShown = false; fireworkStep = 0; }
            // Step k launches once the banner age reaches k × 260 ms (0, 260, 520) at x 371, 751
            // and 1131, each jittered by up to 60 px.
            if (fireworkStep < 3 && age >= fireworkStep * 260)
            {
                Burst(new Point(371 + fireworkStep * 380 + random.Next(-60, 60), 120 + random.Next(0, 60)), 18, now, FireworkColors[fireworkStep]);
                fireworkStep++;
            }
        }

        if (double.IsNaN(waveAt)) waveAt = now; // new record: the wave starts on this frame
        var wave = double.IsNegativeInfinity(waveAt) ? -1.0 : (now - waveAt) / WaveMs;
        if (wave is >= 0 and <= 1)
        {
            active = true;
            // Taking the fractional part of wave × 2 runs two crests per 3600 ms, 1800 ms each.
            // The centre moves from -0.15 to 1.15 of the width, so each crest enters and leaves
            // off-screen.
            var phase = wave * 2 - System.Math.Floor(wave * 2); // each lap does two waves
            var center = -0.15 + 1.3 * phase; // crest sweeps well past both edges
            // The envelope stays at 1 until wave reaches 0.92, then falls to 0 at wave 1.
            var envelope = Kit.Clamp01((1 - wave) / 0.08); // fade out over the last stretch
            for (var c = 0; c < WaveColumns; c++)
            {
                // A Gaussian bump 0.09 of the width wide: a column that far from the crest shows
                // e⁻¹ ≈ 0.37 opacity and lift, and the crest itself rises 20 px.
                var d = ((c + 0.5) / WaveColumns - center) / 0.09;
                var bulge = System.Math.Exp(-d * d) * envelope;
                waveColumn[c].Opacity = bulge;
                waveLift[c].Y = -20 * bulge;
            }
        }
        else if (wave > 1)
        {
            // The finished wave resets to idle and hides every column.
            waveAt = double.NegativeInfinity;
            foreach (var column in waveColumn) column.Opacity = 0;
        }

        foreach (var s in sparks)
        {
            var t = now - s.Start;
            if (t < 0 || t > SparkMs) { if (s.Shape.Opacity != 0) s.Shape.Opacity = 0; continue; }
            active = true;
            s.Move.X = s.X + s.Vx * t;
            // Straight-line motion plus a downward drop of 0.00022 t² px, which adds up to about
            // 178 px by SparkMs.
            s.Move.Y = s.Y + s.Vy * t + 0.00022 * t * t;
            s.Shape.Opacity = 1 - t / SparkMs;
        }
        // Frames stay requested while beats are expected, while anything is moving, or while the
        // plate ring is visible.
        return active || ring > 0;
    }

    /// <summary>
    /// Per-slot flight state. Landed defaults to true so unused slots never count as home runs in
    /// flight.
    /// </summary>
    sealed class Ball
    {
        public Ellipse Head;
        public TranslateTransform HeadMove;
        public ScaleTransform HeadSize;
        public Path Trail;
        public LinearGradientBrush TrailFill;
        public double Start = double.NegativeInfinity;
        public double Duration, Apex;
        public Point To;
        public bool Landed = true, HomeRun;
    }

    /// <summary>
    /// One pooled star: launch time, origin and velocity in px/ms, which Animate integrates each
    /// frame.
    /// </summary>
    sealed class Spark
    {
        public Path Shape;
        public TranslateTransform Move;
        public double Start = double.NegativeInfinity, X, Y, Vx, Vy;
    }
}
