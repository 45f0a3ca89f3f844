using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Dorlerio.Core {
// Hashed identity fingerprint of this PC.
public static class PcIdentity {
    public const int PartCount = 3; // G, B, D
    static readonly object sync = new object();
    static string[] parts;

    // G machine GUID, B motherboard serial, D system disk serial; "" when the
    // source cannot be read or reports a placeholder.
    // The fingerprint is fixed for the app session, so sources are read once.
    public static string[] Parts() {
        lock (sync) {
            if (parts == null) parts = new[] { Part("G", MachineGuid()),
                Part("B", Wmi("SELECT SerialNumber FROM Win32_BaseBoard")),
                Part("D", SystemDisk()) };
            return (string[])parts.Clone();
        }
    }

    public static string Join(string[] p) { return string.Join("-", p); }

    // The parts of a joined identity — ["","",""] when malformed.
    public static string[] Split(string joined) {
        // Normalized to lower case to match the lower-case hex that Part produces.
        var p = (joined ?? "").Trim().ToLowerInvariant().Split('-');
        // Any identity without exactly three parts becomes three empty parts, so malformed input
        // yields no known parts.
        return p.Length == PartCount ? p : new[] { "", "", "" };
    }

    // Display-only PC ID. Eight base32 characters over the joined parts: easy
    // to compare at a glance.
    public static string Code(string[] p) {
        var bytes = Sha("DORLERIO-PC|" + Join(p));
        const string crockford = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var sb = new StringBuilder("PC-");
        for (int i = 0; i < 8; i++) {
            if (i == 4) sb.Append('-');
            // Each of the first eight hash bytes picks one of 32 characters; because 256 is a
            // multiple of 32, each character is equally likely.
            sb.Append(crockford[bytes[i] % crockford.Length]);
        }
        return sb.ToString();
    }

    // Hashed entries for one PC: one per pair of known parts (>= 2 known),
    // else one per single known part.
    public static List<string> Entries(string serial, string[] p) {
        // The serial is trimmed and upper-cased so case and spacing do not change the hashes.
        var scope = "DORLERIO-PAIR|" + (serial ?? "").Trim().ToUpperInvariant();
        // Indexes beyond the supplied array and empty parts are skipped.
        var known = Enumerable.Range(0, PartCount).Where(i => i < p.Length && !string.IsNullOrEmpty(p[i])).ToList();
        var result = new List<string>();
        if (known.Count >= 2) {
            for (int a = 0; a < known.Count; a++)
                for (int b = a + 1; b < known.Count; b++)
                    result.Add(Hex(Sha(scope + "|" + known[a] + ":" + p[known[a]] + "|" + known[b] + ":" + p[known[b]])));
        } else {
            foreach (var i in known) result.Add(Hex(Sha(scope + "|" + i + ":" + p[i])));
        }
        return result;
    }

    static readonly string[] Junk = { "to be filled by o.e.m.", "default string", "none", "not applicable", "n/a",
        "system serial number", "base board serial number", "serial number", "invalid", "not specified", "0123456789" };

    static string Part(string label, string raw) {
        raw = (raw ?? "").Trim();
        var low = raw.ToLowerInvariant();
        // Values under 4 characters, known placeholder text, or one repeated character become "",
        // so they count as unknown.
        if (raw.Length < 4 || Junk.Contains(low) || low.All(ch => ch == low[0])) return "";
        // The label is part of the hash input, so an equal raw value in two sources still gives
        // different parts; the result is kept to 16 hex characters.
        return Hex(Sha("DORLERIO-PC-" + label + "|" + raw)).Substring(0, 16);
    }

    static string MachineGuid() {
        try {
            // The 64-bit registry view is used so a 32-bit process still reads the real machine
            // GUID.
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                return key == null ? "" : Convert.ToString(key.GetValue("MachineGuid"));
        } catch (Exception) { return ""; }
    }

    // The first populated row of a WMI query, else "".
    static string Wmi(string query) {
        try {
            using (var objects = new ManagementObjectSearcher(query))
                foreach (ManagementBaseObject obj in objects.Get()) using (obj) {
                    // Only the first selected property of each row is read, and rows that are
                    // empty after trimming are skipped.
                    var text = Convert.ToString(obj.Properties.Cast<PropertyData>().First().Value).Trim();
                    if (text.Length > 0) return text;
                }
        } catch (Exception) { }
        return "";
    }

    static string SystemDisk() {
        try {
            // Maps the Windows directory's drive, such as "C:", through partition to physical
            // disk; the first non-empty drive serial wins.
            var root = (System.IO.Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\").TrimEnd('\\');
            using (var partitions = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + root + "'} WHERE AssocClass=Win32_LogicalDiskToPartition"))
            foreach (ManagementObject partition in partitions.Get()) using (partition)
            using (var drives = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + partition["DeviceID"] + "'} WHERE AssocClass=Win32_DiskDriveToDiskPartition"))
            foreach (ManagementObject drive in drives.Get()) using (drive) {
                var serial = Convert.ToString(drive["SerialNumber"]).Trim();
                if (serial.Length > 0) return serial;
            }
        } catch (Exception) { }
        return "";
    }

    static byte[] Sha(string text) { using (var sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes(text)); }
    static string Hex(byte[] b) { return string.Concat(b.Select(x => x.ToString("x2"))); }
}
}
