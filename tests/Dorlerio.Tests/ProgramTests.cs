/*
 * Tests three features of the App. The first is how feedback modules are found in the feedback
 * folder and how problems with them are reported. The second is how an MCU serial is checked
 * against the pairing list. The third is how the Updater reads a JSON feed, stages a zip package
 * and swaps its files into the program folder. UpdaterTests builds a throwaway program tree under
 * the temp folder for each test instance and points the static Updater.Folder and Updater.Feed at
 * it before any call. Dispose deletes the tree afterwards.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Dorlerio.App;
using Xunit;

namespace Dorlerio.Tests
{
    public class FeedbackModulesTests
    {
        [Fact]
        public void ListsBuiltInsAndPlugInsByOrder()
        {
            // A DLL with no module, beside the plug-ins the App's build put into feedback/.
            string stray = Path.Combine(FeedbackModules.Folder, "zz-no-module.dll");
            // Copies the Core assembly under a new name, so the folder holds a loadable .NET
            // assembly that contains no feedback module. The overwrite flag lets a file left
            // behind by an earlier run be replaced.
            File.Copy(typeof(Dorlerio.Core.McuProtocol).Assembly.Location, stray, true);
            try
            {
                // The expected order is the built-in ids first, then the plug-in ids; the stray
                // DLL adds no id.
                Assert.Equal(new[] { "pulse", "cards", "sky", "baseball", "archery", "rose", "sea", "rocket", "aurora", "tree" },
                    FeedbackModules.All.Select(m => m.Id));
                // Exactly one problem is expected, so every other DLL in the folder loaded as a
                // module; the message pairs the file name with the reason.
                Assert.Equal(new[] { "zz-no-module.dll: no feedback module inside" }, FeedbackModules.Problems);
                // The scene "treadmill" is expected to resolve to the "cards" module, while a
                // scene named after a module id resolves to that id.
                Assert.Equal("cards", FeedbackModules.IdOf(new Dorlerio.Core.SessionSettings { Scene = "treadmill" }));
                Assert.Equal("tree", FeedbackModules.IdOf(new Dorlerio.Core.SessionSettings { Scene = "tree" }));
            }
            finally { File.Delete(stray); }
        }
    }

    public class McuLicenseTests
    {
        [Fact]
        public async Task UnknownPairsAreNotPaired()
        {
            // A serial made only of whitespace is reported as not paired.
            Assert.Equal(McuCheck.NotPaired, await McuLicense.CheckAsync("  "));
            // No list holds this serial, and the list's host cannot be reached from here.
            Assert.Equal(McuCheck.NotPaired, await McuLicense.CheckAsync("BB00EXAMPLE01"));
        }
    }

    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per test instance keeps runs from sharing or clobbering each other's
        /// program folder.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "dorlerio-update-" + Guid.NewGuid().ToString("N"));
        readonly string program, feed;

        /// <summary>
        /// Lays out a program folder with data and feedback subfolders and two "old" binaries. It
        /// also writes a trainee file whose content "mine" must survive every update.
        /// </summary>
        public UpdaterTests()
        {
            program = Path.Combine(folder, "program");
            feed = Path.Combine(folder, "feed", "update.json");
            Directory.CreateDirectory(Path.Combine(program, "data"));
            Directory.CreateDirectory(Path.Combine(program, "feedback"));
            Directory.CreateDirectory(Path.GetDirectoryName(feed));
            File.WriteAllText(Path.Combine(program, "Dorlerio.App.exe"), "old exe");
            File.WriteAllText(Path.Combine(program, "Dorlerio.Core.dll"), "old core");
            File.WriteAllText(Path.Combine(program, "data", "trainees.json"), "mine");
            Updater.Folder = program;
            Updater.Feed = feed;
        }

        /// <summary>
        /// IOException is swallowed so that a file still held open cannot turn cleanup into a test
        /// failure.
        /// </summary>
        public void Dispose() { try { Directory.Delete(folder, true); } catch (IOException) { } }

        /// <summary>
        /// The package is named relative to the feed, and CheckAsync resolves it against the feed's
        /// own folder.
        /// </summary>
        void Feed(string version) { File.WriteAllText(feed, "{\"version\":\"" + version + "\",\"notes\":\"Faster reports\",\"package\":\"package.zip\"}"); }

        /// <summary>
        /// Each entry's content is "new " plus its own name, so assertions can tell a packaged file
        /// from the old one. The old zip is deleted first because ZipArchiveMode.Create throws on
        /// an existing file.
        /// </summary>
        void Package(params string[] names)
        {
            string zip = Path.Combine(Path.GetDirectoryName(feed), "package.zip");
            File.Delete(zip);
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                foreach (string name in names)
                    using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write("new " + name);
        }

        string Read(string name) { return File.ReadAllText(Path.Combine(program, name)); }

        [Fact]
        public async Task CheckFindsOnlyANewerRelease()
        {
            // The leading "v" is dropped, so "v1.11.0" reads as version "1.11.0".
            Feed("v1.11.0");
            var release = await Updater.CheckAsync();
            Assert.Equal("1.11.0", release.Version);
            Assert.Equal("Faster reports", release.Notes);
            Assert.Equal(Path.Combine(Path.GetDirectoryName(feed), "package.zip"), release.Package.LocalPath);
            // A feed naming the running version yields null; only a newer release is returned.
            Feed(App.App.InfoVersion);
            Assert.Null(await Updater.CheckAsync());
            // An unreachable feed throws instead of returning null, so callers can tell "no
            // update" from "could not check".
            Updater.Feed = Path.Combine(folder, "nowhere", "update.json");
            await Assert.ThrowsAnyAsync<Exception>(() => Updater.CheckAsync());
        }

        [Fact]
        public async Task PrepareSwapsTheFilesAndRemoveRetiredCleansUp()
        {
            Feed("1.11.0");
            Package("Dorlerio.App.exe", "feedback/Dorlerio.Feedback.Sea.dll", "data/trainees.json");
            await Updater.PrepareAsync(await Updater.CheckAsync());

            // The old executable is kept beside the new one with a ".retired" suffix instead of
            // being deleted.
            Assert.Equal("new Dorlerio.App.exe", Read("Dorlerio.App.exe"));
            Assert.Equal("old exe", Read("Dorlerio.App.exe.retired"));
            Assert.Equal("new feedback/Dorlerio.Feedback.Sea.dll", Read(Path.Combine("feedback", "Dorlerio.Feedback.Sea.dll")));
            // Core is absent from the package, so it stays as it was.
            Assert.Equal("old core", Read("Dorlerio.Core.dll"));
            // The package also carries data/trainees.json, but the trainee data is not
            // overwritten.
            Assert.Equal("mine", Read(Path.Combine("data", "trainees.json")));
            // The "update" staging folder is removed once the swap succeeds.
            Assert.False(Directory.Exists(Path.Combine(program, "update")));

            // RemoveRetired searches subfolders too and leaves the new files untouched.
            Updater.RemoveRetired();
            Assert.Empty(Directory.GetFiles(program, "*.retired", SearchOption.AllDirectories));
            Assert.Equal("new Dorlerio.App.exe", Read("Dorlerio.App.exe"));
        }

        [Fact]
        public async Task AFailedUpdateLeavesTheProgramAsItWas()
        {
            Feed("1.11.0");
            var release = await Updater.CheckAsync();
            // A package holding only Dorlerio.Core.dll is rejected with InvalidDataException, and
            // Core keeps its old content.
            Package("Dorlerio.Core.dll");
            await Assert.ThrowsAsync<InvalidDataException>(() => Updater.PrepareAsync(release));
            Assert.Equal("old core", Read("Dorlerio.Core.dll"));

            // "feedback" is a folder in the program, so that file cannot be put in place: all is put back.
            Package("Dorlerio.App.exe", "Dorlerio.Core.dll", "feedback");
            await Assert.ThrowsAnyAsync<IOException>(() => Updater.PrepareAsync(release));
            Assert.Equal("old exe", Read("Dorlerio.App.exe"));
            Assert.Equal("old core", Read("Dorlerio.Core.dll"));
            // The rollback also removes every ".retired" copy and the staging folder, leaving the
            // tree exactly as before.
            Assert.Empty(Directory.GetFiles(program, "*.retired", SearchOption.AllDirectories));
            Assert.False(Directory.Exists(Path.Combine(program, "update")));
        }
    }
}
