/*
 * Lists the trainees from the shell's store as clickable rows and hosts a single inline form that
 * both creates and edits a trainee. The constructor builds a three-row grid (header, a form that
 * starts collapsed, a scrolling list) and calls Fill once. Open loads the form from a trainee, or
 * blanks it for a new one, and records that target in the editing field. Save then writes the form
 * into that object or into a new one. Save and Remove call Fill again after the store call
 * succeeds, so the list is rebuilt from the store. Store failures are logged and shown to the user
 * rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dorlerio.App {
    /// <summary>The "Trainees" screen: everyone in the store, most recently opened first, with an inline form to add or edit one.</summary>
    internal sealed class TraineesPage : Grid {
        /// <summary>
        /// Invariant culture keeps birth dates and years in fixed ASCII digits whatever the user's
        /// regional settings are.
        /// </summary>
        private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;
        private readonly Shell shell;
        private readonly StackPanel rows = new StackPanel();
        /// <summary>
        /// The count line above the title; Fill blanks it when the store cannot be read.
        /// </summary>
        private readonly TextBlock count = Ui.Muted("", 13);
        private readonly Border form;
        private readonly TextBlock formTitle = Ui.Text("", 18, FontWeights.Bold, "Ink");
        /// <summary>
        /// These inputs are reused for every Open, which overwrites each of them before the form is
        /// shown.
        /// </summary>
        private readonly TextBox name = CertifyWindow.Field(), externalId = CertifyWindow.Field(), birth = CertifyWindow.Field(), notes = CertifyWindow.Field(true);
        /// <summary>
        /// The empty first item means "not given". Open falls back to it when a stored value is not
        /// one of the items, and Save stores it as "".
        /// </summary>
        private readonly ComboBox gender = Choice("", "M", "F"), hand = Choice("", "R", "L");
        // The trainee the form edits; null while it makes a new one.
        private TraineeProfile editing;

        /// <summary>
        /// Lays out the header, the form and the list in rows 0–2, wires the buttons, then fills
        /// the list once.
        /// </summary>
        public TraineesPage(Shell shell) {
            this.shell = shell;
            Margin = new Thickness(40, 32, 40, 28);
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The first two rows size to content, so a collapsed form takes no space; the star row
            // gives the list the rest of the height so it scrolls.
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            Grid head = Ui.Columns(Ui.Star(1), GridLength.Auto);
            head.Children.Add(Ui.At(Ui.Stack(count, Ui.Text("Trainees", 30, FontWeights.Bold, "Ink")), 0, 0));
            Button add = Ui.Primary("New trainee");
            add.VerticalAlignment = VerticalAlignment.Bottom;
            // Passing null opens the form in new-trainee mode.
            add.Click += (s, e) => Open(null);
            head.Children.Add(Ui.At(add, 1, 0));
            Children.Add(Ui.At(head, 0, 0));

            Button save = Ui.Primary("Save"), cancel = Ui.Secondary("Cancel");
            save.Click += (s, e) => Save();
            // Cancel only hides the form. Nothing is saved, and editing keeps its value until the
            // next Open replaces it.
            cancel.Click += (s, e) => form.Visibility = Visibility.Collapsed;
            // Three equal field columns with 16-px gutters in columns 1 and 3, which is why fields
            // are placed in columns 0, 2 and 4.
            Grid fields = Ui.Columns(Ui.Star(1), Ui.Px(16), Ui.Star(1), Ui.Px(16), Ui.Star(1));
            fields.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            fields.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            fields.Children.Add(Ui.At(Labeled("Name", name), 0, 0));
            fields.Children.Add(Ui.At(Labeled("ID", externalId), 2, 0));
            fields.Children.Add(Ui.At(Labeled("Birth date (yyyy-MM-dd) or year", birth), 4, 0));
            fields.Children.Add(Ui.At(Labeled("Gender (M / F)", gender), 0, 1));
            fields.Children.Add(Ui.At(Labeled("Hand (R / L)", hand), 2, 1));
            fields.Children.Add(Ui.At(Labeled("Notes", notes), 4, 1));
            // The form is built here, after its fields, because it wraps them; the cancel lambda
            // reads it only when clicked.
            form = Ui.Card(Ui.Stack(Orientation.Vertical, 14, formTitle, fields, Ui.Row(10, save, cancel)), 24, 20);
            form.Margin = new Thickness(0, 20, 0, 0);
            form.Visibility = Visibility.Collapsed;
            Children.Add(Ui.At(form, 0, 1));

            Border list = Ui.Card(new ScrollViewer { Content = rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 24, 20);
            list.Margin = new Thickness(0, 20, 0, 0);
            Children.Add(Ui.At(list, 0, 2));
            Fill();
        }

        /// <summary>
        /// Rebuilds every row from the store. Nothing is updated incrementally, so each call clears
        /// the panel first.
        /// </summary>
        private void Fill() {
            rows.Children.Clear();
            List<TraineeProfile> all;
            // On a read failure the list shows only the error text and the count stays blank.
            try { all = shell.Store.Trainees(); }
            catch (Exception e) {
                App.Log("trainees: " + e.GetBaseException().Message);
                count.Text = "";
                rows.Children.Add(Ui.Muted("훈련자 목록을 읽지 못했습니다: " + e.GetBaseException().Message, 14));
                return;
            }
            // Example: 1 gives "1 trainee"; 0 or 5 give "0 trainees" and "5 trainees".
            count.Text = all.Count + (all.Count == 1 ? " trainee" : " trainees");
            // With no trainees the loop below adds nothing, so this message is the only row. Ties
            // on the last-opened stamp fall back to ordering by name.
            if (all.Count == 0) rows.Children.Add(Ui.Muted("아직 훈련자가 없습니다. New trainee로 추가하세요.", 14));
            // The "o" stamps sort as text; never-opened trainees ("") come last.
            foreach (TraineeProfile t in all.OrderByDescending(t => t.LastOpenedUtc, StringComparer.Ordinal).ThenBy(t => t.Name))
                rows.Children.Add(Row(t));
        }

        /// <summary>
        /// Builds one row: the name over a muted line of ID (or "No ID"), then the birth date with
        /// dots or else just the year, then the plan name. Example: ID "KJS900101", BirthDate
        /// "1990-01-01" and no plan give "KJS900101 · 1990.01.01".
        /// </summary>
        private Border Row(TraineeProfile t) {
            string line = t.ExternalId.Length > 0 ? t.ExternalId : "No ID";
            if (t.BirthDate.Length > 0) line += " · " + t.BirthDate.Replace("-", ".");
            else if (t.BirthYear > 0) line += " · " + t.BirthYear.ToString(Ci);
            if (t.Plan != null) line += " · " + t.Plan.Name;
            Button edit = Ui.Secondary("Edit"), remove = Ui.Secondary("Remove");
            // Shorter than the 44-pixel default from Ui so the row stays compact.
            edit.Height = remove.Height = 36;
            // Each lambda captures this row's trainee, so every row edits or removes its own
            // profile.
            edit.Click += (s, e) => Open(t);
            remove.Click += (s, e) => Remove(t);
            Grid row = Ui.Columns(Ui.Star(1), GridLength.Auto);
            row.Children.Add(Ui.At(Ui.Stack(Ui.Text(t.Name, 17, FontWeights.SemiBold, "Ink"), Ui.Muted(line, 13)), 0));
            row.Children.Add(Ui.At(Ui.Row(8, edit, remove), 1));
            var box = new Border {
                Child = row, Background = Ui.Brush("Ground"), CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 10, 12, 10), Margin = new Thickness(0, 0, 0, 8),
                Cursor = Cursors.Hand, ToolTip = "클릭: 이 훈련자의 Today",
            };
            // Buttons handle their own clicks, so only a click on the row itself opens the trainee.
            box.MouseLeftButtonUp += (s, e) => shell.OpenToday(t);
            return box;
        }

        /// <summary>
        /// Fills the form from t, or clears it when t is null. Only a new trainee asks the store
        /// for a suggested ID; if that fails, the error is logged and the ID box stays empty.
        /// </summary>
        private void Open(TraineeProfile t) {
            editing = t;
            formTitle.Text = t == null ? "New trainee" : "Edit " + t.Name;
            name.Text = t == null ? "" : t.Name;
            string suggested = "";
            if (t == null) {
                try { suggested = shell.Store.SuggestId(); }
                catch (Exception e) { App.Log("trainee id: " + e.GetBaseException().Message); }
            }
            externalId.Text = t == null ? suggested : t.ExternalId;
            // Prefers the full date; falls back to the year alone, and to empty when the year is
            // 0.
            birth.Text = t == null ? "" : t.BirthDate.Length > 0 ? t.BirthDate : t.BirthYear > 0 ? t.BirthYear.ToString(Ci) : "";
            // Items holds strings, so a stored value outside M/F (or R/L on the next line) selects
            // the empty item.
            gender.SelectedItem = t == null || !gender.Items.Contains(t.Gender) ? "" : t.Gender;
            hand.SelectedItem = t == null || !hand.Items.Contains(t.Hand) ? "" : t.Hand;
            notes.Text = t == null ? "" : t.Notes;
            form.Visibility = Visibility.Visible;
            name.Focus();
        }

        /// <summary>
        /// Validates before touching any profile, so a rejected entry leaves editing as it was. The
        /// birth field accepts empty, an exact yyyy-MM-dd, or four digits (NumberStyles.None
        /// rejects signs and spaces). Examples: "1990-01-05" stores the date and year 1990; "1990"
        /// stores "" and 1990; "" stores "" and 0; "90" is rejected.
        /// </summary>
        private void Save() {
            Window owner = Window.GetWindow(this);
            string n = name.Text.Trim(), b = birth.Text.Trim();
            if (n.Length == 0) { MessageBox.Show(owner, "이름을 입력하세요.", "DORLERIO", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            DateTime date;
            int year = 0;
            bool full = DateTime.TryParseExact(b, "yyyy-MM-dd", Ci, DateTimeStyles.None, out date);
            if (b.Length > 0 && !full && !(b.Length == 4 && int.TryParse(b, NumberStyles.None, Ci, out year))) {
                MessageBox.Show(owner, "생년월일은 yyyy-MM-dd 또는 연도(yyyy)로 입력하세요.", "DORLERIO", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Editing updates the existing object in place; otherwise a fresh profile is saved.
            TraineeProfile t = editing ?? new TraineeProfile();
            t.Name = n;
            t.ExternalId = externalId.Text.Trim();
            t.BirthDate = full ? date.ToString("yyyy-MM-dd", Ci) : "";
            t.BirthYear = full ? date.Year : year;
            // Items are strings, so the cast holds; with no selection it yields null, which
            // becomes "".
            t.Gender = (string)gender.SelectedItem ?? "";
            t.Hand = (string)hand.SelectedItem ?? "";
            t.Notes = notes.Text.Trim();
            try { shell.Store.Save(t); }
            catch (Exception e) {
                App.Log("trainee: " + e.GetBaseException().Message);
                MessageBox.Show(owner, "저장하지 못했습니다.\n" + e.GetBaseException().Message, "DORLERIO", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Only edits notify the shell (with false); a new trainee simply shows up after Fill.
            if (editing != null) shell.TraineeChanged(t, false);
            form.Visibility = Visibility.Collapsed;
            Fill();
        }

        /// <summary>
        /// Asks for confirmation, deletes through the store, tells the shell with true, and
        /// refreshes the list. Anything other than OK aborts before the store is touched.
        /// </summary>
        private void Remove(TraineeProfile t) {
            Window owner = Window.GetWindow(this);
            if (MessageBox.Show(owner, t.Name + "을(를) 목록에서 지울까요? 프로필과 기록은 data의 deleted 폴더로 옮겨집니다.", "DORLERIO",
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            try { shell.Store.Delete(t); }
            catch (Exception e) {
                App.Log("trainee delete: " + e.GetBaseException().Message);
                MessageBox.Show(owner, "지우지 못했습니다.\n" + e.GetBaseException().Message, "DORLERIO", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            shell.TraineeChanged(t, true);
            // Compared by Id so the form stops showing a trainee that no longer exists.
            if (editing != null && editing.Id == t.Id) form.Visibility = Visibility.Collapsed;
            Fill();
        }

        /// <summary>
        /// The first value is selected, so Choice("", …) starts out on the empty choice.
        /// </summary>
        internal static ComboBox Choice(params string[] values) {
            var box = new ComboBox { FontSize = 15, Padding = new Thickness(8, 6, 8, 6) };
            foreach (string v in values) box.Items.Add(v);
            box.SelectedIndex = 0;
            return box;
        }

        /// <summary>
        /// Adds 12 pixels below each labeled field so the two rows of the field grid stay apart.
        /// </summary>
        private static StackPanel Labeled(string label, UIElement input) {
            StackPanel field = CertifyWindow.Labeled(label, input);
            field.Margin = new Thickness(0, 0, 0, 12);
            return field;
        }
    }
}
