using System;
using System.Collections.Generic;
using System.Globalization;
using Dorlerio.Core;

namespace Dorlerio.App
{
    // ---- Trainees ----
    public sealed class TraineeProfile
    {
        public string Id = Guid.NewGuid().ToString("N");
        public string Name = "";
        public string ExternalId = "";
        public string Gender = "";
        public string Hand = "";
        public string Notes = "";
        // A year may be known without the full date, so this may be zero.
        public int BirthYear;
        public string BirthDate = "";
        public string LastOpenedUtc = "";
        public string CreatedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        public bool Archived;
        public int LastMovementId = 1;
        public TrainingPlan Plan;
        // Personal preferences, remembered per trainee: sound volumes, the reward sound, and the auto-pause stops. They are not
        // something a researcher tunes per protocol, so they live here and seed a fresh session instead of living there.
        public int?[] SoundVolumes;
        public int BoostEvery;
        /// <summary>
        /// -1 marks "never chosen"; 0 is a real choice and is applied.
        /// </summary>
        public int AutoPauseMisses = -1;        // -1 = never chosen, keep the default
        public int RewardSound = -1;            // -1 = never chosen, keep the default
        public int RewardVolume = -1;           // -1 = never chosen
        public DisplayPrefs Display;
        // The last chosen settings, carried into the next session of the same kind.
        public SessionSettings Last;

        // Seeds a session with the personal preferences; a preference never chosen leaves the session's value.
        public void ApplyPersonal(SessionSettings s)
        {
            // Only a five-entry array is taken; it is cloned so later session edits do not change
            // the profile.
            if (SoundVolumes != null && SoundVolumes.Length == 5) s.Volumes = (int?[])SoundVolumes.Clone();
            // Zero means unset here, so BoostEvery can never be saved as "off".
            if (BoostEvery > 0) s.BoostEvery = BoostEvery;
            if (AutoPauseMisses >= 0) s.AutoPauseMisses = AutoPauseMisses;
            // Stored as 1 or 0 so that -1 can mean "never chosen".
            if (RewardSound >= 0) s.RewardSound = RewardSound == 1;
            // Capped at 100 whatever was stored.
            if (RewardVolume >= 0) s.RewardVolume = Math.Min(100, RewardVolume);
        }

        public void RememberPersonal(SessionSettings s)
        {
            // Assumes s.Volumes is not null; the clone keeps profile and session apart.
            SoundVolumes = (int?[])s.Volumes.Clone();
            BoostEvery = s.BoostEvery;
            AutoPauseMisses = s.AutoPauseMisses;
            RewardSound = s.RewardSound ? 1 : 0;
            RewardVolume = s.RewardVolume;
        }

        /// <summary>
        /// Any kind not listed here, "Daily" among them, carries its timing forward.
        /// </summary>
        static bool Protocol(string kind) { return kind == "LTA" || kind == "ST1" || kind == "ST2"; }

        // LTA takes nothing; the protocols keep their own timing and take only
        // the display choices.
        public void ApplyLast(SessionSettings s, string kind)
        {
            if (Last == null || kind == "LTA") return;
            if (!Protocol(kind))
            {
                s.SobMs = Last.SobMs;
                // Difficulty is never taken below SobMs: with SobMs 15 and a saved difficulty 10,
                // the session starts at 15.
                s.DifficultyMs = Math.Max(Last.SobMs, Last.DifficultyMs);
                s.AutoDifficulty = Last.AutoDifficulty;
                s.AutoDifficultyLevel = Last.AutoDifficultyLevel;
                s.FeedbackSound = Last.FeedbackSound;
            }
            s.ShowRewards = Last.ShowRewards;
            // The card choice travels only with a saved scene, keeping the two consistent.
            if (!string.IsNullOrEmpty(Last.Scene)) { s.Scene = Last.Scene; s.ShowCards = Last.ShowCards; }
        }

        public void RememberLast(SessionSettings s, string kind, int difficultyNow)
        {
            if (kind == "LTA") return;
            // The first remember copies the whole session, so fields not set below still hold
            // values.
            if (Last == null) Last = s.Copy();
            if (!Protocol(kind))
            {
                Last.SobMs = s.SobMs;
                // The difficulty reached, not the start, is what the next
                // session stands on.
                Last.DifficultyMs = difficultyNow > 0 ? difficultyNow : s.DifficultyMs;
                Last.AutoDifficulty = s.AutoDifficulty;
                Last.AutoDifficultyLevel = s.AutoDifficultyLevel;
                Last.FeedbackSound = s.FeedbackSound;
            }
            Last.ShowRewards = s.ShowRewards;
            // A kind with fixed feedback does not pass on its scene choice.
            if (PlanTask.FixedFeedback(kind) == null)
            {
                Last.Scene = s.Scene;
                Last.ShowCards = s.ShowCards;
            }
        }

        // The per-movement defaults, seeded with sane values if absent.
        public Dictionary<string, SessionSettings> Defaults = new Dictionary<string, SessionSettings>();

        public SessionSettings SettingsFor(int movementId)
        {
            SessionSettings saved;
            // A saved entry is used only with five volumes; otherwise the fixed defaults below
            // apply. The copy keeps the stored default unchanged.
            if (Defaults.TryGetValue(movementId.ToString(CultureInfo.InvariantCulture), out saved) && saved != null && saved.Volumes != null && saved.Volumes.Length == 5)
                return saved.Copy();
            // Fresh defaults: 54 BPM, 50 repetitions, a 5-beat count-in, SobMs 15 and difficulty
            // 100.
            return new SessionSettings { TempoBpm = 54, Repetitions = 50, CountIn = 5, SobMs = 15, DifficultyMs = 100, FeedbackSound = true };
        }
    }
}
