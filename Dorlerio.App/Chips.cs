/*
 * Builds a wrapping row of toggle buttons from key/label pairs in which exactly the clicked chip
 * ends up checked and its key is reported through Changed. Buttons and their keys sit in two
 * parallel lists at matching indexes, and Selected reads and writes the checked state through
 * those lists.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Dorlerio.App
{
    /// <summary>Single-select toggle chips.</summary>
    internal sealed class Chips : WrapPanel
    {
        /// <summary>
        /// buttons[i] and values[i] describe the same option; the constructor appends to both
        /// together, so their indexes stay aligned.
        /// </summary>
        private readonly List<ToggleButton> buttons = new List<ToggleButton>();
        private readonly List<string> values = new List<string>();

        public event Action<string> Changed;

        public static IEnumerable<KeyValuePair<string, string>> Of(params string[] pairs)
        {
            // The i + 1 < Length test drops a trailing unpaired item: Of("a", "A", "b") yields
            // only ("a", "A").
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                yield return new KeyValuePair<string, string>(pairs[i], pairs[i + 1]);
            }
        }

        public Chips(IEnumerable<KeyValuePair<string, string>> options, string selected)
        {
            foreach (KeyValuePair<string, string> option in options)
            {
                ToggleButton button = new ToggleButton
                {
                    Content = option.Value,
                    Style = Ui.Style("Chip"),
                    Margin = new Thickness(0, 0, 8, 8),
                };
                // Copied into a per-iteration local so each Click handler keeps its own option's
                // key.
                string value = option.Key;
                button.Click += delegate
                {
                    // The button has already toggled itself when Click fires, so clicking the
                    // checked chip would uncheck it; reassigning Selected rechecks it and unchecks
                    // every other chip.
                    Selected = value;
                    Action<string> changed = Changed;
                    if (changed != null)
                    {
                        changed(value);
                    }
                };
                buttons.Add(button);
                values.Add(value);
                Children.Add(button);
            }
            // A key that matches no option leaves all chips unchecked, and Selected then returns
            // "".
            Selected = selected;
        }

        public string Selected
        {
            get
            {
                // If several options share a key, setting it checks all of them and this returns
                // the first.
                int i = buttons.FindIndex(delegate(ToggleButton b) { return b.IsChecked == true; });
                return i < 0 ? "" : values[i];
            }
            set
            {
                for (int i = 0; i < buttons.Count; i++)
                {
                    buttons[i].IsChecked = values[i] == value;
                }
            }
        }
    }
}
