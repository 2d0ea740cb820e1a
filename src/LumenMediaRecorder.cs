/*
 * Records the rendered camera view to an MP4 using Android's NDK MediaCodec and MediaMuxer, mixes
 * game and microphone audio into the recording, and saves photos as PNG. On the main thread, a
 * frame is blitted into one of three NV12 render textures and read back asynchronously. Finished
 * readbacks are copied into pooled byte arrays and queued to a worker thread, which feeds the
 * video encoder and drains its output. Game audio arrives through a tap callback into a stereo
 * ring, microphone audio is polled into a mono ring, and the worker mixes both into 16-bit stereo
 * PCM. Encoded packets are written once the muxer has started and are held in memory until then.
 * Stopping sets a pending flag; finalization waits for GPU readbacks, releases Unity objects, then
 * signals the worker to finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections.Concurrent;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.Rendering;
using MelonLoader;

namespace QuestLumen;

public static partial class LumenMediaRecorder
{
    /// <summary>
    /// Cached property IDs for the YUV conversion material's size and layout parameters, so no
    /// string lookup is needed when they are set.
    /// </summary>
    private static readonly int IdYuvSize = Shader.PropertyToID("_QL_YUVSize");
    private static readonly int IdYuvLayout = Shader.PropertyToID("_QL_YUVLayout");

    /// <summary>
    /// These values follow the MediaCodec NDK definitions: 21 is the NV12 input color format, flag
    /// 2 marks codec config data, flag 4 marks end of stream, and dequeue results of -1 and -2 mean
    /// no buffer is ready and a new output format, respectively.
    /// </summary>
    private const int COLOR_FormatYUV420SemiPlanar = 21;
    private const uint FLAG_CODEC_CONFIG = 2;
    private const uint FLAG_END_OF_STREAM = 4;
    private const long INFO_TRY_AGAIN_LATER = -1;
    private const long INFO_OUTPUT_FORMAT_CHANGED = -2;

    /// <summary>
    /// Native handles for the video codec, audio codec and muxer; zero means not created.
    /// </summary>
    private static nint _vCodec, _aCodec, _muxer;
    private static FileStream? _outFile;
    private static string? _tempMuxPath;
    private static string? _activeVideoPath;
    /// <summary>
    /// Muxer track indices stay -1 until a track is added, and WriteMuxSample skips writes to a
    /// negative track.
    /// </summary>
    private static long _vTrack = -1, _aTrack = -1;
    private static int _width, _height, _fps;
    private static bool _muxStarted;
    /// <summary>
    /// Starts at -1 so the first frame's timestamp of 0 passes the monotonic check in
    /// SubmitVideoFrame.
    /// </summary>
    private static long _lastVideoPtsUs = -1;
    private static bool _aEosQueued;
    private static int _sampleRate = 48000;
    private static float _recordStartTime;
    private static int _encodedFrames;

    public static string? VideoSaveDirectory { get; private set; }
    public static string? PhotoSaveDirectory { get; private set; }
    public static string? UserDataRecordingsDirectory { get; private set; }

    // High-performance ring triple buffering
    private const int Nv12RingCount = 3;
    /// <summary>
    /// Next NV12 texture slot, advanced modulo Nv12RingCount after each blit.
    /// </summary>
    private static int _nv12RingCursor;
    private static readonly RenderTexture?[] _nv12RingRT = new RenderTexture?[Nv12RingCount];
    /// <summary>
    /// Conversion material; while it is null, SubmitVideoFrame returns without doing anything.
    /// </summary>
    private static Material? _nv12Mat;

    // Fully threaded MediaCodec I/O pipeline
    private static readonly Queue<(AsyncGPUReadbackRequest req, long ptsUs)> _pendingReadbacks = new();
    /// <summary>
    /// Recycled frame arrays. When the pool is empty, the frame is dropped instead of a new array
    /// being allocated.
    /// </summary>
    private static readonly ConcurrentStack<byte[]> _freeFramePool = new();
    /// <summary>
    /// Frames copied from readbacks that wait for the encoder thread; each array goes back to
    /// _freeFramePool once it has been fed.
    /// </summary>
    private static readonly ConcurrentQueue<(byte[] nv12, int size, long ptsUs)> _workerVideoQueue = new();
    private static readonly AutoResetEvent _workerWakeEvent = new(false);
    private static Thread? _encodeThread;
    /// <summary>
    /// Volatile because the main thread sets these flags and the worker thread reads them.
    /// </summary>
    private static volatile bool _workerFinishRequested;
    private static volatile bool _workerRunning;
    private const int FramePoolCount = 5;

    // Deferred muxer
    private static readonly List<(bool isVideo, byte[] data, BufferInfo info)> _preMuxPackets = new();

    public static bool IsRecording { get; private set; }
    /// <summary>
    /// Stays true until the stop is processed and the worker thread has exited, so callers can tell
    /// that the file is still being finished.
    /// </summary>
    public static bool IsBusyFinalizing => _stoppingPending || _workerRunning;
    /// <summary>
    /// Clamped at zero in case the clock reads earlier than the recorded start time.
    /// </summary>
    public static float RecordingSeconds => IsRecording ? Mathf.Max(0, Time.realtimeSinceStartup - _recordStartTime) : 0f;

    private static bool _tapTypeRegistered;
    private static LumenAudioTap? _activeTap;

    // Audio Mixing Infrastructure
    private static float[]? _gameRing;
    private static long _gameWriteIdx;
    private static long _gameReadIdx;

    /// <summary>
    /// Mono ring that stores only the first channel of each microphone frame, using the same
    /// counter scheme as the game ring.
    /// </summary>
    private static float[]? _micRing;
    private static long _micWriteIdx;
    private static long _micReadIdx;
    /// <summary>
    /// Grows to the largest tap callback size seen and is reused afterwards, so the tap does not
    /// allocate per call.
    /// </summary>
    private static float[] _tapCopyScratch = new float[8192];
    /// <summary>
    /// 48000 shorts hold 24000 stereo frames, which is half a second at 48 kHz; _pcmMixCount counts
    /// the filled entries.
    /// </summary>
    private static short[] _pcmMixBuf = new short[48000];
    private static int _pcmMixCount;
    private static long _encodedAudioFrames;

    // Resilient microphone capture
    private static AudioClip? _micClip;
    private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>? _micReadBuf;
    private static int _micChannels = 1;
    private static bool _weStartedMic;
    private static bool _micActive;
    private static int _micLastPos;
    private static int _micTotalSamples;
    /// <summary>
    /// Earliest time the next unforced microphone poll may run; polls are throttled to one every 50
    /// ms.
    /// </summary>
    private static float _nextMicPollAt;

    // Cross-thread main thread queues
    private static readonly ConcurrentQueue<(string title, string message)> _mainThreadToasts = new();
    private static readonly ConcurrentQueue<(string path, string mimeType)> _mainThreadMediaScans = new();

    /// <summary>
    /// Only one photo readback is in flight at a time; its source size is kept alongside the
    /// request.
    /// </summary>
    private static AsyncGPUReadbackRequest _photoReadReq;
    private static bool _photoReadPending;
    private static int _photoReadW, _photoReadH;

    private static bool _pathsInitializedOnce;
    private static bool _stoppingPending;
    /// <summary>
    /// Timestamp that marks where the stop falls on the recording timeline, set from the clock when
    /// stopping is requested.
    /// </summary>
    private static long _stopRequestedPtsUs;
    private static bool _hasGameAudioTap;

    /// <summary>
    /// Upper bound on the microphone frames copied into the ring per loop step.
    /// </summary>
    private const int MicChunkFrames = 4096;

    /// <summary>
    /// Leaves every directory null when the device check fails. Otherwise each list ends with the
    /// user-data recordings folder, which is the fallback when no earlier candidate accepts a probe
    /// write.
    /// </summary>
    public static void InitializePaths()
    {
        if (!LumenPreferences.IsQuestDevice) return;

        VideoSaveDirectory = PickWritableDirectory(new[]
        {
            "/storage/emulated/0/Oculus/VideoShots",
            "/sdcard/Oculus/VideoShots",
            "/storage/emulated/0/Movies/BONELAB",
            System.IO.Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "QuestLumen", "Recordings")
        },
            ".mp4");

        PhotoSaveDirectory = PickWritableDirectory(new[]
        {
            "/storage/emulated/0/Oculus/Screenshots",
            "/sdcard/Oculus/Screenshots",
            "/storage/emulated/0/Pictures/BONELAB",
            System.IO.Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "QuestLumen", "Recordings")
        },
            ".png");

        // Errors while setting up the mirror folder and notes are swallowed, so the directories
        // already chosen still stand.
        try
        {
            string qlRoot = System.IO.Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "QuestLumen");
            UserDataRecordingsDirectory = System.IO.Path.Combine(qlRoot, "Recordings");
            System.IO.Directory.CreateDirectory(UserDataRecordingsDirectory);

            // An empty .nomedia file makes Android's media scanner skip this folder, so mirror
            // copies do not show up twice in the gallery.
            string nomediaMirror = System.IO.Path.Combine(UserDataRecordingsDirectory, ".nomedia");
            if (!System.IO.File.Exists(nomediaMirror)) System.IO.File.WriteAllBytes(nomediaMirror, System.Array.Empty<byte>());

            string readmePath = System.IO.Path.Combine(qlRoot, "WHERE_VIDEOS_ARE_SAVED.txt");
            if (!System.IO.File.Exists(readmePath))
            {
                System.IO.File.WriteAllText(readmePath,
                    "Quest Lumen LCK Camera — Saved Media Locations:\n" +
                    "1. Quest Gallery / Camera App:\n" +
                    "   - Videos: /storage/emulated/0/Oculus/VideoShots/\n" +
                    "   - Photos: /storage/emulated/0/Oculus/Screenshots/\n" +
                    "2. Convenient File Explorer Mirror Copy:\n" +
                    "   - " + UserDataRecordingsDirectory + "\n");
            }
        }
        catch { }

        // The rescan and the log run only on the first call; later calls still re-pick the
        // directories.
        if (!_pathsInitializedOnce)
        {
            _pathsInitializedOnce = true;
            RescanRecentUnindexedBonelabCaptures();
            MelonLogger.Msg($"[QuestLumen] LCK Capture Paths ready -> Videos: '{VideoSaveDirectory}', Photos: '{PhotoSaveDirectory}', Mirror: '{UserDataRecordingsDirectory}'");
        }
    }

    /// <summary>
    /// Queues media-scan requests for capture files that match the filename pattern and were
    /// modified within the last three days, for videos and photos. Any exception ends the scan
    /// silently.
    /// </summary>
    private static void RescanRecentUnindexedBonelabCaptures()
    {
        try
        {
            if (!string.IsNullOrEmpty(VideoSaveDirectory) && System.IO.Directory.Exists(VideoSaveDirectory))
            {
                foreach (var f in System.IO.Directory.GetFiles(VideoSaveDirectory, "com.StressLevelZero.BONELAB-*.mp4"))
                {
                    if ((System.DateTime.Now - System.IO.File.GetLastWriteTime(f)).TotalDays <= 3.0)
                        _mainThreadMediaScans.Enqueue((f, "video/mp4"));
                }
            }
            if (!string.IsNullOrEmpty(PhotoSaveDirectory) && System.IO.Directory.Exists(PhotoSaveDirectory))
            {
                foreach (var f in System.IO.Directory.GetFiles(PhotoSaveDirectory, "com.StressLevelZero.BONELAB-*.png"))
                {
                    if ((System.DateTime.Now - System.IO.File.GetLastWriteTime(f)).TotalDays <= 3.0)
                        _mainThreadMediaScans.Enqueue((f, "image/png"));
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Tests each candidate by creating it, then writing and deleting an empty probe file with the
    /// target extension; the first success wins. If every candidate fails, the last one is returned
    /// unverified, and candidates must not be empty because of the ^1 index.
    /// </summary>
    private static string PickWritableDirectory(string[] candidates, string probeExt)
    {
        foreach (var dir in candidates)
        {
            try
            {
                System.IO.Directory.CreateDirectory(dir);
                var probe = System.IO.Path.Combine(dir, ".ql_probe" + probeExt);
                System.IO.File.WriteAllBytes(probe, System.Array.Empty<byte>());
                System.IO.File.Delete(probe);
                return dir;
            }
            catch { }
        }
        return candidates[^1];
    }

    /// <summary>
    /// Ignored when the texture is null or an earlier photo readback is still pending. The save
    /// paths are initialized lazily, and mip level 0 is read.
    /// </summary>
    public static void RequestPhotoCapture(RenderTexture srgbGradedRT)
    {
        if (srgbGradedRT == null || _photoReadPending) return;
        if (string.IsNullOrEmpty(PhotoSaveDirectory)) InitializePaths();
        _photoReadW = srgbGradedRT.width;
        _photoReadH = srgbGradedRT.height;
        _photoReadReq = AsyncGPUReadback.Request(srgbGradedRT, 0);
        _photoReadPending = true;
    }

    /// <summary>
    /// Builds a stereo AAC encoder and returns zero on any failure, deleting the codec if configure
    /// or start fails. The format object is freed in the finally block on every path.
    /// </summary>
    private static nint CreateHardwareAacEncoder(int sampleRate, int bitrate)
    {
        nint fmt = MediaNdk.AMediaFormat_new();
        try
        {
            MediaNdk.AMediaFormat_setString(fmt, "mime", "audio/mp4a-latm");
            MediaNdk.AMediaFormat_setInt32(fmt, "sample-rate", sampleRate);
            MediaNdk.AMediaFormat_setInt32(fmt, "channel-count", 2);
            MediaNdk.AMediaFormat_setInt32(fmt, "bitrate", bitrate);
            // Profile 2 is the AAC-LC object type.
            MediaNdk.AMediaFormat_setInt32(fmt, "aac-profile", 2);
            MediaNdk.AMediaFormat_setInt32(fmt, "max-input-size", 16384);

            nint codec = MediaNdk.AMediaCodec_createEncoderByType("audio/mp4a-latm");
            if (codec == IntPtr.Zero) return IntPtr.Zero;

            // Configure flag 1 requests encoder mode; because of short-circuiting, start runs only
            // after configure returns 0.
            if (MediaNdk.AMediaCodec_configure(codec, fmt, IntPtr.Zero, IntPtr.Zero, 1) != 0 || MediaNdk.AMediaCodec_start(codec) != 0)
            {
                MediaNdk.AMediaCodec_delete(codec);
                return IntPtr.Zero;
            }
            return codec;
        }
        finally { MediaNdk.AMediaFormat_delete(fmt); }
    }

    /// <summary>
    /// Main-thread step that converts a graded frame to NV12 on the GPU, starts its readback and
    /// assigns it a timestamp snapped to the frame grid.
    /// </summary>
    public static void SubmitVideoFrame(RenderTexture srgbGradedRT)
    {
        if (!IsRecording || srgbGradedRT == null || _nv12Mat == null) return;
        // Backpressure: with two readbacks queued or no free buffers, the frame is skipped.
        // Holding at most two queued readbacks lets the three-texture ring blit into a slot no
        // queued request refers to.
        if (_pendingReadbacks.Count >= 2 || _freeFramePool.IsEmpty) return;

        RenderTexture? nv12 = _nv12RingRT[_nv12RingCursor];
        // A null slot means ReleaseUnityObjectsOnly has already run.
        if (nv12 == null) return;
        _nv12RingCursor = (_nv12RingCursor + 1) % Nv12RingCount;

        Graphics.Blit(srgbGradedRT, nv12, _nv12Mat);
        AsyncGPUReadbackRequest req = AsyncGPUReadback.Request(nv12, 0);

        // At 30 fps the interval is 33333 µs; 1.01 s elapsed gives 1010000/33333 ≈ 30.3, which
        // rounds to 30, so ptsUs = 999990.
        long frameIntervalUs = 1000000L / Math.Max(1, _fps);
        long ptsUs = (long)Math.Round((Time.realtimeSinceStartup - _recordStartTime) * 1000000.0 / frameIntervalUs) * frameIntervalUs;
        // Keeps timestamps strictly increasing: if two frames round to the same slot, the second
        // moves one interval later, for example 999990 becomes 1033323.
        if (ptsUs <= _lastVideoPtsUs) ptsUs = _lastVideoPtsUs + frameIntervalUs;
        _lastVideoPtsUs = ptsUs;

        _pendingReadbacks.Enqueue((req, ptsUs));
    }

    /// <summary>
    /// Copies a finished readback into a pooled array and wakes the worker. Readbacks that errored
    /// or are empty are dropped, as are frames when the pool is empty.
    /// </summary>
    private static void EnqueueReadbackToWorker(AsyncGPUReadbackRequest req, long ptsUs)
    {
        if (req.hasError) return;
        nint srcPtr = req.GetDataRaw(0);
        int size = req.layerDataSize;
        if (srcPtr == IntPtr.Zero || size <= 0) return;

        if (!_freeFramePool.TryPop(out byte[]? buffer)) return;

        // The copy is clamped to the pooled array's length, so a larger readback loses its tail
        // instead of overrunning the array.
        int safeCopy = Math.Min(buffer.Length, size);
        Marshal.Copy(srcPtr, buffer, 0, safeCopy);

        _workerVideoQueue.Enqueue((buffer, safeCopy, ptsUs));
        _workerWakeEvent.Set();
    }

    public static string? StopVideoRecording(bool immediate = false)
    {
        // Returns null only when there is neither an active recording nor a pending stop.
        if (!IsRecording && !_stoppingPending) return null;

        if (IsRecording)
        {
            IsRecording = false;
            // Takes the later of the last video timestamp plus 16666 µs (about one 60 fps frame)
            // and the current elapsed time, so the stop point never precedes the last frame.
            _stopRequestedPtsUs = Math.Max(_lastVideoPtsUs + 16666, (long)((Time.realtimeSinceStartup - _recordStartTime) * 1000000.0));
            // Forces a final microphone poll past the 50 ms throttle so the last captured samples
            // reach the ring before capture stops.
            PollMicrophoneChunkMainThread(force: true);
            StopAudioCapture();
            _stoppingPending = true;
        }

        // Both branches return the same path; without immediate the file may still be being
        // finalized, which IsBusyFinalizing reports.
        if (immediate)
        {
            CompletePendingStopSynchronously();
            return _activeVideoPath;
        }
        return _activeVideoPath;
    }

    /// <summary>
    /// Must run on the main thread because it waits on GPU readbacks and destroys Unity objects; it
    /// then asks the worker to finish and waits a bounded time for it.
    /// </summary>
    private static void CompletePendingStopSynchronously()
    {
        if (_stoppingPending)
        {
            // Cleared first so a repeated call skips straight to waiting on the thread.
            _stoppingPending = false;
            
            try 
            { 
                // After the wait, only readbacks reporting done are handed to the worker; any
                // others are discarded.
                AsyncGPUReadback.WaitAllRequests(); 
                while (_pendingReadbacks.Count > 0)
                {
                    var item = _pendingReadbacks.Dequeue();
                    if (item.req.done) EnqueueReadbackToWorker(item.req, item.ptsUs);
                }
            } 
            catch { }
            
            // Textures and material are released before the worker is signalled, since the worker
            // only needs the copied byte arrays.
            ReleaseUnityObjectsOnly();
            _workerFinishRequested = true;
            _workerWakeEvent.Set();
        }

        if (_encodeThread != null && _encodeThread.IsAlive)
        {
            try 
            { 
                // If the worker is still running after 2.5 s the method returns anyway, and
                // IsBusyFinalizing keeps reporting true.
                _encodeThread.Join(2500); // Safe up to 2.5s wait
            } 
            catch { }
        }
    }

    /// <summary>
    /// Worker-side loop that feeds each queued frame and drains output after each one, which frees
    /// codec buffers for the next input.
    /// </summary>
    private static void DrainWorkerVideoQueue()
    {
        while (_workerVideoQueue.TryDequeue(out var item))
        {
            try
            {
                FeedVideoInputBytes(item.nv12, item.size, item.ptsUs, 0);
                DrainCodecOutput(_vCodec, isVideo: true, flushAll: false);
            }
            finally
            {
                // The array goes back to the pool even if feeding throws, so the five-buffer pool
                // is not drained by errors.
                _freeFramePool.Push(item.nv12);
            }
        }
        // One more drain picks up output produced after the last input, or when no frames were
        // queued.
        DrainCodecOutput(_vCodec, isVideo: true, flushAll: false);
    }

    /// <summary>
    /// Queues one input buffer holding up to byteSize bytes with the given flags, or with no data
    /// when srcBytes is null or byteSize is zero.
    /// </summary>
    private static void FeedVideoInputBytes(byte[]? srcBytes, int byteSize, long ptsUs, uint flags)
    {
        // End-of-stream waits up to 50 ms for a free input buffer so the flag gets in; normal
        // frames wait only 8 ms.
        long idx = MediaNdk.AMediaCodec_dequeueInputBuffer(_vCodec, flags == FLAG_END_OF_STREAM ? 50000 : 8000);
        // With no input buffer available the frame is skipped; the caller still returns the array
        // to the pool.
        if (idx < 0) return;

        int copied = 0;
        if (byteSize > 0 && srcBytes != null)
        {
            nint dst = MediaNdk.AMediaCodec_getInputBuffer(_vCodec, (nuint)idx, out nuint outSize);
            long capacity = (long)outSize;
            // The dequeued index is handed back empty so the codec does not lose that input slot.
            if (dst == IntPtr.Zero || capacity <= 0)
            {
                MediaNdk.AMediaCodec_queueInputBuffer(_vCodec, (nuint)idx, 0, 0, (ulong)Math.Max(0, ptsUs), 0);
                return;
            }
            // Input larger than the codec buffer is clipped to its capacity.
            copied = (int)Math.Min(byteSize, capacity);
            Marshal.Copy(srcBytes, 0, dst, copied);
            _encodedFrames++;
        }

        // Negative timestamps are clamped to 0 before the unsigned conversion.
        MediaNdk.AMediaCodec_queueInputBuffer(_vCodec, (nuint)idx, 0, (nuint)copied, (ulong)Math.Max(0, ptsUs), flags);
    }

    /// <summary>
    /// Writes encoded output straight to the muxer once it has started. Before that, the packet is
    /// copied into managed memory, because the native buffer belongs to the codec. At most 512
    /// packets are held, and later ones are not kept.
    /// </summary>
    private static void WriteMuxSample(bool isVideo, nint buf, BufferInfo info)
    {
        if (_muxStarted)
        {
            long track = isVideo ? _vTrack : _aTrack;
            if (track >= 0) MediaNdk.AMediaMuxer_writeSampleData(_muxer, (nuint)track, buf, ref info);
        }
        else if (_preMuxPackets.Count < 512)
        {
            byte[] dataCopy = new byte[info.size];
            Marshal.Copy(IntPtr.Add(buf, info.offset), dataCopy, 0, info.size);
            // The copy starts at the payload, so the stored info must point at offset 0.
            info.offset = 0;
            _preMuxPackets.Add((isVideo, dataCopy, info));
        }
    }

    /// <summary>
    /// Appends tapped game audio to the stereo ring; it is only active while _gameRing exists.
    /// </summary>
    private static void OnGameAudioFilterSamples(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float> data, int channels)
    {
        if (data == null || channels <= 0 || _gameRing == null) return;
        int srcLen = data.Length;
        if (srcLen <= 0) return;

        float[] tmp = _tapCopyScratch;
        if (tmp.Length < srcLen) tmp = _tapCopyScratch = new float[srcLen];

        Marshal.Copy(IntPtr.Add(data.Pointer, IntPtr.Size * 4), tmp, 0, srcLen); // 0x20 Il2Cpp struct bounds offset

        // Mono input is duplicated to both sides, and channels beyond the second are ignored. For
        // example, 1024 floats with 2 channels give 512 frames, which fill 1024 ring slots.
        int frames = srcLen / channels;
        int ringLen = _gameRing.Length;
        long wIdx = Volatile.Read(ref _gameWriteIdx);

        for (int i = 0; i < frames; i++)
        {
            float l = tmp[i * channels];
            float r = channels > 1 ? tmp[i * channels + 1] : l;

            // The writer does not check the read counter and may lap the reader;
            // MixAudioRingsOnWorker then skips ahead to the newest ring's worth of data.
            _gameRing[wIdx % ringLen] = l;
            _gameRing[(wIdx + 1) % ringLen] = r;
            wIdx += 2;
        }
        // Publishing the counter after the stores lets the reader's Volatile.Read see complete
        // samples.
        Volatile.Write(ref _gameWriteIdx, wIdx);
    }

    /// <summary>
    /// Copies new microphone samples into the mono ring, at most once per 50 ms unless forced.
    /// </summary>
    private static void PollMicrophoneChunkMainThread(bool force = false)
    {
        if (!_micActive || _micClip == null || _micClip.Pointer == IntPtr.Zero || _micRing == null || _micReadBuf == null) return;
        float now = Time.realtimeSinceStartup;
        if (!force && now < _nextMicPollAt) return;
        _nextMicPollAt = now + 0.05f;

        try
        {
            int pos = Microphone.GetPosition(null);
            if (pos < 0 || pos == _micLastPos) return;

            // Handles the clip's wraparound: with 48000 total samples, last position 47000 and
            // current position 1000, avail = 48000 - 47000 + 1000 = 2000.
            int avail = pos > _micLastPos ? (pos - _micLastPos) : (_micTotalSamples - _micLastPos + pos);
            // An impossible count only resynchronizes the position, and those samples are skipped.
            if (avail <= 0 || avail > _micTotalSamples) { _micLastPos = pos; return; }

            int ringLen = _micRing.Length;
            while (avail > 0)
            {
                int readNow = Math.Min(avail, MicChunkFrames);
                _micClip.GetData(_micReadBuf, _micLastPos);

                long wIdx = Volatile.Read(ref _micWriteIdx);
                for (int i = 0; i < readNow; i++)
                {
                    _micRing[(wIdx + i) % ringLen] = _micReadBuf[i * _micChannels];
                }
                Volatile.Write(ref _micWriteIdx, wIdx + readNow);

                // Advances the read position modulo the clip length, so it wraps the same way the
                // recording position does.
                _micLastPos = (_micLastPos + readNow) % _micTotalSamples;
                avail -= readNow;
            }
        }
        catch { _micActive = false; }
    }

    /// <summary>
    /// Appends mixed 16-bit stereo to _pcmMixBuf until it is full. When a game tap exists, the game
    /// ring sets the output length and each stereo pair takes at most one microphone sample.
    /// Otherwise the microphone alone is duplicated to both channels.
    /// </summary>
    private static void MixAudioRingsOnWorker()
    {
        float[]? g = _gameRing;
        float[]? mic = _micRing;
        if (g == null && mic == null) return;

        long micAvail = 0;
        int micRingLen = mic != null ? mic.Length : 0;
        if (mic != null && micRingLen > 0)
        {
            long mw = Volatile.Read(ref _micWriteIdx);
            micAvail = mw - _micReadIdx;
            // On overrun the read counter jumps forward, so only the newest ring length of samples
            // is kept.
            if (micAvail > micRingLen) { _micReadIdx = mw - micRingLen; micAvail = micRingLen; }
        }

        if (_hasGameAudioTap && g != null)
        {
            int gRingLen = g.Length;
            long gWIdx = Volatile.Read(ref _gameWriteIdx);
            long gAvail = gWIdx - _gameReadIdx;
            if (gAvail > gRingLen) { _gameReadIdx = gWIdx - gRingLen; gAvail = gRingLen; }
            // Rounding down to an even count keeps left/right pairs aligned; for example, 7
            // available samples become 6.
            gAvail &= ~1;
            if (gAvail <= 0) return;

            // Limited by the free space left in the mix buffer.
            int takeCount = (int)Math.Min(gAvail, _pcmMixBuf.Length - _pcmMixCount);
            takeCount &= ~1;
            if (takeCount <= 0) return;

            for (int k = 0, pairs = takeCount / 2; k < pairs; k++)
            {
                // Gains of 0.85 for game and 1.15 for microphone: game 0.9 gives 0.765, plus
                // microphone 0.5 gives 0.575, for a total of 1.34, which scales to 43907 and is
                // clamped to 32767.
                float l = g[(_gameReadIdx + k * 2) % gRingLen] * 0.85f;
                float r = g[(_gameReadIdx + k * 2 + 1) % gRingLen] * 0.85f;
                
                if (micAvail > 0)
                {
                    float mMono = mic![_micReadIdx % micRingLen] * 1.15f;
                    _micReadIdx++; micAvail--;
                    l += mMono; r += mMono;
                }

                _pcmMixBuf[_pcmMixCount++] = (short)Math.Clamp((int)(l * 32767), -32768, 32767);
                _pcmMixBuf[_pcmMixCount++] = (short)Math.Clamp((int)(r * 32767), -32768, 32767);
            }
            _gameReadIdx += takeCount;
        }
        else if (micAvail > 0 && mic != null)
        {
            // Each microphone sample fills two slots, so the free space is counted in stereo
            // frames.
            int takeFrames = (_pcmMixBuf.Length - _pcmMixCount) / 2;
            int readFrames = (int)Math.Min(micAvail, takeFrames);
            for (int f = 0; f < readFrames; f++)
            {
                float mMono = mic[_micReadIdx % micRingLen] * 1.15f;
                _micReadIdx++;
                short s = (short)Math.Clamp((int)(mMono * 32767), -32768, 32767);
                _pcmMixBuf[_pcmMixCount++] = s;
                _pcmMixBuf[_pcmMixCount++] = s;
            }
        }
    }

    /// <summary>
    /// Unhooks the tap callback first so no more samples are written. The microphone is ended only
    /// if this recorder started it.
    /// </summary>
    private static void StopAudioCapture()
    {
        LumenAudioTap.OnAudioSamples = null;
        if (_weStartedMic) { try { Microphone.End(null); } catch { } _weStartedMic = false; }
        _micActive = false;
        _micClip = null;
    }

    /// <summary>
    /// Destroys the NV12 textures and the conversion material; Unity object destruction has to run
    /// on the main thread.
    /// </summary>
    private static void ReleaseUnityObjectsOnly()
    {
        for (int i = 0; i < Nv12RingCount; i++)
        {
            if (_nv12RingRT[i] != null)
            {
                try { _nv12RingRT[i]!.Release(); UnityEngine.Object.Destroy(_nv12RingRT[i]!); } catch { }
                // Nulling each slot makes later SubmitVideoFrame calls return early.
                _nv12RingRT[i] = null;
            }
        }
        if (_nv12Mat != null) { try { UnityEngine.Object.Destroy(_nv12Mat); } catch { } _nv12Mat = null; }
    }

    /// <summary>
    /// Stops capture flags and audio first, then Unity objects, then native codec and file handles.
    /// </summary>
    private static void CleanupRecorderResources()
    {
        IsRecording = false;
        StopAudioCapture();
        ReleaseUnityObjectsOnly();
        CleanupNativeCodecsAndFileOnly();
    }

    /// <summary>
    /// Copies a saved file into the mirror folder, overwriting any earlier copy. It skips sources
    /// that are already in that folder, comparing full paths case-insensitively. Failures are only
    /// logged as warnings.
    /// </summary>
    private static void MirrorToUserDataDirectory(string srcPath, string mirrorDir)
    {
        try
        {
            if (string.IsNullOrEmpty(srcPath) || string.IsNullOrEmpty(mirrorDir) || !System.IO.File.Exists(srcPath)) return;
            string srcDirFull = System.IO.Path.GetFullPath(System.IO.Path.GetDirectoryName(srcPath) ?? "");
            string mirrorDirFull = System.IO.Path.GetFullPath(mirrorDir);
            if (string.Equals(srcDirFull, mirrorDirFull, System.StringComparison.OrdinalIgnoreCase)) return;

            System.IO.Directory.CreateDirectory(mirrorDir);
            string dst = System.IO.Path.Combine(mirrorDir, System.IO.Path.GetFileName(srcPath));
            System.IO.File.Copy(srcPath, dst, overwrite: true);
        }
        catch (System.Exception ex) { MelonLogger.Warning("[QuestLumen] UserData mirror copy note: " + ex.Message); }
    }

    private static void TryDeleteFile(string? path)
    {
        try { if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path)) System.IO.File.Delete(path); } catch { }
    }

    /// <summary>
    /// Builds a truecolor PNG from a bottom-up RGBA readback; the alpha channel is dropped and rows
    /// are written top-down.
    /// </summary>
    private static byte[] EncodeRgbaBottomUpToPng(byte[] rgba, int width, int height)
    {
        int rowSize = width * 3;
        int srcRow = width * 4;
        // The capacity is only an initial size guess for the compressed data.
        using var compressed = new MemoryStream(rgba.Length / 2);

        // leaveOpen keeps the compressed stream readable after disposing the zlib stream flushes
        // its final block.
        using (var deflate = new ZLibStream(compressed, CompressionLevel.Fastest, leaveOpen: true))
        {
            byte[] rowWithFilter = new byte[rowSize + 1];
            // Filter type 1 (Sub) stores each byte minus the byte three positions earlier, which
            // is the same channel of the previous pixel.
            rowWithFilter[0] = 1;

            // Iterates from the last source row because the source rows run bottom-up.
            for (int y = height - 1; y >= 0; y--)
            {
                int srcBase = y * srcRow;
                int outIdx = 1;
                for (int x = 0; x < width; x++)
                {
                    int srcIdx = srcBase + x * 4;
                    rowWithFilter[outIdx] = rgba[srcIdx];
                    rowWithFilter[outIdx + 1] = rgba[srcIdx + 1];
                    rowWithFilter[outIdx + 2] = rgba[srcIdx + 2];
                    outIdx += 3;
                }

                // Runs backwards so each subtraction still sees the unfiltered left neighbour.
                // Stopping at j > 3 leaves the first pixel raw: bytes 10,20,30,14,25,31 become
                // 10,20,30,4,5,1.
                for (int j = rowSize; j > 3; j--) { rowWithFilter[j] = unchecked((byte)(rowWithFilter[j] - rowWithFilter[j - 3])); }
                deflate.Write(rowWithFilter, 0, rowWithFilter.Length);
            }
        }

        // The extra 64 bytes cover the signature and chunk overhead.
        using var png = new MemoryStream((int)compressed.Length + 64);
        png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);

        byte[] ihdr = new byte[13];
        WriteBigEndian(ihdr, 0, (uint)width); WriteBigEndian(ihdr, 4, (uint)height);
        // Bit depth 8, color type 2 (RGB), and default compression, filter and no interlace.
        ihdr[8] = 8; ihdr[9] = 2; ihdr[10] = 0; ihdr[11] = 0; ihdr[12] = 0;

        WritePngChunk(png, "IHDR", ihdr, ihdr.Length);
        // GetBuffer may be longer than the written data, so the real length is passed.
        WritePngChunk(png, "IDAT", compressed.GetBuffer(), (int)compressed.Length);
        WritePngChunk(png, "IEND", System.Array.Empty<byte>(), 0);
        return png.ToArray();
    }

    /// <summary>
    /// Built once at type initialization and shared by every chunk CRC.
    /// </summary>
    private static readonly uint[] CrcTable = BuildCrc32Table();

    /// <summary>
    /// Writes a chunk as big-endian length, four-character type, data and CRC, where the CRC covers
    /// the type and data but not the length.
    /// </summary>
    private static void WritePngChunk(System.IO.Stream stream, string chunkType, byte[] data, int length)
    {
        byte[] header = new byte[8];
        WriteBigEndian(header, 0, (uint)length);
        for (int k = 0; k < 4; k++) header[4 + k] = (byte)chunkType[k];
        stream.Write(header, 0, 8);
        if (length > 0) stream.Write(data, 0, length);

        // Standard CRC-32: the register starts at all ones and is inverted at the end.
        uint crc = uint.MaxValue;
        for (int k = 4; k < 8; k++) crc = CrcTable[(crc ^ header[k]) & 0xFF] ^ (crc >> 8);
        for (int k = 0; k < length; k++) crc = CrcTable[(crc ^ data[k]) & 0xFF] ^ (crc >> 8);

        byte[] crcBuf = new byte[4];
        WriteBigEndian(crcBuf, 0, crc ^ uint.MaxValue);
        stream.Write(crcBuf, 0, 4);
    }

    private static void WriteBigEndian(byte[] buf, int offset, uint val)
    {
        buf[offset] = (byte)(val >> 24); buf[offset + 1] = (byte)(val >> 16);
        buf[offset + 2] = (byte)(val >> 8); buf[offset + 3] = (byte)val;
    }

    /// <summary>
    /// Table for the reflected CRC-32 polynomial 0xEDB88320 used by PNG and zlib.
    /// </summary>
    private static uint[] BuildCrc32Table()
    {
        uint[] table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++) c = ((c & 1) != 0) ? 0xEDB88320 ^ (c >> 1) : (c >> 1);
            table[n] = c;
        }
        return table;
    }

    // MediaNDK P/Invokes
    private static class MediaNdk
    {
        /// <summary>
        /// Bindings into Android's NDK media library; timeouts are in microseconds, and negative
        /// dequeue results are the INFO codes declared above.
        /// </summary>
        private const string Lib = "libmediandk.so";
        [DllImport(Lib)] public static extern nint AMediaFormat_new();
        [DllImport(Lib)] public static extern int AMediaFormat_delete(nint fmt);
        [DllImport(Lib, CharSet = CharSet.Ansi)] public static extern void AMediaFormat_setInt32(nint fmt, [MarshalAs(UnmanagedType.LPStr)] string name, int value);
        [DllImport(Lib, CharSet = CharSet.Ansi)] public static extern void AMediaFormat_setString(nint fmt, [MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.LPStr)] string value);
        [DllImport(Lib, CharSet = CharSet.Ansi)] [return: MarshalAs(UnmanagedType.I1)] public static extern bool AMediaFormat_getInt32(nint fmt, [MarshalAs(UnmanagedType.LPStr)] string name, out int value);

        [DllImport(Lib, CharSet = CharSet.Ansi)] public static extern nint AMediaCodec_createEncoderByType([MarshalAs(UnmanagedType.LPStr)] string mime);
        [DllImport(Lib)] public static extern int AMediaCodec_configure(nint codec, nint format, nint surface, nint crypto, uint flags);
        [DllImport(Lib)] public static extern int AMediaCodec_start(nint codec);
        [DllImport(Lib)] public static extern int AMediaCodec_stop(nint codec);
        [DllImport(Lib)] public static extern int AMediaCodec_delete(nint codec);

        [DllImport(Lib)] public static extern nint AMediaCodec_dequeueInputBuffer(nint codec, long timeoutUs);
        [DllImport(Lib)] public static extern nint AMediaCodec_getInputBuffer(nint codec, nuint idx, out nuint outSize);
        [DllImport(Lib)] public static extern int AMediaCodec_queueInputBuffer(nint codec, nuint idx, long offset, nuint size, ulong timeUs, uint flags);
        [DllImport(Lib)] public static extern nint AMediaCodec_dequeueOutputBuffer(nint codec, out BufferInfo info, long timeoutUs);
        [DllImport(Lib)] public static extern nint AMediaCodec_getOutputBuffer(nint codec, nuint idx, out nuint outSize);
        [DllImport(Lib)] public static extern nint AMediaCodec_getOutputFormat(nint codec);
        [DllImport(Lib)] public static extern nint AMediaCodec_getInputFormat(nint codec);
        [DllImport(Lib)] public static extern int AMediaCodec_releaseOutputBuffer(nint codec, nuint idx, [MarshalAs(UnmanagedType.I1)] bool render);

        [DllImport(Lib)] public static extern nint AMediaMuxer_new(int fd, int format);
        [DllImport(Lib)] public static extern int AMediaMuxer_delete(nint muxer);
        [DllImport(Lib)] public static extern nint AMediaMuxer_addTrack(nint muxer, nint format);
        [DllImport(Lib)] public static extern int AMediaMuxer_start(nint muxer);
        [DllImport(Lib)] public static extern int AMediaMuxer_stop(nint muxer);
        [DllImport(Lib)] public static extern int AMediaMuxer_writeSampleData(nint muxer, nuint trackIdx, nint data, ref BufferInfo info);
    }

    /// <summary>
    /// Field order and sizes match AMediaCodecBufferInfo, so the struct can be marshaled by ref and
    /// out.
    /// </summary>
    private struct BufferInfo
    {
        public int offset, size; public long presentationTimeUs; public uint flags;
    }
}
