/*
 * Builds and parses the fixed 17-byte reports exchanged with the MCU, and holds the plain data a
 * session passes around. Packet assembles every outgoing report: byte 0 stays 0, bytes 1–4 carry a
 * colon, the header, the command and the channel, then come up to ten payload bytes and a colon
 * and end mark. Word, VolumeRaw, Sample, Ack and Configure are all built on Packet. Incoming
 * reports pass the same envelope check, and each command has its own position for the closing
 * colon and end mark. SessionSettings validates itself before Configure turns it into an ordered
 * list of reports.
 */
using System;
using System.Collections.Generic;

namespace Dorlerio.Core {
public static class McuProtocol {
    public const int ReportLength = 17;
    public const ushort BrainBeatVendor = 0x1221;
    public const ushort IMHomeVendor = 0x0DFE;
    const byte Colon = 0x3A, EndMark = 0x45;
    /// <summary>
    /// Only BrainBeat gets 0x43; every other McuKind gets 0x4B, and these are the only two headers
    /// Packet accepts.
    /// </summary>
    public static byte Header(McuKind kind) { return kind == McuKind.BrainBeat ? (byte)0x43 : (byte)0x4B; }
    public static byte[] Packet(byte header, byte command, byte channel, params byte[] payload) {
        if (header != 0x43 && header != 0x4B) throw new ArgumentException("Unsupported MCU header.");
        // Ten is the most that fits: payload at 5..14, colon at 15 and end mark at 16 fill exactly
        // 17 bytes.
        if (payload == null || payload.Length > 10) throw new ArgumentException("Invalid MCU payload.");
        var r = new byte[ReportLength]; r[1] = Colon; r[2] = header; r[3] = command; r[4] = channel;
        Buffer.BlockCopy(payload, 0, r, 5, payload.Length);
        // The trailer follows the payload directly, so its position moves: a two-byte payload puts
        // the colon at 7 and the end mark at 8, which is where EndsAt looks on the reading side.
        r[5 + payload.Length] = Colon; r[6 + payload.Length] = EndMark; return r;
    }
    public static byte[] Word(byte header, byte command, byte channel, int value) {
        if (value < 0 || value > 65535) throw new ArgumentOutOfRangeException("value");
        // The value is written big-endian, so 300 becomes payload 0x01, 0x2C.
        return Packet(header, command, channel, (byte)(value >> 8), (byte)value);
    }
    // Event commands are acknowledged with the same command on channel 1.
    public static byte[] Ack(byte header, byte eventCommand) { return Packet(header, eventCommand, 1); }
    /// <summary>
    /// Sends a two-byte word under command 2 on channels 1..5; raw 100 becomes 0x00, 0x64.
    /// </summary>
    public static byte[] VolumeRaw(byte header, int channel, int raw) {
        if (raw < 0 || raw > 127) throw new ArgumentOutOfRangeException("raw");
        if (channel < 1 || channel > 5) throw new ArgumentOutOfRangeException("channel");
        return Word(header, 2, (byte)channel, raw);
    }
    /// <summary>
    /// Integer division truncates, so 50% gives 6350 / 100 = 63.
    /// </summary>
    public static int PercentToRaw(int percent) { return percent * 127 / 100; }
    /// <summary>
    /// Adding 63 before dividing rounds to the nearest value: raw 63 gives 6363 / 127 = 50, so 50%
    /// survives the round trip, and raw 127 gives 100.
    /// </summary>
    public static int RawToPercent(int raw) { return Math.Min(100, (raw * 100 + 63) / 127); }
    public static byte[] Sample(byte header, int channel) {
        if (channel < 2 || channel > 5) throw new ArgumentOutOfRangeException("channel");
        // Channels 2..5 go out as wire channels 0..3 under command 0x0B; channel 1 is rejected.
        return Packet(header, 0x0B, (byte)(channel - 2));
    }
    /// <summary>
    /// Validate runs first, so bad settings throw before any report is built. The list order is
    /// tempo, SOB on channel 1, Difficulty, total beats, feedback sound, then volumes.
    /// </summary>
    public static IList<byte[]> Configure(byte header, SessionSettings settings, int mainBeats, int countIn) {
        settings.Validate();
        // These arguments are checked here because Validate covers only the settings fields, not
        // the lengths the caller passes in.
        if (mainBeats < 1 || mainBeats > 10000 || countIn < 0 || countIn > 20) throw new ArgumentException("Invalid session length.");
        int total = mainBeats + countIn;
        var list = new List<byte[]>();
        list.Add(Word(header, 0x04, 0, settings.TempoBpm));
        list.Add(Word(header, 0x11, 1, settings.SobMs));
        list.Add(Word(header, 0x06, 0, settings.DifficultyMs));
        // The count-in is included in the total, so 50 + 5 = 55 is sent as 0x00, 0x37 followed by
        // a 0 byte.
        list.Add(Packet(header, 0x05, 0, (byte)(total >> 8), (byte)total, 0));
        // The payload is empty; the on/off value travels in the channel slot.
        list.Add(Packet(header, 0x07, settings.FeedbackSound ? (byte)1 : (byte)0));
        for (int i = 1; i <= 5; i++) {
            // A null channel adds no report, so the list holds 5 to 10 reports.
            int? raw = settings.RawVolume(i); if (raw.HasValue) list.Add(VolumeRaw(header, i, raw.Value));
        }
        return list;
    }
    static bool Envelope(byte[] raw, byte header) {
        // An incoming report must be exactly 17 bytes long, with 0 at byte 0, a colon at 1 and the
        // expected header at 2.
        return raw != null && raw.Length == ReportLength && raw[0] == 0 && raw[1] == Colon && raw[2] == header;
    }
    static bool EndsAt(byte[] raw, int at) { return at + 1 < raw.Length && raw[at] == Colon && raw[at + 1] == EndMark; }
    // Firmware events are commands 0x50, 0x51 and 0x52, all on channel 0.
    public static bool TryEvent(byte[] raw, byte header, out McuFrame frame) {
        frame = default(McuFrame);
        // Events are accepted only on channel 0; on any false return the frame stays default.
        if (!Envelope(raw, header) || raw[4] != 0) return false;
        switch (raw[3]) {
        case 0x50:
            if (!EndsAt(raw, 9)) return false;
            // Bytes 5..8 are read big-endian, so 00 00 01 F4 gives 500. Anything above 65535 is
            // rejected, which keeps Counter within 16 bits.
            long ms = ((long)raw[5] << 24) | ((long)raw[6] << 16) | ((long)raw[7] << 8) | raw[8];
            if (ms > ushort.MaxValue) return false;
            frame.Counter = (int)ms;
            break;
        case 0x51:
            if (!EndsAt(raw, 11)) return false;
            // Bytes 5..10 hold a two-byte counter, a flag, a two-byte magnitude and a zone, so the
            // trailer sits at 11.
            frame.Counter = (raw[5] << 8) | raw[6];
            frame.Flag = raw[7];
            frame.Magnitude = (raw[8] << 8) | raw[9];
            frame.Zone = raw[10];
            break;
        case 0x52:
            // This event has no payload; the trailer directly follows the channel.
            if (!EndsAt(raw, 6)) return false;
            break;
        default: return false;
        }
        frame.Command = raw[3]; return true;
    }
    public static bool IsReply(byte[] raw, byte header, byte command, byte channel) {
        if (!Envelope(raw, header) || raw[3] != command || raw[4] != channel) return false;
        if (command == 0x0D || command == 0x0F) return EndsAt(raw, 13); // 8-byte response body
        if (command == 3) return EndsAt(raw, 7); // 2-byte response body, the master level
        // The same command and channel pair that Configure uses for SobMs carries a two-byte body;
        // 0x11 on other channels falls through to the one-byte case.
        if (command == 0x11 && channel == 1) return EndsAt(raw, 7);
        return EndsAt(raw, 6); // all ordinary 1-byte responses, the accept byte
    }
    public static string Text(byte[] reply) {
        // Reads the eight body bytes 5..12 that IsReply requires for commands 0x0D and 0x0F; any
        // byte outside printable ASCII throws instead of producing garbled text.
        for (int i = 5; i < 13; i++) if (reply[i] < 32 || reply[i] > 126) throw new ArgumentException("Invalid metadata text.");
        return System.Text.Encoding.ASCII.GetString(reply, 5, 8);
    }
    /// <summary>
    /// Produces uppercase pairs separated by single spaces, such as "3A 43", which is the exact
    /// format FromHex splits on.
    /// </summary>
    public static string Hex(byte[] raw) { return BitConverter.ToString(raw).Replace('-', ' '); }
    public static byte[] FromHex(string hex) {
        var parts = hex.Split(' '); var r = new byte[parts.Length];
        for (int i = 0; i < parts.Length; i++) r[i] = Convert.ToByte(parts[i], 16);
        return r;
    }
}

public sealed class SessionSettings {
    public bool AutoDifficulty;
    public int AutoPauseMisses;
    /// <summary>
    /// The defaults pass Validate: SobMs 15 does not exceed DifficultyMs 100.
    /// </summary>
    public int TempoBpm = 54, Repetitions = 50, CountIn = 5, BoostEvery = 4, SobMs = 15, DifficultyMs = 100, AutoDifficultyLevel = 1;
    public bool FeedbackSound = true;
    public bool ShowCards = true;
    public bool ShowRewards = true;
    public bool RewardSound = true;
    public int RewardVolume = 70;
    public string Scene = "cards";
    // null = leave this channel at its current device value; 0..127 raw, shown as 0..100%.
    public int?[] Volumes = new int?[5];
    public string Feedback() {
        // Returns the scene id, except that "cards" with ShowCards off reads as "pulse"; a null or
        // empty Scene falls back to "cards".
        if (!string.IsNullOrEmpty(Scene)) return Scene == "cards" && !ShowCards ? "pulse" : Scene;
        return "cards";
    }
    /// <summary>
    /// Keeps ShowCards in step with the id, so Feedback afterwards returns id.
    /// </summary>
    public void SetFeedback(string id) { Scene = id; ShowCards = id != "pulse"; }
    /// <summary>
    /// Channel is 1-based, so channel 1 reads Volumes[0].
    /// </summary>
    public int? RawVolume(int channel) { return Volumes[channel - 1]; }
    /// <summary>
    /// MemberwiseClone would share the Volumes array, so it is cloned to keep volume edits on the
    /// copy apart from the original.
    /// </summary>
    public SessionSettings Copy() { var c = (SessionSettings)MemberwiseClone(); c.Volumes = (int?[])Volumes.Clone(); return c; }
    public void Validate() {
        if (TempoBpm < 20 || TempoBpm > 240) throw new ArgumentException("Tempo must be 20 to 240 BPM.");
        if (Repetitions < 1 || Repetitions > 10000) throw new ArgumentException("Repetitions must be 1 to 10000.");
        if (CountIn < 0 || CountIn > 20) throw new ArgumentException("Count-in must be 0 to 20 beats.");
        if (BoostEvery < 1 || BoostEvery > 100) throw new ArgumentException("Boost must be 1 to 100 consecutive SOB beats.");
        // SOB must not exceed Difficulty: 15 against 100 passes, while 120 against 100 throws.
        if (SobMs < 1 || SobMs > DifficultyMs || DifficultyMs > 2000) throw new ArgumentException("SOB must be 1 to Difficulty ms; Difficulty cannot exceed 2000 ms.");
        if (AutoPauseMisses < 0 || AutoPauseMisses > 1000) throw new ArgumentException("Auto pause must be 0 (off) to 1000 missed beats.");
        if (AutoDifficultyLevel < 0 || AutoDifficultyLevel > 2) throw new ArgumentException("Unknown adaptive Difficulty level.");
        if (RewardVolume < 0 || RewardVolume > 100) throw new ArgumentException("Reward sound volume must be 0 to 100.");
        if (Volumes == null || Volumes.Length != 5) throw new ArgumentException("Five volume channels are required.");
        foreach (var v in Volumes) if (v.HasValue && (v.Value < 0 || v.Value > 127)) throw new ArgumentException("Device volume must be 0 to 127.");
    }
}
public sealed class TimingHit {
    public int BeatIndex;
    public double ErrorMs;
    public int DifficultyMs, SobMs;
    public int RawMagnitude, RawZone;
    public byte[] RawReport;
    public long ReceiptMs;
}
public sealed class TimingStats {
    public int Beats, Hits, SobHits, ObHits, BbHits, BTB, BoostCount, CurrentStreak;
    public double? MeanAbsoluteMs;
    /// <summary>
    /// This is a percentage of beats, not of hits: 10 SOB hits over 40 beats gives 25, and zero
    /// beats give 0 instead of a division by zero.
    /// </summary>
    public double SobRate { get { return Beats == 0 ? 0 : 100.0 * SobHits / Beats; } }
}
public sealed class SessionMarker {
    public int Beat;
    public string Kind;
    public long ReceiptMs;
}
public sealed class DifficultyChange {
    public int Beat;
    public int ValueMs;
    public long ReceiptMs;
}
public sealed class WireEntry {
    public long ReceiptMs;
    public bool Received;
    public byte[] Raw;
}
public sealed class SessionUpdate {
    public bool Pulse;
    public int BeatSequence, CountInRemaining;
    public TimingHit Hit;
    public HitChange HitChange;
    public TimingHit CountInHit;
    public HitChange CountInHitChange;
    public TimingStats CountInStats, Stats;
    public int Progress;
    public bool AutoPauseRequested;
    public bool AutoPaused;
    public int? RequestedDifficulty;
    public int EffectiveDifficulty;
}
public sealed class SessionResult {
    public SessionSettings Settings;
    public bool Completed;
    public string StopReason;
    public int EvaluatedBeats;
    public List<TimingHit> Hits = new List<TimingHit>();
    public List<SessionMarker> Markers = new List<SessionMarker>();
    public List<DifficultyChange> DifficultyChanges = new List<DifficultyChange>();
    public TimingStats Stats;
}
}
