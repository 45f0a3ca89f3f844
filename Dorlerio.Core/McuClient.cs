/*
 * Runs a request/reply conversation with an MCU over an HID transport, using one reader thread and
 * one writer thread. Callers go through ExchangeAsync, which allows one outstanding request,
 * records it as inFlight under the gate lock and wakes the writer. The reader either matches
 * incoming reports to that request or raises them as events, queuing acknowledgements that the
 * writer sends ahead of commands. A timer, the reader, Fail and Dispose all race to finish a
 * request, and only the one that clears inFlight first settles it. McuLimits checks tempo,
 * difficulty and SOB settings against inclusive per-kind ranges.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Dorlerio.Core {
public sealed class McuClient : IDisposable {
    /// <summary>
    /// The timeout starts once the request is queued, so time spent waiting for the writer counts
    /// against it.
    /// </summary>
    public const int ReplyTimeoutMs = 1800;
    private const int WriteTimeoutMs = 1500;
    public readonly McuDevice Device;
    public string Firmware {get; private set;}
    public string Serial {get; private set;}
    public int MasterRaw {get; private set;}
    public event Action<McuFrame,long,byte[]> EventReceived;
    public event Action<WireEntry> Wire;
    public event Action<Exception> Failed;
    private sealed class Request {
        public byte[] Packet;
        public TaskCompletionSource<byte[]> Reply;
        public Timer Timeout;
    }
    private readonly object gate=new object();
    private readonly HidTransport transport;
    /// <summary>
    /// Acknowledgements always leave before any queued command, so an event reply is never stuck
    /// behind a command.
    /// </summary>
    private readonly Queue<byte[]> acks=new Queue<byte[]>();
    private readonly Queue<Request> commands=new Queue<Request>();
    private readonly Stopwatch clock;
    private readonly Thread reader,writer;
    /// <summary>
    /// Holds the single request awaiting a reply; whoever completes, times out, fails or disposes
    /// it sets this back to null.
    /// </summary>
    private Request inFlight;
    private Exception failure;
    /// <summary>
    /// Serialising ExchangeAsync calls keeps a newer request from overwriting inFlight while an
    /// older one still waits.
    /// </summary>
    private readonly SemaphoreSlim oneAtATime=new SemaphoreSlim(1,1);
    private volatile bool disposed;
    public McuClient(McuDevice device,Stopwatch clock){
        Device=device;
        this.clock=clock;
        transport=new HidTransport(device);
        reader=new Thread(ReadLoop){IsBackground=true,Name="MCU reader",Priority=ThreadPriority.AboveNormal};
        writer=new Thread(WriteLoop){IsBackground=true,Name="MCU writer",Priority=ThreadPriority.AboveNormal};
        reader.Start();
        writer.Start();
    }
    public long Now {get{return clock.ElapsedMilliseconds;}}
    public async Task IdentifyAsync(){
        // The three identify exchanges run strictly one after another because each awaits its
        // reply.
        Firmware=McuProtocol.Text(await ExchangeAsync(McuProtocol.Packet(Device.Header,0x0f,0)).ConfigureAwait(false));
        Serial=McuProtocol.Text(await ExchangeAsync(McuProtocol.Packet(Device.Header,0x0d,0)).ConfigureAwait(false));
        var master=await ExchangeAsync(McuProtocol.Packet(Device.Header,0x03,1)).ConfigureAwait(false);
        // The value is big-endian in bytes 5 and 6, so 0x01 and 0x2C give 300.
        MasterRaw=(master[5] << 8) | master[6];
    }
    public async Task CommandAsync(byte[] packet){
        var reply=await ExchangeAsync(packet).ConfigureAwait(false);
        // Byte 5 of the reply is the status, and any value other than 1 is a rejection.
        if(reply[5] != 1) throw new IOException("MCU rejected command 0x"+packet[3].ToString("X2")+".");
        // A 0x02/0x01 command sets the master value, so the cache copies the sent bytes only after
        // the MCU accepted them.
        if(packet[3]==0x02 && packet[4]==0x01) MasterRaw=(packet[5] << 8) | packet[6];
    }
    public async Task<byte[]> ExchangeAsync(byte[] packet){
        await oneAtATime.WaitAsync().ConfigureAwait(false);
        try {
            // Asynchronous continuations keep the awaiting caller's code off the reader thread,
            // which is the one that sets the result.
            var request=new Request{Packet=packet,Reply=new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously)};
            lock(gate){
                // After the first failure, every later exchange throws immediately and wraps that
                // original exception.
                if(failure != null) throw new IOException("MCU connection failed.",failure);
                if(disposed) throw new ObjectDisposedException("McuClient");
                inFlight=request;
                commands.Enqueue(request);
                Monitor.Pulse(gate);
            }
            // If the reply or a failure has already settled the request, Complete returns false
            // and the timer does nothing.
            request.Timeout=new Timer(delegate{if(Complete(request)) request.Reply.TrySetException(new TimeoutException("No "+Device.Name+" reply to 0x"+packet[3].ToString("X2")+"."));},null,ReplyTimeoutMs,Timeout.Infinite);
            try {return await request.Reply.Task.ConfigureAwait(false);} finally {request.Timeout.Dispose();}
        } finally {
            oneAtATime.Release();
        }
    }
    /// <summary>
    /// Returns true only for the one caller that finds this request still in flight and clears it,
    /// so it is settled only once.
    /// </summary>
    private bool Complete(Request request){
        lock(gate) {
            if(inFlight != request) return false;
            inFlight=null;
            return true;
        }
    }
    private void ReadLoop(){
        var report=new byte[McuProtocol.ReportLength];
        var header=Device.Header;
        try {
            while(!disposed) {
                transport.Read(report);
                var at=clock.ElapsedMilliseconds;
                var raw=(byte[])report.Clone();
                Trace(at,true,raw);
                McuFrame frame;
                bool isEvent=McuProtocol.TryEvent(raw,header,out frame);
                // The ack is queued before reply matching and event handlers run, so the writer
                // can send it meanwhile.
                if(isEvent && NeedsAck(frame.Command)) lock(gate) {acks.Enqueue(McuProtocol.Ack(header,frame.Command)); Monitor.Pulse(gate);}
                MatchReply(raw,isEvent,frame);
                // Handlers run on the reader thread, and an exception they throw ends the loop
                // through Fail.
                if(isEvent) { var h=EventReceived; if(h!=null)h(frame,at,raw); }
            }
        } catch(Exception ex) {
            Fail(ex);
        }
    }
    private bool NeedsAck(byte command) {
        // 0x50 and 0x51 are always acknowledged, while 0x52 is acknowledged only on IMHome
        // devices.
        return command==0x50 || command==0x51 || (command==0x52 && Device.Kind==McuKind.IMHome);
    }
    private void MatchReply(byte[] raw,bool isEvent,McuFrame frame){
        Request request;
        lock(gate) request=inFlight;
        if(request==null) return;
        byte command=request.Packet[3],detail=request.Packet[4];
        // A 0x01 command also counts as answered when a 0x52 event arrives.
        bool matches=McuProtocol.IsReply(raw,Device.Header,command,detail) || (command==0x01 && isEvent && frame.Command==0x52);
        if(matches && Complete(request)) request.Reply.TrySetResult(raw);
    }
    private void WriteLoop(){
        try {
            while(true) {
                byte[] packet;
                lock(gate) {
                    while(!disposed && acks.Count==0 && commands.Count==0) Monitor.Wait(gate);
                    if(disposed) return;
                    if(acks.Count>0) packet=acks.Dequeue();
                    else {
                        var request=commands.Dequeue();
                        // A request that timed out before the writer reached it is dropped without
                        // being sent.
                        if(request!=inFlight) continue;
                        packet=request.Packet;
                    }
                }
                // Writing outside the lock keeps callers and the reader from blocking on a slow
                // write.
                transport.Write(packet,WriteTimeoutMs);
                Trace(clock.ElapsedMilliseconds,false,packet);
            }
        } catch(Exception ex){Fail(ex);}
    }
    private void Trace(long at,bool received,byte[] raw){
        var h=Wire; if(h!=null)h(new WireEntry{ReceiptMs=at,Received=received,Raw=raw});
    }
    private void Fail(Exception ex){
        // Cancellation exceptions and errors raised after disposal are not reported.
        if(disposed || ex is OperationCanceledException) return;
        Request active;
        lock(gate) {
            // Only the first failure is stored and raised, and its pending request gets an
            // IOException.
            if(failure != null) return;
            failure=ex;
            active=inFlight;
            inFlight=null;
        }
        if(active!=null) active.Reply.TrySetException(new IOException("MCU connection failed.",ex));
        var h=Failed; if(h!=null)h(ex);
    }
    public void Dispose(){
        if(disposed) return;
        lock(gate) {disposed=true; Monitor.PulseAll(gate);}
        transport.Cancel();
        // The non-short-circuit & joins both threads, and the transport is disposed only if both
        // stopped within their 2-second waits.
        bool stopped=reader.Join(2000) & writer.Join(2000);
        if(stopped) transport.Dispose();
        Request active;
        lock(gate) {active=inFlight; inFlight=null;}
        // A caller still awaiting a reply receives ObjectDisposedException.
        if(active!=null) active.Reply.TrySetException(new ObjectDisposedException("McuClient"));
    }
}
public static class McuLimits {
    public static int MaxSob(McuKind kind){return kind==McuKind.IMHome ? 50 : 70;}
    /// <summary>
    /// Returns the message for the first range that fails, or null if all pass. Bounds are
    /// inclusive, so 150 BPM passes and 151 fails.
    /// </summary>
    public static string Problem(McuKind kind,SessionSettings settings,int difficultyMs){
        if(settings.TempoBpm<30 || settings.TempoBpm>150) return "This MCU accepts 30 to 150 BPM.";
        if(difficultyMs<20 || difficultyMs>300) return "This MCU accepts Difficulty 20 to 300 ms.";
        if(settings.SobMs<5 || settings.SobMs>MaxSob(kind)) return "This MCU accepts SOB 5 to "+MaxSob(kind)+" ms.";
        return null;
    }
}
}
