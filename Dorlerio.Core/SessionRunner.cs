/*
 * Runs one device-driven practice session over an McuClient and feeds the device's frames into a
 * SessionEngine that keeps the beat state. Public operations such as start, resume, change, pause,
 * difficulty, volume and stop all queue on one semaphore, so device exchanges never interleave.
 * The sync lock guards the engine and the flag fields, and events are raised outside it. A
 * one-second watchdog stops sessions that overrun their deadline. A lost connection during play
 * leaves the session paused and interrupted until ReattachAsync supplies a new client and
 * reconfigures the device.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dorlerio.Core
{
    public sealed class SessionRunner : IDisposable
    {
        private McuClient client;
        private readonly SessionEngine engine;
        private readonly object sync = new object();
        /// <summary>
        /// Admits one device operation at a time; the sync lock is never held across an await.
        /// </summary>
        private readonly SemaphoreSlim operations = new SemaphoreSlim(1, 1);
        private readonly Timer watchdog;
        /// <summary>
        /// Cancelled by StopAsync so that a configuration in progress quits between packets; it is
        /// never replaced, so once cancelled every later ConfigureAsync returns at its first token
        /// check.
        /// </summary>
        private CancellationTokenSource setup = new CancellationTokenSource();
        /// <summary>
        /// Time on client.Now's clock after which the watchdog stops a running session; set in
        /// ConfigureAsync.
        /// </summary>
        private long deadline;
        /// <summary>
        /// configuring is true only while ConfigureAsync holds the semaphore; it keeps the watchdog
        /// quiet and makes Failure end the session instead of interrupting it.
        /// </summary>
        private bool configuring, running, ended, disposed;
        public event Action<Exception> Disconnected;
        public event Action<SessionUpdate> Updated;
        public event Action<SessionResult> Finished;
        public bool Paused { get; private set; }
        public bool Interrupted { get; private set; }
        public SessionRunner(McuClient client, SessionSettings settings)
        {
            this.client = client;
            // The settings are copied, so later edits to the caller's object do not reach the
            // engine.
            engine = new SessionEngine(settings.Copy());
            client.EventReceived += Receive;
            client.Failed += Failure;
            // First check after one second, then once a second.
            watchdog = new Timer(CheckDeadline, null, 1000, 1000);
        }
        public SessionEngine Engine => engine;
        public Task StartAsync() { return ConfigureAsync(null); }
        public Task ResumeAsync()
        {
            if (!Paused) throw new InvalidOperationException("Session is not paused.");
            if (Interrupted) throw new InvalidOperationException("Reconnect the MCU to resume.");
            return ConfigureAsync(null);
        }
        public async Task ChangeAsync(int repetitions, int sobMs, int leadIn)
        {
            // Validation runs on a copy at the current difficulty before the semaphore is taken,
            // so bad values throw without touching the device or the engine.
            var next = engine.Settings.Copy();
            next.SobMs = sobMs;
            next.DifficultyMs = CurrentDifficulty;
            next.Repetitions = Math.Max(1, repetitions);
            var problem = McuLimits.Problem(client.Device.Kind, next, next.DifficultyMs);
            if (problem != null) throw new ArgumentException(problem);
            bool wasRunning;
            await operations.WaitAsync().ConfigureAwait(false);
            try
            {
                // Only a session that is actively running is frozen and marked paused here; an
                // already paused session just gets new engine values and picks them up on its next
                // resume.
                lock (sync) { if (ended) return; wasRunning = running && !Paused; if (wasRunning) { engine.Freeze(); running = false; Paused = true; } }
                // The same packet PauseAsync and StopAsync send.
                if (wasRunning) await client.ExchangeAsync(McuProtocol.Packet(client.Device.Header, 1, 0)).ConfigureAwait(false);
                lock (sync) engine.Change(next.Repetitions, sobMs, client.Now);
            }
            finally { operations.Release(); }
            // Reconfiguration runs after Release because ConfigureAsync takes the semaphore
            // itself; leadIn replaces the count-in for this segment only.
            if (wasRunning) await ConfigureAsync(leadIn).ConfigureAwait(false);
        }
        private async Task ConfigureAsync(int? leadIn)
        {
            await operations.WaitAsync().ConfigureAwait(false);
            Exception problemError = null;
            try
            {
                int remaining;
                SessionSettings settings;
                lock (sync)
                {
                    if (ended || disposed) throw new InvalidOperationException("Session has ended.");
                    configuring = true;
                    // Beats still to play; with 16 repetitions and 10 evaluated beats, 6 are sent
                    // to the device.
                    remaining = engine.Settings.Repetitions - engine.EvaluatedBeats;
                    settings = engine.Settings.Copy();
                    settings.DifficultyMs = engine.CurrentDifficulty;
                    if (leadIn.HasValue) settings.CountIn = leadIn.Value;
                }
                // Nothing is left, so resuming ends the session at once; it counts as completed
                // only if the engine reports an exact segment.
                if (remaining == 0) { End(engine.ExactSegment, "Completed at the final beat."); return; }
                var problem = McuLimits.Problem(client.Device.Kind, settings, settings.DifficultyMs);
                if (problem != null) throw new ArgumentException(problem);
                var configureToken = setup.Token;
                var header = client.Device.Header;
                await client.ExchangeAsync(McuProtocol.Packet(header, 1, 0)).ConfigureAwait(false);
                // Each packet waits for its command to finish before the next goes, and a stop
                // between packets leaves the rest unsent.
                using (var packets = McuProtocol.Configure(header, settings, remaining, settings.CountIn).GetEnumerator())
                    while (packets.MoveNext()) { var packet = packets.Current; configureToken.ThrowIfCancellationRequested(); await client.CommandAsync(packet).ConfigureAwait(false); }
                configureToken.ThrowIfCancellationRequested();
                lock (sync)
                {
                    // The Resume mark is made only when coming back from a pause, not on the first
                    // start.
                    if (Paused) engine.Mark("Resume", client.Now);
                    engine.Segment(remaining, settings.CountIn);
                    running = true; Paused = false;
                    // Expected length of count-in plus remaining beats, plus 5000 of slack; 6
                    // beats and a count-in of 4 at 120 bpm give 10 × 60000 / 120 = 5000, so
                    // deadline = Now + 10000.
                    deadline = client.Now + (long)((remaining + settings.CountIn) * 60000.0 / settings.TempoBpm) + 5000;
                }
                await client.CommandAsync(McuProtocol.Packet(header, 0, 0)).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception error) { lock (sync) { engine.Freeze(); running = false; } problemError = error; }
            finally { lock (sync) configuring = false; operations.Release(); }
            if (problemError != null)
            {
                // Best-effort packet to the device after the semaphore is released; a second
                // failure here is ignored so that End still runs.
                try { await client.ExchangeAsync(McuProtocol.Packet(client.Device.Header, 1, 0)).ConfigureAwait(false); } catch { }
                End(false, problemError.GetBaseException().Message);
            }
        }
        public async Task PauseAsync()
        {
            await operations.WaitAsync().ConfigureAwait(false);
            try
            {
                try
                {
                    lock (sync)
                    {
                        // Repeat pauses and pauses after the end do nothing.
                        if (ended || Paused) return;
                        engine.Freeze(); engine.Mark("Pause", client.Now); running = false; Paused = true;
                    }
                    await client.ExchangeAsync(McuProtocol.Packet(client.Device.Header, 1, 0)).ConfigureAwait(false);
                }
                catch (Exception error) { End(false, "Pause failed: " + error.GetBaseException().Message); }
            }
            finally { operations.Release(); }
        }
        public async Task<bool> SetDifficultyAsync(int value)
        {
            // Allowed range runs from the session's SobMs up to 2000.
            if (value < engine.Settings.SobMs || value > 2000) throw new ArgumentException("Difficulty must be at least SOB and at most 2000 ms.");
            await operations.WaitAsync().ConfigureAwait(false);
            try
            {
                // Returns false, without error, when there is no running, unpaused session to
                // adjust.
                lock (sync) if (ended || !running || Paused) return false;
                await client.CommandAsync(McuProtocol.Word(client.Device.Header, 6, 0, value)).ConfigureAwait(false);
                // The engine takes the new value only after the device accepted it, and only if
                // the session did not end during the send.
                lock (sync) { if (ended) return false; engine.SetDifficulty(value, client.Now); }
                return true;
            }
            finally { operations.Release(); }
        }
        public Task SetMasterRawAsync(int raw) { return SetVolumeRawAsync(1, raw); }
        /// <summary>
        /// Channels are 1-based: channel 1 is the master and is stored in Volumes[0].
        /// </summary>
        public async Task SetVolumeRawAsync(int channel, int raw)
        {
            await operations.WaitAsync().ConfigureAwait(false);
            try
            {
                lock (sync) if (ended || Interrupted) return;
                await client.CommandAsync(McuProtocol.VolumeRaw(client.Device.Header, channel, raw)).ConfigureAwait(false);
                // The stored level changes only after the device took the command.
                lock (sync) if (!ended) engine.Settings.Volumes[channel - 1] = raw;
            }
            finally { operations.Release(); }
        }
        public int CurrentDifficulty { get { lock (sync) return engine.CurrentDifficulty; } }
        public async Task StopAsync(string reason)
        {
            // Cancel and freeze happen before waiting for the semaphore, so a configuration in
            // progress quits early and incoming frames are ignored while the stop waits its turn.
            setup.Cancel();
            lock (sync) { engine.Freeze(); running = false; }
            await operations.WaitAsync().ConfigureAwait(false);
            try
            {
                bool lost; string message;
                lock (sync)
                {
                    if (ended) return;
                    lost = Interrupted;
                }
                message = reason;
                // With the device gone, the session ends at once without any exchange.
                if (lost) { End(false, message + " MCU was disconnected."); return; }
                // A failed final exchange is added to the reason and does not keep the session
                // from ending.
                try { await client.ExchangeAsync(McuProtocol.Packet(client.Device.Header, 1, 0)).ConfigureAwait(false); } catch (Exception error) { message += " Stop response unavailable: " + error.GetBaseException().Message; }
                End(false, message);
            }
            finally { operations.Release(); }
        }
        private void Receive(McuFrame frame, long at, byte[] raw)
        {
            SessionUpdate update = null;
            bool ending = false, exact = false;
            lock (sync)
            {
                // Frames that arrive while paused, configuring, or after the end are dropped.
                if (ended || !running) return;
                if (frame.Command == 0x52)
                {
                    ending = true;
                    // Command 0x52 ends the session; it counts as completed only if the segment
                    // was exact and every repetition was evaluated.
                    exact = engine.ExactSegment && engine.EvaluatedBeats == engine.Settings.Repetitions;
                }
                else update = engine.Receive(frame, at, raw);
            }
            if (ending)
            {
                End(exact, exact ? "Completed" : "MCU ended before the complete beat sequence.");
                return;
            }
            var updated = Updated;
            if (updated != null) updated(update);
            // Automation runs in the background because its operations wait on the semaphore;
            // Observe keeps its faults from going unobserved.
            if (update.AutoPauseRequested || update.RequestedDifficulty.HasValue) Observe(ApplyAutomationAsync(update));
        }
        private async Task ApplyAutomationAsync(SessionUpdate update)
        {
            // An auto-pause request takes precedence, and any requested difficulty in the same
            // update is dropped.
            if (update.AutoPauseRequested)
            {
                await PauseAsync().ConfigureAwait(false);
                var updated = Updated;
                if (updated != null) updated(new SessionUpdate { AutoPaused = true });
                return;
            }
            Exception error = null;
            try { await SetDifficultyAsync(update.RequestedDifficulty.Value).ConfigureAwait(false); }
            catch (Exception failure) { error = failure; }
            // A difficulty change that throws stops the session; a false return, for a session not
            // running, does not.
            if (error != null) await StopAsync("Adaptive Difficulty failed: " + error.GetBaseException().Message).ConfigureAwait(false);
        }
        private void Failure(Exception error)
        {
            bool lost;
            lock (sync)
            {
                if (ended) return;
                // Losing the device mid-play or while paused is recoverable; losing it during
                // configuration or before the start ends the session.
                lost = !configuring && (running || Paused);
                if (lost) { engine.Freeze(); if (running) engine.Mark("Disconnected", client.Now); running = false; Paused = true; Interrupted = true; }
            }
            if (!lost) { End(false, "Device connection lost: " + error.GetBaseException().Message); return; }
            // Handlers leave the failed client so that its later events cannot reach this session.
            client.EventReceived -= Receive; client.Failed -= Failure;
            var disconnected = Disconnected;
            if (disconnected != null) disconnected(error);
        }
        public Task ReattachAsync(McuClient replacement)
        {
            lock (sync)
            {
                if (!Interrupted || ended) throw new InvalidOperationException("Session is not waiting for a device.");
                // The client is swapped under the lock so that the watchdog and the handlers read
                // the new one.
                client = replacement; Interrupted = false;
            }
            replacement.EventReceived += Receive; replacement.Failed += Failure;
            return ConfigureAsync(null);
        }
        private void CheckDeadline(object state)
        {
            bool expired;
            // No deadline applies while configuring, since a new deadline is about to be set.
            lock (sync) expired = running && !ended && !configuring && client.Now > deadline;
            if (expired) Observe(StopAsync("Session timed out."));
        }
        /// <summary>
        /// Reading Exception marks the fault as observed; it is not acted on.
        /// </summary>
        private static void Observe(Task task) { task.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted); }
        private void End(bool completed, string reason)
        {
            SessionResult result;
            // The ended flag makes End run once; later calls and late frames do nothing.
            lock (sync) { if (ended) return; ended = true; running = false; result = engine.Finish(completed, reason); }
            var finished = Finished;
            if (finished != null) finished(result);
        }
        /// <summary>
        /// Stops the watchdog and detaches from the current client.
        /// </summary>
        public void Dispose() { if (disposed) return; disposed = true; watchdog.Dispose(); client.EventReceived -= Receive; client.Failed -= Failure; }
    }
}
