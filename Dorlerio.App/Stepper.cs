/*
 * Shows an integer between − and + buttons and keeps it within a minimum and maximum. The buttons
 * and the mouse wheel change it by one step, and typed text is committed on Enter or when focus
 * leaves the box. Every path goes through the Value setter, which clamps the number, rewrites the
 * text and raises Changed only when the stored number differs.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Dorlerio.App
{
    // − value + numeric entry.
    internal sealed class Stepper : Border
    {
        private readonly TextBox box;
        private int min, max, step, value;

        public event Action<int> Changed;

        public Stepper(int value, int min, int max, int step)
        {
            this.min = min;
            this.max = max;
            this.step = step;
            Height = 44;
            BorderBrush = Ui.Brush("Field");
            BorderThickness = new Thickness(1);
            CornerRadius = new CornerRadius(12);
            Background = Brushes.White;
            var grid = Ui.Columns(Ui.Px(40), Ui.Star(1), Ui.Px(40));
            var down = Small("−");
            var up = Small("+");
            // These read the value, add or subtract the step and go back through the clamping
            // setter, so at a limit nothing changes.
            down.Click += (s, e) => Value -= step;
            up.Click += (s, e) => Value += step;
            box = new TextBox
            {
                BorderThickness = new Thickness(0), TextAlignment = TextAlignment.Center, Height = 40,
            };
            var inner = new Border { Child = box, BorderThickness = new Thickness(0) };
            box.Style = Ui.Style("BareText");
            box.FontSize = 17;
            box.FontFamily = Ui.Font;
            box.VerticalContentAlignment = VerticalAlignment.Center;
            box.Background = Brushes.Transparent;
            box.LostFocus += (s, e) => Commit();
            box.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) Commit(); };
            // Wheel up adds a step and wheel down removes one. Marking the event handled keeps the
            // scroll from reaching a parent.
            MouseWheel += (s, e) => { Value += e.Delta > 0 ? step : -step; e.Handled = true; };
            grid.Children.Add(Ui.At(down, 0));
            grid.Children.Add(Ui.At(inner, 1));
            grid.Children.Add(Ui.At(up, 2));
            Child = grid;
            // The value is set last, once the box exists. The field starts at 0, and no handler
            // can be attached yet.
            Value = value;
        }

        private static Button Small(string text)
        {
            return new Button
            {
                Content = text, Style = Ui.Style("Round"), Width = 32, Height = 32,
                FontSize = 18, Background = Ui.Brush("Ground"), Foreground = Ui.Brush("Ink"),
                Margin = new Thickness(4, 0, 4, 0), Focusable = false,
            };
        }

        /// <summary>
        /// Changing the minimum re-clamps the current value, which can raise Changed.
        /// </summary>
        public int Minimum { get { return min; } set { min = value; Value = this.value; } }

        public int Value
        {
            get { return value; }
            set
            {
                int next = Math.Max(min, Math.Min(max, value));
                bool changed = next != this.value;
                this.value = next;
                // The text is rewritten even when the number is unchanged, so clamped input always
                // shows the stored value: typing 25 with a maximum of 10 shows 10.
                box.Text = next.ToString(CultureInfo.InvariantCulture);
                if (changed && Changed != null) Changed(next);
            }
        }

        private void Commit()
        {
            int parsed;
            // Text that does not parse is replaced by the current value.
            if (int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)) Value = parsed;
            else Value = value;
        }
    }
}
