using System;
using Dorlerio.Feedback;

namespace Dorlerio.Core
{
    public static class TimingRules
    {
        /// <summary>
        /// SOB within the SOB window, OB inside the Difficulty window, BB beyond it. The hit's own
        /// windows count; a 0 there (stored records) falls back to the settings.
        /// </summary>
        public static Grade Classify(TimingHit hit, SessionSettings settings)
        {
            int sob = hit.SobMs > 0 ? hit.SobMs : settings.SobMs;
            int difficulty = hit.DifficultyMs > 0 ? hit.DifficultyMs : settings.DifficultyMs;
            double error = Math.Abs(hit.ErrorMs);
            if (error <= sob) return Grade.SOB;
            return error < difficulty ? Grade.OB : Grade.BB;
        }

        /// <summary>
        /// Zone 1 is an early press (+magnitude), zone 3 a late one (-magnitude); other zones carry
        /// no timing.
        /// </summary>
        public static bool TryError(int magnitude, int zone, out double errorMs)
        {
            errorMs = zone == 1 ? magnitude : zone == 3 ? -magnitude : 0;
            return zone == 1 || zone == 3;
        }
    }
}
