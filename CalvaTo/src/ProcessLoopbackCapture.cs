/*
 * Captures the audio played by one process as buffers in WaveFormat, which is 32-bit float stereo
 * at 48 kHz unless changed, raising DataAvailable for each packet and RecordingStopped once the
 * capture thread ends. StartRecording runs the whole session on a background task: it initializes
 * COM, activates a loopback audio client for the process through Activate and the Completion
 * callback, and then drains packets until cancelled. The caller blocks until the client has
 * started or activation fails, so startup errors come out as exceptions from StartRecording.
 * StopRecording and Dispose end the loop through the one shared cancellation source.
 */
using System;
using CoreAudio = NAudio.CoreAudioApi;
using System.Diagnostics;
using NAudio.Wave;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace CalvaTo;

sealed partial class ProcessLoopbackCapture : IWaveIn
{
    readonly int processId;
    Task? worker;
    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;
    readonly CancellationTokenSource cancel = new();
    /// <summary>
    /// Used both to initialize the client and to size each buffer, so it must be set before
    /// StartRecording.
    /// </summary>
    public WaveFormat WaveFormat { get; set; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
    internal ProcessLoopbackCapture(int processId)
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348, 0))
            throw new PlatformNotSupportedException("Isolated Assetto capture requires Windows build 20348 or later.");
        this.processId = processId;
    }
    public void StartRecording()
    {
        // worker is never reset, so a capture object starts once; a second start throws even after
        // stopping.
        if (worker is not null) throw new InvalidOperationException("Capture already started");
        using var ready = new ManualResetEventSlim();
        // Set by the worker only when it fails before the client starts, and read by the caller
        // after ready is signalled.
        Exception? startup = null;
        worker = Task.Run(() =>
        {
            // running records that the client started, so later failures go only to
            // RecordingStopped and not to the waiting caller.
            Exception? failure = null; bool running = false;
            try
            {
                Marshal.ThrowExceptionForHR(CoInitializeEx(IntPtr.Zero, 0));
                // Blocks this worker until the asynchronous activation completes.
                using var client = Activate(processId).GetAwaiter().GetResult();
                // AutoConvertPcm lets the shared engine convert to WaveFormat, and EventCallback
                // makes it signal evt when data is ready.
                client.Initialize(CoreAudio.AudioClientShareMode.Shared, CoreAudio.AudioClientStreamFlags.AutoConvertPcm | CoreAudio.AudioClientStreamFlags.Loopback | CoreAudio.AudioClientStreamFlags.EventCallback, 0, 0, WaveFormat, Guid.Empty);
                using var evt = new AutoResetEvent(false);
                client.SetEventHandle(evt.SafeWaitHandle.DangerousGetHandle());
                var capture = client.AudioCaptureClient;
                client.Start(); running = true; ready.Set();
                try
                {
                    while (!cancel.IsCancellationRequested)
                    {
                        // The 50 ms timeout lets cancellation be seen even when no packets arrive.
                        evt.WaitOne(50);
                        // Drains every queued packet before waiting again.
                        while (!cancel.IsCancellationRequested && capture.GetNextPacketSize() > 0)
                        {
                            IntPtr data = capture.GetBuffer(out int frames, out CoreAudio.AudioClientBufferFlags flags);
                            try
                            {
                                // A new array for each packet; with the default format a frame is
                                // 8 bytes, so 480 frames give 3840 bytes. Silent packets are not
                                // copied and stay zero-filled.
                                byte[] bytes = new byte[frames * WaveFormat.BlockAlign];
                                if ((flags & CoreAudio.AudioClientBufferFlags.Silent) == 0) Marshal.Copy(data, bytes, 0, bytes.Length);
                                // Handlers run on the capture thread; an exception from one ends
                                // the loop after the buffer is released and is reported through
                                // RecordingStopped.
                                DataAvailable?.Invoke(this, new(bytes, bytes.Length));
                            }
                            finally { capture.ReleaseBuffer(frames); }
                        }
                    }
                }
                finally { client.Stop(); }
            }
            catch (Exception ex) { failure = ex; if (!running) { startup = ex; ready.Set(); } }
            finally
            {
                CoUninitialize();
                // Raised on every exit, with null after a normal stop and with the exception
                // otherwise, startup failures included.
                RecordingStopped?.Invoke(this, new(failure));
            }
        });
        // The 10 second limit covers activation and initialization; on timeout the loop is asked
        // to stop before throwing.
        if (!ready.Wait(TimeSpan.FromSeconds(10))) { cancel.Cancel(); throw new TimeoutException("Assetto process capture activation timed out"); }
        if (startup is not null) throw new InvalidOperationException("Assetto process capture failed; endpoint capture was not substituted", startup);
    }
    /// <summary>
    /// Before a start this only cancels; otherwise it waits up to 10 seconds for the worker to end.
    /// </summary>
    public void StopRecording() { cancel.Cancel(); if (worker is not null && !worker.Wait(10000)) throw new TimeoutException("Process capture did not stop"); }
    public void Dispose() { StopRecording(); cancel.Dispose(); }
    /// <summary>
    /// Builds the activation parameters in unmanaged memory, passes them by pointer inside a blob
    /// variant, and awaits the Completion callback. Both blocks are freed only after the await,
    /// since they must stay valid until activation finishes.
    /// </summary>
    static async Task<CoreAudio.AudioClient> Activate(int pid)
    {
        var activation = new Activation { Type = 1, ProcessId = unchecked((uint)pid), Mode = 0 };
        IntPtr data = Marshal.AllocHGlobal(Marshal.SizeOf<Activation>()), variant = Marshal.AllocHGlobal(Marshal.SizeOf<Blob>());
        try
        {
            Marshal.StructureToPtr(activation, data, false);
            // Data points at the Activation block and Size gives its length in bytes.
            Marshal.StructureToPtr(new Blob { Vt = 65, Size = unchecked((uint)Marshal.SizeOf<Activation>()), Data = data }, variant, false);
            var completion = new Completion();
            Guid iid = typeof(CoreAudio.Interfaces.IAudioClient).GUID;
            Marshal.ThrowExceptionForHR(ActivateAudioInterfaceAsync("VAD\\Process_Loopback", ref iid, variant, completion, out var operation));
            // KeepAlive holds the callback object until the result arrives, and the operation
            // object is released on every path.
            try { return await completion.Result.Task.ConfigureAwait(false); }
            finally { GC.KeepAlive(completion); Marshal.ReleaseComObject(operation); }
        }
        finally { Marshal.FreeHGlobal(variant); Marshal.FreeHGlobal(data); }
    }
    [ComImport, Guid("41D949AB-9862-444A-80F6-C261334DA5EB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICompletion { [PreserveSig] int ActivateCompleted(IOperation? operation); }
    [ComImport, Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOperation
    {
        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing, so ActivateCompleted can check it
        /// itself.
        /// </summary>
        [PreserveSig] int GetActivateResult(out int result, [MarshalAs(UnmanagedType.IUnknown)] out object activated);
    }

    /// <summary>
    /// Sequential layout keeps field order and padding as the native side reads them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct Activation { public int Type; public uint ProcessId; public int Mode; }
    [StructLayout(LayoutKind.Sequential)] struct Blob { public ushort Vt, R1, R2, R3; public uint Size; public IntPtr Data; }
    [DllImport("Mmdevapi.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    static extern int ActivateAudioInterfaceAsync(string path, [In] ref Guid iid, IntPtr parameters, ICompletion completion, out IOperation operation);
    [DllImport("ole32.dll")] static extern int CoInitializeEx(IntPtr reserved, uint mode);
    [DllImport("ole32.dll")] static extern void CoUninitialize();
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public sealed class Completion : ICompletion, IAgile
    {
        /// <summary>
        /// Continuations run asynchronously, so code after the await in Activate does not run
        /// inline on the thread delivering the callback.
        /// </summary>
        internal readonly TaskCompletionSource<CoreAudio.AudioClient> Result = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public int ActivateCompleted(IOperation? operation)
        {
            try
            {
                // Two checks, one on the call that reads the result and one on the activation
                // status; either failure faults the task.
                Marshal.ThrowExceptionForHR(operation!.GetActivateResult(out int status, out object activated));
                Marshal.ThrowExceptionForHR(status);
                Result.TrySetResult(new CoreAudio.AudioClient((CoreAudio.Interfaces.IAudioClient)activated));
            }
            catch (Exception ex) { Result.TrySetException(ex); }
            // Always reports success to the caller of the callback; errors travel through Result
            // instead.
            return 0;
        }
    }
}
