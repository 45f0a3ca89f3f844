using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using Dorlerio.Core;

namespace Dorlerio.App
{
    // The volume preview behind the dB sliders: a debounce, a restart, and
    // the burst of samples a preview plays on the device.
    internal static class SoundPreview
    {
        // A drag stamps dozens of ticks a second; the device hears the last.
        private const int SettleMs = 250;

        // The pause between the samples of a preview burst.
        private const int BetweenMs = 450;

        // Stamps each preview, so a burst still running when another value
        // arrives stops rather than racing the new one on the device.
        private static int generation;

        // Fires play once, after the value has settled.
        public static DispatcherTimer Debounce(Action play)
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(SettleMs) };
            // Stopping inside the tick makes the timer one-shot; without it play would repeat
            // every 250 ms until the next value change.
            timer.Tick += delegate { timer.Stop(); play(); };
            return timer;
        }

        // Called on every value change, so only the latest waits out its preview.
        public static void Restart(DispatcherTimer timer)
        {
            // Stop then Start resets the interval, so each new value pushes the preview back a
            // full 250 ms from now.
            timer.Stop();
            timer.Start();
        }

        // Sets the channel's volume when asked, then plays its sound: channel 1
        // a short burst of samples, any other channel its own sample once.
        public static async Task McuAsync(McuClient client, int channel, int raw, bool setVolume)
        {
            if (client == null)
                return;
            // Not interlocked; the preview is expected to run on the dispatcher thread, where
            // calls do not overlap.
            generation = generation + 1;
            int stamp = generation;
            try
            {
                if (setVolume)
                    await client.CommandAsync(McuProtocol.VolumeRaw(client.Device.Header, channel, raw));

                if (channel == 1)
                {
                    // Channel 1 plays samples 2 through 5, at most four sends with 450 ms after
                    // each, about two seconds in all.
                    for (int n = 2; n <= 5; n++)
                    {
                        // A newer preview has bumped the counter, so this burst stops at its next
                        // sample.
                        if (stamp != generation)
                            break;
                        await client.CommandAsync(McuProtocol.Sample(client.Device.Header, n));
                        await Task.Delay(BetweenMs);
                    }
                }
                else
                    await client.CommandAsync(McuProtocol.Sample(client.Device.Header, channel));
            }
            catch (Exception ex) { App.Log("volume preview: " + ex.GetBaseException().Message); }
        }
    }
}
