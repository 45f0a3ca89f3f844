/*
 * Finds and plays per-movement demo clips kept in a "videos" folder beside the executable.
 * EnsureCopied fills that folder from the first of two installed-program folders that holds any
 * .mp4, and does nothing once the folder has a clip. FileFor maps a movement number to a clip by
 * its two-digit name prefix. Button and Play show that clip muted and looping in a separate window
 * owned by the caller's window, or show a message when no clip matches.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dorlerio.App
{
    /// <summary>Demo clips. Clips belong next to the .exe, so the bundled copies of an
    /// installed version are copied over once when the program folder has none.</summary>
    internal static class DemoVideos
    {
        /// <summary>
        /// Tried in this order; the first that exists and holds at least one .mp4 becomes the copy
        /// source.
        /// </summary>
        private static readonly string[] Sources = new string[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "DORLERIO2.43-Protected", "ExerciseVideos"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "DORLERIO2.43", "ExerciseVideos"),
        };

        private static string Folder
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "videos"); }
        }

        public static string FileFor(int movementId)
        {
            if (!Directory.Exists(Folder))
            {
                return null;
            }
            // Movement 7 gives "07-", which matches "07-anything.mp4"; movement 123 gives "123-".
            string prefix = movementId.ToString("00", CultureInfo.InvariantCulture) + "-";
            // When several clips share the prefix, the one returned depends on the order
            // Directory.GetFiles lists them, which is not guaranteed to be sorted.
            return Directory.GetFiles(Folder, "*.mp4").FirstOrDefault(delegate(string f)
            {
                return Path.GetFileName(f).StartsWith(prefix, StringComparison.Ordinal);
            });
        }

        public static void EnsureCopied()
        {
            try
            {
                // A single clip is enough to skip copying, so a partly filled folder is not topped
                // up from the source.
                if (Directory.Exists(Folder) && Directory.GetFiles(Folder, "*.mp4").Length > 0)
                {
                    return;
                }
                string source = Sources.FirstOrDefault(delegate(string s)
                {
                    return Directory.Exists(s) && Directory.GetFiles(s, "*.mp4").Length > 0;
                });
                if (source == null)
                {
                    return;
                }
                Directory.CreateDirectory(Folder);
                // If one copy throws, the loop stops there and the catch below logs it; files
                // already copied stay in place.
                foreach (string file in Directory.GetFiles(source, "*.mp4"))
                {
                    // Never overwrite a clip that is already there.
                    File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)), false);
                }
            }
            catch (Exception e)
            {
                // Any I/O or permission error is only logged, and the program carries on without
                // clips.
                App.Log("demo videos: " + e.GetBaseException().Message);
            }
        }

        /// <summary>
        /// The movement is read through the delegate at click time, so the button plays whatever
        /// movement is current then, not the one current when it was built.
        /// </summary>
        public static Button Button(Func<int> movement, double height = 44)
        {
            Button button = new Button
            {
                Content = "▶  Demo",
                Style = Ui.Style("Secondary"),
                Height = height,
                Padding = new Thickness(16, 0, 16, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "동작 시범 영상",
            };
            button.Click += delegate { Play(Window.GetWindow(button), movement()); };
            return button;
        }

        /// <summary>Silent looping playback in its own window.</summary>
        public static void Play(Window owner, int movementId)
        {
            string file = FileFor(movementId);
            if (file == null)
            {
                MessageBox.Show(
                    owner,
                    Movements.Name(movementId) + " 시범 영상이 없습니다.\nDORLERIO 폴더의 videos 안에 " + movementId.ToString("00") + "-….mp4 파일을 넣어 주세요.",
                    "DORLERIO",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // With Manual loading nothing plays until Play() is called in the window's Loaded
            // handler; Close on unload releases the media when the element leaves the tree.
            MediaElement media = new MediaElement
            {
                Source = new Uri(file),
                LoadedBehavior = MediaState.Manual,
                UnloadedBehavior = MediaState.Close,
                Stretch = Stretch.Uniform,
                IsMuted = true,
            };

            Window window = new Window
            {
                Title = "Demo · " + Movements.Name(movementId),
                Owner = owner,
                Width = 460,
                Height = 820,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Brushes.Black,
                Content = media,
            };
            // Looping is done by rewinding to zero and playing again each time the clip ends.
            media.MediaEnded += delegate
            {
                media.Position = TimeSpan.Zero;
                media.Play();
            };
            // The window is closed before the message box, so the error is shown over the owner
            // rather than an empty black window.
            media.MediaFailed += delegate(object s, ExceptionRoutedEventArgs e)
            {
                App.Log("demo video: " + e.ErrorException.Message);
                window.Close();
                MessageBox.Show(owner, "영상을 재생하지 못했습니다: " + e.ErrorException.Message, "DORLERIO");
            };
            window.Loaded += delegate { media.Play(); };
            // Every way of closing (Esc, the title bar, a playback failure) passes through here,
            // so the media is always stopped and released.
            window.Closed += delegate
            {
                media.Stop();
                media.Close();
            };
            window.KeyDown += delegate(object s, System.Windows.Input.KeyEventArgs e)
            {
                if (e.Key == System.Windows.Input.Key.Escape)
                {
                    window.Close();
                }
            };
            // Show is non-modal: the caller keeps running, and several demo windows can be open at
            // once.
            window.Show();
        }
    }
}
