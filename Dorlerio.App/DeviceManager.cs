/*
 * Keeps at most one MCU client, found by HID discovery on a worker thread and identified before it
 * is published as Client. Search runs at Start and then on every 750 ms timer tick until exactly
 * one device answers. It stops the timer on success and restarts it on zero devices, several
 * devices, an error or a lost link. A client failure is handled on the dispatcher, where the
 * client is dropped and disposed on a pool thread. Each state change goes through Set, which
 * updates Status and Detail and raises Changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Dorlerio.Core;

namespace Dorlerio.App
{
    /// <summary>
    /// Keeps one MCU connection alive for the whole process and searches again
    /// when it is lost. Pages read the client and Clock from here.
    /// </summary>
    internal sealed class DeviceManager : IDisposable
    {
        private readonly Dispatcher dispatcher;
        /// <summary>
        /// A DispatcherTimer raises Tick on the dispatcher of the thread that creates it, so
        /// retries run there.
        /// </summary>
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(750) };
        /// <summary>
        /// Search is async void, so a tick can arrive while an earlier run is still awaiting; this
        /// flag makes the later call return at once.
        /// </summary>
        private bool searching;
        private bool enabled;

        public event Action Changed;

        /// <summary>
        /// Started once at construction and handed to every client, so all clients measure time
        /// from the same origin.
        /// </summary>
        public readonly Stopwatch Clock = Stopwatch.StartNew();

        public DeviceManager(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
            Status = "Searching";
            Detail = "";
            timer.Tick += delegate { Search(); };
        }

        public McuClient Client { get; private set; }

        public string Status { get; private set; }
        public string Detail { get; private set; }

        /// <summary>
        /// Any kind other than BrainBeat reports "IH".
        /// </summary>
        public static string ShortName(McuKind kind)
        {
            return kind == McuKind.BrainBeat ? "BB" : "IH";
        }

        /// <summary>
        /// Search does nothing until this sets enabled, so the timer alone never starts a
        /// connection.
        /// </summary>
        public void Start()
        {
            enabled = true;
            Search();
        }

        private async void Search()
        {
            if (!enabled || Client != null || searching)
            {
                return;
            }
            searching = true;
            McuClient newClient = null;
            try
            {
                IList<McuDevice> devices = await Task.Run(delegate { return HidTransport.Discover(); });
                // With two or more devices it refuses to choose and keeps polling, just as with
                // none.
                if (devices.Count != 1)
                {
                    Set(devices.Count == 0 ? "No MCU" : "Connect one MCU",
                        devices.Count == 0 ? "USB에 MCU를 연결하세요" : devices.Count + "대가 연결됨");
                    timer.Start();
                    return;
                }
                newClient = new McuClient(devices[0], Clock);
                await newClient.IdentifyAsync();
                // A manager disposed during the await keeps no client.
                if (!enabled) { newClient.Dispose(); return; }
                Client = newClient;
                // Cleared once published, so if Set or a Changed handler throws below, the catch
                // does not dispose the live Client.
                newClient = null;
                Client.Failed += Lost;
                timer.Stop();
                Set(ShortName(Client.Device.Kind) + " connected", Client.Firmware.Trim());
            }
            catch (Exception e)
            {
                if (newClient != null)
                {
                    newClient.Dispose();
                }
                // The error text is shown as Detail, and the restarted timer retries on the next
                // tick.
                Set("MCU error", e.GetBaseException().Message);
                timer.Start();
            }
            finally
            {
                searching = false;
            }
        }

        private void Lost(Exception error)
        {
            // Failed may be raised off the UI thread, so the cleanup is queued onto the dispatcher
            // that owns Client and the timer.
            dispatcher.BeginInvoke(new Action(delegate
            {
                McuClient lost = Client;
                // A repeated failure report, or one arriving after Dispose, finds Client already
                // cleared and does nothing.
                if (lost == null)
                {
                    return;
                }
                Client = null;
                lost.Failed -= Lost;
                // Disposal runs on a pool thread so that closing the device does not block the
                // dispatcher.
                Task.Run(delegate { lost.Dispose(); });
                Set("No MCU", "연결이 끊겼습니다");
                timer.Start();
            }));
        }

        private void Set(string status, string detail)
        {
            Status = status;
            Detail = detail;
            Action changed = Changed;
            if (changed != null)
            {
                changed();
            }
        }

        public void Dispose()
        {
            // Clearing enabled makes a search still awaiting IdentifyAsync dispose its new client
            // instead of publishing it.
            enabled = false;
            timer.Stop();
            if (Client != null)
            {
                Client.Dispose();
                Client = null;
            }
        }
    }
}
