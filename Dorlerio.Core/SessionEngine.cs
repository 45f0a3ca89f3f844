/*
 * Runs a session from device frames: 0x50 frames are beat pulses and 0x51 frames are inputs, and
 * both carry a counter that counts down through a segment. Counters at or above main belong to the
 * count-in and are scored on a separate board. Lower counters map onto the session board after the
 * beats already evaluated. Pulses advance EvaluatedBeats and track runs of misses for auto-pause,
 * while inputs become TimingHits. Finish packages the evaluated part as a SessionResult.
 */
using System;
using System.Collections.Generic;

namespace Dorlerio.Core
{
    public sealed class SessionEngine
    {
        private readonly SessionSettings settings;
        private readonly ScoreBoard board;
        private readonly AdaptiveDifficulty adaptive = new AdaptiveDifficulty();
        private readonly List<SessionMarker> markers = new List<SessionMarker>();
        private readonly List<DifficultyChange> difficultyChanges = new List<DifficultyChange>();
        private bool[] counterSeen = new bool[0];
        private bool segmentValid = true;
        private ScoreBoard countInBoard;
        /// <summary>
        /// offset is EvaluatedBeats at the start of the segment; expected is the counter the next
        /// in-order pulse carries; finalized is the last beat checked for a miss, and misses is the
        /// current run of empty beats.
        /// </summary>
        private int counterCount, main, countIn, offset, expected, finalized = -1, misses, countInRemaining;
        private bool accepting, countInFinished;

        public SessionEngine(SessionSettings settings)
        {
            settings.Validate();
            this.settings = settings;
            board = new ScoreBoard(settings, settings.Repetitions);
            CurrentDifficulty = settings.DifficultyMs;
        }

        public SessionSettings Settings { get { return settings; } }
        public int EvaluatedBeats { get; private set; }
        public int CurrentDifficulty { get; private set; }
        public ScoreBoard Board { get { return board; } }
        /// <summary>
        /// True only when every counter of the segment arrived once, in descending order, ending
        /// with 0.
        /// </summary>
        public bool ExactSegment { get { return segmentValid && expected == -1 && counterCount == main + countIn; } }

        public void Segment(int remaining, int leadIn)
        {
            // remaining must equal the beats still planned, so after Change the next Segment must
            // pass the new Repetitions minus EvaluatedBeats.
            if (remaining < 1 || remaining + EvaluatedBeats != settings.Repetitions) throw new ArgumentException("Invalid remaining beats.");
            // Example: with main 10, countIn 4 and offset 0, counters run from 13 down to 0; 13 to
            // 10 are count-in, 9 maps to beat 0 and 0 maps to beat 9.
            main = remaining; countIn = leadIn; offset = EvaluatedBeats; expected = main + countIn - 1; counterSeen = new bool[main + countIn]; counterCount = 0;
            segmentValid = true; accepting = true; finalized = offset - 1; misses = 0; countInBoard = new ScoreBoard(settings, Math.Max(leadIn, 0)); countInRemaining = leadIn; countInFinished = leadIn == 0;
        }

        public void Freeze() { accepting = false; }

        public SessionUpdate Receive(McuFrame frame, long receiptMs, byte[] raw)
        {
            var update = new SessionUpdate();
            if (!accepting) return update;
            if (frame.Command == 0x50)
            {
                if (frame.Counter < 0 || frame.Counter >= main + countIn || counterSeen[frame.Counter]) return update;
                counterSeen[frame.Counter] = true; counterCount++;
                ReceiveBeat(frame.Counter, update);
            }
            else if (frame.Command == 0x51 && frame.Counter >= 0 && frame.Counter < main + countIn && !ReceiveInput(frame, receiptMs, raw, update)) return update;
            // Inputs rejected by ReceiveInput return a bare update; other frames, including
            // out-of-range inputs, still get fresh snapshots.
            update.CountInRemaining = countInRemaining;
            // The count-in snapshot covers the count-in beats pulsed so far, at least one, or
            // further if a later slot already has a hit.
            if (!countInFinished) update.CountInStats = countInBoard.Snapshot(Math.Max(countIn - countInRemaining + 1, countInBoard.LastHitIndex + 1));
            // Stats reach past EvaluatedBeats to the latest hit, so an input that arrives before
            // its pulse shows at once, but never past Repetitions.
            update.Progress = EvaluatedBeats; update.EffectiveDifficulty = CurrentDifficulty; update.Stats = board.Snapshot(Math.Min(settings.Repetitions, Math.Max(EvaluatedBeats, board.LastHitIndex + 1)));
            return update;
        }

        private void ReceiveBeat(int counter, SessionUpdate update)
        {
            // A pulse that skips or reorders counters spoils ExactSegment.
            if (counter != expected) segmentValid = false;
            // BeatSequence is the pulse's position from the start of the segment, 0 for the first.
            expected = counter - 1; update.Pulse = true; update.BeatSequence = main + countIn - 1 - counter;
            if (counter >= main)
            {
                if (!countInFinished) countInRemaining = counter - main + 1;
                return;
            }
            countInFinished = true; countInRemaining = 0;
            int beat = offset + main - 1 - counter;
            // Only the beats before the pulsed one are checked for misses here. Example with
            // AutoPauseMisses 3: empty beats 2, 3 and 4 bring misses to 3 at beat 4 and request a
            // pause; any hit resets the run.
            for (int i = finalized + 1; i < beat; i++) { misses = board[i] == null ? misses + 1 : 0; finalized = i; if (settings.AutoPauseMisses > 0 && misses >= settings.AutoPauseMisses) update.AutoPauseRequested = true; }
            // Max keeps an out-of-order pulse from moving progress back.
            EvaluatedBeats = Math.Max(EvaluatedBeats, beat + 1);
            if (update.AutoPauseRequested) accepting = false;
        }

        private bool ReceiveInput(McuFrame frame, long receiptMs, byte[] raw, SessionUpdate update)
        {
            double error;
            if (!TimingRules.TryError(frame.Magnitude, frame.Zone, out error)) return false;
            bool isCountIn = frame.Counter >= main;
            if (isCountIn && countInFinished) return false;
            var hit = new TimingHit { BeatIndex = isCountIn ? main + countIn - 1 - frame.Counter : offset + main - 1 - frame.Counter, ErrorMs = error, DifficultyMs = CurrentDifficulty, SobMs = settings.SobMs, RawMagnitude = frame.Magnitude, RawZone = frame.Zone, RawReport = raw, ReceiptMs = receiptMs };
            // A replacement for an occupied slot inherits that slot's Difficulty and SOB values.
            ScoreBoard target = isCountIn ? countInBoard : board; var existing = target[hit.BeatIndex]; if (existing != null) { hit.DifficultyMs = existing.DifficultyMs; hit.SobMs = existing.SobMs; }
            var change = target.Accept(hit); if (isCountIn) { update.CountInHitChange = change; if (change != HitChange.Ignored) update.CountInHit = hit; return true; }
            // The first main-beat input ends the count-in, even before the first main pulse.
            countInFinished = true; countInRemaining = 0;
            update.HitChange = change; if (change != HitChange.Ignored) update.Hit = hit;
            // Only newly filled beats feed the adaptive difficulty; its answer is passed on as a
            // request, and CurrentDifficulty changes only through SetDifficulty.
            if (change == HitChange.Added && settings.AutoDifficulty) update.RequestedDifficulty = adaptive.Observe(board.Count, board.AbsoluteSum, CurrentDifficulty, settings.SobMs, settings.AutoDifficultyLevel);
            return true;
        }

        public void SetDifficulty(int value, long receiptMs)
        {
            if (value < settings.SobMs || value > 2000) throw new ArgumentException("Invalid effective Difficulty.");
            CurrentDifficulty = value; difficultyChanges.Add(new DifficultyChange { Beat = EvaluatedBeats, ValueMs = value, ReceiptMs = receiptMs });
        }

        public void Change(int repetitions, int sobMs, long receiptMs)
        {
            if (accepting) throw new InvalidOperationException("Pause the segment before changing the task.");
            if (repetitions <= EvaluatedBeats || repetitions > 10000) throw new ArgumentException("Repetitions must be more than the beats already done.");
            if (sobMs < 1 || sobMs > CurrentDifficulty) throw new ArgumentException("SOB must be 1 to the current Difficulty.");
            // The board holds this same settings object.
            if (repetitions != settings.Repetitions) { board.Resize(repetitions); settings.Repetitions = repetitions; markers.Add(new SessionMarker { Beat = EvaluatedBeats, Kind = "Repetitions " + repetitions, ReceiptMs = receiptMs }); }
            if (sobMs != settings.SobMs) { settings.SobMs = sobMs; markers.Add(new SessionMarker { Beat = EvaluatedBeats, Kind = "SOB " + sobMs, ReceiptMs = receiptMs }); }
        }

        public void Mark(string kind, long receiptMs) { markers.Add(new SessionMarker { Beat = EvaluatedBeats, Kind = kind, ReceiptMs = receiptMs }); }

        public SessionResult Finish(bool completed, string reason)
        {
            accepting = false;
            // Stats and hits cover only EvaluatedBeats; hits for beats that were never pulsed are
            // left out.
            var result = new SessionResult { Settings = settings, Completed = completed, StopReason = reason, EvaluatedBeats = EvaluatedBeats, Markers = new List<SessionMarker>(markers), DifficultyChanges = new List<DifficultyChange>(difficultyChanges), Stats = board.Snapshot(EvaluatedBeats) };
            foreach (var h in board.Hits) if (h.BeatIndex < EvaluatedBeats) result.Hits.Add(h);
            return result;
        }
    }
}
