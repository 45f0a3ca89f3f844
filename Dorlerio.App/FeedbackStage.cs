/*
 * Draws timing feedback on a WPF grid: a pulsing disc, five grade cards, an error readout with a
 * boost badge, a streak gauge of dots, and a pooled layer of star sparks over an optional
 * background picture. The event methods (Pulse, Hit, Boost, Streak) only store text and start
 * times. Animate, called once per frame with the current time, turns those times into opacity and
 * scale values, and returns whether another frame is still needed. A start time of NaN means
 * "start on the next frame", and Animate replaces it with nowMs. Bursts work the same way:
 * QueueBurst records the request and Animate emits it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Dorlerio.Core;
using Dorlerio.Feedback;

namespace Dorlerio.App
{
    internal sealed class FeedbackStage : Grid, IFeedbackScene
    {
        public FrameworkElement View { get { return this; } }

        /// <summary>
        /// Clears all timers, card texts and sparks, sets the streak to 0, then rebuilds the gauge
        /// for the task's boost interval.
        /// </summary>
        public void Begin(FeedbackTask task)
        {
            Reset();
            SetGauge(task.BoostEvery);
        }

        /// <summary>
        /// Durations are in milliseconds. Idle is the opacity of every card that is not lit.
        /// </summary>
        const double PulseMs = 220, CardPopMs = 260, BoostMs = 1400, Idle = 0.25, SparkMs = 900;

        readonly Ellipse ring = new Ellipse { Width = 132, Height = 132, StrokeThickness = 10 };
        readonly Ellipse disc = new Ellipse { Width = 56, Height = 56 };
        /// <summary>
        /// The centre (28,28) is the middle of the 56×56 disc, so the pulse grows the disc around
        /// its own centre.
        /// </summary>
        readonly ScaleTransform discScale = new ScaleTransform(1, 1, 28, 28);
        /// <summary>
        /// Indexed by grade 0..4. The same index selects the entries in cardScale and cardValue.
        /// </summary>
        readonly Border[] cards = new Border[5], glows = new Border[5];
        readonly TranslateTransform sobShift = new TranslateTransform();
        readonly ScaleTransform[] cardScale = new ScaleTransform[5];
        readonly TextBlock[] cardValue = new TextBlock[5];
        readonly StackPanel cardRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        readonly TextBlock error = Ui.Number("", 44);
        readonly Border boost;
        readonly TextBlock boostText;
        readonly ScaleTransform boostScale = new ScaleTransform(1,1);
        readonly StackPanel gauge = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Height = 22, Margin = new Thickness(0,18,0,0) };
        readonly Canvas sparks = new Canvas { IsHitTestVisible = false, ClipToBounds = false };
        /// <summary>
        /// The 40 sparks are reused. A burst that asks for more sparks than are currently free
        /// emits fewer.
        /// </summary>
        readonly Spark[] pool = new Spark[40];
        /// <summary>
        /// activeCard -1 means no card is lit.
        /// </summary>
        int activeCard = -1, streak, boostEvery = 4;
        /// <summary>
        /// NegativeInfinity makes nowMs minus the start time infinite, so Fade returns 0 and
        /// nothing animates.
        /// </summary>
        double pulseAt = double.NegativeInfinity, cardAt = double.NegativeInfinity,
               boostAt = double.NegativeInfinity, gaugeFlashAt = double.NegativeInfinity;
        bool showCards = true, rewards = true;
        readonly Random random = new Random();
        readonly Image photo = new Image { Stretch = Stretch.UniformToFill, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        readonly Rectangle veil = new Rectangle { Fill = new SolidColorBrush(Color.FromArgb(89,255,255,255)), IsHitTestVisible = false, Visibility = Visibility.Collapsed };

        public FeedbackStage()
        {
            StackPanel center = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

            ring.Stroke = new SolidColorBrush(Color.FromRgb(157, 187, 234));
            ring.Fill = Brushes.White;
            disc.Fill = Ui.Brush("Accent");
            disc.RenderTransform = discScale;
            Grid orb = new Grid { Width = 132, Height = 132, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0,0,0,30) };
            orb.Children.Add(ring);
            orb.Children.Add(disc);
            disc.HorizontalAlignment = HorizontalAlignment.Center;
            disc.VerticalAlignment = VerticalAlignment.Center;
            center.Children.Add(orb);

            // Builds each grade slot with a blurred glow under the card. Both share cardScale[g],
            // so they grow together.
            for (int g = 0; g < 5; g++)
            {
                TextBlock label = Ui.Text(Ui.GradeNames[g], 21, FontWeights.SemiBold, "Ink");
                label.Foreground = Ui.GradeDarkText[g] ? Ui.Brush("Ink") : Brushes.White;
                label.HorizontalAlignment = HorizontalAlignment.Center;
                cardValue[g] = Ui.Number("", 50);
                cardValue[g].Foreground = label.Foreground;
                cardValue[g].HorizontalAlignment = HorizontalAlignment.Center;
                if (g == 2) cardValue[g].RenderTransform = sobShift;

                StackPanel content = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                content.Children.Add(label);
                content.Children.Add(cardValue[g]);

                // The centre (78,90) is half of the 156×180 card size.
                cardScale[g] = new ScaleTransform(1, 1, 78, 90);
                Color c = Ui.GradeColors[g];
                // Brightens each channel by 10% and clamps at 255: 100 becomes 110, 240 becomes
                // 255. The radial gradient runs from this lighter centre to the base colour.
                Color lit = Color.FromRgb((byte)Math.Min(255, c.R*1.1), (byte)Math.Min(255, c.G*1.1), (byte)Math.Min(255, c.B*1.1));
                RadialGradientBrush surface = new RadialGradientBrush(lit, c) { RadiusX = 0.75, RadiusY = 0.75 };
                cards[g] = new Border
                {
                    Child = content, Width = 156, Height = 180, CornerRadius = new CornerRadius(22),
                    Background = surface, RenderTransform = cardScale[g],
                    Opacity = Idle, CacheMode = new BitmapCache { RenderAtScale = 1.5 }
                };
                Border blur = new Border
                {
                    Width = 156, Height = 180, CornerRadius = new CornerRadius(22),
                    Background = new SolidColorBrush(c), Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 46 }
                };
                glows[g] = new Border
                {
                    Child = blur, Width = 156, Height = 180, CacheMode = new BitmapCache(),
                    RenderTransform = cardScale[g], Opacity = 0, IsHitTestVisible = false
                };

                Grid slot = new Grid { Margin = new Thickness(20, 0, 20, 0) };
                slot.Children.Add(glows[g]);
                slot.Children.Add(cards[g]);
                cardRow.Children.Add(slot);
            }
            center.Children.Add(cardRow);

            boostText = Ui.Text("", 16, FontWeights.Bold, "Surface");
            boost = new Border
            {
                Child = boostText, Background = new SolidColorBrush(Kit.Gold), CornerRadius = new CornerRadius(999),
                Padding = new Thickness(14,5,14,5), Margin = new Thickness(20,0,0,0), VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0, RenderTransform = boostScale, RenderTransformOrigin = new System.Windows.Point(0.5,0.5)
            };
            boostText.Foreground = Ui.Brush("Ink");

            StackPanel errorRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
                                                   Margin = new Thickness(0,30,0,0), Height = 56 };
            error.Visibility = Visibility.Collapsed;
            errorRow.Children.Add(error);
            errorRow.Children.Add(boost);
            center.Children.Add(errorRow);
            center.Children.Add(gauge);

            Children.Add(center);
            // Each spark scales first and then moves, so its size does not shift its position.
            for (int i = 0; i < pool.Length; i++)
            {
                Spark s = new Spark { Move = new TranslateTransform(), Size = new ScaleTransform(1,1) };
                TransformGroup tf = new TransformGroup();
                tf.Children.Add(s.Size);
                tf.Children.Add(s.Move);
                s.Shape = new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse("M0,-8 L2,-2 L8,0 L2,2 L0,8 L-2,2 L-8,0 L-2,-2 Z"),
                    Opacity = 0, RenderTransform = tf, Fill = new SolidColorBrush(Kit.Gold)
                };
                pool[i] = s;
                sparks.Children.Add(s.Shape);
            }
            Children.Add(sparks);
            // The two inserts at index 0 leave the children in the order photo, veil, centre
            // content, sparks. The photo is at the bottom and the sparks are on top.
            Children.Insert(0, veil);
            Children.Insert(0, photo);
            ShowBackground(DisplayPrefs.Current.Background);
            // A gauge of 4 dots is shown until Begin supplies the task's interval.
            SetGauge(4);
        }

        /// <summary>
        /// With a picture, the photo is shown and the grid's own background is cleared. The veil is
        /// shown only when StageBackgrounds.IsOwn accepts the value. Without a picture, a brush
        /// from StageBackgrounds fills the grid.
        /// </summary>
        public void ShowBackground(string value)
        {
            System.Windows.Media.Imaging.BitmapImage picture = StageBackgrounds.Picture(value);
            photo.Source = picture;
            photo.Visibility = picture == null ? Visibility.Collapsed : Visibility.Visible;
            veil.Visibility = picture != null && StageBackgrounds.IsOwn(value) ? Visibility.Visible : Visibility.Collapsed;
            Background = picture == null ? StageBackgrounds.Brush(value) : null;
        }

        public bool ShowCards
        {
            // Hiding the cards also keeps Animate from lighting any card, stops hit bursts, and
            // moves boost bursts to the gauge.
            set { showCards = value; cardRow.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public bool Rewards
        {
            // Turning rewards off hides the gauge and suppresses the spark bursts from Hit and
            // Boost.
            set { rewards = value; gauge.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public void SetGauge(int every)
        {
            // Clamps the interval to 1..12, so 0 becomes 1 and 20 becomes 12. Then it rebuilds the
            // dots and repaints them for the current streak.
            boostEvery = Math.Max(1, Math.Min(12, every));
            gauge.Children.Clear();
            for (int i = 0; i < boostEvery; i++)
            {
                gauge.Children.Add(new Ellipse { Width = 18, Height = 18, Margin = new Thickness(5,0,5,0),
                    Stroke = Ui.Brush("Field"), StrokeThickness = 2, Fill = Brushes.White });
            }
            Streak(streak);
        }

        public void Streak(int currentStreak, int every)
        {
            // The dots are rebuilt only when the interval changes.
            if (every != boostEvery) SetGauge(every);
            Streak(currentStreak);
        }

        public void Progress(double fraction) { }

        public void Streak(int currentStreak)
        {
            streak = currentStreak;
            // Dots fill by the remainder of the streak. With an interval of 4, a streak of 6 fills
            // 2 dots and a streak of 8 fills none.
            int filled = currentStreak % boostEvery;
            for (int i = 0; i < gauge.Children.Count; i++)
            {
                Ellipse dot = (Ellipse)gauge.Children[i];
                bool on = i < filled;
                dot.Fill = on ? Ui.Brush("Good") : Brushes.White;
                dot.Stroke = on ? Ui.Brush("Good") : Ui.Brush("Field");
            }
        }

        void Reset()
        {
            activeCard = -1;
            pulseAt = cardAt = boostAt = gaugeFlashAt = double.NegativeInfinity;
            error.Text = "";
            foreach (TextBlock label in cardValue) label.Text = "";
            foreach (Spark s in pool) { s.Start = double.NegativeInfinity; s.Shape.Opacity = 0; }
            Streak(0);
        }

        public void Pulse(double atMs) { pulseAt = atMs; }

        /// <summary>
        /// Shows the hit's error on its grade card and in the readout, and restarts the card pop.
        /// </summary>
        public void Hit(FeedbackHit hit)
        {
            int card = hit.Card;
            bool lead = hit.CountIn;
            // Clears the previously lit card, so only one card shows a value at a time.
            if (activeCard >= 0 && activeCard != card) cardValue[activeCard].Text = "";
            activeCard = card;

            // The sign is dropped and the value is rounded to whole milliseconds with invariant
            // formatting: -12.6 becomes "13".
            string digits = Math.Abs(hit.ErrorMs).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            cardValue[card].Text = digits;
            if (card == 2) sobShift.X = Kit.SobLean(cardValue[card], hit.ErrorMs);
            // Count-in hits get a prefix and muted colour so they stand apart from scored hits.
            error.Text = (lead ? "Count-in  " : "") + digits + " ms";
            error.Foreground = Ui.Brush(lead ? "Muted" : "Ink");
            cardAt = double.NaN;                                       // start clock on next frame
            // Sparks come only from scored hits on card 2, and only while rewards and cards are
            // both shown.
            if (card == 2 && !lead && rewards && showCards) QueueBurst(cards[2], 10, Kit.Good);
        }

        /// <summary>
        /// Starts the badge and gauge-flash clocks on the next frame. The burst starts from card 2,
        /// or from the gauge when the cards are hidden.
        /// </summary>
        public void Boost(int count)
        {
            boostText.Text = "Boost ×" + count;
            boostAt = double.NaN;
            gaugeFlashAt = double.NaN;
            if (rewards) QueueBurst(showCards ? (FrameworkElement)cards[2] : gauge, 30, Kit.Gold);
        }

        // Queue the burst for the next rendered frame.
        void QueueBurst(FrameworkElement from, int count, Color color)
        {
            // No burst is recorded before the control is loaded.
            if (!IsLoaded) return;
            // Converts the element's top centre into canvas coordinates. Only one burst can be
            // pending: a second call before the next frame replaces the first.
            pendingBurst = from.TranslatePoint(new System.Windows.Point(from.ActualWidth/2, 0), sparks);
            pendingCount = count;
            pendingColor = color;
            burstQueued = true;
        }

        System.Windows.Point pendingBurst;
        int pendingCount;
        Color pendingColor;
        bool burstQueued;

        /// <summary>
        /// Emits the pending burst by reusing sparks whose age has reached SparkMs. It stops once
        /// pendingCount sparks are launched.
        /// </summary>
        void Burst(double now)
        {
            burstQueued = false;
            int emitted = 0;
            foreach (Spark s in pool)
            {
                if (emitted == pendingCount) return;
                if (now - s.Start < SparkMs) continue;
                double angle = random.NextDouble() * Math.PI * 2;
                // Speeds are in pixels per millisecond: 0.18–0.38 for small bursts and 0.18–0.60
                // for bursts of more than 12 sparks.
                double speed = 0.18 + random.NextDouble() * (pendingCount > 12 ? 0.42 : 0.20);
                s.Start = now;
                s.X = pendingBurst.X; s.Y = pendingBurst.Y;
                s.Vx = Math.Cos(angle) * speed;
                // Subtracting 0.15 biases sparks upward, because WPF's y axis points down.
                s.Vy = Math.Sin(angle) * speed - 0.15;
                s.Spin = 0.6 + random.NextDouble() * 0.8;
                ((SolidColorBrush)s.Shape.Fill).Color = random.Next(3) == 0 ? Kit.Gold : pendingColor;
                emitted++;
            }
        }

        /// <summary>
        /// Returns true while any effect is still visible, sparks are alive, or expectBeats asks
        /// for frames.
        /// </summary>
        public bool Animate(double nowMs, bool expectBeats)
        {
            // Pending NaN clocks start at the first frame after the event.
            if (double.IsNaN(cardAt)) cardAt = nowMs;
            if (double.IsNaN(boostAt)) boostAt = nowMs;
            if (double.IsNaN(gaugeFlashAt)) gaugeFlashAt = nowMs;
            if (burstQueued) Burst(nowMs);

            // At a pulse the disc scales to 1.55 and the ring opacity rises to 1. Both fall back
            // over 220 ms.
            double p = Fade(nowMs - pulseAt, PulseMs);
            discScale.ScaleX = discScale.ScaleY = 1 + 0.55 * p;
            ring.Opacity = 0.55 + 0.45 * p;

            // The lit card pops to scale 1.2 with a full glow, then settles at 1.13 with a glow of
            // 0.8.
            double c = Fade(nowMs - cardAt, CardPopMs);
            for (int g = 0; g < 5; g++)
            {
                bool on = g == activeCard && showCards;
                cards[g].Opacity = on ? 1 : Idle;
                glows[g].Opacity = on ? 0.8 + 0.2 * c : 0;
                cardScale[g].ScaleX = cardScale[g].ScaleY = on ? 1.13 + 0.07 * c : 1;
            }
            double b = nowMs - boostAt;
            // The badge is fully shown for the first 980 ms (70% of 1400). It then fades linearly
            // over the last 420 ms: at b = 1190 its opacity is (1400 − 1190)/420 = 0.5.
            boost.Opacity = b < 0 || b > BoostMs ? 0 : b < BoostMs * 0.7 ? 1 : (BoostMs - b) / 420;
            boostScale.ScaleX = boostScale.ScaleY = 1 + 0.35 * Fade(b, 320);
            // During a boost the gauge dots flash gold for 700 ms, with alpha 255 × flash.
            double flash = Fade(nowMs - gaugeFlashAt, 700);
            gauge.Opacity = 1;
            if (flash > 0)
            {
                foreach (Ellipse dot in gauge.Children)
                {
                    dot.Fill = new SolidColorBrush(Color.FromArgb((byte)(255 * flash), Kit.Gold.R, Kit.Gold.G, Kit.Gold.B));
                    dot.Stroke = Ui.Brush(flash > 0.05 ? "Good" : "Field");
                }
            }
            else if (gaugeFlashAt > double.NegativeInfinity && nowMs - gaugeFlashAt < 760)
            {
                // For about 60 ms after the flash ends, the dots are repainted to their streak
                // colours so no gold remains.
                Streak(streak);
            }

            bool busy = false;
            foreach (Spark s in pool)
            {
                double age = nowMs - s.Start;
                // Opacity is written only when it is not already 0, so idle sparks are left
                // untouched.
                if (age < 0 || age > SparkMs) { if (s.Shape.Opacity != 0) s.Shape.Opacity = 0; continue; }
                busy = true;
                s.Move.X = s.X + s.Vx * age;
                // Adds a downward pull of 0.00035·age². At the full 900 ms age this adds 283.5 px.
                s.Move.Y = s.Y + s.Vy * age + 0.00035 * age * age;
                double fade = 1 - age/SparkMs;
                s.Shape.Opacity = fade;
                // Size shrinks with the fade from 1.2 × Spin to 0.6 × Spin.
                s.Size.ScaleX = s.Size.ScaleY = (0.6 + 0.6 * fade) * s.Spin;
            }
            return expectBeats || p > 0 || c > 0 || boost.Opacity > 0 || busy || flash > 0;
        }

        /// <summary>
        /// Quadratic ease-out that falls from 1 at t = 0 and is 0 outside 0..length. For example, t
        /// = 110 with length 220 gives u = 0.5 and a result of 0.25.
        /// </summary>
        static double Fade(double t, double length)
        {
            if (t < 0 || t > length) return 0;
            double u = 1 - t / length;
            return u * u;
        }

        /// <summary>
        /// One pooled star. A Start of NegativeInfinity makes it free for Burst and hidden by
        /// Animate.
        /// </summary>
        sealed class Spark
        {
            public System.Windows.Shapes.Path Shape;
            public TranslateTransform Move;
            public ScaleTransform Size;
            public double X, Y, Vx, Vy, Spin;
            public double Start = double.NegativeInfinity;
        }
    }
}
