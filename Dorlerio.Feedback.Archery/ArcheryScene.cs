/*
 * Draws an archery range and turns each reported hit into an arrow that lands on a target, with
 * effects keyed to timing. Hit and Pulse only record input. Animate runs once per frame with the
 * current time in ms: it drains the queue (earlier queued hits embed at once, the newest one
 * flies), advances the flight, shake, board flip and every pooled effect, and reports whether
 * another frame is needed. Score, Radius and Tip place each arrow from its grade, timing error and
 * beat index. Timestamps hold negative infinity to mean idle, and Begin resets all of it for a new
 * task.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Dorlerio.Feedback;

namespace Dorlerio.Feedback.Archery
{
    // One arrow sails from the lower right and embeds on the target in time to the beat. Arrows
    // gather on the target as point marks; at ten it is swapped for a fresh one.
    internal sealed class ArcheryScene : Canvas, IFeedbackScene
    {
        private static readonly Color Gold = Color.FromRgb(0xF7, 0xC9, 0x3A);
        private static readonly Color Red = Color.FromRgb(0xE2, 0x3B, 0x34);
        private static readonly Color Blue = Color.FromRgb(0x2B, 0x8C, 0xD6);

        /// <summary>
        /// Canvas size in pixels. The grass starts at Horizon, and twinkle spots are kept inside W
        /// by H.
        /// </summary>
        private const double W = 1422, H = 590;
        /// <summary>
        /// Target centre and face radius. The rings step inward in fifths of R (34.4 px), so the
        /// gold disc has radius 34.4; the beat ring and the grade bands in Radius are sized to
        /// match.
        /// </summary>
        private const double Cx = 751, Cy = 238, R = 172;
        private const double Horizon = 330;
        /// <summary>
        /// All durations are in milliseconds and are compared against the now value passed to
        /// Animate.
        /// </summary>
        private const double FlightMs = 210;
        private const double ShakeMs = 220, PulseMs = 360;
        /// <summary>
        /// A full face waits SwapDelayMs after its tenth arrow lands, then flips over SwapMs, with
        /// the arrows cleared at the flip's midpoint.
        /// </summary>
        private const double SwapDelayMs = 650, SwapMs = 760;
        private const double SparkMs = 900, PopupMs = 950, RippleMs = 520;
        private const int ArrowsPerTarget = 10;
        private const int Twinkles = 80;
        /// <summary>
        /// Each twinkle lasts TwinkleMs and starts after a random delay of up to TwinkleSpreadMs,
        /// so one celebration can run up to 2.7 s.
        /// </summary>
        private const double TwinkleMs = 900, TwinkleSpreadMs = 1800;

        /// <summary>
        /// Holds the stand, the face and the embedded arrows, so the flip and shake transforms move
        /// them as one.
        /// </summary>
        private readonly Canvas board = new Canvas();
        /// <summary>
        /// Scales horizontally about the target centre; Animate narrows ScaleX towards zero and
        /// back to make the face appear to turn over.
        /// </summary>
        private readonly ScaleTransform boardTurn = new ScaleTransform(1, 1, Cx, Cy);
        private readonly TranslateTransform boardShake = new TranslateTransform();

        /// <summary>
        /// Pool of embedded arrows filled in order. onTarget is the next free slot, and ClearTarget
        /// hides them all.
        /// </summary>
        private readonly Arrow[] arrows = new Arrow[ArrowsPerTarget];
        /// <summary>
        /// The single arrow in flight. It sits on the scene rather than the board, so it neither
        /// shakes nor flips.
        /// </summary>
        private readonly Canvas flying;
        private readonly TranslateTransform flyingMove = new TranslateTransform();
        private readonly ScaleTransform flyingSize = new ScaleTransform(1, 1);
        private readonly Path trail = new Path { Opacity = 0, IsHitTestVisible = false };
        /// <summary>
        /// Absolute mapping lets Trail pin the gradient's ends to the arrow's head and tail in
        /// scene coordinates.
        /// </summary>
        private readonly LinearGradientBrush trailFill = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute };
        /// <summary>
        /// Sized to the gold disc; beatScale pivots on the ring's own centre (34.4, 34.4) so it
        /// grows in place.
        /// </summary>
        private readonly Ellipse beatRing = new Ellipse { Width = 68.8, Height = 68.8, StrokeThickness = 4, Opacity = 0, IsHitTestVisible = false };
        private readonly ScaleTransform beatScale = new ScaleTransform(1, 1, 34.4, 34.4);
        /// <summary>
        /// Spans the whole face (2 × R) and pulses outward while a boost banner is showing.
        /// </summary>
        private readonly Ellipse boostRing = new Ellipse { Width = 344, Height = 344, StrokeThickness = 10, Opacity = 0, IsHitTestVisible = false };
        private readonly ScaleTransform boostScale = new ScaleTransform(1, 1, 172, 172);

        private readonly List<RotateTransform> pennants = new List<RotateTransform>();
        /// <summary>
        /// Fixed pools. Burst reuses only sparks whose last run has ended, while popups and ripples
        /// cycle round-robin through nextPopup and nextRipple, so a fourth landing within a popup's
        /// lifetime replaces the oldest one.
        /// </summary>
        private readonly Spark[] sparks = new Spark[40];
        private readonly Popup[] popups = new Popup[3];
        private readonly Ripple[] ripples = new Ripple[3];
        /// <summary>
        /// onTarget counts arrows on the current face; tens counts scored tens across the whole
        /// task and feeds the counter.
        /// </summary>
        private int onTarget, tens, nextPopup, nextRipple;

        /// <summary>
        /// Start and end points of the current flight; pendingShot is the hit that gets embedded
        /// when it lands.
        /// </summary>
        private Point flyFrom, flyTo;
        private FeedbackHit pendingShot;
        private bool flyingActive;

        private readonly RewardCounter counter = new RewardCounter("◎");
        private readonly BoostBanner banner = new BoostBanner(44);
        /// <summary>
        /// run is the current SOB streak, bestRun its peak in this task, and recordRun the peak
        /// already celebrated with twinkles.
        /// </summary>
        private int run, bestRun, recordRun;
        /// <summary>
        /// Set by Boost so that the first banner frame in Animate fires one large spark burst.
        /// </summary>
        private bool boostPending;

        /// <summary>
        /// A fixed seed makes spark directions, spark colours and twinkle spots repeat in the same
        /// order on every run of the program.
        /// </summary>
        private readonly Random random = new Random(7);
        /// <summary>
        /// Hits can arrive between frames; Animate drains all of them at once.
        /// </summary>
        private readonly List<FeedbackHit> queue = new List<FeedbackHit>();

        /// <summary>
        /// Negative infinity means the event has not happened, so age tests such as now - flyAt
        /// come out huge and read as idle.
        /// </summary>
        private double flyAt = double.NegativeInfinity, landedAt = double.NegativeInfinity;
        private double fullAt = double.NegativeInfinity, swapAt = double.NegativeInfinity;
        private double pulseAt = double.NegativeInfinity;

        private bool rewards = true;

        private readonly Path[] twinkles = new Path[Twinkles];
        private readonly ScaleTransform[] twinkleSize = new ScaleTransform[Twinkles];
        private readonly TranslateTransform[] twinkleMove = new TranslateTransform[Twinkles];
        /// <summary>
        /// Per-star start time: negative infinity means idle, and NaN means armed and waiting for
        /// Animate to pick a random start.
        /// </summary>
        private readonly double[] twinkleAt = new double[Twinkles];

        public ArcheryScene()
        {
            Width = W;
            Height = H;
            Kit.SetFocusX(this, Cx);
            // The flight's launch point lies below the bottom edge, and sparks can drift outside
            // the canvas; clipping hides both.
            ClipToBounds = true;

            // The order of Children.Add sets the drawing order: backdrop, board, beat and boost
            // rings, ripples, trail, flying arrow, popups, sparks, twinkles, and the counter and
            // banner on top.
            BuildRange();
            BuildTarget();

            board.RenderTransform = new TransformGroup { Children = { boardTurn, boardShake } };
            board.CacheMode = new BitmapCache { RenderAtScale = 2 };
            Children.Add(board);

            for (int i = 0; i < arrows.Length; i++)
            {
                // Each arrow keeps its own translate, so Embed only moves the tip and never
                // rebuilds the shape.
                Arrow arrow = new Arrow { Move = new TranslateTransform() };
                arrow.Shape = ArrowShape();
                arrow.Shape.RenderTransform = arrow.Move;
                arrow.Shape.Visibility = Visibility.Hidden;
                board.Children.Add(arrow.Shape);
                arrows[i] = arrow;
            }

            beatRing.Stroke = Kit.Frozen(Color.FromArgb(0xE0, 0xFF, 0xFF, 0xFF));
            beatRing.RenderTransform = beatScale;
            // Offsetting by the ring's radius centres it on (Cx, Cy).
            Add(beatRing, Cx - 34.4, Cy - 34.4);

            boostRing.Stroke = Kit.Frozen(Gold);
            boostRing.RenderTransform = boostScale;
            Add(boostRing, Cx - 172, Cy - 172);

            for (int i = 0; i < ripples.Length; i++)
            {
                // The scale pivots at (20, 20), the middle of the 40 px ring, so the ripple grows
                // in place around the landing point.
                Ripple ripple = new Ripple { Size = new ScaleTransform(1, 1, 20, 20) };
                ripple.Ring = new Ellipse
                {
                    Width = 40, Height = 40, StrokeThickness = 3,
                    Stroke = Kit.Frozen(Colors.White),
                    Opacity = 0, RenderTransform = ripple.Size, IsHitTestVisible = false
                };
                Children.Add(ripple.Ring);
                ripples[i] = ripple;
            }

            // Offset 0 is the arrow end of the trail and offset 1 the tail, matching the
            // StartPoint and EndPoint that Trail sets.
            trailFill.GradientStops.Add(new GradientStop(Color.FromArgb(0xE0, 0xFF, 0xFF, 0xF4), 0));
            trailFill.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0xFF, 0xF0, 0xD0), 1));
            trail.Fill = trailFill;
            Children.Add(trail);

            flying = ArrowShape();
            // Scaling comes before the move, so the size change pivots on the shape's origin,
            // which is the arrow tip.
            flying.RenderTransform = new TransformGroup { Children = { flyingSize, flyingMove } };
            flying.Visibility = Visibility.Hidden;
            Children.Add(flying);

            for (int i = 0; i < popups.Length; i++)
            {
                // The scale pivots at (40, 30), near the middle of the 80 px wide text box.
                Popup popup = new Popup { Move = new TranslateTransform(), Size = new ScaleTransform(1, 1, 40, 30) };
                popup.Text = new TextBlock
                {
                    FontFamily = Kit.Font, FontSize = 46, FontWeight = FontWeights.Black,
                    Width = 80, TextAlignment = TextAlignment.Center,
                    Effect = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 0, Opacity = 0.75 }
                };
                popup.Box = new Border
                {
                    Child = popup.Text, Opacity = 0, IsHitTestVisible = false,
                    RenderTransform = new TransformGroup { Children = { popup.Size, popup.Move } },
                    CacheMode = new BitmapCache { RenderAtScale = 1.5 }
                };
                Children.Add(popup.Box);
                popups[i] = popup;
            }

            for (int i = 0; i < sparks.Length; i++)
            {
                Spark spark = new Spark { Move = new TranslateTransform() };
                // Each spark gets its own brush, left unfrozen, because Burst recolours it in
                // place.
                spark.Shape = new Path
                {
                    Data = Kit.Star(7),
                    Fill = new SolidColorBrush(Gold),
                    Opacity = 0, RenderTransform = spark.Move, IsHitTestVisible = false
                };
                Children.Add(spark.Shape);
                sparks[i] = spark;
            }

            Color[] palette =
            {
                Gold,
                Colors.White,
                Color.FromRgb(0xFF, 0xE0, 0x7A),
                Color.FromRgb(0xFF, 0xC4, 0xE6)
            };
            // Star sizes cycle 9, 13, 17 with i % 3, colours cycle through the palette, and each
            // star keeps a fixed rotation of i × 23 degrees. The scale starts at zero, so an
            // unused star draws nothing.
            for (int i = 0; i < Twinkles; i++)
            {
                twinkleSize[i] = new ScaleTransform(0, 0);
                twinkleMove[i] = new TranslateTransform();
                twinkles[i] = new Path
                {
                    Data = Kit.Star(9 + (i % 3) * 4),
                    Fill = Kit.Frozen(palette[i % palette.Length]),
                    Opacity = 0, IsHitTestVisible = false,
                    RenderTransform = new TransformGroup
                    {
                        Children =
                        {
                            twinkleSize[i],
                            new RotateTransform(i * 23),
                            twinkleMove[i]
                        }
                    }
                };
                twinkleAt[i] = double.NegativeInfinity;
                Children.Add(twinkles[i]);
            }

            counter.Background = Kit.Frozen(Color.FromArgb(0x70, 0x2A, 0x1A, 0x30));
            Add(counter, W - 220, 18);
            Add(banner, 451, 72);
        }

        public FrameworkElement View { get { return this; } }

        private void Add(UIElement e, double x, double y)
        {
            Canvas.SetLeft(e, x);
            Canvas.SetTop(e, y);
            Children.Add(e);
        }

        // ----- backdrop -------------------------------------------------------

        private void BuildRange()
        {
            // Vertical sky gradient. Its last stop at 0.58 lies just below the horizon at 330 /
            // 590 ≈ 0.56, so hills and grass cover the flat colour beneath it.
            LinearGradientBrush sky = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            sky.GradientStops.Add(new GradientStop(Color.FromRgb(0x3B, 0x3F, 0x7A), 0.0));
            sky.GradientStops.Add(new GradientStop(Color.FromRgb(0xC9, 0x6E, 0x86), 0.38));
            sky.GradientStops.Add(new GradientStop(Color.FromRgb(0xF6, 0xA9, 0x6B), 0.50));
            sky.GradientStops.Add(new GradientStop(Color.FromRgb(0xFC, 0xD9, 0xA0), 0.58));
            sky.Freeze();
            Background = sky;

            Add(new Ellipse
            {
                Width = 520, Height = 520,
                Fill = new RadialGradientBrush(Color.FromArgb(0xB0, 0xFF, 0xE7, 0xA8), Color.FromArgb(0x00, 0xFF, 0xE7, 0xA8))
            }, 1010, 70);
            Add(new Ellipse { Width = 110, Height = 110, Fill = Kit.Frozen(Color.FromRgb(0xFF, 0xE9, 0xB0)) }, 1215, 260);

            // Two hill bands, the farther one paler and taller. Both are drawn before the grass,
            // which covers their lower edge at 332.
            Hills(Color.FromRgb(0x9A, 0x6E, 0x9E), 300, 70, 3);
            Hills(Color.FromRgb(0x6E, 0x55, 0x86), 318, 46, 8);

            LinearGradientBrush grass = new LinearGradientBrush(
                Color.FromRgb(0xB6, 0xC2, 0x5E), Color.FromRgb(0x5E, 0x93, 0x4A), 90);
            grass.Freeze();
            Add(new Rectangle { Width = W, Height = H - Horizon, Fill = grass }, 0, Horizon);

            // Two lane lines fan out from near the stand to the bottom edge, mirrored about Cx.
            foreach (int side in new int[] { -1, 1 })
            {
                Children.Add(new Line
                {
                    X1 = Cx + side * 120, Y1 = 400, X2 = Cx + side * 560, Y2 = H,
                    Stroke = Kit.Frozen(Color.FromArgb(0x70, 0xFF, 0xFF, 0xE8)), StrokeThickness = 3
                });
            }

            // The pennant string is a quadratic Bezier from (330, 26) to (1190, 26) with control
            // point (760, 110).
            Path horizon = new Path
            {
                Data = Geometry.Parse("M330,26 Q760,110 1190,26"),
                Stroke = Kit.Frozen(Color.FromArgb(0xB0, 0xFF, 0xF4, 0xE0)), StrokeThickness = 2
            };
            Children.Add(horizon);

            Color[] colours = { Gold, Red, Blue, Color.FromRgb(0x2F, 0xB5, 0x6B), Color.FromRgb(0xF0, 0x8A, 0x2E) };
            for (int i = 0; i < 15; i++)
            {
                // The pennants sample that Bezier at the same t: x is linear because the control
                // point sits midway, and y = 26 + 2 × 84 × t(1 − t). The middle pennant, i = 7,
                // gets t = 0.5 and hangs at (760, 68), the curve's lowest point.
                double t = (i + 0.5) / 15;
                double px = 330 + 860 * t;
                double py = 26 + 168 * t * (1 - t);
                // Kept in pennants so Animate can swing each flag on the beat. The rotation is
                // applied before the translate, so each flag pivots on the middle of its top edge.
                RotateTransform turn = new RotateTransform();
                Path pennant = new Path
                {
                    Data = Geometry.Parse("M-11,0 L11,0 L0,30 Z"),
                    Fill = Kit.Frozen(colours[i % colours.Length]),
                    RenderTransform = new TransformGroup { Children = { turn, new TranslateTransform(px, py) } }
                };
                pennants.Add(turn);
                Children.Add(pennant);
            }
        }

        /// <summary>
        /// Builds one closed hill silhouette: up the left edge to baseY, then a chain of quadratic
        /// bumps 160 to 319 px wide, whose control points rise 0.8 to 1.3 times height above baseY
        /// and whose ends sit up to 9 px above it. The last bump may overshoot W; the line to (W,
        /// 332) closes the shape either way.
        /// </summary>
        private void Hills(Color color, double baseY, double height, int seed)
        {
            // A fixed seed per band keeps each silhouette identical every time.
            Random random = new Random(seed);
            PathFigure region = new PathFigure { StartPoint = new Point(0, 332), IsClosed = true };
            double x = 0;
            region.Segments.Add(new LineSegment(new Point(0, baseY), true));
            while (x < W)
            {
                double width = 160 + random.Next(0, 160);
                double lift = baseY - height * (0.5 + random.NextDouble() * 0.5);
                region.Segments.Add(new QuadraticBezierSegment(
                    new Point(x + width / 2, lift - height * 0.3), new Point(x + width, baseY - random.Next(0, 10)), true));
                x += width;
            }
            region.Segments.Add(new LineSegment(new Point(W, 332), true));
            PathGeometry geometry = new PathGeometry();
            geometry.Figures.Add(region);
            geometry.Freeze();
            Children.Add(new Path { Data = geometry, Fill = Kit.Frozen(color) });
        }

        // ----- target ---------------------------------------------------------

        private void BuildTarget()
        {
            // Everything here goes on the board, so the stand, shadow and rings shake and flip
            // with the face. The legs and post are added first so the rings cover their tops.
            SolidColorBrush wood = Kit.Frozen(Color.FromRgb(0x7A, 0x52, 0x30));
            foreach (int side in new int[] { -1, 1 })
            {
                board.Children.Add(new Line
                {
                    X1 = Cx + side * 60, Y1 = 278, X2 = Cx + side * 140, Y2 = 506,
                    Stroke = wood, StrokeThickness = 13, StrokeEndLineCap = PenLineCap.Round
                });
            }
            board.Children.Add(new Line
            {
                X1 = Cx, Y1 = 298, X2 = Cx, Y2 = 514,
                Stroke = Kit.Frozen(Color.FromRgb(0x63, 0x42, 0x26)), StrokeThickness = 10, StrokeEndLineCap = PenLineCap.Round
            });

            Ellipse shadow = new Ellipse
            {
                Width = 380, Height = 30,
                Fill = Kit.Frozen(Color.FromArgb(0x48, 0x20, 0x30, 0x10))
            };
            Canvas.SetLeft(shadow, Cx - 190);
            Canvas.SetTop(shadow, 498);
            board.Children.Add(shadow);

            // Rings are added largest first, so each smaller disc covers the last: the rim at R +
            // 20.64, a dashed groove at radius 182.32 midway between rim and face, the face at R,
            // then R − 8.6 and steps of 34.4 down to the gold disc of radius 34.4.
            Ring(R + 20.64, Color.FromRgb(0xE2, 0xC2, 0x78), Color.FromRgb(0xB8, 0x92, 0x4A), 3);
            Ellipse cut = new Ellipse
            {
                Width = 364.64, Height = 364.64,
                Stroke = Kit.Frozen(Color.FromArgb(0x60, 0x9C, 0x76, 0x34)), StrokeThickness = 2,
                StrokeDashArray = new DoubleCollection { 3, 5 }
            };
            Canvas.SetLeft(cut, Cx - 182.32);
            Canvas.SetTop(cut, Cy - 182.32);
            board.Children.Add(cut);

            Ring(R, Color.FromRgb(0xF4, 0xF2, 0xEA), Color.FromRgb(0x9A, 0x9A, 0x96), 2);
            Ring(R - 8.6, Color.FromRgb(0xFB, 0xFA, 0xF5), Color.FromRgb(0xC8, 0xC8, 0xC2), 1.5);
            Ring(R - 34.4, Color.FromRgb(0x26, 0x29, 0x30), Color.FromRgb(0x55, 0x5A, 0x60), 1.5);
            Ring(R - 68.8, Blue, Color.FromRgb(0x1C, 0x6A, 0xA6), 1.5);
            Ring(R - 103.2, Red, Color.FromRgb(0xAE, 0x26, 0x22), 1.5);
            Ring(R - 137.6, Gold, Color.FromRgb(0xC9, 0x9A, 0x16), 1.5);

            board.Children.Add(new Path
            {
                Data = Geometry.Parse("M-5,0 L5,0 M0,-5 L0,5"),
                Stroke = Kit.Frozen(Color.FromArgb(0x90, 0x55, 0x40, 0x00)), StrokeThickness = 1.5,
                RenderTransform = new TranslateTransform(Cx, Cy)
            });
        }

        private void Ring(double radius, Color fill, Color edge, double thickness)
        {
            Ellipse ellipse = new Ellipse
            {
                Width = radius * 2, Height = radius * 2,
                Fill = Kit.Frozen(fill), Stroke = Kit.Frozen(edge), StrokeThickness = thickness
            };
            Canvas.SetLeft(ellipse, Cx - radius);
            Canvas.SetTop(ellipse, Cy - radius);
            board.Children.Add(ellipse);
        }

        /// <summary>
        /// Builds an arrow whose local origin is the tip: a small dark hole mark at (0, 0) and a
        /// shaft running down and right to (30, 44), with fletching and nock at that end. Placing
        /// the origin at a point embeds the tip there, with the tail trailing toward the lower
        /// right where flights begin.
        /// </summary>
        private static Canvas ArrowShape()
        {
            Canvas arrow = new Canvas { IsHitTestVisible = false };
            arrow.Children.Add(new Ellipse { Width = 7, Height = 4, Fill = Kit.Frozen(Color.FromArgb(0x90, 0x10, 0x10, 0x10)), RenderTransform = new TranslateTransform(-3.5, -2) });
            arrow.Children.Add(new Line { X1 = 0, Y1 = 0, X2 = 30, Y2 = 44, Stroke = Kit.Frozen(Color.FromRgb(0x2E, 0x33, 0x38)), StrokeThickness = 4, StrokeStartLineCap = PenLineCap.Round });
            arrow.Children.Add(new Line { X1 = 1, Y1 = 1, X2 = 29, Y2 = 42, Stroke = Kit.Frozen(Color.FromArgb(0x80, 0xD8, 0xE2, 0xE8)), StrokeThickness = 1 });
            arrow.Children.Add(new Path { Data = Geometry.Parse("M22,32 L14,46 L30,44 Z"), Fill = Kit.Frozen(Color.FromRgb(0xF0, 0x8A, 0x2E)) });
            arrow.Children.Add(new Path { Data = Geometry.Parse("M22,32 L36,30 L30,44 Z"), Fill = Kit.Frozen(Color.FromRgb(0xF6, 0xF6, 0xF2)) });
            arrow.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = Kit.Frozen(Blue), RenderTransform = new TranslateTransform(27, 41) });
            return arrow;
        }

        // The hit's own measurements place it. The ring it lands in follows its offset, and the
        // side of the centre follows whether it was early or late.

        private static int Score(FeedbackHit hit)
        {
            double off = Math.Abs(hit.ErrorMs);
            if (hit.Grade == Grade.SOB) return 10;
            if (hit.Grade == Grade.OB) return off < 50 ? 9 : 8;
            // Other grades score by offset alone: 120 ms gives 7, 180 ms gives 6, 250 ms gives 5,
            // and 300 ms or more gives 0, which the popup shows as M.
            return off < 150 ? 7 : off < 200 ? 6 : off < 300 ? 5 : 0;
        }

        /// <summary>
        /// Returns where v sits between from and to, clamped to 0..1. An empty or inverted span
        /// returns 1, so a SobMs of 5 or less puts every SOB hit past 5 ms at the band's outer
        /// edge instead of dividing by zero.
        /// </summary>
        private static double Fraction(double v, double from, double to)
        {
            return to <= from ? 1.0 : Kit.Clamp01((v - from) / (to - from));
        }

        /// <summary>
        /// Maps a hit to a signed distance from the centre in target radii. Each grade owns a band:
        /// SOB up to 0.195, OB 0.205 to 0.595, then 0.605 upward, so a worse grade always
        /// lands further out. For example, an OB hit 75 ms off gives 0.405 + 0.190 × 0.5 = 0.5,
        /// which is 86 px from the centre.
        /// </summary>
        private static double Radius(FeedbackHit hit)
        {
            double off = Math.Abs(hit.ErrorMs);
            // An exact hit goes dead centre whatever its grade.
            if (off == 0) return 0;
            double r;
            if (hit.Grade == Grade.SOB)
                r = off <= 5 ? 0.045 * off / 5 : 0.055 + 0.140 * Fraction(off, 5, hit.SobMs);
            else if (hit.Grade == Grade.OB)
                r = off < 50 ? 0.205 + 0.190 * Fraction(off, hit.SobMs, 50) : 0.405 + 0.190 * Fraction(off, 50, 100);
            else
                r = off < 150 ? 0.605 + 0.190 * Fraction(off, 100, 150)
                    : off < 200 ? 0.805 + 0.135 * Fraction(off, 150, 200)
                    : off < 300 ? 0.955 + 0.040 * Fraction(off, 200, 300)
                    : 1.060 + 0.150 * Fraction(off, 300, 600);
            // A late hit (positive error) lands left of centre and an early one right. With R =
            // 172, the OB example at +75 ms lands at x = 751 − 86 = 665.
            return hit.ErrorMs > 0 ? -r : r;
        }

        // Hits are spread up and down by their beat index; the height is not a measurement, it
        // is what keeps arrows with the same offset visibly apart.
        private Point Tip(FeedbackHit hit)
        {
            // The hash ranges over −8..8, so tips spread up to 25.6 px above or below Cy. For
            // BeatIndex 0 it gives 19 % 17 − 8 = −6, a tip 19.2 px above centre. Negative indices
            // count as 0, and a zero-error hit stays exactly on the centre.
            double wobble = hit.ErrorMs == 0 ? 0 : (Math.Max(0, hit.BeatIndex) * 37L + 19) % 17 - 8;
            return new Point(Cx + Radius(hit) * R, Cy + wobble * 3.2);
        }

        private static Color ScoreColor(int score)
        {
            // Gold for 10, separate tints for 9 and 8, white for 5 to 7, and grey for a miss.
            if (score == 10) return Gold;
            if (score == 9) return Color.FromRgb(0xFF, 0x6B, 0x5E);
            if (score == 8) return Color.FromRgb(0x6F, 0xC3, 0xFF);
            return score < 5 ? Color.FromRgb(0xC8, 0xC8, 0xC8) : Colors.White;
        }

        /// <summary>
        /// Write-only. Turning rewards off suppresses boost banners, twinkles and ten-point spark
        /// bursts, and the setting is passed on to the counter.
        /// </summary>
        public bool Rewards { set { rewards = value; counter.Rewards = value; } }

        /// <summary>
        /// Resets for a new task: empties the queue and the face, cancels any flight, flip or
        /// shake, silences every pooled effect, and zeroes the streak tracking and the counter.
        /// </summary>
        public void Begin(FeedbackTask task)
        {
            queue.Clear();
            onTarget = 0;
            tens = 0;
            foreach (Arrow arrow in arrows) arrow.Shape.Visibility = Visibility.Hidden;
            flying.Visibility = Visibility.Hidden;
            trail.Opacity = 0;
            flyingActive = false;
            pendingShot = null;
            flyAt = landedAt = fullAt = swapAt = pulseAt = double.NegativeInfinity;
            boardTurn.ScaleX = 1;
            boardShake.X = boardShake.Y = 0;
            foreach (Spark spark in sparks) { spark.Start = double.NegativeInfinity; spark.Shape.Opacity = 0; }
            foreach (Popup popup in popups) { popup.Start = double.NegativeInfinity; popup.Box.Opacity = 0; }
            foreach (Ripple ripple in ripples) { ripple.Start = double.NegativeInfinity; ripple.Ring.Opacity = 0; }
            for (int i = 0; i < Twinkles; i++) { twinkleAt[i] = double.NegativeInfinity; twinkles[i].Opacity = 0; }
            run = bestRun = recordRun = 0;
            counter.Set(0);
            counter.SetGauge(task.BoostEvery);
            banner.Clear();
        }

        /// <summary>
        /// Only records the beat time; Animate derives the beat ring and the pennant swing from it.
        /// </summary>
        public void Pulse(double atMs) { pulseAt = atMs; }

        // An SOB hit extends the run; any other counted hit ends it.
        public void Hit(FeedbackHit hit)
        {
            // Queued before the count-in check, so count-in hits still fly and land.
            queue.Add(hit);
            // Count-in hits are drawn but never touch the SOB run.
            if (hit.CountIn) return;
            if (hit.Grade == Grade.SOB)
            {
                run++;
                if (run > bestRun) bestRun = run;
            }
            else
                run = 0;
        }

        /// <summary>
        /// Shows the banner for the boost count and arms one spark burst. Twinkles fire only when
        /// the current run is the best of the task and beats the best already celebrated. For
        /// example, a run of 6 celebrates once; after a later run of 4, only a run of 7 or more
        /// twinkles again.
        /// </summary>
        public void Boost(int count)
        {
            if (!rewards) return;
            banner.Show(count);
            boostPending = true;
            if (bestRun > recordRun && run >= bestRun) { recordRun = bestRun; Twinkle(); }
        }

        /// <summary>
        /// Arms every star with NaN and a random spot between 30 px and W − 30 horizontally and
        /// between 20 px and H − 40 vertically. Animate assigns the start times on its next frame.
        /// </summary>
        private void Twinkle()
        {
            for (int i = 0; i < Twinkles; i++)
            {
                twinkleAt[i] = double.NaN;
                twinkleMove[i].X = 30 + random.NextDouble() * (W - 60);
                twinkleMove[i].Y = 20 + random.NextDouble() * (H - 60);
            }
        }

        public void Streak(int current, int boostEvery) { counter.Streak(current, boostEvery); }
        public void Progress(double fraction) { }

        /// <summary>
        /// Hides every embedded arrow and clears fullAt. Callers that interrupt a flip reset swapAt
        /// and the board scale themselves.
        /// </summary>
        private void ClearTarget()
        {
            foreach (Arrow arrow in arrows) arrow.Shape.Visibility = Visibility.Hidden;
            onTarget = 0;
            fullAt = double.NegativeInfinity;
        }

        /// <summary>
        /// Places the next pooled arrow at tip, first clearing the face if all ten slots are used,
        /// so an eleventh arrow starts a fresh target at once. Only non-count-in tens advance the
        /// counter.
        /// </summary>
        private void Embed(FeedbackHit hit, Point tip)
        {
            if (onTarget >= ArrowsPerTarget) ClearTarget();
            Arrow arrow = arrows[onTarget];
            arrow.Move.X = tip.X;
            arrow.Move.Y = tip.Y;
            arrow.Shape.Visibility = Visibility.Visible;
            onTarget++;
            if (!hit.CountIn && Score(hit) == 10) { tens++; counter.Set(tens); }
        }

        /// <summary>
        /// A full face is cleared, and any flip in progress cancelled, before a new flight starts,
        /// so the arrow never lands on a face that is mid-turn.
        /// </summary>
        private void Shoot(FeedbackHit hit, double now)
        {
            if (onTarget >= ArrowsPerTarget)
            {
                ClearTarget();
                swapAt = double.NegativeInfinity;
                boardTurn.ScaleX = 1;
            }
            flyTo = Tip(hit);
            // Launches from 420 px right of centre and 60 px below the canvas bottom, so the arrow
            // enters from off-screen at the lower right.
            flyFrom = new Point(Cx + 420, 650);
            flyAt = now;
            flyingActive = true;
            flying.Visibility = Visibility.Visible;
            pendingShot = hit;
        }

        /// <summary>
        /// Position along the flight for t in 0..1: the straight line from flyFrom to flyTo lifted
        /// by 480 × t(1 − t). The arc meets both ends exactly and peaks 120 px above the line at t
        /// = 0.5.
        /// </summary>
        private Point FlightAt(double t)
        {
            double x = flyFrom.X + (flyTo.X - flyFrom.X) * t;
            double y = flyFrom.Y + (flyTo.Y - flyFrom.Y) * t - 480 * t * (1 - t);
            return new Point(x, y);
        }

        /// <summary>
        /// Ends the flight, embeds the pending hit, and starts its popup, its ripple and, for a
        /// rewarded non-count-in ten, an 8-spark burst. With no pending shot it only hides the
        /// flying arrow and the trail.
        /// </summary>
        private void Land(double now)
        {
            flyingActive = false;
            flying.Visibility = Visibility.Hidden;
            trail.Opacity = 0;
            FeedbackHit hit = pendingShot;
            if (hit == null) return;
            pendingShot = null;

            Embed(hit, flyTo);
            landedAt = now;
            // Only a landing that fills the face starts the swap countdown. A face filled by hits
            // embedded directly is cleared by the next Embed or Shoot instead.
            if (onTarget >= ArrowsPerTarget) fullAt = now;

            int score = Score(hit);
            Popup popup = popups[nextPopup];
            nextPopup = (nextPopup + 1) % popups.Length;
            // Count-in hits show a dot and misses show M.
            popup.Text.Text = hit.CountIn ? "·" : score == 0 ? "M" : score.ToString(Kit.Ci);
            popup.Text.Foreground = Kit.Frozen(ScoreColor(score));
            // The offsets centre the 80 px popup on the tip and start it 70 px above.
            popup.X = flyTo.X - 40;
            popup.Y = flyTo.Y - 70;
            popup.Start = now;

            Ripple ripple = ripples[nextRipple];
            nextRipple = (nextRipple + 1) % ripples.Length;
            Canvas.SetLeft(ripple.Ring, flyTo.X - 20);
            Canvas.SetTop(ripple.Ring, flyTo.Y - 20);
            ripple.Ring.Stroke = Kit.Frozen(ScoreColor(score));
            ripple.Start = now;

            if (!hit.CountIn && score == 10 && rewards) Burst(flyTo, 8, now);
        }

        /// <summary>
        /// Starts up to count sparks at the given point, using only idle pool entries, so fewer
        /// start when the pool is busy. Speeds run 0.10 to 0.32 px per ms in a random direction
        /// with a 0.08 px per ms upward bias, and about one spark in three is white.
        /// </summary>
        private void Burst(Point at, int count, double now)
        {
            int started = 0;
            foreach (Spark spark in sparks)
            {
                if (started == count) break;
                if (now - spark.Start < SparkMs) continue;
                double angle = random.NextDouble() * Math.PI * 2;
                double speed = 0.10 + random.NextDouble() * 0.22;
                spark.Start = now;
                spark.X = at.X;
                spark.Y = at.Y;
                spark.Vx = Math.Cos(angle) * speed;
                spark.Vy = Math.Sin(angle) * speed - 0.08;
                ((SolidColorBrush)spark.Shape.Fill).Color = random.Next(3) == 0 ? Colors.White : Gold;
                started++;
            }
        }

        /// <summary>
        /// Builds a tapering ribbon behind the arrow, covering the last 0.45 of flight progress and
        /// sampled at 13 points from the head (i = 0) to the tail.
        /// </summary>
        private void Trail(double t)
        {
            const int steps = 12;
            const double ahead = 0.45;
            double fromT = Math.Max(0, t - ahead);
            // Right after launch the span is too short to draw, so the trail is hidden instead of
            // shown as a sliver.
            if (t - fromT < 0.02) { trail.Opacity = 0; return; }
            Point[] top = new Point[steps + 1];
            Point[] bottom = new Point[steps + 1];
            for (int i = 0; i <= steps; i++)
            {
                double at = t - (t - fromT) * i / steps;
                Point p = FlightAt(at);
                // Direction comes from a point 0.02 earlier on the curve. At the very start both
                // points coincide; len is then clamped, so the offset becomes zero rather than a
                // division by zero.
                Point before = FlightAt(Math.Max(0, at - 0.02));
                double dx = p.X - before.X, dy = p.Y - before.Y;
                double len = Math.Max(0.001, Math.Sqrt(dx * dx + dy * dy));
                // Half-width at the head is 8 px at launch and 3 px at impact, tapering linearly
                // to zero at the tail. For example, a head at progress 0.5 is 5.5 px wide on each
                // side.
                double half = (3 + 5 * (1 - at)) * (1.0 - i / (double)steps);
                // Offsets the sample along the unit normal (−dy, dx) on one side and along its
                // opposite on the other.
                top[i] = new Point(p.X - dy / len * half, p.Y + dx / len * half);
                bottom[i] = new Point(p.X + dy / len * half, p.Y - dx / len * half);
            }
            StreamGeometry geometry = new StreamGeometry();
            using (StreamGeometryContext ctx = geometry.Open())
            {
                // Runs forward along one edge and back along the other to form one closed, filled
                // outline; the segments are unstroked because only the fill is shown.
                ctx.BeginFigure(top[0], true, true);
                for (int i = 1; i <= steps; i++) ctx.LineTo(top[i], false, false);
                for (int i = steps; i >= 0; i--) ctx.LineTo(bottom[i], false, false);
            }
            geometry.Freeze();
            trail.Data = geometry;
            // The gradient runs from the arrow's current point to the tail, so the trail fades out
            // behind the arrow.
            trailFill.StartPoint = FlightAt(t);
            trailFill.EndPoint = FlightAt(fromT);
            trail.Opacity = 1;
        }

        /// <summary>
        /// Advances every animation to now and returns whether another frame is needed; expectBeats
        /// alone is enough to request one.
        /// </summary>
        public bool Animate(double now, bool expectBeats)
        {
            bool more = expectBeats;

            // A new hit cuts the current flight short by landing it now. Of several queued hits
            // only the last one flies; the rest embed straight away at their tips, in arrival
            // order.
            if (queue.Count > 0)
            {
                if (flyingActive) Land(now);
                for (int i = 0; i < queue.Count - 1; i++) Embed(queue[i], Tip(queue[i]));
                Shoot(queue[queue.Count - 1], now);
                queue.Clear();
            }

            if (flyingActive)
            {
                more = true;
                double t = Kit.Clamp01((now - flyAt) / FlightMs);
                // Eases the flight out as 1 − (1 − t)², so the arrow is fastest at launch; at t =
                // 0.5 it is already 0.75 of the way along.
                double e = 1 - (1 - t) * (1 - t);
                Point p = FlightAt(e);
                flyingMove.X = p.X;
                flyingMove.Y = p.Y;
                // Shrinks from 3× at launch to normal size at impact, suggesting distance.
                flyingSize.ScaleX = flyingSize.ScaleY = 3 - 2 * e;
                Trail(e);
                if (t >= 1) Land(now);
            }

            double since = now - landedAt;
            // Decaying shake: one and a half sine cycles over 220 ms after each landing, fading
            // linearly to zero. The board moves up to 3 px vertically and 1.5 px sideways.
            double shake = since >= 0 && since < ShakeMs
                ? Math.Sin(since / ShakeMs * Math.PI * 3) * (1 - since / ShakeMs) : 0;
            boardShake.Y = -3 * shake;
            boardShake.X = 1.5 * shake;
            if (shake != 0) more = true;

            // Starts the flip once a landing has left the face full for 650 ms and no flip is
            // already running.
            if (onTarget >= ArrowsPerTarget && !double.IsNegativeInfinity(fullAt)
                && double.IsNegativeInfinity(swapAt) && now - fullAt >= SwapDelayMs) swapAt = now;
            if (!double.IsNegativeInfinity(swapAt))
            {
                more = true;
                double t = Kit.Clamp01((now - swapAt) / SwapMs);
                // The face is edge-on at the midpoint, so clearing it there hides the swap; the
                // onTarget check limits it to one clear per flip.
                if (t >= 0.5 && onTarget >= ArrowsPerTarget) ClearTarget();
                // ScaleX follows |cos(πt)|: 1 at the start, edge-on at t = 0.5 (floored at 0.02),
                // and back to 1 at t = 1.
                boardTurn.ScaleX = Math.Max(0.02, Math.Abs(Math.Cos(t * Math.PI)));
                if (t >= 1) { swapAt = double.NegativeInfinity; boardTurn.ScaleX = 1; }
            }

            double pulse = Kit.Fade(now - pulseAt, PulseMs);
            // Tying opacity to ScaleX fades the beat ring while the face is turned.
            beatRing.Opacity = pulse * boardTurn.ScaleX;
            // As pulse falls from 1 to 0, the ring grows from normal size to 2.3 times.
            beatScale.ScaleX = beatScale.ScaleY = 1 + 1.3 * (1 - pulse);

            // The sine's elapsed time is clamped to 0..900 ms and scaled by a 900 ms fade. Even
            // and odd pennants tilt opposite ways by up to 7 degrees.
            double flap = Math.Sin(Math.Max(0, Math.Min(900, now - pulseAt)) / 180) * Kit.Fade(now - pulseAt, 900);
            for (int i = 0; i < pennants.Count; i++) pennants[i].Angle = flap * (i % 2 == 0 ? 7 : -7);

            foreach (Popup popup in popups)
            {
                double age = now - popup.Start;
                // Popups that have expired or not yet started are hidden once and then skipped;
                // the opacity check avoids rewriting the same value every frame.
                if (age < 0 || age > PopupMs) { if (popup.Box.Opacity != 0) popup.Box.Opacity = 0; continue; }
                more = true;
                double frac = age / PopupMs;
                popup.Move.X = popup.X;
                // Rises 46 px over its lifetime with a smoothed curve.
                popup.Move.Y = popup.Y - 46 * Kit.Smooth(frac);
                popup.Size.ScaleX = popup.Size.ScaleY = 0.7 + 0.5 * Kit.Fade(age, 200) + 0.3 * Math.Min(1, age / 120);
                // Fully opaque for the first 70% (665 ms), then fading linearly to zero at 950 ms.
                popup.Box.Opacity = frac < 0.7 ? 1 : (1 - frac) / 0.3;
            }

            foreach (Ripple ripple in ripples)
            {
                double age = now - ripple.Start;
                if (age < 0 || age > RippleMs) { if (ripple.Ring.Opacity != 0) ripple.Ring.Opacity = 0; continue; }
                more = true;
                // Grows from 0.4 to 1.8 times its 40 px size while fading out over 520 ms.
                ripple.Size.ScaleX = ripple.Size.ScaleY = 0.4 + 1.4 * (age / RippleMs);
                ripple.Ring.Opacity = 1 - age / RippleMs;
            }

            if (banner.Animate(now))
            {
                more = true;
                double age = banner.Age(now);
                // Fires the armed 30-spark burst at the target centre on the first frame the
                // banner animates after Boost.
                if (boostPending)
                {
                    boostPending = false;
                    Burst(new Point(Cx, Cy), 30, now);
                }
                // Two 600 ms pulses: the ring grows from 0.2 to 1.3 times the face while fading,
                // then stays hidden once the banner is 1200 ms old.
                double frac = (age % 600) / 600;
                boostRing.Opacity = age < 1200 ? (1 - frac) * 0.9 : 0;
                boostScale.ScaleX = boostScale.ScaleY = 0.2 + 1.1 * frac;
            }
            else
                boostRing.Opacity = 0;

            for (int i = 0; i < Twinkles; i++)
            {
                // Armed stars get their start time here, up to 1.8 s ahead, which staggers the
                // celebration.
                if (double.IsNaN(twinkleAt[i])) twinkleAt[i] = now + random.NextDouble() * TwinkleSpreadMs;
                double age = double.IsNegativeInfinity(twinkleAt[i]) ? -1 : now - twinkleAt[i];
                if (double.IsNegativeInfinity(twinkleAt[i]) || age > TwinkleMs) { if (twinkles[i].Opacity != 0) twinkles[i].Opacity = 0; continue; }
                more = true;
                // Stars still waiting keep frames coming but are not drawn yet.
                if (age < 0) continue;
                // Half a sine over 900 ms: opacity peaks at 1 at 450 ms and returns to 0, while
                // scale goes from 0.3 up to 1.2 and back.
                double grow = Math.Sin(age / TwinkleMs * Math.PI);
                twinkles[i].Opacity = grow;
                twinkleSize[i].ScaleX = twinkleSize[i].ScaleY = 0.3 + 0.9 * grow;
            }

            foreach (Spark spark in sparks)
            {
                double age = now - spark.Start;
                if (age < 0 || age > SparkMs) { if (spark.Shape.Opacity != 0) spark.Shape.Opacity = 0; continue; }
                more = true;
                spark.Move.X = spark.X + spark.Vx * age;
                // Ballistic motion from the burst point with downward gravity of 0.00022 px per
                // ms²; opacity falls linearly to zero over 900 ms.
                spark.Move.Y = spark.Y + spark.Vy * age + 0.00022 * age * age;
                spark.Shape.Opacity = 1 - age / SparkMs;
            }

            // Keeps frames coming while the beat ring or the pennants are still moving, even with
            // nothing else active.
            return more || pulse > 0 || flap != 0;
        }

        /// <summary>
        /// One pooled embedded arrow: the shape and the translate that places its tip on the board.
        /// </summary>
        private sealed class Arrow
        {
            public Canvas Shape;
            public TranslateTransform Move;
        }

        /// <summary>
        /// Start is negative infinity while idle; X and Y give the launch point, and Vx and Vy the
        /// velocity in px per ms.
        /// </summary>
        private sealed class Spark
        {
            public Path Shape;
            public TranslateTransform Move;
            public double X, Y, Vx, Vy, Start = double.NegativeInfinity;
        }

        /// <summary>
        /// X and Y give the popup's starting corner before it rises, and Start gives its age.
        /// </summary>
        private sealed class Popup
        {
            public TextBlock Text;
            public Border Box;
            public TranslateTransform Move;
            public ScaleTransform Size;
            public double X, Y, Start = double.NegativeInfinity;
        }

        /// <summary>
        /// Start drives both the ring's growth and its fade.
        /// </summary>
        private sealed class Ripple
        {
            public Ellipse Ring;
            public ScaleTransform Size;
            public double Start = double.NegativeInfinity;
        }
    }
}
