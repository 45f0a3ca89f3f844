using System;
using System.Collections.Generic;
using System.IO;

namespace Dorlerio.App {
    // Reward sounds. A scene with its own sound plays it; every other scene
    // plays the common one. A beaten score and a boost each have their own
    // variant. The sounds are embedded PCM wave files, scaled to the volume.
    internal static class RewardAudio {
        // Scenes that carry their own sound. Every other key maps to "common".
        private static readonly HashSet<string> OwnSounds = new HashSet<string> {
            "sky", "baseball", "archery", "rose", "sea", "rocket", "aurora", "tree", "treadmill" };
        /// <summary>
        /// Loaded sound bytes by name, filled on first use. A name with no embedded sound is stored
        /// as null.
        /// </summary>
        private static readonly Dictionary<string, byte[]> waves = new Dictionary<string, byte[]>();

        // SoundPlayer holds its stream rather than copying it, so the scaled
        // copy is kept until the next sound replaces it.
        private static System.Media.SoundPlayer player;
        private static MemoryStream playing;
        /// <summary>
        /// A null scene counts as "common". For example, ("sea", true) gives "sea-btb" and
        /// ("chess", false) gives "common-boost".
        /// </summary>
        public static string NameFor(string scene, bool record) =>
            (OwnSounds.Contains(scene ?? "") ? scene : "common") + (record ? "-btb" : "-boost");

        public static void Play(string scene, bool record, int volume) {
            // Zero or a negative volume plays nothing and loads no sound.
            if (volume <= 0) return;
            try {
                var wave = Wave(NameFor(scene, record));
                if (wave == null) return;
                // Volume 50 gives a gain of 0.5. A volume above 100 amplifies, and the samples are
                // clipped.
                var scaled = new MemoryStream(Scaled(wave, volume / 100.0));
                if (player == null) player = new System.Media.SoundPlayer();
                // Stop before swapping the stream, so the old stream is not being read while it is
                // disposed below.
                player.Stop();
                player.Stream = scaled;
                player.Load();      // synchronous
                player.Play();      // asynchronous, so the caller never waits for it
                // The previous stream is disposed only after the player has moved to the new one.
                if (playing != null) playing.Dispose();
                playing = scaled;
            } catch (Exception e) {
                // A failed sound is logged and swallowed, so a reward never interrupts the caller.
                App.Log("reward sound: " + e.GetBaseException().Message);
            }
        }

        private static byte[] Wave(string name) {
            byte[] d;
            if (waves.TryGetValue(name, out d)) return d;
            using (var s = typeof(RewardAudio).Assembly.GetManifestResourceStream(
                "Dorlerio.App.Sounds." + name + ".wav"))
            {
                if (s != null) {
                    var m = new MemoryStream();
                    s.CopyTo(m);
                    d = m.ToArray();
                }
            }
            waves[name] = d;            // null remembered, so a miss is not re-probed every time
            return d;
        }

        // Whole-file gain over little-endian 16-bit samples, after the 44-byte
        // header.
        private static byte[] Scaled(byte[] wave, double gain) {
            // Works on a copy, so the cached original stays at full volume for later calls.
            var d = (byte[])wave.Clone();
            // Assumes the samples start right at byte 44. The i + 1 bound skips a trailing odd
            // byte.
            for (int i = 44; i + 1 < d.Length; i += 2) {
                // The cast to short sign-extends, so 0xFF 0xFF reads as -1 and not 65535.
                int v = (int)Math.Round((short)(d[i] | d[i + 1] << 8) * gain);
                // Clamps to the 16-bit range. At gain 2, a sample of 20000 becomes 32767 instead
                // of wrapping negative.
                v = Math.Max(-32768, Math.Min(32767, v));
                d[i] = (byte)v;
                d[i + 1] = (byte)(v >> 8);
            }
            return d;
        }
    }
}
