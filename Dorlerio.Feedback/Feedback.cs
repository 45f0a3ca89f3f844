using System;
using System.Windows;

namespace Dorlerio.Feedback
{
    // Card order is fixed, red yellow green yellow red; colour is a second channel, the digits carry the grade.
    public enum Grade { SOB, OB, BB }

    public sealed class FeedbackHit
    {
        public double ErrorMs;      // judged offset
        public Grade Grade;
        /// <summary>
        /// Outside 0..4 CardStrip clamps it to the nearest end card.
        /// </summary>
        public int Card;            // 0..4, pre-computed by the host so plugins share one mapping
        public int SobMs;           // the SOB window
        public int DifficultyMs;
        public int BeatIndex;
        public bool CountIn;
    }

    // Plain exercise values passed from the host, so modules depend on neither
    // the host's types nor each other.
    public sealed class FeedbackTask
    {
        public int Repetitions;
        public string Movement = "";
        public int TempoBpm = 54;
        public int SobMs = 15;
        public int DifficultyMs = 100;
        public int BoostEvery = 4;
    }

    /// <summary>
    /// The host owns timing: it calls Begin, then Pulse and Hit as beats and taps happen, and keeps
    /// calling Animate while it returns true.
    /// </summary>
    public interface IFeedbackScene
    {
        FrameworkElement View { get; }

        // Begin starts a new task. The host pulses every audible beat, whether or not the user
        // tapped; Hit is the result, which can arrive before its pulse.
        void Begin(FeedbackTask task);
        void Pulse(double atMs);
        void Hit(FeedbackHit hit);
        void Boost(int count);
        void Streak(int current, int boostEvery);
        void Progress(double fraction);
        bool Rewards { set; }

        // True while anything still needs frames.
        bool Animate(double nowMs, bool expectBeats);
    }

    public interface IFeedbackModule
    {
        string Id { get; }
        string Name { get; }
        /// <summary>
        /// Sort key for ordering modules.
        /// </summary>
        int Order { get; }
        /// <summary>
        /// Compared with FeedbackApi.Version.
        /// </summary>
        int ApiVersion { get; }
        IFeedbackScene CreateScene();
    }
}
