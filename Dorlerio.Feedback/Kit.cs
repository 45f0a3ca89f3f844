/*
 * Shared toolkit for feedback scenes: a font stack, an invariant culture, a palette, the fixed
 * design size, easing helpers and a star shape, plus three visuals built on them. RewardCounter
 * shows an icon and count with a row of streak dots. CardStrip lights the one of five cards that a
 * FeedbackHit names and pops it briefly; BoostBanner pops and fades a boost line. Both animated
 * visuals record state in Show, set a pending flag, and let the next Animate(now) stamp the start
 * time from the render clock, so timing runs from the first drawn frame rather than from the call.
 * Animate returns whether frames are still needed, and Clear returns to idle.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System;

namespace Dorlerio.Feedback
{
    public static class Kit
    {
        public static readonly FontFamily Font =
            new FontFamily("Segoe UI Variable Text, Segoe UI, Malgun Gothic");

        /// <summary>
        /// Every number shown goes through this culture, so digits and separators do not vary with
        /// the user's locale.
        /// </summary>
        public static readonly System.Globalization.CultureInfo Ci =
            System.Globalization.CultureInfo.InvariantCulture;

        public static readonly Color Gold      = Color.FromRgb(245, 183,  46);
        public static readonly Color SoftGold  = Color.FromRgb(255, 224, 122);
        public static readonly Color Good      = Color.FromRgb(47, 181, 107);

        /// <summary>
        /// Design canvas size in device-independent units.
        /// </summary>
        public const double Width  = 1422;
        public const double Height = 590;

        /// <summary>
        /// An attached double set on a scene; unset, it reads as the centre of the design width,
        /// 1422 / 2 = 711.
        /// </summary>
        public static readonly DependencyProperty FocusXProperty =
            DependencyProperty.RegisterAttached(
                "FocusX", typeof(double), typeof(Kit), new PropertyMetadata(Width / 2));

        public static void SetFocusX(DependencyObject scene, double x)
        { scene.SetValue(FocusXProperty, x); }
        public static double GetFocusX(DependencyObject scene)
        { return (double)scene.GetValue(FocusXProperty); }

        /// <summary>
        /// Labels are not hit-testable and never wrap, so they cannot take input from the scene or
        /// reflow.
        /// </summary>
        public static TextBlock Label(string text, double size, FontWeight weight, Color color)
        {
            var t = new TextBlock { Text = text, FontSize = size, FontWeight = weight,
                                    Foreground = Frozen(color), FontFamily = Font,
                                    TextWrapping = TextWrapping.NoWrap };
            t.IsHitTestVisible = false;
            return t;
        }

        /// <summary>
        /// A frozen brush cannot be changed afterwards and can be shared freely, which is why every
        /// brush here is frozen before use.
        /// </summary>
        public static SolidColorBrush Frozen(Color color)
        { var b = new SolidColorBrush(color); b.Freeze(); return b; }

        /// <summary>
        /// Drops the sign and rounds to whole milliseconds: -12.6 gives "13" and 0.4 gives "0".
        /// Early versus late is shown by the card position and the lean instead.
        /// </summary>
        public static string Ms(double error) { return Math.Abs(error).ToString("0", Ci); }

        /// <summary>
        /// Indexed by card 0..4 and mirrored, so card i and card 4 - i share a colour.
        /// </summary>
        public static readonly Color[] GradeColors =
        {
            Color.FromRgb(214,  58,  47),   // BB: strong red, shared by the red cards
            Color.FromRgb(244, 193,  49),   // OB, shared by the yellow cards
            Color.FromRgb( 30, 148,  92),   // SOB, the green card
            Color.FromRgb(244, 193,  49),
            Color.FromRgb(214,  58,  47),
        };

        // Card surfaces: red, yellow, green, yellow, red.
        public static readonly Color[] CardFills =
        {
            Color.FromRgb(244,  12,  12),
            Color.FromRgb(244, 240,   8),
            Color.FromRgb(126, 234,  58),
            Color.FromRgb(244, 240,   8),
            Color.FromRgb(244,  12,  12),
        };

        /// <summary>
        /// Returns the horizontal offset that nudges the centre card's digits away from the sign of
        /// the error: early hits (positive) lean left, late hits lean right. One-digit values shift
        /// a full digit width, longer ones half a digit per extra digit, so "7" moves one digit and
        /// "123" moves one digit too.
        /// </summary>
        public static double SobLean(TextBlock number, double error)
        {
            // An error that rounds to "0" shows no direction, so the digits stay centred.
            string ms = Ms(error);
            if (ms == "0") return 0;
            var typeface = new Typeface(number.FontFamily, number.FontStyle, number.FontWeight,
                                        number.FontStretch);
            // One digit's width is measured in the block's own font and size, so the shift scales
            // with the label.
            double digit = new FormattedText("0", Ci, FlowDirection.LeftToRight, typeface,
                                             number.FontSize, Brushes.Black, 1).WidthIncludingTrailingWhitespace;
            // With digit width d: "7" shifts d, "45" shifts d/2, "123" shifts d, "1234" shifts
            // 1.5d.
            double shift = ms.Length == 1 ? digit : (ms.Length - 1) * digit / 2;
            // Positive errors give a negative X (left), negative errors a positive X (right).
            return (error > 0 ? -1 : 1) * shift;
        }

        // 1 at start, 0 at end, quadratic out: 'fade out' inside a length the design already owns.
        public static double Fade(double t, double length)
        {
            // Outside [0, length] the result is 0; an age measured from a NegativeInfinity stamp
            // is +infinity, so an unstamped animation reads as finished. Example: t = 65, length =
            // 260 gives p = 0.75 and 0.5625.
            if (t < 0 || t > length) return 0;
            double p = 1 - t / length;
            return p * p;
        }

        public static double Clamp01(double v) { return v < 0 ? 0 : v > 1 ? 1 : v; }

        /// <summary>
        /// Smoothstep 3v² - 2v³ on the clamped input: 0.25 gives 0.15625, 0.5 gives 0.5, 1 gives 1.
        /// </summary>
        public static double Smooth(double v)
        {
            v = Clamp01(v);
            return v * v * (3 - 2 * v);
        }

        // Five-point star polygon.
        public static Geometry Star(double radius)
        {
            var points = new PointCollection();
            // Ten vertices 36° apart starting straight up (-90°, since screen y grows downward),
            // alternating the outer radius and 0.45 of it, centred on the origin.
            for (int i = 0; i < 10; i++)
            {
                double a = -Math.PI / 2 + i * Math.PI / 5, r = i % 2 == 0 ? radius : radius * 0.45;
                points.Add(new Point(Math.Cos(a) * r, Math.Sin(a) * r));
            }
            var figure = new PathFigure { StartPoint = points[0], IsClosed = true, IsFilled = true };
            figure.Segments.Add(new PolyLineSegment(points, true));
            var geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            geometry.Freeze();
            return geometry;
        }
    }

    /// <summary>
    /// Semi-transparent rounded badge: the count line on top and the milestone gauge below, stacked
    /// vertically.
    /// </summary>
    public sealed class RewardCounter : Border
    {
        private readonly string icon; private readonly TextBlock count;
        private readonly StackPanel gauge = new StackPanel { Orientation = Orientation.Horizontal };
        /// <summary>
        /// The clamped dot count; it equals the number of ellipses in the gauge and is the modulus
        /// for Streak.
        /// </summary>
        private int every = 4;

        public RewardCounter(string icon)
        {
            this.icon = icon;
            count = Kit.Label("", 34, FontWeights.Bold, Kit.SoftGold);
            Background = Kit.Frozen(Color.FromArgb(85, 16, 24, 48));
            CornerRadius = new CornerRadius(18);
            Padding = new Thickness(18, 8, 18, 10);
            IsHitTestVisible = false;
            Child = new StackPanel { Children = { count, gauge } };
            Set(0);
            SetGauge(4);   // BoostEvery's default
        }

        public void Set(int value) { count.Text = icon + " " + value.ToString(Kit.Ci); }

        public bool Rewards { set { gauge.Visibility = value ? Visibility.Visible : Visibility.Collapsed; } }

        // The milestone gauge: BoostEvery unfilled dots under the count; the streak fills them.
        public void SetGauge(int boostEvery)
        {
            // Example: 0 becomes 1 dot and 20 becomes 12.
            every = Math.Max(1, Math.Min(12, boostEvery));   // clamped to what fits
            // The gauge is rebuilt from scratch, so all dots restart unfilled until the next
            // Streak call.
            gauge.Children.Clear();
            for (int i = 0; i < every; i++)
                gauge.Children.Add(new Ellipse
                {
                    Width = 12, Height = 12, Margin = new Thickness(0, 6, 6, 0),
                    Fill = Kit.Frozen(Color.FromArgb(80, 255, 255, 255)),
                });
        }

        public void Streak(int current, int boostEvery)
        {
            if (boostEvery != every) SetGauge(boostEvery);
            // With every = 4: current 6 fills 2 dots, and current 8 fills 0, so the gauge empties
            // each time the streak reaches a multiple. A negative streak fills none.
            int filled = current % every;
            for (int i = 0; i < gauge.Children.Count; i++)
                ((Ellipse)gauge.Children[i]).Fill = Kit.Frozen(
                    i < filled ? Kit.Gold : Color.FromArgb(80, 255, 255, 255));
        }
    }

    /// <summary>
    /// Look-only settings for CardStrip; it reads them once in its constructor, so later changes to
    /// a style object have no effect on an existing strip.
    /// </summary>
    public sealed class CardStyle
    {
        // Defaults; a scene overrides for its look.
        public Color Outline  = Color.FromArgb(200, 244, 244, 244);
        public Color InnerLine = Color.FromArgb(85, 48, 48, 48);
        public Color Number   = Color.FromRgb(18, 30, 242);

        public double Radius = 8;
        /// <summary>
        /// The scale applies to the whole strip, bar included, around its bottom centre.
        /// </summary>
        public double Scale  = 0.62;       // < 1 draws the compact frame and the bar behind it
        public bool   Bar    = true;       // the dark pill behind the strip
    }

    public sealed class CardStrip : Canvas
    {
        /// <summary>
        /// StripWidth is 5 × 164 - 14 = 806.
        /// </summary>
        public const double CardWidth = 150, CardHeight = 58, Gap = 14;
        const double PopMs = 260;                                 // judgement flash on the hit card
        /// <summary>
        /// Each halo is the card plus these outsets on every side: 150 + 2 × 52 = 254 by 58 + 2 ×
        /// 40 = 138.
        /// </summary>
        const double GlowX = 52, GlowY = 40;                      // halo outset (glow 254x138)

        readonly CardStyle style;
        /// <summary>
        /// Set by Show and consumed by the next Animate, which takes that frame's time as the flash
        /// start.
        /// </summary>
        bool pending;       // a judgement stamps the render clock
        readonly Border[] cards = new Border[5], inner = new Border[5];
        readonly Rectangle[] glows = new Rectangle[5];
        readonly TextBlock[] numbers = new TextBlock[5];
        readonly ScaleTransform[] scales = new ScaleTransform[5];
        readonly TranslateTransform lean = new TranslateTransform();   // shifts the centre card's digits
        int active = -1;                   // the most recent judgement's card; idle scenes show none
        /// <summary>
        /// NegativeInfinity makes the flash age infinite, so Fade yields 0 until a judgement is
        /// stamped.
        /// </summary>
        double litAt = double.NegativeInfinity;

        public CardStrip(CardStyle style)
        {
            // A null style falls back to the defaults.
            this.style = style ?? new CardStyle();
            Width = StripWidth; Height = CardHeight;
            IsHitTestVisible = false;
            if (this.style.Scale < 1)
            {
                if (this.style.Bar)
                {
                    // The bar is 48 wider and 28 taller than the strip and is offset by -24, -14,
                    // so it overhangs 24 at each side and 14 above and below.
                    var bar = new Border { Width = StripWidth + 48, Height = 86, CornerRadius = new CornerRadius(22),
                                           Background = Kit.Frozen(Color.FromArgb(72, 16, 24, 48)),
                                           BorderBrush = Kit.Frozen(Color.FromArgb(112, 255, 255, 255)),
                                           BorderThickness = new Thickness(1.5) };
                    SetLeft(bar, -24); SetTop(bar, -14); Children.Add(bar);
                }
                // Pivot is the bottom centre (403, 58), so the compact strip shrinks toward its
                // lower edge.
                RenderTransform = new ScaleTransform(this.style.Scale, this.style.Scale, StripWidth / 2, CardHeight);
            }
            // Halos are added before any card, so in the Canvas they draw behind every card. Their
            // pivot (127, 69) is the halo's centre, so they grow outward evenly.
            for (int i = 0; i < 5; i++)
            {
                double x = i * (CardWidth + Gap);
                scales[i] = new ScaleTransform(1, 1, 127, 69);
                glows[i] = new Rectangle
                {
                    Width = 254, Height = 138, Fill = Glow(Kit.CardFills[i]), Opacity = 0,
                    RenderTransform = scales[i],
                };
                SetLeft(glows[i], x - GlowX); SetTop(glows[i], -GlowY); Children.Add(glows[i]);
            }
            for (int i = 0; i < 5; i++)
            {
                numbers[i] = Kit.Label("", 40, FontWeights.Normal, this.style.Number);
                numbers[i].HorizontalAlignment = HorizontalAlignment.Center;
                numbers[i].VerticalAlignment = VerticalAlignment.Center;
                numbers[i].Margin = new Thickness(0, -4, 0, 0);   // digits have cap-height bearing
                // Only the centre card's digits take the lean; SobLean is applied to no other
                // card.
                if (i == 2) numbers[i].RenderTransform = lean;
                inner[i] = new Border
                {
                    CornerRadius = new CornerRadius(Math.Max(0, this.style.Radius - 2)),
                    BorderThickness = new Thickness(1),
                    BorderBrush = Kit.Frozen(this.style.InnerLine),   // inset border expressed as a hairline
                    Child = numbers[i],
                };
                cards[i] = new Border
                {
                    Width = CardWidth, Height = CardHeight, CornerRadius = new CornerRadius(this.style.Radius),
                    BorderThickness = new Thickness(2), Child = inner[i],
                };
                // Pivot at the card's centre, so the pop grows the card in place.
                cards[i].RenderTransform = new ScaleTransform(1, 1, CardWidth / 2, CardHeight / 2);
                SetLeft(cards[i], i * (CardWidth + Gap));
                // Every card starts in the idle look.
                Rest(i);
                Children.Add(cards[i]);
            }
        }

        /// <summary>
        /// Solid out to 45% of the radius, 176 alpha at 62%, transparent at the edge, in the card's
        /// own colour.
        /// </summary>
        static Brush Glow(Color c)
        {
            var brush = new RadialGradientBrush();
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(255, c.R, c.G, c.B), 0.45));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(176, c.R, c.G, c.B), 0.62));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 1));
            brush.Freeze();
            return brush;
        }

        public static double StripWidth { get { return (CardWidth + Gap) * 5 - Gap; } }

        public void Clear()
        {
            if (active >= 0) Rest(active);
            active = -1; litAt = double.NegativeInfinity; pending = false;
        }

        public void Show(FeedbackHit hit)
        {
            // Out-of-range cards are clamped, so -3 lights card 0 and 9 lights card 4.
            int card = Math.Max(0, Math.Min(4, hit.Card));
            // Only a different previous card is reset; a repeat on the same card is repainted in
            // place and flashes again.
            if (active >= 0 && active != card) Rest(active);
            active = card;
            Color fill = Kit.CardFills[card];
            cards[card].Background = Kit.Frozen(fill);
            // The border is the fill at 85%, truncated: red (244, 12, 12) gives (207, 10, 10).
            cards[card].BorderBrush = Kit.Frozen(Color.FromArgb(255, (byte)(fill.R * 0.85),
                                                                     (byte)(fill.G * 0.85), (byte)(fill.B * 0.85)));
            inner[card].BorderBrush = Brushes.Transparent;
            glows[card].Opacity = 0.85;
            numbers[card].Text = Kit.Ms(hit.ErrorMs);
            if (card == 2) lean.X = Kit.SobLean(numbers[card], hit.ErrorMs);
            pending = true;
        }

        void Rest(int card)
        {
            cards[card].Background = Brushes.Transparent;
            cards[card].BorderBrush = Kit.Frozen(style.Outline);
            inner[card].BorderBrush = Kit.Frozen(style.InnerLine);
            glows[card].Opacity = 0;
            numbers[card].Text = "";
            Scale(card, 1);
        }

        /// <summary>
        /// Scales the card and its halo together so the halo stays aligned with the card.
        /// </summary>
        void Scale(int card, double s) { var t = (ScaleTransform)cards[card].RenderTransform; t.ScaleX = t.ScaleY = s; scales[card].ScaleX = scales[card].ScaleY = s; }

        // Returns true while a judgement flash is still running, so the caller can keep drawing.
        public bool Animate(double now)
        {
            if (pending) { pending = false; litAt = now; }
            if (active < 0) return false;
            // The flash runs 260 ms. At 130 ms, f = 0.25, giving scale 1.02 and halo opacity
            // 0.8875. Once f reaches 0 the card stays lit at scale 1 and opacity 0.85, and false
            // is returned.
            double f = Kit.Fade(now - litAt, PopMs);
            Scale(active, 1 + 0.08 * f);
            glows[active].Opacity = 0.85 + 0.15 * f;
            return f > 0;
        }
    }

    // The boost celebration line. A scene constructs one, places it, then calls Show(n) at every
    // boost and Animate(t) from its frame tick; it stays visible for BoostBanner.Length.
    public sealed class BoostBanner : Border
    {
        /// <summary>
        /// Total visible time in milliseconds; Animate uses it for both the fade and the visibility
        /// check.
        /// </summary>
        public const double Length = 1600;
        bool pending;
        readonly ScaleTransform scale = new ScaleTransform(1, 1);
        readonly TextBlock face = new TextBlock();
        /// <summary>
        /// ShadowDepth 0 centres the shadow under the text, so it reads as a halo rather than a
        /// drop shadow.
        /// </summary>
        readonly System.Windows.Media.Effects.DropShadowEffect shadow =
            new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 12, ShadowDepth = 0, Opacity = 0.55,
                Color = Color.FromRgb(16, 24, 48),
            };

        double at = double.NegativeInfinity;           // NegativeInfinity = hidden

        /// <summary>
        /// Forwards to the inner text, since the banner itself is a Border.
        /// </summary>
        public Brush Foreground { get { return face.Foreground; } set { face.Foreground = value; } }

        /// <summary>
        /// Restyles the halo in place; the same effect object stays attached to the text.
        /// </summary>
        public void Glow(Color color, double blur, double opacity)
        {
            shadow.Color = color; shadow.BlurRadius = blur; shadow.Opacity = opacity;
        }

        public BoostBanner(double size = 44)
        {
            face.FontFamily = Kit.Font;
            face.FontSize = size; face.FontWeight = FontWeights.Bold;
            face.Foreground = Kit.Frozen(Kit.SoftGold);
            face.TextAlignment = TextAlignment.Center;
            face.Effect = shadow;
            Child = face; Width = 600;
            Opacity = 0; IsHitTestVisible = false;
            // The cache renders at 1.3 times size, which equals the peak pop scale reached in
            // Animate.
            CacheMode = new BitmapCache(1.3);
            RenderTransform = scale; RenderTransformOrigin = new Point(0.5, 0.5);
        }

        public void Show(int count)
        {
            // Replaces the text right away but only flags the start; the timing begins on the next
            // Animate.
            face.Text = "Boost ×" + count.ToString(Kit.Ci) + "!";
            pending = true;
        }

        public void Clear()
        {
            at = double.NegativeInfinity; pending = false; Opacity = 0;
        }

        /// <summary>
        /// Also consumes the pending flag, so a Show is stamped by whichever of Age or Animate runs
        /// first. Unstamped, the result is +infinity.
        /// </summary>
        public double Age(double now)
        {
            if (pending) { pending = false; at = now; }   // stamped with this tick's clock
            return now - at;
        }

        // True only while shown.
        public bool Animate(double now)
        {
            double age = Age(now);
            // A negative age cannot occur after stamping in the same tick, but it is still
            // guarded.
            bool shown = age >= 0 && age <= Length;
            // Fully opaque until 1200 ms, then linear to 0 over the last 400 ms: age 1400 gives
            // 0.5.
            Opacity = shown ? (age < 1200 ? 1 : (Length - age) / 400) : 0;
            // Pops from 1.3 down to 1 over the first 300 ms: at 150 ms, Fade gives 0.25 and the
            // scale is 1.075.
            scale.ScaleX = scale.ScaleY = 1 + 0.3 * Kit.Fade(age, 300);
            return shown;
        }
    }
}
