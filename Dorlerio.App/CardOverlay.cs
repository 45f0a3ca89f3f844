/*
 * Draws a scalable feedback card on a fixed 1422 by 590 canvas and lets the user move and resize
 * it in place. A transparent grip covers the card, and double-clicking it toggles edit mode, which
 * shows a dashed frame and four corner handles. In edit mode, dragging the grip changes the raise
 * and dragging a handle changes the scale. Both values are written to DisplayPrefs.Current and
 * saved when the drag ends or editing stops. SetScale clamps the scale and re-clamps the raise
 * through SetRaise, which calls Place to lay out the strip, grip, frame and handles.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Dorlerio.Feedback;

namespace Dorlerio.App
{
    // The feedback card shown on the full-screen reach overlay. It wraps a CardStrip and
    // supports double-click move/size editing.
    internal sealed class CardOverlay : Canvas
    {
        /// <summary>
        /// The scale is kept between 35 % and 120 % of the card's natural size.
        /// </summary>
        private const double W = 1422, H = 590, MinScale = 0.35, MaxScale = 1.20;

        private readonly CardStrip strip = new CardStrip(
            new CardStyle { Bar = false, Radius = 14, Outline = Color.FromArgb(0xE6, 244, 248, 255), InnerLine = Color.FromArgb(0, 0, 0, 0) });
        /// <summary>
        /// This is the strip's own render transform, cast once. Writing ScaleX and ScaleY here
        /// resizes the card, and every placement reads the scale back from it.
        /// </summary>
        private readonly ScaleTransform size;
        private readonly Grid grip = new Grid
        {
            Background = Brushes.Transparent, Cursor = Cursors.Hand,
            ToolTip = "더블클릭: 카드 크기·높이 조절 (모서리를 끌면 크기, 카드를 끌면 위아래)",
        };
        /// <summary>
        /// Hit testing is off, so clicks on the frame pass through to the grip beneath it.
        /// </summary>
        private readonly Rectangle frame = new Rectangle
        {
            Stroke = Brushes.White, StrokeThickness = 2, StrokeDashArray = new DoubleCollection { 5, 4 },
            Visibility = Visibility.Collapsed, IsHitTestVisible = false,
        };
        /// <summary>
        /// The handles are in the order top-left, top-right, bottom-right, bottom-left, matching
        /// the corners array in Place and the alternating resize cursors.
        /// </summary>
        private readonly Rectangle[] handles = new Rectangle[4];
        /// <summary>
        /// The centre starts at half the canvas width (1422 / 2 = 711) until SetCenter moves it.
        /// </summary>
        private double centerX = 711;
        private bool editing, dragging;
        private double raise;             // px the card sits above its base line

        public CardOverlay()
        {
            Width = W;
            Height = H;
            size = (ScaleTransform)strip.RenderTransform;
            Canvas.SetLeft(strip, centerX - CardStrip.StripWidth / 2);
            Children.Add(strip);
            grip.MouseLeftButtonDown += (s, e) =>
            {
                // A double click toggles edit mode before the drag check, so it works whether or
                // not editing is on. A single click outside edit mode is left unhandled.
                if (e.ClickCount == 2) { Edit(!editing); e.Handled = true; return; }
                if (!editing) return;
                // The press position and starting raise are kept so each move applies the total
                // offset from the press. Capturing the mouse keeps moves arriving after the
                // pointer leaves the grip.
                moving = true;
                moveFromY = e.GetPosition(this).Y;
                moveFromRaise = raise;
                grip.CaptureMouse();
                e.Handled = true;
            };
            // Moving up lowers Y and so lifts the card: 40 px up adds 40 to the starting raise,
            // before SetRaise clamps it.
            grip.MouseMove += (s, e) => { if (moving) SetRaise(moveFromRaise + (moveFromY - e.GetPosition(this).Y)); };
            grip.MouseLeftButtonUp += (s, e) =>
            {
                if (!moving) return;
                moving = false;
                grip.ReleaseMouseCapture();
                DisplayPrefs.Current.Save();
                e.Handled = true;
            };
            Children.Add(grip);
            Children.Add(frame);
            for (int i = 0; i < 4; i++)
            {
                var h = new Rectangle
                {
                    Width = 16, Height = 16, Fill = Brushes.White, Stroke = Ui.Brush("Accent"),
                    StrokeThickness = 2, Visibility = Visibility.Collapsed,
                    Cursor = i % 2 == 0 ? Cursors.SizeNWSE : Cursors.SizeNESW,
                };
                // Every handle feeds the same Resize, so the result does not depend on which
                // corner is held.
                h.MouseLeftButtonDown += (s, e) => { dragging = true; ((UIElement)s).CaptureMouse(); e.Handled = true; };
                h.MouseMove += (s, e) => { if (dragging) Resize(e.GetPosition(this)); };
                h.MouseLeftButtonUp += (s, e) => { dragging = false; ((UIElement)s).ReleaseMouseCapture(); DisplayPrefs.Current.Save(); e.Handled = true; };
                handles[i] = h;
                Children.Add(h);
            }
            // A saved raise below zero is treated as zero; SetScale then caps it for the scale and
            // calls Place, which applies it.
            raise = Math.Max(0, DisplayPrefs.Current.CardRaise);
            // The scale is applied last, after the handles exist, because SetScale ends in Place,
            // which positions them.
            SetScale(DisplayPrefs.Current.CardScale);
        }

        private bool moving;
        private double moveFromY, moveFromRaise;

        private void SetRaise(double r)
        {
            // At scale 1 the card is 86 px tall and the raise is capped at 590 − 86 − 24 = 480.
            // Negative values become 0.
            double h = 86 * size.ScaleX;
            raise = Math.Max(0, Math.Min(H - h - 24, r));
            DisplayPrefs.Current.CardRaise = raise;
            Place();
        }

        public void SetCenter(double x) { centerX = x; Canvas.SetLeft(strip, x - CardStrip.StripWidth / 2); Place(); }
        public void Show(FeedbackHit hit) { strip.Show(hit); }
        public void Clear() { strip.Clear(); }
        /// <summary>
        /// The strip is always advanced first. While editing, the result stays true even when the
        /// strip is idle.
        /// </summary>
        public bool Animate(double now) { return strip.Animate(now) || editing; }

        /// <summary>
        /// Hiding the overlay also leaves edit mode, which saves the preferences.
        /// </summary>
        public bool On { set { Visibility = value ? Visibility.Visible : Visibility.Collapsed; if (!value) Edit(false); } }
        public void EndEditing() { if (editing) Edit(false); }
        public bool Editing { get { return editing; } }

        private void Edit(bool on)
        {
            editing = on;
            frame.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            foreach (var h in handles) h.Visibility = frame.Visibility;
            if (!on) DisplayPrefs.Current.Save();
            Place();
        }

        private void Resize(Point p)
        {
            double cx = centerX, bottom = 576 - raise;
            // The scale is whichever axis needs more room. A corner dragged 300 px from the centre
            // on the 854 px wide strip and bar gives 600 / 854 = 0.70.
            double w = Math.Abs(p.X - cx) * 2 / (CardStrip.StripWidth + 48);
            // A pointer 86 px above the base line gives 1.0. A pointer below the base line gives a
            // negative value, which SetScale raises to MinScale.
            double h = (bottom - p.Y) / 86;
            SetScale(Math.Max(w, h));
        }

        private void SetScale(double s)
        {
            s = Math.Max(MinScale, Math.Min(MaxScale, s));
            size.ScaleX = size.ScaleY = s;
            DisplayPrefs.Current.CardScale = s;
            // The raise is re-run here because a larger card lowers the allowed raise.
            SetRaise(raise);
        }

        private void Place()
        {
            double s = size.ScaleX;
            double w = (CardStrip.StripWidth + 48) * s, h = 86 * s;
            Canvas.SetTop(strip, 518 - raise);
            // At scale 1 and raise 0, the grip spans y 504 to 590.
            double gL = centerX - w / 2, gT = (576 - raise) - h + 14 * s;
            grip.Width = w;
            grip.Height = h;
            Canvas.SetLeft(grip, gL);
            Canvas.SetTop(grip, gT);
            frame.Width = w + 8;
            frame.Height = h + 8;
            Canvas.SetLeft(frame, gL - 4);
            Canvas.SetTop(frame, gT - 4);
            Point[] corners = { new Point(gL - 4, gT - 4), new Point(gL + w + 4, gT - 4), new Point(gL + w + 4, gT + h + 4), new Point(gL - 4, gT + h + 4) };
            for (int i = 0; i < 4; i++)
            {
                // Each handle is offset by half its 16 px size so it is centred on a frame corner.
                Canvas.SetLeft(handles[i], corners[i].X - 8);
                Canvas.SetTop(handles[i], corners[i].Y - 8);
            }
        }
    }
}
