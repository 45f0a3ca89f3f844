/*
 * Finds HID microcontroller interfaces and exchanges fixed-length reports with them. Discover
 * walks the system's HID interface set, reads each interface path, and keeps those whose product,
 * vendor and report lengths match, tagging each with an McuKind. HidTransport opens one such path
 * and hands each direction to its own HidChannel. A channel reuses one pinned buffer, one
 * unmanaged overlapped block and one event for every transfer, so it must not run two transfers at
 * once. LtaItem holds one table row filled by LtaMath.Items.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Dorlerio.Core
{
    public sealed class McuDevice
    {
        public string Path;
        public McuKind Kind;
        public string Name { get { return Kind == McuKind.BrainBeat ? "BrainBeat" : "IMHome"; } }
        public byte Header { get { return McuProtocol.Header(Kind); } }
        public override string ToString() { return Name; }
    }

    // One direction of a HID handle with its own persistent overlapped I/O.
    internal sealed class HidChannel : IDisposable
    {
        private readonly SafeFileHandle file;
        private readonly bool read;
        /// <summary>
        /// The buffer is exactly one report long. Read and Write copy buffer.Length bytes, so
        /// caller arrays must hold at least ReportLength bytes.
        /// </summary>
        private readonly byte[] buffer = new byte[McuProtocol.ReportLength];
        private GCHandle pin;
        private readonly IntPtr overlapped;
        private readonly ManualResetEvent done = new ManualResetEvent(false);

        public HidChannel(SafeFileHandle file, bool read)
        {
            this.file = file; this.read = read;
            // The buffer is pinned so its address stays valid while the device fills or drains it
            // asynchronously; Dispose releases the pin.
            pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            overlapped = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Native.Overlapped)));
        }

        /// <summary>
        /// A timeout of -1 makes WaitOne wait without limit, so a read returns only on data, an
        /// error or Cancel.
        /// </summary>
        public void Read(byte[] target) { Transfer(-1); Buffer.BlockCopy(buffer, 0, target, 0, buffer.Length); }
        public void Write(byte[] report, int timeoutMs) { Buffer.BlockCopy(report, 0, buffer, 0, buffer.Length); Transfer(timeoutMs); }

        private void Transfer(int timeoutMs)
        {
            done.Reset();
            // The event is reset and a zeroed structure is rewritten before each transfer, so a
            // signal left over from an earlier transfer cannot end this wait early.
            Marshal.StructureToPtr(new Native.Overlapped { Event = done.SafeWaitHandle.DangerousGetHandle() }, overlapped, false);
            uint transferred;
            IntPtr address = pin.AddrOfPinnedObject();
            bool ok = read ? Native.ReadFile(file, address, (uint)buffer.Length, out transferred, overlapped)
                           : Native.WriteFile(file, address, (uint)buffer.Length, out transferred, overlapped);
            if (!ok)
            {
                int error = Marshal.GetLastWin32Error();
                // Only error 997 leads to waiting on the event; any other failure throws with its
                // code.
                if (error != 997) throw new Win32Exception(error);
                if (!done.WaitOne(timeoutMs))
                {
                    // On timeout the request is cancelled, and the blocking GetOverlappedResult
                    // waits for it to settle. This ensures the buffer and structure are no longer
                    // in use when the exception leaves.
                    Native.CancelIoEx(file, overlapped);
                    Native.GetOverlappedResult(file, overlapped, out transferred, true);
                    throw new TimeoutException("MCU write timed out.");
                }
                if (!Native.GetOverlappedResult(file, overlapped, out transferred, false))
                {
                    error = Marshal.GetLastWin32Error();
                    // Error 995 surfaces as OperationCanceledException, which is how Cancel from
                    // another thread ends a blocked Read.
                    if (error == 995) throw new OperationCanceledException();
                    throw new Win32Exception(error);
                }
            }
            // Synchronous and asynchronous completions both must move a full report.
            if (transferred != buffer.Length) throw new IOException("Incomplete MCU report.");
        }

        public void Cancel() { if (!file.IsClosed) Native.CancelIoEx(file, overlapped); }
        public void Dispose() { Marshal.FreeHGlobal(overlapped); pin.Free(); done.Dispose(); }
    }

    public sealed class HidTransport : IDisposable
    {
        private readonly SafeFileHandle file;
        private readonly HidChannel reader;
        private readonly HidChannel writer;

        public HidTransport(McuDevice device)
        {
            file = Native.CreateFileW(device.Path, 0xC0000000u,
                0x3u, IntPtr.Zero, 0x3u,
                0x40000000u, IntPtr.Zero);
            if (file.IsInvalid)
            {
                // The error code is read before Dispose so that closing the handle cannot replace
                // it.
                int error = Marshal.GetLastWin32Error();
                file.Dispose();
                throw new Win32Exception(error, "Cannot open " + device.Name + ".");
            }
            // On wrong report lengths, the handle is closed before rethrowing, so a failed
            // constructor leaves nothing open.
            try { CheckReportLengths(file); } catch { file.Dispose(); throw; }
            reader = new HidChannel(file, true);
            writer = new HidChannel(file, false);
        }

        public void Read(byte[] target) { reader.Read(target); }
        public void Write(byte[] report, int timeoutMs) { writer.Write(report, timeoutMs); }

        // Cancels pending reads and writes, e.g. from another thread.
        public void Cancel() { reader.Cancel(); writer.Cancel(); }

        public void Dispose() { file.Dispose(); reader.Dispose(); writer.Dispose(); }

        public static IList<McuDevice> Discover()
        {
            List<McuDevice> devices = new List<McuDevice>();
            Guid hid;
            Native.HidD_GetHidGuid(out hid);
            IntPtr set = Native.SetupDiGetClassDevsW(ref hid, IntPtr.Zero, IntPtr.Zero,
                0x12u);
            // A set handle of -1 signals failure.
            if (set == new IntPtr(-1)) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                uint index = 0;
                while (true)
                {
                    // Size must be filled in before each enumeration call.
                    Native.InterfaceData data = new Native.InterfaceData { Size = (uint)Marshal.SizeOf(typeof(Native.InterfaceData)) };
                    if (!Native.SetupDiEnumDeviceInterfaces(set, IntPtr.Zero, ref hid, index, ref data))
                    {
                        int error = Marshal.GetLastWin32Error();
                        if (error == 259) break;   // ERROR_NO_MORE_ITEMS
                        throw new Win32Exception(error);
                    }
                    string path = InterfacePath(set, ref data);
                    McuKind kind;
                    // Interfaces whose path cannot be read or that do not identify are skipped
                    // rather than failing the scan, and the index advances either way.
                    if (path != null && TryIdentify(path, out kind))
                        devices.Add(new McuDevice { Path = path, Kind = kind });
                    index++;
                }
            }
            finally { Native.SetupDiDestroyDeviceInfoList(set); }
            return devices;
        }

        private static string InterfacePath(IntPtr set, ref Native.InterfaceData data)
        {
            uint required;
            // This first call passes no buffer and only learns the required size; its failure here
            // is expected.
            Native.SetupDiGetDeviceInterfaceDetailW(set, ref data, IntPtr.Zero, 0, out required, IntPtr.Zero);
            // Sizes outside 8 to 65536 are treated as unusable, and the interface is skipped.
            if (required < 8 || required > 65536) return null;
            IntPtr buffer = Marshal.AllocHGlobal((int)required);
            try
            {
                Marshal.WriteInt32(buffer, IntPtr.Size == 8 ? 8 : 6); // cbSize: 6 x86 / 8 x64
                if (!Native.SetupDiGetDeviceInterfaceDetailW(set, ref data, buffer, required, out required, IntPtr.Zero))
                    return null;
                // The path text starts 4 bytes in, right after the size field written above.
                return Marshal.PtrToStringUni(IntPtr.Add(buffer, 4));
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }

        private static bool TryIdentify(string path, out McuKind kind)
        {
            kind = McuKind.BrainBeat;
            // Zero access is requested, which is enough to query attributes without opening the
            // device for reading or writing.
            using (SafeFileHandle handle = Native.CreateFileW(path, 0, 0x3u,
                       IntPtr.Zero, 0x3u, 0, IntPtr.Zero))
            {
                if (handle.IsInvalid) return false;
                Native.Attributes attributes = new Native.Attributes
                    { Size = (uint)Marshal.SizeOf(typeof(Native.Attributes)) };
                // Only product 0x0001 is accepted; the vendor then decides the kind, and any other
                // vendor is rejected.
                if (!Native.HidD_GetAttributes(handle, ref attributes) || attributes.Product != 0x0001)
                    return false;
                if (attributes.Vendor == McuProtocol.BrainBeatVendor) kind = McuKind.BrainBeat;
                else if (attributes.Vendor == McuProtocol.IMHomeVendor) kind = McuKind.IMHome;
                else return false;
                // Identity alone is not enough: pick the single endpoint too.
                try { CheckReportLengths(handle); } catch (IOException) { return false; }
                return true;
            }
        }

        // Both report lengths must match the 17-byte framing.
        private static void CheckReportLengths(SafeFileHandle handle)
        {
            IntPtr data;
            if (!Native.HidD_GetPreparsedData(handle, out data))
                throw new IOException("Cannot inspect HID report lengths.");
            try
            {
                Native.Caps caps;
                // The status must equal 0x110000, and both input and output lengths must equal
                // ReportLength. Any mismatch throws IOException, which TryIdentify turns into
                // false and the constructor passes on.
                if (Native.HidP_GetCaps(data, out caps) != 0x110000
                    || caps.Input != McuProtocol.ReportLength || caps.Output != McuProtocol.ReportLength)
                    throw new IOException("Unexpected MCU HID reports.");
            }
            finally { Native.HidD_FreePreparsedData(data); }
        }
    }

    // ------------------------------------------------------------------
    // LTA table math (pure functions of the completed tasks)
    // ------------------------------------------------------------------
    public sealed class LtaItem
    {
        public string Label;
        public int[] Steps;        // 1-based task(s) behind the line
        /// <summary>
        /// Mean stays null when no task behind the row has usable metrics.
        /// </summary>
        public double? Mean;
        public double? EarlyPercent;
        public double? LatePercent;
        /// <summary>
        /// IsGroup is true for the rows built from Groups, which all have at least two tasks, and
        /// false for the single-task rows.
        /// </summary>
        public bool IsGroup { get { return Steps.Length > 1; } }
    }

}
