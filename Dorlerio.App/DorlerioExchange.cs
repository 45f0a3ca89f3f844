using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Dorlerio.App
{
    internal static class DorlerioExchange
    {
        /// <summary>
        /// Runs Write into a memory buffer and returns its bytes. If Write rejects a value, the
        /// InvalidDataException surfaces here and nothing is returned.
        /// </summary>
        public static byte[] Canonical(object value)
        {
            var stream = new MemoryStream();
            Write(stream, value);
            return stream.ToArray();
        }

        public static string Hash(string label, object value)
        {
            // The label and a newline go before the canonical bytes. This ties each digest to its
            // domain, so the same value hashed under "dorlerio.sqlite.all/2" and
            // "dorlerio.sqlite.data/2" gives different digests.
            var prefix = Encoding.UTF8.GetBytes(label + "\n");
            var content = Canonical(value);
            using (var sha = SHA256.Create())
            {
                // The digest equals SHA-256 over the prefix followed by the content, as if the two
                // were joined. sha.Hash can only be read after TransformFinalBlock has run.
                sha.TransformBlock(prefix, 0, prefix.Length, null, 0);
                sha.TransformFinalBlock(content, 0, content.Length);
                return Hex(sha.Hash);
            }
        }

        /// <summary>
        /// Plain SHA-256 with no label. It is used for file bytes and for the canonical-vector
        /// checks.
        /// </summary>
        public static string Sha256(byte[] bytes)
        {
            using (var sha = SHA256.Create()) { return Hex(sha.ComputeHash(bytes)); }
        }

        private static string Hex(byte[] bytes)
        {
            // BitConverter yields "AB-01", so the dashes are removed and the letters lowercased: {
            // 0xAB, 0x01 } becomes "ab01".
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// The order of the tests matters. A string is also IEnumerable, and so is an IDictionary,
        /// so both must be caught before the sequence branch. Numbers, chars and any other type
        /// fall through to the exception.
        /// </summary>
        private static void Write(Stream o, object v)
        {
            if (v == null) { Raw(o, "null"); return; }
            if (v is bool) { Raw(o, (bool)v ? "true" : "false"); return; }
            var text = v as string;
            if (text != null) { Text(o, text); return; }
            var dict = v as IDictionary;
            if (dict != null)
            {
                // A key that is not a string fails the cast. Lists with ordinally equal keys are
                // rejected, so no output can hold the same member twice.
                var keys = dict.Keys.Cast<object>().Select(k => (string)k).ToList();
                if (keys.Distinct(StringComparer.Ordinal).Count() != keys.Count) { throw new InvalidDataException("duplicate key"); }
                // Keys are sorted by their UTF-8 bytes, so { b: null, a: true } is written as
                // {"a":true,"b":null}.
                keys.Sort(Utf8Order);
                o.WriteByte((byte)'{');
                for (var i = 0; i < keys.Count; i++)
                {
                    if (i > 0) { o.WriteByte((byte)','); }
                    Text(o, keys[i]);
                    o.WriteByte((byte)':');
                    Write(o, dict[keys[i]]);
                }
                o.WriteByte((byte)'}');
                return;
            }
            // Sequences keep their enumeration order, and only dictionary keys are sorted. An
            // empty sequence is written as [].
            var list = v as IEnumerable;
            if (list != null)
            {
                o.WriteByte((byte)'[');
                var first = true;
                foreach (var item in list)
                {
                    if (!first) { o.WriteByte((byte)','); }
                    first = false;
                    Write(o, item);
                }
                o.WriteByte((byte)']');
                return;
            }
            throw new InvalidDataException("JSON numbers and other values are not allowed in dorlerio-c14n-2: " + v.GetType().Name);
        }

        private static int Utf8Order(string a, string b)
        {
            // .NET's ordinal string comparison is UTF-16 based and therefore
            // disagrees with UTF-8 byte order for non-BMP keys. Compare bytes.
            var left = Encoding.UTF8.GetBytes(a);
            var right = Encoding.UTF8.GetBytes(b);
            for (var i = 0; i < left.Length && i < right.Length; i++)
            {
                if (left[i] != right[i]) { return left[i].CompareTo(right[i]); }
            }
            // When one key is a byte prefix of the other, the shorter one sorts first, so "ab"
            // comes before "abc".
            return left.Length.CompareTo(right.Length);
        }

        private static void Raw(Stream o, string text)
        {
            // Used only for the literals null, true and false, which are pure ASCII.
            var bytes = Encoding.ASCII.GetBytes(text);
            o.Write(bytes, 0, bytes.Length);
        }

        private static void Text(Stream o, string s)
        {
            var result = new StringBuilder("\"");
            for (var i = 0; i < s.Length; i++)
            {
                var c = s[i];
                // A valid surrogate pair passes both checks: the high half sees a low half after
                // it, and the low half sees a high half before it.
                if (char.IsHighSurrogate(c) && (i + 1 >= s.Length || !char.IsLowSurrogate(s[i + 1]))) { throw new InvalidDataException("lone surrogate"); }
                if (char.IsLowSurrogate(c) && (i == 0 || !char.IsHighSurrogate(s[i - 1]))) { throw new InvalidDataException("lone surrogate"); }
                if (c == '"') { result.Append("\\\""); }
                else if (c == '\\') { result.Append("\\\\"); }
                else if (c < 0x20) { result.Append("\\u00").Append(((int)c).ToString("x2")); }
                else { result.Append(c); }
            }
            result.Append('"');
            // This encoder writes no BOM and throws on invalid input instead of substituting
            // characters.
            var bytes = new UTF8Encoding(false, true).GetBytes(result.ToString());
            o.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Returns a one-element array when the value is null and two elements otherwise: ("n",
        /// null) gives ["n"], and ("i", "5") gives ["i","5"].
        /// </summary>
        public static object[] Cell(string kind, string value)
        {
            return value == null ? new object[] { kind } : new object[] { kind, value };
        }

        /// <summary>
        /// Tags a decoded value by its runtime type. A long becomes an invariant decimal string, a
        /// byte array becomes base64, and any other value is cast to string as text.
        /// </summary>
        public static object[] Cell(string stored)
        {
            var value = Sqlite.Value.Decode(stored);
            if (value == null) { return Cell("n", null); }
            if (value is long) { return Cell("i", ((long)value).ToString(CultureInfo.InvariantCulture)); }
            // The double is written as the 16 hex digits of its IEEE bits, so the exact value
            // survives. 1.0 gives "3ff0000000000000". The ulong cast keeps -0.0 as
            // "8000000000000000" rather than a signed number.
            if (value is double) { var bits = BitConverter.DoubleToInt64Bits((double)value); return Cell("r", ((ulong)bits).ToString("x16")); }
            if (value is byte[]) { return Cell("b", Convert.ToBase64String((byte[])value)); }
            return Cell("t", (string)value);
        }

        private static bool Managed(string name)
        {
            return string.Equals(name, "DorlerioExchange", StringComparison.OrdinalIgnoreCase);
        }

        public static Dictionary<string, object> Manifest(Sqlite db, bool data)
        {
            // The DorlerioExchange table is always left out. HostwareVersion is left out only when
            // computing the data digest. Both names are matched case-insensitively.
            Func<string, bool> leftOut = table =>
                Managed(table) || (data && string.Equals(table, "HostwareVersion", StringComparison.OrdinalIgnoreCase));
            var pragmas = new Dictionary<string, object>
            {
                { "encoding", Cell(db.Rows("PRAGMA encoding")[0].Values.First()) },
                { "user_version", Cell(db.Rows("PRAGMA user_version")[0].Values.First()) },
                { "application_id", Cell(db.Rows("PRAGMA application_id")[0].Values.First()) }
            };
            var schema = new List<object>();
            foreach (var item in db.Rows("SELECT type, name, tbl_name, sql FROM sqlite_master"))
            {
                // Schema entries are kept only for objects whose tbl_name falls outside the
                // left-out set.
                if (!leftOut(Sqlite.Value.AsText(item, "tbl_name")))
                {
                    // sql is stored as a cell because it can be null, as it is for automatic
                    // indexes. The other fields are plain strings.
                    schema.Add(new Dictionary<string, object>
                    {
                        { "type", Sqlite.Value.AsText(item, "type") },
                        { "name", Sqlite.Value.AsText(item, "name") },
                        { "tbl_name", Sqlite.Value.AsText(item, "tbl_name") },
                        { "sql", Cell(item["sql"]) }
                    });
                }
            }
            // Sorting by canonical bytes removes any dependence on the order of sqlite_master
            // rows.
            SortByCanonical(schema);
            var tables = new Dictionary<string, object>();
            foreach (var entry in db.Rows("SELECT name FROM sqlite_master WHERE type = 'table'"))
            {
                var table = Sqlite.Value.AsText(entry, "name");
                if (leftOut(table)) { continue; }
                // Embedded quotes are doubled, so the table name my"t becomes "my""t".
                var quoted = "\"" + table.Replace("\"", "\"\"") + "\"";
                // table_xinfo also lists hidden columns, and the hidden flag records which ones
                // they are.
                var info = db.Rows("PRAGMA table_xinfo(" + quoted + ")");
                var columns = info.Select(c => (object)new Dictionary<string, object>
                {
                    { "name", Sqlite.Value.AsText(c, "name") },
                    { "declared_type", Sqlite.Value.AsText(c, "type") },
                    { "not_null", Cell(c["notnull"]) },
                    { "default_sql", Cell(c["dflt_value"]) },
                    { "pk", Cell(c["pk"]) },
                    { "hidden", Cell(c["hidden"]) }
                }).ToList();
                // names keeps table_xinfo order. It drives the SELECT list and the keys of each
                // row's values.
                var names = info.Select(c => Sqlite.Value.AsText(c, "name")).ToList();
                // Use the first rowid alias that no ordinary column shadows.
                var locator = new[] { "rowid", "oid", "_rowid_" }.FirstOrDefault(
                    a => !names.Any(n => string.Equals(n, a, StringComparison.OrdinalIgnoreCase)));
                var rows = new List<object>();
                var selected = string.Join(", ", names.Select(n => "\"" + n.Replace("\"", "\"\"") + "\""));
                var fallback = false;
                List<Dictionary<string, string>> result;
                try
                {
                    // With a locator, the query starts with it as "#locator". Example: if a table
                    // has a column named rowid, oid is used instead. If all three aliases are
                    // shadowed, only the columns are selected.
                    result = db.Rows("SELECT " + (locator != null ? locator + " AS \"#locator\", " : "") + selected + " FROM " + quoted);
                }
                catch (InvalidDataException)
                {
                    // When the locator query raises InvalidDataException, the table is read again
                    // without it, and rows are identified by their primary key.
                    fallback = true;
                    result = db.Rows("SELECT " + selected + " FROM " + quoted);
                }
                // A nonzero pk value gives the column's position in the key. Columns with pk 2 and
                // pk 1 therefore come out as [pk1 column, pk2 column].
                var primaryKeys = info.Where(c => Sqlite.Value.AsText(c, "pk") != "0")
                    .OrderBy(c => int.Parse(Sqlite.Value.AsText(c, "pk")))
                    .Select(c => Sqlite.Value.AsText(c, "name")).ToList();
                // Counts rows with identical canonical contents, separately for each table.
                var occurrences = new Dictionary<string, int>();
                foreach (var row in result)
                {
                    var values = new Dictionary<string, object>();
                    foreach (var name in names) { values[name] = Cell(row[name]); }
                    object locatorValue;
                    if (fallback)
                    {
                        // The primary-key locator is the list of key cells, in key order.
                        locatorValue = new Dictionary<string, object> { { "kind", "primary-key" }, { "value", primaryKeys.Select(p => (object)Cell(row[p])).ToList() } };
                    }
                    else if (locator != null)
                    {
                        locatorValue = new Dictionary<string, object> { { "kind", "rowid" }, { "value", Cell(row["#locator"]) } };
                    }
                    else
                    {
                        // No native locator exists for this table kind. Use
                        // only the resulting logical row, never host order.
                        var canonicalRow = Convert.ToBase64String(Canonical(values));
                        // The first identical row gets 0 and the second gets 1, so duplicates
                        // still get distinct locators. After the later sort, the read order does
                        // not affect the output.
                        int occurrence;
                        occurrences.TryGetValue(canonicalRow, out occurrence);
                        occurrences[canonicalRow] = occurrence + 1;
                        locatorValue = new Dictionary<string, object> { { "kind", "occurrence" }, { "value", Cell("i", occurrence.ToString(CultureInfo.InvariantCulture)) } };
                    }
                    rows.Add(new Dictionary<string, object> { { "locator", locatorValue }, { "values", values } });
                }
                // Rows are ordered by their canonical bytes, so the locator dictionary, whose
                // "kind" key comes first, decides most of the order.
                SortByCanonical(rows);
                tables[table] = new Dictionary<string, object> { { "columns", columns }, { "rows", rows } };
            }
            return new Dictionary<string, object>
            {
                { "format", "dorlerio.sqlite-native/2" }, { "pragmas", pragmas }, { "schema", schema }, { "tables", tables }
            };
        }

        /// <summary>
        /// Encodes each item once, sorts by byte order with a shorter prefix first, and refills the
        /// same list. Items whose bytes are equal look the same in the output, so their relative
        /// order does not matter.
        /// </summary>
        private static void SortByCanonical(List<object> items)
        {
            var keyed = items.Select(i => new KeyValuePair<object, byte[]>(i, Canonical(i))).ToList();
            keyed.Sort((a, b) =>
            {
                for (var i = 0; i < a.Value.Length && i < b.Value.Length; i++)
                {
                    if (a.Value[i] != b.Value[i]) { return a.Value[i].CompareTo(b.Value[i]); }
                }
                return a.Value.Length.CompareTo(b.Value.Length);
            });
            items.Clear(); items.AddRange(keyed.Select(k => k.Key));
        }

        /// <summary>
        /// The standard digest includes HostwareVersion, and the data digest leaves it out. Both
        /// carry the "/2" format labels, so changing the manifest layout calls for new labels.
        /// </summary>
        public static string StandardDigest(Sqlite db) { return Hash("dorlerio.sqlite.all/2", Manifest(db, false)); }
        /// <summary>
        /// Manifest(db, true) leaves out HostwareVersion, so this digest is unaffected by that
        /// table.
        /// </summary>
        public static string DataDigest(Sqlite db) { return Hash("dorlerio.sqlite.data/2", Manifest(db, true)); }

        /// <summary>
        /// Returns the number of failed checks, with 0 meaning all passed. The report holds one
        /// PASS or FAIL line per check, plus a summary line.
        /// </summary>
        public static int CheckVectors(string folder, string report)
        {
            // Raises the deserializer's size limit to 64 MiB for large vector files.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 67108864 };
            var lines = new List<string>();
            var failures = 0;
            Action<bool, string> check = delegate(bool ok, string label)
            {
                lines.Add((ok ? "PASS " : "FAIL ") + label); if (!ok) { failures++; }
            };
            // DeserializeObject gives Dictionary<string, object> for objects and object[] for
            // arrays, which is why those casts are made.
            var canonical = (Dictionary<string, object>)serializer.DeserializeObject(File.ReadAllText(Path.Combine(folder, "vectors", "canonical-vectors.json"), Encoding.UTF8));
            foreach (Dictionary<string, object> item in (object[])canonical["cases"])
            {
                var bytes = Canonical(item["value"]);
                // Each case gets three checks: the canonical bytes, their plain SHA-256, and the
                // labelled digest under the case's domain.
                check(Convert.ToBase64String(bytes) == (string)item["canonical_utf8_base64"], "canonical bytes " + item["name"]);
                check(Sha256(bytes) == (string)item["canonical_sha256"], "sha256 " + item["name"]);
                check(Hash((string)item["domain"], item["value"]) == (string)item["domain_digest"], "domain digest " + item["name"]);
            }
            foreach (Dictionary<string, object> file in (object[])serializer.DeserializeObject(File.ReadAllText(Path.Combine(folder, "vectors", "native-digest-expectations.json"), Encoding.UTF8)))
            {
                // Paths in the expectation files use '/', which is converted to the local
                // separator.
                var path = Path.Combine(folder, ((string)file["file"]).Replace('/', Path.DirectorySeparatorChar));
                check(Sha256(File.ReadAllBytes(path)) == (string)file["sha256"], "file sha256 " + file["file"]);
                using (var db = Sqlite.OpenReadOnly(path))
                {
                    var manifest = Canonical(Manifest(db, false));
                    var expected = File.ReadAllBytes(Path.Combine(folder, ((string)file["manifest"]).Replace('/', Path.DirectorySeparatorChar)));
                    // On a mismatch, the label gives the first differing index. If one output is a
                    // prefix of the other, it gives the shorter length: 10 and 12 bytes with an
                    // equal prefix report 10.
                    check(manifest.SequenceEqual(expected), "manifest bytes " + file["file"] + (manifest.SequenceEqual(expected) ? "" : " (first difference at byte " + Enumerable.Range(0, Math.Min(manifest.Length, expected.Length)).Where(i => manifest[i] != expected[i]).DefaultIfEmpty(Math.Min(manifest.Length, expected.Length)).First() + ")"));
                    check(StandardDigest(db) == (string)file["standard_digest_v2"], "standard_digest " + file["file"]);
                    check(DataDigest(db) == (string)file["data_digest_v2"], "data_digest " + file["file"]);
                }
            }
            foreach (var example in new[] { "payload", "native_links" })
            {
                var value = serializer.DeserializeObject(File.ReadAllText(Path.Combine(folder, "examples", example + ".json"), Encoding.UTF8));
                var expected = File.ReadAllBytes(Path.Combine(folder, "examples", example + ".c14n.json"));
                // Each example's canonical bytes must match its stored .c14n.json file exactly.
                check(Canonical(value).SequenceEqual(expected), "example c14n " + example);
            }
            lines.Add(failures == 0 ? "ALL PASSED" : failures + " FAILED");
            // The report is written as UTF-8 without a BOM.
            File.WriteAllLines(report, lines, new UTF8Encoding(false));
            return failures;
        }
    }
}
