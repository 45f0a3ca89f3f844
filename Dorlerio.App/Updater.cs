using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Dorlerio.App
{
    // Program updates. The feed is a JSON object {"version", "notes", "package"}; the package is a zip
    // of the program's files, its address taken relative to the feed. data/ is never touched.
    internal static class Updater
    {
        // The feed's address: an http(s) or file address, or a file path. The exe's config may set it
        // under appSettings "UpdateFeed".
        public static string Feed = ConfigurationManager.AppSettings["UpdateFeed"] ?? "https://update-service.example/dorlerio/update.json";
        // The program folder that an update replaces files in.
        internal static string Folder = AppDomain.CurrentDomain.BaseDirectory;
        const string Retired = ".retired";

        public sealed class Release
        {
            public string Version;
            public string Notes = "";
            public Uri Package;
        }

        // The newest release when it is newer than this program, else null; throws when the feed
        // cannot be read.
        public static async Task<Release> CheckAsync()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var feed = new Uri(Feed);
            string json;
            using (var http = new WebClient())
            {
                http.Encoding = Encoding.UTF8;
                http.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                json = await http.DownloadStringTaskAsync(feed);
            }
            var root = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            var release = new Release
            {
                Version = Convert.ToString(root["version"]).TrimStart('v', 'V'),
                Notes = root.ContainsKey("notes") ? Convert.ToString(root["notes"]) ?? "" : "",
                Package = new Uri(feed, Convert.ToString(root["package"])),
            };
            return new Version(release.Version) > new Version(App.InfoVersion) ? release : null;
        }

        // Downloads and unpacks the package, then swaps its files in: each program file it replaces is
        // set aside as *.retired (a running exe can be renamed, not overwritten) and the new one put in
        // its place. Any failure puts every file back. The program opens again when this one exits.
        public static async Task PrepareAsync(Release release)
        {
            string staging = Path.Combine(Folder, "update");
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            Directory.CreateDirectory(staging);
            try
            {
                string zip = Path.Combine(staging, "package.zip"), files = Path.Combine(staging, "files");
                using (var http = new WebClient()) await http.DownloadFileTaskAsync(release.Package, zip);
                ZipFile.ExtractToDirectory(zip, files);
                if (!File.Exists(Path.Combine(files, "Dorlerio.App.exe"))) throw new InvalidDataException("The update package holds no Dorlerio.App.exe.");
                var swapped = new List<KeyValuePair<string, bool>>();
                try
                {
                    foreach (string source in Directory.GetFiles(files, "*", SearchOption.AllDirectories))
                    {
                        string relative = source.Substring(files.Length + 1);
                        if (relative.StartsWith("data" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                        string target = Path.Combine(Folder, relative);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        if (File.Exists(target + Retired)) File.Delete(target + Retired);
                        bool had = File.Exists(target);
                        if (had) File.Move(target, target + Retired);
                        swapped.Add(new KeyValuePair<string, bool>(target, had));
                        File.Move(source, target);
                    }
                }
                catch
                {
                    for (int i = swapped.Count - 1; i >= 0; i--)
                    {
                        string target = swapped[i].Key;
                        if (File.Exists(target)) File.Delete(target);
                        if (swapped[i].Value) File.Move(target + Retired, target);
                    }
                    throw;
                }
            }
            finally
            {
                try { Directory.Delete(staging, true); } catch (Exception) { }
            }
            string exe = Path.Combine(Folder, "Dorlerio.App.exe");
            Assembly running = Assembly.GetEntryAssembly();
            if (running != null && string.Equals(Path.GetFullPath(running.Location), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase))
                AppDomain.CurrentDomain.ProcessExit += delegate
                {
                    try { Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Folder, UseShellExecute = false }); }
                    catch (Exception e) { App.Log("update restart: " + e.GetBaseException().Message); }
                };
        }

        // Deletes the files the last update set aside; never throws.
        public static void RemoveRetired()
        {
            try
            {
                foreach (string file in Directory.GetFiles(Folder, "*" + Retired, SearchOption.AllDirectories))
                {
                    try { File.Delete(file); }
                    catch (Exception e) { App.Log("update cleanup: " + e.GetBaseException().Message); }
                }
            }
            catch (Exception e) { App.Log("update cleanup: " + e.GetBaseException().Message); }
        }
    }
}
