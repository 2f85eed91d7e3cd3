/*
 * Captures one process's audio through Windows process loopback and serves it to a pull-based
 * reader as 44.1 kHz 16-bit stereo PCM. The constructor starts a dedicated thread whose Run
 * activates an IAudioClient for the target process, tries each capture format in turn and signals
 * _ready. Capture then polls the capture client and pushes bytes into a ring buffer through Write,
 * resampling 48 kHz float to 44.1 kHz S16 when that fallback was chosen. Read drains the same ring
 * under _lock on the caller's thread and pads with silence. Dispose sets the stop event that ends
 * the capture loop, then disposes the wait handles.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using MultiRoomPlayer.Server;

namespace MultiRoomPlayer
{
    // Captures the sound output of one program through Windows process loopback (no driver)
    // and serves it as 44.1 kHz 16-bit stereo PCM.
    internal sealed partial class ProcessLoopbackSource : IPcmSource, IDisposable
    {
        /// <summary>
        /// Interface IDs passed to ActivateAudioInterfaceAsync and GetService; each matches the
        /// Guid attribute of the interface declared below.
        /// </summary>
        static readonly Guid IID_IAudioClient = new("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2");
        static readonly Guid IID_IAudioCaptureClient = new("C8ADBD64-E71E-48a0-A4DE-185C395CD317");
        /// <summary>
        /// Virtual device path given to ActivateAudioInterfaceAsync; which process is captured
        /// comes from the activation parameters built in Activate.
        /// </summary>
        const string VIRTUAL_AUDIO_DEVICE_PROCESS_LOOPBACK = "VAD\\Process_Loopback";
        const uint AUDCLNT_STREAMFLAGS_LOOPBACK = 0x00020000;
        const uint AUDCLNT_STREAMFLAGS_EVENTCALLBACK = 0x00040000;
        const uint AUDCLNT_BUFFERFLAGS_SILENT = 0x2;
        /// <summary>
        /// Positive success code that GetBuffer returns when no packet is waiting; Check lets it
        /// through, so Capture compares against it explicitly.
        /// </summary>
        const int AUDCLNT_S_BUFFER_EMPTY = 0x08890001;

        // Preferred capture format: 44.1 kHz 16-bit stereo PCM, served unchanged.
        static readonly WaveFormatEx Pcm44k = new() { wFormatTag = 1, nChannels = 2, nSamplesPerSec = 44100, wBitsPerSample = 16, nBlockAlign = 4, nAvgBytesPerSec = 176400 };
        // Fallback capture format: 48 kHz 32-bit float stereo, resampled on capture.
        static readonly WaveFormatEx Float48k = new() { wFormatTag = 3, nChannels = 2, nSamplesPerSec = 48000, wBitsPerSample = 32, nBlockAlign = 8, nAvgBytesPerSec = 384000 };

        /// <summary>
        /// PreserveSig = false turns a failing HRESULT from this call into an exception; the
        /// activation result itself arrives later through the completion handler.
        /// </summary>
        [DllImport("Mmdevapi.dll", PreserveSig = false, ExactSpelling = true, CharSet = CharSet.Unicode)]
        static extern void ActivateAudioInterfaceAsync(
            [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
            [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
            nint activationParams,
            IActivateAudioInterfaceCompletionHandler completionHandler,
            out IActivateAudioInterfaceAsyncOperation activationOperation);

        /// <summary>
        /// Copied into unmanaged memory in Activate and referenced from the blob, so field order
        /// and sizes must stay as declared.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct AudioClientActivationParams
        {
            public int ActivationType;
            public uint TargetProcessId;
            public int ProcessLoopbackMode;
        }

        [ComImport, Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IActivateAudioInterfaceAsyncOperation
        {
            void GetActivateResult(out int activateResult, [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
        }

        [ComImport, Guid("41D949AB-9862-444A-80F6-C261334DA5EB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IActivateAudioInterfaceCompletionHandler
        {
            void ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation);
        }

        [ComImport, Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IAudioCaptureClient
        {
            [PreserveSig] int GetBuffer(out nint data, out uint numFramesToRead, out uint flags,
                out ulong devicePosition, out ulong qpcPosition);
            [PreserveSig] int ReleaseBuffer(uint numFramesRead);
            [PreserveSig] int GetNextPacketSize(out uint numFramesInNextPacket);
        }

        [ComImport, Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IAudioClient
        {
            [PreserveSig] int Initialize(int shareMode, uint streamFlags, long hnsBufferDuration, long hnsPeriodicity,
                ref WaveFormatEx format, nint audioSessionGuid);
            [PreserveSig] int GetBufferSize(out uint numBufferFrames);
            [PreserveSig] int GetStreamLatency(out long latency);
            [PreserveSig] int GetCurrentPadding(out uint numPaddingFrames);
            [PreserveSig] int IsFormatSupported(int shareMode, ref WaveFormatEx format, out nint closestMatch);
            [PreserveSig] int GetMixFormat(out nint deviceFormat);
            [PreserveSig] int GetDevicePeriod(out long defaultPeriod, out long minimumPeriod);
            [PreserveSig] int Start();
            [PreserveSig] int Stop();
            [PreserveSig] int Reset();
            [PreserveSig] int SetEventHandle(nint eventHandle);
            [PreserveSig] int GetService([MarshalAs(UnmanagedType.LPStruct)] Guid riid,
                [MarshalAs(UnmanagedType.IUnknown)] out object service);
        }

        /// <summary>
        /// Pack = 2 keeps the 16-bit fields unpadded; cbSize stays 0 in both format presets, so no
        /// extension bytes follow.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        struct WaveFormatEx
        {
            public ushort wFormatTag;
            public ushort nChannels;
            public uint nSamplesPerSec;
            public uint nAvgBytesPerSec;
            public ushort nBlockAlign;
            public ushort wBitsPerSample;
            public ushort cbSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct PropVariantBlob
        {
            public ushort vt;
            public ushort reserved1;
            public ushort reserved2;
            public ushort reserved3;
            public uint cbSize;
            public nint pBlobData;
        }

        /// <summary>
        /// Completion callback for the asynchronous activation: stores the HRESULT and interface,
        /// or the exception from GetActivateResult, and sets Done in every case so that Activate's
        /// wait ends.
        /// </summary>
        sealed class ActivationHandler : IActivateAudioInterfaceCompletionHandler, IAgileObject
        {
            public readonly ManualResetEventSlim Done = new(false);
            public int Result;
            public object? Interface;
            public Exception? Error;

            public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation)
            {
                try { operation.GetActivateResult(out Result, out Interface!); }
                catch (Exception fehler) { Error = fehler; }
                finally { Done.Set(); }
            }
        }

        public int ProcessId { get; }
        // The captured format is chosen at runtime: 44.1 kHz S16, or 48 kHz float as the fallback.
        public string Format { get; private set; } = "";
        /// <summary>
        /// Frames handed to the ring, counted at the output rate: raw frames on the S16 path,
        /// resampler output frames on the float path.
        /// </summary>
        public long CapturedFrames => Interlocked.Read(ref _captured);
        public int Underruns => Volatile.Read(ref _underruns);
        public bool TargetExited
        {
            // With no target process it counts as exited; if HasExited itself throws, the target
            // is treated as still running, which keeps capture errors visible in Read.
            get { try { return _target?.HasExited ?? true; } catch { return false; } }
        }

        const int OutRate = 44100;
        const int OutBlock = 4; // 2 ch · 16 bit, the format this source serves
        /// <summary>
        /// Ring size in bytes: 88200 / 176400 bytes per second = 0.5 s of output.
        /// </summary>
        const int Capacity = 88200;
        const int Trim = 17640; // 0.1 s: what survives a trim
        const int Cushion = 7056; // 40 ms at 44.1 kHz

        readonly byte[] _ring = new byte[Capacity];
        readonly Lock _lock = new();
        /// <summary>
        /// _head is the byte offset of the oldest unread byte and _count the unread length; both
        /// stay multiples of OutBlock and change only under _lock.
        /// </summary>
        int _head, _count;
        bool _refill = true; // After an underrun nothing is served until the cushion has refilled.
        readonly AutoResetEvent _audioEvent = new(false);
        readonly ManualResetEvent _stopEvent = new(false);
        readonly ManualResetEventSlim _ready = new(false);
        readonly Thread _thread;
        readonly Process? _target;
        Exception? _startError;
        /// <summary>
        /// Set by the capture thread and read by Read on another thread; volatile makes that
        /// handoff visible without the lock.
        /// </summary>
        volatile Exception? _captureError;
        long _captured;
        int _underruns;
        /// <summary>
        /// 0 or 1; Interlocked.Exchange in Dispose lets only the first call proceed.
        /// </summary>
        int _disposed;

        /// <summary>
        /// Build 19041 is the check both the constructor and Program use before offering
        /// per-program capture.
        /// </summary>
        public static bool IsSupported =>
            OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041);

        public ProcessLoopbackSource(int processId)
        {
            if (!IsSupported)
                throw new PlatformNotSupportedException("Den Ton einzelner Programme gibt es erst ab Windows 10 Version 2004.");
            // An unknown id makes GetProcessById throw ArgumentException; it is replaced by a
            // message naming the id.
            try { _target = Process.GetProcessById(processId); }
            catch (ArgumentException) { throw new ArgumentException($"Kein laufendes Programm mit der Prozessnummer {processId}."); }
            ProcessId = processId;
            _thread = new Thread(Run) { IsBackground = true, Name = "App-Ton " + processId };
            _thread.Start();
            // Blocks up to 10 s until Run has either started the stream or stored _startError; Run
            // stores the error before setting _ready, so a set _ready with a null error means
            // capture is running.
            if (!_ready.Wait(TimeSpan.FromSeconds(10)) || _startError != null)
            {
                Dispose();
                // Rethrows the capture thread's exception with its original stack trace; only a
                // plain timeout gets the TimeoutException below.
                if (_startError != null) ExceptionDispatchInfo.Throw(_startError);
                throw new TimeoutException("Windows hat den Ton des Programms nicht rechtzeitig freigegeben.");
            }
        }

        /// <summary>
        /// Always returns the full aligned length: missing bytes are zero-filled, so the caller
        /// gets silence instead of a short read. A capture error is thrown while the target runs.
        /// </summary>
        public int Read(byte[] buffer)
        {
            if (_captureError is { } fehler && !TargetExited) ExceptionDispatchInfo.Throw(fehler);
            // 4-byte aligned whatever buffer length the caller uses.
            int wanted = buffer.Length & ~(OutBlock - 1);
            int served;
            using (_lock.EnterScope())
            {
                // Refill mode ends once 7056 bytes (40 ms) are buffered, so after an underrun Read
                // keeps returning silence until that cushion is back.
                if (_refill && _count >= Cushion) _refill = false;
                if (_refill) served = 0;
                else
                {
                    served = Math.Min(wanted, _count);
                    // A read can wrap the ring end: with _head = 87000 and served = 2000, 1200
                    // bytes come from the end and the other 800 from index 0.
                    var contiguous = Math.Min(served, Capacity - _head);
                    Buffer.BlockCopy(_ring, _head, buffer, 0, contiguous);
                    Buffer.BlockCopy(_ring, 0, buffer, contiguous, served - contiguous);
                    _head = (_head + served) % Capacity;
                    _count -= served;
                    // A short read serves whatever was left, counts one underrun and switches back
                    // into refill mode.
                    if (served < wanted) { _refill = true; _underruns++; }
                }
            }
            // Zeroes everything after the served bytes, including the unaligned remainder past
            // wanted.
            Array.Clear(buffer, served, buffer.Length - served);
            return wanted;
        }

        /// <summary>
        /// Appends captured bytes to the ring under _lock; when they would not fit, old data is
        /// dropped first, so Write never blocks or rejects input.
        /// </summary>
        void Write(byte[] data, int length)
        {
            using var _ = _lock.EnterScope();
            int skip = 0;
            if (length > Capacity) { skip = length - Capacity; length = Capacity; } // A burst larger than the ring (0.5 s) keeps its newest part.
            if (_count + length > Capacity)
            {
                // On overflow the ring keeps only the newest Trim - length bytes so that about 0.1
                // s remains after appending: with length = 3528 (20 ms), keep = 14112 and the ring
                // ends at 17640 bytes; a write of 17640 bytes or more keeps none.
                int keep = Math.Max(0, Trim - length) & ~(OutBlock - 1);
                if (keep > _count) keep = _count;
                // Advancing _head past the discarded bytes drops the oldest audio, never the
                // newest.
                _head = (_head + _count - keep) % Capacity; _count = keep;
            }
            // The write position is the end of the unread data and may wrap, splitting the copy in
            // two just as in Read.
            var tail = (_head + _count) % Capacity;
            var part = Math.Min(length, Capacity - tail);
            Buffer.BlockCopy(data, skip, _ring, tail, part);
            Buffer.BlockCopy(data, skip + part, _ring, 0, length - part);
            _count += length;
        }

        /// <summary>
        /// Thread body: sets up the stream, sets _ready exactly once on either the failure or the
        /// success path, then captures until stopped or failed.
        /// </summary>
        void Run()
        {
            IAudioClient? client = null;
            IAudioCaptureClient? capture = null;
            try
            {
                // Try 44.1 kHz S16 first, then 48 kHz float; the environment variable forces float.
                var formats = Environment.GetEnvironmentVariable("MRP_APP_CAPTURE_FORMAT") == "float48"
                    ? new[] { Float48k }
                    : new[] { Pcm44k, Float48k };
                WaveFormatEx format = default;
                int hr = -1;
                foreach (var candidate in formats)
                {
                    if (client != null)
                    {
                        Marshal.ReleaseComObject(client);
                        client = null;
                    }
                    // Each attempt uses a freshly activated client; the previous one, whose
                    // Initialize failed, is released first.
                    client = Activate(ProcessId);
                    format = candidate;
                    // Event-driven loopback capture; 2,000,000 is the buffer duration in 100-ns
                    // units, i.e. 0.2 s.
                    hr = client.Initialize(0, AUDCLNT_STREAMFLAGS_LOOPBACK | AUDCLNT_STREAMFLAGS_EVENTCALLBACK, 2_000_000, 0, ref format, 0);
                    if (hr >= 0) break;
                }
                // When every candidate fails, the HRESULT of the last attempt is reported.
                if (hr < 0)
                    throw new COMException("Windows nimmt kein passendes Tonformat an", hr);
                // Capture detects the float path by this string ending in "Float", so both its
                // wording and setting it before Capture matter; for example "48000 Hz 32 Bit
                // Float".
                Format = $"{format.nSamplesPerSec} Hz {format.wBitsPerSample} Bit{(format.wFormatTag == 3 ? " Float" : "")}";
                // The event handle is registered before Start, so _audioEvent is signalled as
                // packets arrive.
                Check(client!.SetEventHandle(_audioEvent.SafeWaitHandle.DangerousGetHandle()), "SetEventHandle");
                Check(client.GetService(IID_IAudioCaptureClient, out var service), "GetService");
                capture = (IAudioCaptureClient)service;
                Check(client.Start(), "Start");
            }
            catch (Exception fehler)
            {
                // The error is stored before _ready is set, so the waiting constructor sees it.
                _startError = fehler;
                _ready.Set();
                Release(client, capture, started: false);
                return;
            }
            _ready.Set();

            // An exception here, for example when the target program ends, just stops capturing;
            // Stop and release still run. The error is kept: Read throws it while the target still
            // runs, and serves silence once the target has ended.
            try { Capture(capture); } catch (Exception fehler) { _captureError = fehler; }
            finally { Release(client, capture, started: true); }
        }

        /// <summary>
        /// Capture loop: wakes on the audio event or every 20 ms, drains all waiting packets, and
        /// returns once WaitAny reports index 1, the stop event.
        /// </summary>
        void Capture(IAudioCaptureClient capture)
        {
            // 44.1 kHz S16 is served unchanged; the resampler below only runs for the 48 kHz float fallback.
            bool isFloat = Format.EndsWith("Float");
            int inBlock = isFloat ? 8 : OutBlock;
            // Initial scratch sizes hold one second in the capture and output formats; both grow
            // if a packet or its output needs more.
            var raw = new byte[384000];
            var outBytes = new byte[176400];
            float[] inBuf = Array.Empty<float>(), outBuf = Array.Empty<float>();
            NAudio.Dsp.WdlResampler? resampler = null;
            if (isFloat)
            {
                resampler = new NAudio.Dsp.WdlResampler();
                resampler.SetMode(true, 2, false, 64, 32);
                resampler.SetFilterParms(0.693f, 0.707f);
                resampler.SetFeedMode(true);
                // Converts 48000 Hz to 44100 Hz; the channel count of 2 matches the stereo capture
                // format.
                resampler.SetRates(48000.0, OutRate);
            }
            var wake = new WaitHandle[] { _audioEvent, _stopEvent };
            while (WaitHandle.WaitAny(wake, 20) != 1)
            {
                Check(capture.GetNextPacketSize(out var packet), "GetNextPacketSize");
                while (packet != 0)
                {
                    var got = capture.GetBuffer(out var data, out var frames, out var flags, out _, out _);
                    Check(got, "GetBuffer");
                    // An empty-buffer success code or zero frames ends this drain pass without
                    // calling ReleaseBuffer.
                    if (got == AUDCLNT_S_BUFFER_EMPTY || frames == 0) break;
                    int bytes = (int)frames * inBlock;
                    if (raw.Length < bytes) raw = new byte[bytes];
                    // Packets flagged silent are written as zeros, regardless of what the buffer
                    // holds.
                    if ((flags & AUDCLNT_BUFFERFLAGS_SILENT) != 0) Array.Clear(raw, 0, bytes);
                    else Marshal.Copy(data, raw, 0, bytes);
                    // The WASAPI buffer is released as soon as it is copied, before resampling and
                    // the ring write.
                    Check(capture.ReleaseBuffer(frames), "ReleaseBuffer");
                    if (!isFloat)
                    {
                        Write(raw, bytes);
                        Interlocked.Add(ref _captured, frames);
                    }
                    else
                    {
                        // WASAPI float, 48 kHz, stereo → WdlResampler → S16 44.1 kHz
                        var inputValues = (int)frames * 2;
                        if (inBuf.Length < inputValues) inBuf = new float[inputValues];
                        // Reinterprets the raw bytes as interleaved floats: frames × 8 bytes fill
                        // frames × 2 floats.
                        Buffer.BlockCopy(raw, 0, inBuf, 0, bytes);
                        // ResamplePrepare reports how many frames it accepts; only that many are
                        // copied into its input buffer at the given offset.
                        var given = resampler!.ResamplePrepare((int)frames, 2, out var input, out var offset);
                        Array.Copy(inBuf, 0, input, offset, given * 2);
                        // Upper bound on output frames: 480 input frames give 480 × 44100 / 48000
                        // = 441, plus 64 frames of slack.
                        var maxOut = (int)(frames * (long)OutRate / 48000) + 64;
                        if (outBuf.Length < maxOut * 2) outBuf = new float[maxOut * 2];
                        var produced = resampler.ResampleOut(outBuf, 0, given, maxOut, 2);
                        var outByteCount = produced * OutBlock;
                        if (outBytes.Length < outByteCount) outBytes = new byte[outByteCount];
                        for (int i = 0; i < produced * 2; i++)
                        {
                            float sample = outBuf[i];
                            // Clamps to ±1 and scales by 32767; the two bytes are then stored
                            // little-endian, low byte first.
                            short amplitude = sample >= 1f ? short.MaxValue : sample <= -1f ? short.MinValue : (short)(sample * short.MaxValue);
                            outBytes[2 * i] = (byte)amplitude; outBytes[2 * i + 1] = (byte)(amplitude >> 8);
                        }
                        Write(outBytes, outByteCount);
                        Interlocked.Add(ref _captured, produced);
                    }
                    // Re-queries the packet size so the inner loop empties everything queued
                    // before waiting again.
                    Check(capture.GetNextPacketSize(out packet), "GetNextPacketSize");
                }
            }
        }

        /// <summary>
        /// Each step has its own try, so a failure in one still releases the others; Stop is only
        /// called once Start has succeeded.
        /// </summary>
        static void Release(IAudioClient? client, IAudioCaptureClient? capture, bool started)
        {
            try { if (started) client?.Stop(); } catch { }
            try { if (capture != null) Marshal.ReleaseComObject(capture); } catch { }
            try { if (client != null) Marshal.ReleaseComObject(client); } catch { }
        }

        /// <summary>
        /// Only negative HRESULTs count as failures; positive success codes pass through to the
        /// caller.
        /// </summary>
        static void Check(int hr, string what)
        {
            if (hr < 0) throw new COMException($"{what} fehlgeschlagen (0x{hr:X8})", hr);
        }

        /// <summary>
        /// Activates an IAudioClient for loopback of pid: the activation struct is copied to
        /// unmanaged memory, wrapped in a blob PROPVARIANT, and the asynchronous activation is
        /// awaited for up to 5 s through ActivationHandler.
        /// </summary>
        static IAudioClient Activate(int pid)
        {
            var parameters = new AudioClientActivationParams
            {
                ActivationType = 1, TargetProcessId = (uint)pid, ProcessLoopbackMode = 0,
            };
            int size = Marshal.SizeOf<AudioClientActivationParams>();
            var paramsPointer = Marshal.AllocHGlobal(size);
            var activationParams = Marshal.AllocHGlobal(Marshal.SizeOf<PropVariantBlob>());
            bool releaseMemory = true;
            IActivateAudioInterfaceAsyncOperation? operation = null;
            try
            {
                Marshal.StructureToPtr(parameters, paramsPointer, false);
                // The blob's cbSize and pointer describe paramsPointer, so both allocations must
                // stay alive until activation completes.
                Marshal.StructureToPtr(new PropVariantBlob { vt = 65, cbSize = (uint)size, pBlobData = paramsPointer }, activationParams, false);
                var handler = new ActivationHandler();
                ActivateAudioInterfaceAsync(VIRTUAL_AUDIO_DEVICE_PROCESS_LOOPBACK, IID_IAudioClient, activationParams, handler, out operation);
                if (!handler.Done.Wait(TimeSpan.FromSeconds(5)))
                {
                    // Windows still owns the memory until the outstanding call returns.
                    releaseMemory = false;
                    throw new TimeoutException("Windows hat den Ton des Programms nicht rechtzeitig freigegeben.");
                }
                // An exception from GetActivateResult is rethrown with its stack; otherwise a
                // failing activation HRESULT becomes a COMException.
                if (handler.Error != null) ExceptionDispatchInfo.Throw(handler.Error);
                if (handler.Result < 0) throw new COMException($"Ton des Programms nicht verfügbar (0x{handler.Result:X8})", handler.Result);
                return (IAudioClient)handler.Interface!;
            }
            finally
            {
                // The operation object is released on every path, the timeout included.
                if (operation != null) Marshal.ReleaseComObject(operation);
                if (releaseMemory) { Marshal.FreeHGlobal(paramsPointer); Marshal.FreeHGlobal(activationParams); }
            }
        }

        public void Dispose()
        {
            // Only the first call proceeds; any later call returns at once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            // Setting _stopEvent makes Capture's WaitAny return index 1, so the loop ends and Run
            // stops and releases the COM objects.
            try { _stopEvent.Set(); } catch { }
            // While the capture thread is still running, its wait handles stay alive.
            if (_thread != null && _thread.IsAlive && !_thread.Join(TimeSpan.FromSeconds(3))) return;
            _audioEvent.Dispose(); _stopEvent.Dispose(); _ready.Dispose();
            _target?.Dispose();
        }
    }
}
