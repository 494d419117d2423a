/*
 * Records audio from one game process tree through Windows process-loopback capture, driven by a
 * line protocol on the console. Run matches its arguments against the live process's name, UTC
 * start ticks and executable name, opens a ProcessCapture, reports capture_ready and waits for a
 * start line. It then polls capture into a mono float buffer until eight seconds pass, the buffer
 * fills, the process exits or another line arrives; only a kept take is checked and emitted as
 * base64 PCM. ProcessCapture activates its audio client asynchronously, blocking on a Completion
 * callback before configuring it.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;

namespace Overpass.WorldMidi;

/// <summary>Captures the audible output tree of one exact selected VRChat process.</summary>
[SupportedOSPlatform("windows")]
public static partial class VoiceCapture
{
    const int Rate = 44100;
    /// <summary>
    /// Eight seconds of the requested stream: 44,100 × 8 = 352,800 mono samples.
    /// </summary>
    const int MaxFrames = Rate * 8;
    [DllImport("Mmdevapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    static extern int ActivateAudioInterfaceAsync(string path, ref Guid iid, ref Variant activation, ICompletion completion, out IOperation operation);

    /// <summary>
    /// Writes one JSON object per line and flushes, so the reading process sees each event as soon
    /// as it is written.
    /// </summary>
    static void Emit(object value) { Console.WriteLine(JsonSerializer.Serialize(value)); Console.Out.Flush(); }
    /// <summary>
    /// Opening and immediately disposing a capture on this helper's own process shows that
    /// activation and format setup succeed on this machine, without recording anything.
    /// </summary>
    public static object SelfCheck()
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348)) throw new InvalidOperationException("Process audio capture is unsupported on this Windows build.");
        using var probe = new ProcessCapture(unchecked((uint)Environment.ProcessId));
        return new { process_audio_ready = true, recorded_frames = 0 };
    }
    /// <summary>
    /// Lists processes with the expected name together with their UTC start ticks as a string,
    /// which is the value Run expects after --started; a process whose details throw
    /// InvalidOperationException is left out.
    /// </summary>
    public static object Inspect()
    {
        var candidates = new List<object>();
        foreach (var process in Process.GetProcessesByName("VRChat"))
        {
            using (process)
            {
                try { candidates.Add(new { pid = process.Id, started = process.StartTime.ToUniversalTime().Ticks.ToString(), executable = process.MainModule?.FileName }); }
                catch (InvalidOperationException) { }
            }
        }
        return new { supported = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348), processes = candidates };
    }
    public static async Task<int> Run(string[] args)
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348)) throw new InvalidOperationException("Per-process voice capture requires Windows build 20348 or newer.");
        // Expects exactly five arguments, with --pid and --started at positions 1 and 3; position
        // 0 is not inspected.
        if (args.Length != 5 || args[1] != "--pid" || args[3] != "--started" || !int.TryParse(args[2], out var pid) ||
            !long.TryParse(args[4], out var startedTicks)) throw new ArgumentException("Exact VRChat process identity required.");
        using var process = Process.GetProcessById(pid);
        // Matching the start ticks as well as the pid rejects a different process that now holds
        // the same id.
        if (process.ProcessName != "VRChat" || process.StartTime.ToUniversalTime().Ticks != startedTicks ||
            !string.Equals(Path.GetFileName(process.MainModule?.FileName), "VRChat.exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("VRChat process identity changed.");
        using var source = new ProcessCapture(unchecked((uint)pid));
        Emit(new { @event = "capture_ready", pid, started = startedTicks.ToString(), sample_rate = Rate });
        // One 15-second budget covers the wait for start, the recording loop's pending read and
        // its delays; when it expires, the awaited call throws.
        using var lifetime = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var command = await Console.In.ReadLineAsync(lifetime.Token);
        // Any other line, including null at end of input, aborts without recording.
        if (command != "start") { Emit(new { @event = "capture_aborted" }); return 0; }
        if (process.HasExited) throw new InvalidOperationException("VRChat exited before recording.");

        // Keep the whole authorized window in memory; a partial or failed take is discarded.
        var mono = new float[MaxFrames];
        var count = 0;
        var keep = false;
        source.Start();
        Emit(new { @event = "capture_started" });
        var clock = Stopwatch.StartNew();
        // A single read is started before the loop; whatever line arrives ends recording, and only
        // finish keeps the take. Console.In reads synchronously, so the read runs on the thread pool.
        var input = Task.Run(() => Console.In.ReadLineAsync(lifetime.Token).AsTask());
        try
        {
            while (clock.ElapsedMilliseconds < 8000 && count < mono.Length)
            {
                if (process.HasExited) break;
                if (input.IsCompleted) { keep = await input == "finish"; break; }
                // Each pass drains pending packets and then sleeps about 10 ms, so buffered audio
                // is collected between checks of the exit conditions.
                source.Read(mono, ref count);
                await Task.Delay(10, lifetime.Token);
            }
            // A take that ran to the time or buffer limit is kept while the process is still
            // alive; otherwise keep stays as the loop left it.
            if (!process.HasExited && (clock.ElapsedMilliseconds >= 8000 || count >= mono.Length)) keep = true;
        }
        finally
        {
            // Stop immediately at the terminal condition; later protocol drains must not extend audibility.
            source.Stop();
            Emit(new { @event = "capture_stopped" });
        }
        // Discarded samples are zeroed before returning.
        if (!keep) { Array.Clear(mono); Emit(new { @event = "capture_aborted" }); return 0; }
        // The minimum is 44,100 × 3 / 20 = 6,615 frames, which is 0.15 s.
        if (count < Rate * 3 / 20) throw new InvalidOperationException("Voice take was too short.");
        // The largest absolute sample decides silence; a peak under 0.0001 rejects the take.
        var peak = 0f; for (int i = 0; i < count; i++) peak = Math.Max(peak, Math.Abs(mono[i]));
        if (peak < .0001f) throw new InvalidOperationException("No audible voice captured. Check the guest is unmuted; nothing was imported.");

        // Each float sample takes four bytes in machine byte order, so 6,615 frames become 26,460
        // bytes before base64 encoding.
        var bytes = new byte[count * 4];
        Buffer.BlockCopy(mono, 0, bytes, 0, bytes.Length);
        Emit(new { @event = "capture_complete", sample_rate = Rate, frames = count, pcm = Convert.ToBase64String(bytes) });
        // Both buffers are cleared once the event has been written.
        Array.Clear(bytes); Array.Clear(mono);
        return 0;
    }

    // Process-loopback records audio by the target application's process tree; no screen share or system mix.
    static void Check(int hr, string stage = "Process audio operation")
    { if (hr < 0) throw new COMException($"{stage} failed (0x{hr:X8})", hr); }
    /// <summary>
    /// Owns one configured process-loopback audio client and its capture service from construction
    /// until Dispose.
    /// </summary>
    sealed class ProcessCapture : IDisposable
    {
        readonly IAudioClient client;
        readonly IAudioCaptureClient capture;
        bool running;
        /// <summary>
        /// Handed to the client because event-callback initialization needs a handle; Read polls
        /// packet sizes instead of waiting on it.
        /// </summary>
        readonly AutoResetEvent samples = new(false);

        public ProcessCapture(uint pid)
        {
            var activation = new Activation { Type = 1, Pid = pid, Mode = 0 };
            // The activation parameters live in unmanaged memory because the variant passes them
            // by pointer.
            var parameter = Marshal.AllocHGlobal(Marshal.SizeOf<Activation>());
            var notification = new Completion();
            var startedAsynchronously = false;
            try
            {
                Marshal.StructureToPtr(activation, parameter, false);
                var variant = new Variant { Type = 65, Size = (uint)Marshal.SizeOf<Activation>(), Data = parameter };
                var requested = typeof(IAudioClient).GUID;
                Check(ActivateAudioInterfaceAsync(@"VAD\Process_Loopback", ref requested, ref variant, notification, out var operation),
                    "Process audio activation request");
                // Once the request is accepted, the block stays allocated if the wait times out,
                // so an activation still in progress never reads freed memory.
                startedAsynchronously = true;
                // Waits up to eight seconds for Completion to signal.
                if (!notification.Done.WaitOne(8_000)) throw new TimeoutException("VRChat audio activation timed out.");
                startedAsynchronously = false;
                Marshal.ReleaseComObject(operation);
                // Result holds the callback's outer or inner failure code, or its initial failure
                // code if the callback never stored one.
                Check(notification.Result, "Process audio activation result");
                client = (IAudioClient)(notification.Client ?? throw new InvalidOperationException("Audio interface missing."));
            }
            finally { if (!startedAsynchronously) Marshal.FreeHGlobal(parameter); GC.KeepAlive(notification); }
            // Requests 16-bit stereo integer PCM at 44,100 Hz, which is 4 bytes per frame and
            // 176,400 bytes per second; Extra stays 0.
            var wave = new Wave { Tag = 1, Channels = 2, Rate = Rate, BytesPerSecond = Rate * 4, Align = 4, Bits = 16 };
            try
            {
                Check(client.Initialize(0 /*shared*/, 0x80060000 /*loopback, event callback, auto convert*/, 0, 0, ref wave, 0), "Process audio format initialization");
                Check(client.SetEventHandle(samples.SafeWaitHandle.DangerousGetHandle()), "Process audio notification setup");
                var captureId = typeof(IAudioCaptureClient).GUID;
                Check(client.GetService(ref captureId, out var service), "Process audio capture service");
                capture = (IAudioCaptureClient)service;
            }
            // Dispose never runs for a constructor that throws, so the client and the event are released here.
            catch { Marshal.ReleaseComObject(client); samples.Dispose(); throw; }
        }
        /// <summary>
        /// running makes Stop do nothing unless Start succeeded, so calling Dispose after an
        /// explicit Stop does not stop the stream twice.
        /// </summary>
        public void Start() { Check(client.Start()); running = true; }
        public void Stop() { if (running) { running = false; Check(client.Stop()); } }
        /// <summary>
        /// Appends mono samples at count and advances it, handling up to 32 packets per call and
        /// returning early when none is pending. Once target is full, packets are still released
        /// but their frames are dropped.
        /// </summary>
        public void Read(float[] target, ref int count)
        {
            for (int packet = 0; packet < 32; packet++)
            {
                Check(capture.GetNextPacketSize(out var frames)); if (frames == 0) return;
                Check(capture.GetBuffer(out var data, out var available, out var flags, out _, out _));
                try
                {
                    // A discontinuity after capture began leaves a hole; surface the failure instead of authoring a false clean take.
                    if ((flags & 1) != 0 && count > 0) throw new InvalidOperationException("Voice capture lost audio; retry the take.");
                    int n = Math.Min((int)available, target.Length - count);
                    // Each frame holds a left and then a right 16-bit sample. Their sum divided by
                    // 65,536 is their mean scaled to about ±1, so 16,384 and 16,384 give 0.5.
                    // Packets with flag bit 2 set are stored as zeros.
                    for (int i = 0; i < n; i++) target[count++] = (flags & 2) != 0 ? 0
                        : (Marshal.ReadInt16(data, i * 4) + Marshal.ReadInt16(data, i * 4 + 2)) / 65536f;
                }
                finally { Check(capture.ReleaseBuffer(available)); }
            }
        }
        /// <summary>
        /// Stops the stream, then releases the capture service, the client and the event, and
        /// releases them even if stopping fails.
        /// </summary>
        public void Dispose()
        {
            try { Stop(); }
            finally { Marshal.ReleaseComObject(capture); Marshal.ReleaseComObject(client); samples.Dispose(); }
        }
    }
    /// <summary>
    /// A 24-byte variant that carries a byte count at offset 8 and a pointer to the activation
    /// parameters at offset 16.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)] struct Variant { [FieldOffset(0)] public ushort Type; [FieldOffset(8)] public uint Size; [FieldOffset(16)] public nint Data; }
    [StructLayout(LayoutKind.Sequential)] struct Activation { public int Type; public uint Pid; public int Mode; }
    /// <summary>
    /// Pack = 2 gives the 18-byte layout of the format header, with Extra counting no trailing
    /// bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)] struct Wave
    {
        public ushort Tag;
        public ushort Channels;
        public uint Rate;
        public uint BytesPerSecond;
        public ushort Align;
        public ushort Bits;
        public ushort Extra;
    }
    // Implements the activation contract rather than marshaling any framework source object.
    [ComVisible(true), Guid("41D949AB-9862-444A-80F6-C261334DA5EB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICompletion
    {
        [PreserveSig] int ActivateCompleted(IOperation operation);
    }
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public sealed class Completion : ICompletion, IAgile
    {
        /// <summary>
        /// Set in finally so the waiting constructor wakes even when reading the result throws.
        /// </summary>
        public readonly AutoResetEvent Done = new(false);
        /// <summary>
        /// Starts as a failure HRESULT so an activation that reports nothing is treated as failed.
        /// </summary>
        public int Result = unchecked((int)0x80004005);
        public object? Client;
        /// <summary>
        /// The outer HRESULT is checked first; only when it succeeds are the activation's own
        /// result and client stored. The method returns 0 in every case.
        /// </summary>
        public int ActivateCompleted(IOperation operation)
        {
            try
            {
                Result = operation.GetActivateResult(out var result, out var client);
                if (Result >= 0)
                {
                    Result = result;
                    Client = client;
                }
            }
            finally { Done.Set(); }
            return 0;
        }
    }
    [ComImport, Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAgile { }
    [ComImport, Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOperation {
        [PreserveSig] int GetActivateResult(out int result, [MarshalAs(UnmanagedType.IUnknown)] out object instance);
    }
    /// <summary>
    /// Methods are declared in native slot order, including ones never called here, because COM
    /// binds them by position.
    /// </summary>
    [ComImport, Guid("1CB9AD4C-DBFA-4C32-B178-C2F568A703B2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAudioClient
    {
        [PreserveSig] int Initialize(int mode, uint flags, long duration, long period, ref Wave format, nint session);
        [PreserveSig] int GetBufferSize(out uint frames);
        [PreserveSig] int GetStreamLatency(out long latency);
        [PreserveSig] int GetCurrentPadding(out uint frames);
        [PreserveSig] int IsFormatSupported(int mode, nint format, out nint closest);
        [PreserveSig] int GetMixFormat(out nint format);
        [PreserveSig] int GetDevicePeriod(out long normal, out long minimum);
        [PreserveSig] int Start();
        [PreserveSig] int Stop();
        [PreserveSig] int Reset();
        [PreserveSig] int SetEventHandle(nint handle);
        [PreserveSig] int GetService(ref Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object instance);
    }
    [ComImport, Guid("C8ADBD64-E71E-48A0-A4DE-185C395CD317"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAudioCaptureClient
    {
        [PreserveSig] int GetBuffer(out nint data, out uint frames, out uint flags, out ulong position, out ulong clock);
        [PreserveSig] int ReleaseBuffer(uint frames);
        [PreserveSig] int GetNextPacketSize(out uint frames);
    }
}
