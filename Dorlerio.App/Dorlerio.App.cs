/*
 * Moves trainee profiles between the app's Store and IMPro .impd files through modal WPF dialogs.
 * Import reads every chosen file, shows one row per readable file with the profile it would merge
 * into, and on OK resolves each target and applies the file, discarding each read content
 * afterwards. Export lists trainees with checkboxes, asks for a folder and an overwrite choice,
 * and writes one file per trainee. Both paths log each failure with App.Log, keep a short message,
 * and carry on with the rest, so one bad file or trainee never stops the batch; everything ends in
 * a single summary box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Dorlerio.Core;

namespace Dorlerio.App
{
    // IMPro .impd interop dialogs (ImproImport / ImproExport).
    internal static class ImproDialogs
    {
        /// <summary>
        /// Evaluated on every access: the IMProData folder under Documents if it exists, otherwise
        /// Documents itself, used as the starting folder for both pickers.
        /// </summary>
        public static string DataFolder
        {
            get
            {
                string docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                string pro = Path.Combine(docs, "IMProData");
                return Directory.Exists(pro) ? pro : docs;
            }
        }
        /// <summary>
        /// Returns null when the dialog is cancelled, not an empty list, so callers must check for
        /// null before passing the result to Import.
        /// </summary>
        public static List<string> PickFiles(Window owner)
        {
            var d = new OpenFileDialog { Title = "IMPro 훈련자 파일 (.impd, 여러 개 선택 가능)", Filter = "IMPro trainee file (*.impd)|*.impd", Multiselect = true, InitialDirectory = DataFolder };
            return d.ShowDialog(owner) == true ? d.FileNames.ToList() : null;
        }
        /// <summary>
        /// Uses the WinForms folder browser because WPF has none; any result other than OK yields
        /// null, and the dialog is disposed by the using block.
        /// </summary>
        public static string PickFolder(string description, string start)
        {
            using (var d = new System.Windows.Forms.FolderBrowserDialog { Description = description, SelectedPath = start, ShowNewFolderButton = true })
                return d.ShowDialog() == System.Windows.Forms.DialogResult.OK ? d.SelectedPath : null;
        }
        /// <summary>
        /// Returns the window unshown; the caller calls ShowDialog, and setting DialogResult in
        /// either click handler closes it so ShowDialog returns true for the caller's OK button and
        /// false for Cancel or closing the window.
        /// </summary>
        static Window Dialog(Window owner, string title, UIElement body, Button ok)
        {
            var cancel = new Button { Content = "Cancel", Style = Ui.Style("Secondary"), Height = 42 };
            ok.Height = 42; ok.Margin = new Thickness(0, 0, 10, 0);
            var panel = Ui.Stack(Orientation.Vertical, 12, Ui.Text(title, 20, FontWeights.Bold, "Ink"), body, Ui.Row(0, ok, cancel));
            panel.Margin = new Thickness(24);
            var w = new Window { Title = "DORLERIO", SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
                                 MaxHeight = 760, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = owner,
                                 Background = Ui.Brush("Surface"), Content = panel };
            ok.Click += (_, __) => { w.DialogResult = true; };
            cancel.Click += (_, __) => { w.DialogResult = false; };
            return w;
        }
        /// <summary>
        /// Caps the list at 420 high and 620 wide so long lists scroll inside the dialog instead of
        /// pushing it past the window's MaxHeight of 760.
        /// </summary>
        static ScrollViewer List(UIElement content)
        {
            return new ScrollViewer { Content = content, MaxHeight = 420, Width = 620, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        /// <summary>Read the files, ask once where each goes, then merge each profile.</summary>
        public static void Import(Window owner, Store store, List<string> paths)
        {
            // Files are read one by one; a failing file is logged with its full exception and only
            // its base message is kept for the user.
            var contents = new List<ImproImport.Content>();
            var problems = new List<string>();
            foreach (var path in paths)
            {
                try { contents.Add(ImproImport.Read(path)); }
                catch (Exception ex) { App.Log("impd import: " + path + ": " + ex.ToString()); problems.Add(Path.GetFileName(path) + ": " + ex.GetBaseException().Message); }
            }
            // When no file could be read, the warning lists the problems and the import ends with
            // the store untouched.
            if (contents.Count == 0)
            {
                MessageBox.Show(owner, "가져올 수 있는 파일이 없습니다." + (problems.Count > 0 ? "\n\n" + string.Join("\n", problems) : ""),
                                "DORLERIO", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // One snapshot of all trainees is taken and reused for every Match call below.
            var all = store.Trainees();
            // One row per file, with the DORLERIO trainee it would merge into (a previous import) or a picker
            // when one might match but cannot be sure (same ID and birth date, but made elsewhere).
            var body = new StackPanel();
            // Holds one deferred resolver per entry of contents, at the same index, so the combo
            // box selection is read only after the user presses Import.
            var targets = new List<Func<TraineeProfile>>();
            foreach (var c in contents)
            {
                List<TraineeProfile> candidates;
                // Match returns a profile it is sure of, or null while filling candidates with
                // possible matches for the picker.
                var sure = ImproImport.Match(store, all, c, out candidates);
                var name = Ui.Text(c.Describe(), 13.5); name.TextWrapping = TextWrapping.Wrap;
                var row = Ui.Stack(Orientation.Vertical, 4, name);
                if (sure != null) { row.Children.Add(Ui.Muted("→ 같은 IMPro 파일에서 온 \"" + sure.Name + "\"에 합침 (같은 기록은 건너뛰고 바뀐 기록은 반영)", 13)); targets.Add(() => sure); }
                else if (candidates.Count > 0)
                {
                    var box = new ComboBox { Width = 460, Margin = new Thickness(0, 2, 0, 0) };
                    box.Items.Add("새 훈련자로 가져오기");
                    foreach (var p in candidates) box.Items.Add("합치기: " + p.Name + " (" + p.ExternalId + ", " + p.BirthDate + ")");
                    box.SelectedIndex = 0;
                    row.Children.Add(Ui.Muted("같은 ID·생년월일 훈련자가 있습니다. 같은 사람이면 합칠 대상을 고르세요.", 13));
                    row.Children.Add(box);
                    // Index 0 is the new-trainee entry, so selection n maps to candidates[n - 1];
                    // for example selection 2 gives candidates[1], and null means import as a new
                    // trainee.
                    targets.Add(() => box.SelectedIndex <= 0 ? null : candidates[box.SelectedIndex - 1]);
                }
                else
                {
                    row.Children.Add(Ui.Muted("→ 새 훈련자", 13));
                    targets.Add(() => null);
                }
                body.Children.Add(new Border { Child = row, BorderBrush = Ui.Brush("Line"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 8, 0, 8) });
            }
            // Unreadable files are only listed here; they are not in contents and get no resolver.
            if (problems.Count > 0) body.Children.Add(Ui.Muted("읽지 못한 파일:\n" + string.Join("\n", problems), 13));

            // Edited-note conflicts (both sides changed a field since the last sync) resolve to the
            // imported file's value when ticked: "the other side wins".
            var conflictsFromImpro = new CheckBox { IsChecked = false, Content = "RNT와 IMPro 양쪽에서 고친 메모·인적사항은 IMPro 값으로 (끄면 DORLERIO 값 유지)" };
            // Counts files that carry plans; the plan box is disabled when the count is zero, and
            // its label shows the count.
            var withPlans = contents.Count(c => c.Plans.Count > 0);
            var planBox = new CheckBox { IsChecked = false, IsEnabled = withPlans > 0, Content = "수정본 IMPro의 로컬 템플릿 배정도 가져오기 (.impd.Template 폴더" + (withPlans > 0 ? ", " + withPlans + "명" : ", 없음") + ")" };
            var libBox = new CheckBox { IsChecked = false, Content = "이 PC의 수정본 IMPro 템플릿 라이브러리를 템플릿 목록에 추가" };
            var window = Dialog(owner, "IMPro 가져오기 · " + contents.Count + "명", Ui.Stack(Orientation.Vertical, 8,
                List(body), Ui.Muted("과거 성적은 IMPro에 저장된 값으로 보여 주고, 박 기록과 IMPro의 모든 칸은 그대로 보관합니다.", 12.5),
                conflictsFromImpro, planBox, libBox), Ui.Primary("Import"));
            // On cancel every read content is discarded and nothing is applied.
            if (window.ShowDialog() != true)
            {
                foreach (var c in contents) c.Discard();
                return;
            }
            // Running totals across all files for the final summary.
            int people = 0, added = 0, updated = 0, conflicts = 0, plans = 0, assigned = 0;
            var done = new List<string>();
            var conflictLines = new List<string>();
            for (int i = 0; i < contents.Count; i++)
            {
                var c = contents[i];
                // The finally block discards each content whether Apply succeeded or threw, so
                // every content is discarded exactly once.
                try
                {
                    // Target turns the chosen profile, or null, into the profile to write into;
                    // the library flag is passed only for the first file, so the template library
                    // is added at most once per import.
                    var into = ImproImport.Target(store, c, targets[i]());
                    var result = ImproImport.Apply(store, into, c, planBox.IsChecked == true, libBox.IsChecked == true && i == 0, conflictsFromImpro.IsChecked == true);
                    people++; added += result.Added; updated += result.Updated; conflicts += result.Conflicts; plans += result.Plans;
                    if (result.Assigned) assigned++;
                    conflictLines.AddRange(result.ConflictLines);
                }
                catch (Exception ex) { App.Log("impd import: " + c.File + ": " + ex.ToString()); done.Add(c.File + ": " + ex.GetBaseException().Message); }
                finally { c.Discard(); }
            }
            // The summary lists each conflict so nothing is overwritten unseen.
            var conflictText = conflicts == 0 ? "" : "\n\n양쪽에서 다르게 고친 항목 " + conflicts + "개:\n" + string.Join("\n", conflictLines.Take(12))
                               + (conflictLines.Count > 12 ? "\n… 외 " + (conflictLines.Count - 12) + "개" : "");
            // The conflict text shows at most 12 lines plus the rest as a count, e.g. 15 lines
            // give 12 shown and 3 counted; the icon becomes a warning when any file failed.
            MessageBox.Show(owner, people + "명: 새 과제 " + added + "개, 바뀐 기록 " + updated + "개 반영" + conflictText
                            + (plans > 0 || assigned > 0 ? "\n템플릿 " + plans + "개 추가, " + assigned + "명에게 스케줄 배정." : "")
                            + (done.Count > 0 ? "\n\n가져오지 못함:\n" + string.Join("\n", done) : ""),
                            "DORLERIO", MessageBoxButton.OK, done.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        public static void Export(Window owner, Store store, List<TraineeProfile> trainees, IEnumerable<TraineeProfile> selected)
        {
            // Ids of the trainees selected by the caller start ticked.
            var chosen = new HashSet<string>(selected.Select(t => t.Id));
            var boxes = new List<KeyValuePair<CheckBox, TraineeProfile>>();
            StackPanel list = new StackPanel();
            // Active trainees come first because false sorts before true, then each group by name.
            foreach (var p in trainees.OrderBy(t => t.Archived).ThenBy(t => t.Name))
            {
                // The ExternalId appears in parentheses only when it is non-empty, and archived
                // trainees are marked.
                var box = new CheckBox { IsChecked = chosen.Contains(p.Id), Content = p.Name + (p.ExternalId.Length > 0 ? " (" + p.ExternalId + ")" : "") + (p.Archived ? " · archived" : ""), Margin = new Thickness(0, 4, 0, 4) };
                boxes.Add(new KeyValuePair<CheckBox, TraineeProfile>(box, p)); list.Children.Add(box);
            }
            var all = new CheckBox { Content = "Select all", FontWeight = FontWeights.SemiBold };
            // Select all copies its own state to every box, so unticking it clears them all;
            // ticking single boxes does not update it.
            all.Click += (_, __) => { foreach (var b in boxes) b.Key.IsChecked = all.IsChecked == true; };
            var withTemplate = new CheckBox { IsChecked = false, Content = "수정본 IMPro용 로컬 템플릿 폴더도 만들기 (.impd.Template, 원본 IMPro는 읽지 않음)" };
            var dorlerioInfo = new CheckBox { IsChecked = true, Content = "DORLERIO 정보 함께 쓰기 (한글 이름, 중단 과제, 박마다 Difficulty — IMPro는 이 정보를 읽지 않음)" };
            var window = Dialog(owner, "IMPro로 내보내기", Ui.Stack(Orientation.Vertical, 8,
                Ui.Muted("훈련자마다 .impd 파일 하나를 만듭니다. 인적사항과 끝까지 한 과제 전부가 들어갑니다.", 13.5), all, List(list), dorlerioInfo, withTemplate), Ui.Primary("Export…"));
            if (window.ShowDialog() != true) return;
            // Checkbox states are read after the dialog closes; with nothing ticked the export
            // ends silently.
            var selected2 = boxes.Where(b => b.Key.IsChecked == true).Select(b => b.Value).ToList();
            if (selected2.Count == 0) return;
            string folder = PickFolder("내보낼 폴더 (훈련자마다 .impd 하나)", DataFolder);
            if (folder == null) return;
            int exported = 0, tasks = 0, skipped = 0, named = 0;
            var notes = new List<string>();
            var done = new List<string>();
            // Clashes are counted before anything is written so one answer covers them all: Yes
            // overwrites, No skips those trainees, Cancel stops; without clashes overwrite stays
            // true.
            var clashes = selected2.Count(p => File.Exists(Path.Combine(folder, ImproExport.FileName(p))));
            bool overwrite = true;
            if (clashes > 0)
            {
                var answer = MessageBox.Show(owner, "같은 이름의 파일이 " + clashes + "개 있습니다. 덮어쓸까요?\n예: 덮어쓰기 · 아니요: 그 훈련자는 건너뛰기",
                                             "DORLERIO", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (answer == MessageBoxResult.Cancel) return;
                overwrite = answer == MessageBoxResult.Yes;
            }
            foreach (var p in selected2)
            {
                string path = Path.Combine(folder, ImproExport.FileName(p));
                // Existing files are checked again per trainee, and each skip is counted for the
                // summary.
                if (File.Exists(path) && !overwrite) { skipped++; continue; }
                try
                {
                    // The outcome supplies the task count, the number of empty notes written, and
                    // an optional note that is collected per trainee.
                    var outcome = ImproExport.Write(store, p, path, withTemplate.IsChecked == true, dorlerioInfo.IsChecked == true);
                    tasks += outcome.Tasks; named += outcome.NotesFixed; exported++;
                    if (outcome.ExchangeNote != null) notes.Add(p.Name + ": " + outcome.ExchangeNote);
                }
                catch (Exception ex) { App.Log("impd export: " + p.Name + ": " + ex.ToString()); done.Add(p.Name + ": " + ex.GetBaseException().Message); }
            }
            // The summary reports exported trainees and tasks, filled notes, the folder, skips,
            // notes and failures, with a warning icon when any trainee failed.
            MessageBox.Show(owner, exported + "명(과제 " + tasks + "개)을 내보냈습니다." + (named > 0 ? "\n(원본 IMPro 메모 창 오류를 막으려고 비어 있는(NULL) 과제 메모 " + named + "개를 빈 칸으로 썼습니다)" : "") +
                "\n" + folder + (skipped > 0 ? "\n(건너뜀 " + skipped + "명)" : "")
                + (notes.Count > 0 ? "\n\n참고:\n" + string.Join("\n", notes) : "")
                + (done.Count > 0 ? "\n\n내보내지 못함:\n" + string.Join("\n", done) : ""),
                "DORLERIO", MessageBoxButton.OK, done.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
    }
}
