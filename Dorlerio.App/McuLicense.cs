using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Dorlerio.Core;

namespace Dorlerio.App
{
    // Pairing is checked against a signed allow-list fetched from the
    // server and cached on disk; the cached list counts as fresh for seven
    // days after it was last fetched.
    internal static class McuLicense
    {
        // Public half of the allow-list signing key.
        const string PublicKey = "<RSAKeyValue><Modulus>3nGNrLmW/u05zcjDfD7pW++B2aGFexsD8RjliUE/S4y1RjCvQeRrllB2oqZfxk5d5H0c1wqKFJBt49LbylBOme/il+Fn3o0iMUExshcZI24jJs1VSyJsy57nq+3uDMmZLbuZtRJYaGB2kB3CVFhzpsNj02Xe0yATxGVrgOsrrQTXIalJeSs9hsW3cYZ2w5xKuIxgubd86WM6mwpfEbWHROqKrkC4imS9sComU9cKUZ2aTkDIfAxdDxBQUpPDjLrlp0M9YmMi+jmYPG7pP6CROpW12cWmk+OhkdquNF7To/zNFRW/jOguLQ+ur9dpsHUOrLyY1M5/0M3qNYRZ1/zd5Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        const string ListUrl = "https://pairs.example/mcu-pairs.json";
        public const string RequestUrl = "https://pairs.example/api/request";
        const string Format = "DORLERIO-PAIRS-1";

        // newest allow-list we have seen, next to the program
        static string Data
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"); }
        }
        static string CacheFile { get { return Path.Combine(Data, "mcu-pairs.json"); } }
        static string SeenFile { get { return Path.Combine(Data, "mcu-pairs.seen"); } }
        public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

        static readonly object sync = new object();
        static HashSet<string> paired;
        static DateTime issued = DateTime.MinValue;
        static readonly byte[] SeenSalt = Encoding.UTF8.GetBytes("DORLERIO-PAIRS-SEEN");

        // Is this serial paired? A stale list or a miss triggers one
        // refresh before answering.
        public static async Task<McuCheck> CheckAsync(string serial)
        {
            // A blank serial is answered NotPaired at once, without reading the cache or going to
            // the network.
            if (string.IsNullOrWhiteSpace(serial)) return McuCheck.NotPaired;
            // The cached list is loaded at most once per process; after that the in-memory set is
            // used.
            LoadCache();

            string pc = serial;
            // The identity parts are gathered on a worker thread, so the caller's thread is not
            // blocked while they are read.
            List<string> entries = PcIdentity.Entries(pc,
                await Task.Run(() => PcIdentity.Parts()));
            // A refresh happens when the list is stale or when none of the entries is listed. A
            // newly paired machine can then succeed without waiting for the week to pass.
            if (!Fresh() || !Has(entries))
            {
                await RefreshAsync();
                // A failed refresh leaves the old set in place, so a miss after the refresh is
                // final for this call.
                if (!Has(entries)) return McuCheck.NotPaired;
            }
            // A listed machine whose fetch time is missing, unreadable or expired is still let
            // through, but it is reported as unverified.
            return Fresh() ? McuCheck.Paired : McuCheck.PairedUnverified;
        }

        static bool Has(List<string> entries)
        {
            lock (sync)
                return paired != null && entries.Any(paired.Contains);
        }

        // Downloads the list; a correctly signed copy that is not older than
        // the current one is cached, and the time of the fetch is stored
        // under machine-wide data protection.
        public static async Task RefreshAsync()
        {
            try
            {
                // The flag is OR-ed in so that protocols already enabled for the process are kept.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                string json;
                using (var http = new WebClient())
                {
                    http.Encoding = Encoding.UTF8;
                    http.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                    // The tick count in the query string makes each request URL unique, which
                    // helps get past intermediate caches.
                    json = await http.DownloadStringTaskAsync(new Uri(
                        ListUrl + "?t=" + DateTime.UtcNow.Ticks));
                }
                // A bad signature, or a list older than the one in memory, leaves both files
                // untouched.
                if (!Accept(json, true)) return;
                // the fetch time is stored only after the list is on disk
                Directory.CreateDirectory(Data);
                File.WriteAllText(CacheFile, json, new UTF8Encoding(false));
                // The timestamp is bound to this machine with an extra entropy value. Copying the
                // file from another computer does not make a list count as fresh.
                File.WriteAllBytes(SeenFile, ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture)),
                    SeenSalt, DataProtectionScope.LocalMachine));
            }
            catch (Exception ex) { App.Log("mcu pairs: " + ex.GetBaseException().Message); }
        }

        static bool Fresh()
        {
            try
            {
                if (!File.Exists(SeenFile)) return false;
                long ticks = long.Parse(Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    File.ReadAllBytes(SeenFile), SeenSalt, DataProtectionScope.LocalMachine)), CultureInfo.InvariantCulture);
                TimeSpan age = DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc);
                // The list counts as fresh only when its age is below seven days. The lower bound
                // also allows a fetch time up to one day in the future, which covers small clock
                // differences.
                return age < MaxAge && age > TimeSpan.FromDays(-1);
            }
            catch (Exception) { return false; }
        }

        static void LoadCache()
        {
            // The lock only guards the check. Two callers can both load the file, and the last one
            // to finish sets the set.
            lock (sync) { if (paired != null) return; }
            // The cached copy is checked against the signature again, and newerOnly is false so
            // that it can seed an empty set.
            try { if (File.Exists(CacheFile)) Accept(File.ReadAllText(CacheFile, Encoding.UTF8), false); }
            catch (Exception ex) { App.Log("mcu pairs cache: " + ex.GetBaseException().Message); }
        }

        // verify-then-swap: the live set is replaced only by a copy signed
        // with this key, so a man in the middle cannot choose who is paired.
        static bool Accept(string json, bool newerOnly)
        {
            var root = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            string issuedText = Convert.ToString(root["issued"]);
            List<string> entries = ((ArrayList)root["entries"]).Cast<object>()
                .Select(Convert.ToString).ToList();
            byte[] signature = Convert.FromBase64String(Convert.ToString(root["signature"]));
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(PublicKey);
                // The signed text is the format tag, the issued text and the entries, each joined
                // by a newline in file order. Reordering or editing any entry breaks the
                // signature.
                if (!rsa.VerifyData(Encoding.UTF8.GetBytes(Format + "\n" + issuedText + "\n" + string.Join("\n", entries)),
                                    "SHA256", signature))
                { App.Log("mcu pairs: bad signature"); return false; }
            }
            // The issued time is parsed only after the signature has been verified, so an unsigned
            // value never reaches the comparison.
            DateTime issuedAt = DateTime.Parse(issuedText, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            lock (sync)
            {
                // A list issued earlier than the current one is refused. This stops an older
                // signed copy from being replayed to undo later changes.
                if (newerOnly && paired != null && issuedAt < issued) return false;
                // A new set is built and swapped in whole, so readers holding the lock never see a
                // half-filled set.
                paired = new HashSet<string>(entries);
                issued = issuedAt;
            }
            return true;
        }
    }
}
