/*
 * Records the deck's video to an MP4 through the Android NDK media encoder and muxer, and saves
 * photos. StartVideoRecording resets shared static state, then creates a hardware AVC encoder, an
 * NV12 packing material with a ring of render textures, optional game-audio and microphone sources
 * with an AAC encoder, a muxer on a temporary file and a pool of frame buffers, and finally starts
 * a background worker. Tick, the caller-side pump, polls the microphone, hands finished GPU
 * readbacks to the worker in order, asks the worker to finish once a stop has no readbacks left,
 * saves photos, and runs the toasts and gallery scans that were queued. The worker feeds and
 * drains both encoders and starts the muxer only when every track's format is known. At the end it
 * flushes, closes and renames the file, then releases the native handles.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using BoneLib.Notifications;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using MelonLoader;

namespace QuestLumen;

public static partial class LumenMediaRecorder
{
    // One AAC frame is 1024 stereo frames of 16-bit PCM, 2048 shorts.
    private const int AacChunkShorts = 2048;
    /// <summary>
    /// 128 kbit/s for the AAC encoder.
    /// </summary>
    private const int AudioBitrate = 128000;
    /// <summary>
    /// MediaCodec's output-buffers-changed info code; DrainCodecOutput skips it and keeps polling.
    /// </summary>
    private const long INFO_OUTPUT_BUFFERS_CHANGED = -3;

    public static bool StartVideoRecording(int w, int h, int fps, int bitrate, bool gameAudio, bool mic)
    {
        // An active recording is not restarted; the call just returns false.
        if (IsRecording) return false;
        // A stop still finishing is completed first, because the recorder state is shared.
        if (IsBusyFinalizing)
        {
            // The previous stop is completed first; if it is still finalising afterwards, the
            // start is refused.
            CompletePendingStopSynchronously();
            if (IsBusyFinalizing) return false;
        }

        try
        {
            // Paths are set up on first use. Without a save directory or the NV12 pack shader,
            // nothing is created and the call returns false.
            if (string.IsNullOrEmpty(VideoSaveDirectory)) InitializePaths();
            if (string.IsNullOrEmpty(VideoSaveDirectory) || LumenShaderBank.NV12PackShader == null) return false;
            System.IO.Directory.CreateDirectory(VideoSaveDirectory);

            // Rounded as the capture texture is: the width to 16 (the NV12 texture packs four luma
            // bytes a pixel), the height to 2 (chroma rows are half height).
            _width = Math.Max(64, w & ~0x0F);
            // For example 1921 x 1081 becomes 1920 x 1080. Anything under 64 after rounding is
            // raised to 64, and fps is at least 1.
            _height = Math.Max(64, h & ~0x01);
            _fps = Math.Max(1, fps);

            // Every per-recording field is reset here, including any video left in the worker
            // queue, so nothing from an earlier recording carries over.
            _vTrack = -1; _aTrack = -1;
            _muxStarted = false;
            _aEosQueued = false;
            _lastVideoPtsUs = -1;
            _encodedFrames = 0;
            _encodedAudioFrames = 0;
            _pcmMixCount = 0;
            _nv12RingCursor = 0;
            _preMuxPackets.Clear();
            _pendingReadbacks.Clear();
            while (_workerVideoQueue.TryDequeue(out _)) { }
            _workerFinishRequested = false;
            _hasGameAudioTap = false;
            _micActive = false;
            _gameRing = null;
            _micRing = null;

            // The final name and a hidden temporary name share one millisecond timestamp and one
            // directory. The muxer writes the temporary file, which is moved to the final name
            // only when frames were written.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
            _activeVideoPath = System.IO.Path.Combine(VideoSaveDirectory, "com.StressLevelZero.BONELAB-" + stamp + ".mp4");
            _tempMuxPath = System.IO.Path.Combine(VideoSaveDirectory, ".ql_recording_" + stamp + ".tmp");

            _vCodec = CreateHardwareAvcEncoder(_width, _height, _fps, bitrate);
            // Any throw from here on lands in the catch, which releases whatever was already
            // created.
            if (_vCodec == IntPtr.Zero) throw new InvalidOperationException("video/avc encoder unavailable");

            // The encoder's input format gives the row stride and the luma rows ahead of the
            // chroma plane, which it may pad; a missing key means the nominal size.
            nint inFmt = MediaNdk.AMediaCodec_getInputFormat(_vCodec);
            if (!MediaNdk.AMediaFormat_getInt32(inFmt, "stride", out int stride)) stride = _width;
            if (!MediaNdk.AMediaFormat_getInt32(inFmt, "slice-height", out int sliceHeight)) sliceHeight = _height;
            MediaNdk.AMediaFormat_delete(inFmt);

            // NV12 ring: an RGBA texture a quarter of the stride and 1.5 times the slice height
            // holds the luma plane followed by the interleaved chroma plane, byte for byte.
            int packedW = stride / 4;
            // For example, a reported stride of 1920 and slice-height of 1088 give a 480 x 1632
            // texture: 1088 luma rows plus 544 chroma rows, each 1920 bytes as 480 four-byte
            // pixels.
            int packedH = sliceHeight * 3 / 2;
            _nv12Mat = new Material(LumenShaderBank.NV12PackShader) { name = "QuestLumen_NV12Pack", hideFlags = HideFlags.HideAndDontSave };
            // The shader gets the picture size with its reciprocals, and the layout as packed
            // width, packed height, luma rows and chroma rows.
            _nv12Mat.SetVector(IdYuvSize, new Vector4(_width, _height, 1f / _width, 1f / _height));
            _nv12Mat.SetVector(IdYuvLayout, new Vector4(packedW, packedH, sliceHeight, sliceHeight / 2));
            for (int i = 0; i < Nv12RingCount; i++)
            {
                // Linear read/write and point filtering keep the packed bytes exactly as written,
                // with no sRGB conversion or blending between texels.
                var rt = new RenderTexture(packedW, packedH, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
                {
                    name = "QL_NV12_" + i,
                    filterMode = FilterMode.Point,
                    hideFlags = HideFlags.HideAndDontSave
                };
                rt.Create();
                _nv12RingRT[i] = rt;
            }

            // Either source may fail to start. The AAC encoder is made only when at least one did,
            // so a recording can go ahead with video alone.
            if (gameAudio) StartGameAudioTap();
            if (mic) StartMicrophone();
            if (_hasGameAudioTap || _micActive)
            {
                _aCodec = CreateHardwareAacEncoder(_sampleRate, AudioBitrate);
                if (_aCodec == IntPtr.Zero) throw new InvalidOperationException("audio/mp4a-latm encoder unavailable");
            }

            // The temporary file stays open in _outFile for the muxer's whole life and is disposed
            // only after the muxer is deleted.
            _outFile = new FileStream(_tempMuxPath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
            // On Android the handle is the file descriptor. Format 0 is MPEG-4.
            _muxer = MediaNdk.AMediaMuxer_new((int)_outFile.SafeFileHandle.DangerousGetHandle(), 0);
            if (_muxer == IntPtr.Zero) throw new InvalidOperationException("muxer unavailable");

            // Each pooled buffer holds one padded NV12 frame; with stride 1920 and slice-height
            // 1088 that is 3,133,440 bytes.
            int frameBytes = stride * sliceHeight * 3 / 2;
            _freeFramePool.Clear();
            for (int i = 0; i < FramePoolCount; i++) _freeFramePool.Push(new byte[frameBytes]);

            _workerRunning = true;
            // As a background thread it does not hold the process open; it runs until asked to
            // finish or until it fails.
            _encodeThread = new Thread(EncoderWorkerLoop) { IsBackground = true, Name = "QuestLumen-Encoder" };
            _encodeThread.Start();

            // IsRecording is set only after every resource and the worker exist, so an early
            // failure leaves it false.
            IsRecording = true;
            _recordStartTime = Time.realtimeSinceStartup;
            MelonLogger.Msg($"[QuestLumen] Recording {_width}x{_height}@{_fps} audio={(_aCodec != IntPtr.Zero)} -> {_activeVideoPath}");
            return true;
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("[QuestLumen] Recording start failed: " + ex.Message);
            // Clears the running flag and releases everything created so far, and the start
            // reports false.
            _workerRunning = false;
            CleanupRecorderResources();
            return false;
        }
    }

    private static nint CreateHardwareAvcEncoder(int width, int height, int fps, int bitrate)
    {
        nint fmt = MediaNdk.AMediaFormat_new();
        try
        {
            // Semi-planar YUV 4:2:0 input matches the NV12 packing, with one key frame a second.
            // max-input-size is the nominal frame, for example 3,110,400 bytes at 1920 x 1080.
            MediaNdk.AMediaFormat_setString(fmt, "mime", "video/avc");
            MediaNdk.AMediaFormat_setInt32(fmt, "width", width);
            MediaNdk.AMediaFormat_setInt32(fmt, "height", height);
            MediaNdk.AMediaFormat_setInt32(fmt, "color-format", COLOR_FormatYUV420SemiPlanar);
            MediaNdk.AMediaFormat_setInt32(fmt, "bitrate", bitrate);
            MediaNdk.AMediaFormat_setInt32(fmt, "frame-rate", fps);
            MediaNdk.AMediaFormat_setInt32(fmt, "i-frame-interval", 1);
            MediaNdk.AMediaFormat_setInt32(fmt, "max-input-size", width * height * 3 / 2);

            nint codec = MediaNdk.AMediaCodec_createEncoderByType("video/avc");
            if (codec == IntPtr.Zero) return IntPtr.Zero;

            // Flag 1 configures the codec as an encoder. If configure or start fails, the codec is
            // deleted and zero is returned, while the finally deletes the format on every path.
            if (MediaNdk.AMediaCodec_configure(codec, fmt, IntPtr.Zero, IntPtr.Zero, 1) != 0 || MediaNdk.AMediaCodec_start(codec) != 0)
            {
                MediaNdk.AMediaCodec_delete(codec);
                return IntPtr.Zero;
            }
            return codec;
        }
        finally { MediaNdk.AMediaFormat_delete(fmt); }
    }

    private static void StartGameAudioTap()
    {
        // The Il2Cpp type is registered once per session, and the flag is set even when
        // registration throws.
        if (!_tapTypeRegistered)
        {
            // Already registered by the loader on some setups; that throws and is harmless.
            try { ClassInjector.RegisterTypeInIl2Cpp<LumenAudioTap>(); } catch { }
            _tapTypeRegistered = true;
        }

        // The tap goes on the first AudioListener found, reusing one already attached. With no
        // listener the method returns and the game-audio source stays off.
        AudioListener listener = UnityEngine.Object.FindObjectOfType<AudioListener>();
        if (listener == null || listener.Pointer == IntPtr.Zero) return;

        LumenAudioTap tap = listener.gameObject.GetComponent<LumenAudioTap>();
        if (tap == null) tap = listener.gameObject.AddComponent<LumenAudioTap>();
        _activeTap = tap;

        // Two seconds of interleaved stereo.
        _gameRing = new float[_sampleRate * 2 * 2];
        // For example, 192,000 floats at 48000 Hz. Both indices are reset before the callback is
        // installed, so the first samples land at the ring's start.
        Volatile.Write(ref _gameWriteIdx, 0);
        _gameReadIdx = 0;
        LumenAudioTap.OnAudioSamples = OnGameAudioFilterSamples;
        _hasGameAudioTap = true;
    }

    private static void StartMicrophone()
    {
        try
        {
            // A looping one-second clip at the mix rate; PollMicrophoneChunkMainThread follows its
            // write position.
            // A microphone already recording (voice chat) is left running at the stop.
            bool alreadyRecording = Microphone.IsRecording(null);
            // A null device name selects the default microphone.
            _micClip = Microphone.Start(null, true, 1, _sampleRate);
            if (_micClip == null || _micClip.Pointer == IntPtr.Zero) { _micClip = null; return; }
            _weStartedMic = !alreadyRecording;
            // The channel count is at least 1, and the read buffer holds MicChunkFrames frames
            // across all channels.
            _micChannels = Math.Max(1, _micClip.channels);
            _micTotalSamples = _micClip.samples;
            _micReadBuf = new Il2CppStructArray<float>(MicChunkFrames * _micChannels);
            // Two seconds of mono.
            _micRing = new float[_sampleRate * 2];
            Volatile.Write(ref _micWriteIdx, 0);
            _micReadIdx = 0;
            _micLastPos = Math.Max(0, Microphone.GetPosition(null));
            _nextMicPollAt = 0f;
            // A clip reporting no samples leaves the microphone inactive, as does any exception.
            _micActive = _micTotalSamples > 0;
        }
        catch (Exception ex) { MelonLogger.Warning("[QuestLumen] Microphone unavailable: " + ex.Message); _micActive = false; }
    }

    public static void Tick()
    {
        // Microphone polling is done here rather than on the encoder worker.
        PollMicrophoneChunkMainThread();

        // Readbacks are handed over in submission order, so pts stays rising on the worker.
        while (_pendingReadbacks.Count > 0 && _pendingReadbacks.Peek().req.done)
        {
            var item = _pendingReadbacks.Dequeue();
            EnqueueReadbackToWorker(item.req, item.ptsUs);
        }

        // A stop completes only once every readback queued before it has been handed over. Unity
        // objects are released first, then the worker is told to finish and woken at once rather
        // than after its 10 ms wait.
        if (_stoppingPending && _pendingReadbacks.Count == 0)
        {
            _stoppingPending = false;
            ReleaseUnityObjectsOnly();
            _workerFinishRequested = true;
            _workerWakeEvent.Set();
        }

        // A photo readback is saved on the first Tick that finds it done.
        if (_photoReadPending && _photoReadReq.done)
        {
            _photoReadPending = false;
            SavePhotoFromReadback();
        }

        // Toasts and gallery scans queued by the worker and by photo saves are carried out here,
        // on Tick's thread.
        while (_mainThreadToasts.TryDequeue(out var toast))
        {
            LumenDynamicLights.SendToast(toast.title, toast.message, NotificationType.Success, 2.2f);
        }
        while (_mainThreadMediaScans.TryDequeue(out var scan))
        {
            RunMediaScan(scan.path, scan.mimeType);
        }
    }

    private static void SavePhotoFromReadback()
    {
        try
        {
            if (_photoReadReq.hasError) { MelonLogger.Warning("[QuestLumen] Photo readback failed."); return; }
            nint src = _photoReadReq.GetDataRaw(0);
            int size = _photoReadReq.layerDataSize;
            // Four bytes a pixel; a null pointer, a readback smaller than expected or a zero-sized
            // photo saves nothing.
            int needed = _photoReadW * _photoReadH * 4;
            if (src == IntPtr.Zero || size < needed || needed <= 0) return;

            byte[] rgba = new byte[needed];
            Marshal.Copy(src, rgba, 0, needed);
            // The readback's rows run bottom-up, and the PNG encoder is given them in that order.
            byte[] png = EncodeRgbaBottomUpToPng(rgba, _photoReadW, _photoReadH);

            if (string.IsNullOrEmpty(PhotoSaveDirectory)) InitializePaths();
            if (string.IsNullOrEmpty(PhotoSaveDirectory)) return;
            System.IO.Directory.CreateDirectory(PhotoSaveDirectory);
            string path = System.IO.Path.Combine(PhotoSaveDirectory, "com.StressLevelZero.BONELAB-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".png");
            System.IO.File.WriteAllBytes(path, png);

            if (LumenPreferences.LckMirrorToUserData.Value && !string.IsNullOrEmpty(UserDataRecordingsDirectory))
                MirrorToUserDataDirectory(path, UserDataRecordingsDirectory);

            // The scan and toast go through the same queues as the worker's, so they run on the
            // next Tick.
            _mainThreadMediaScans.Enqueue((path, "image/png"));
            _mainThreadToasts.Enqueue(("LCK Photo Saved!", System.IO.Path.GetFileName(path)));
            MelonLogger.Msg($"[QuestLumen] Photo saved {_photoReadW}x{_photoReadH} -> {path}");
        }
        catch (Exception ex) { MelonLogger.Warning("[QuestLumen] Photo save failed: " + ex.Message); }
    }

    private static void RunMediaScan(string path, string mimeType)
    {
        try
        {
            // MediaScannerConnection.scanFile(context, paths, mimeTypes, callback) makes the file
            // show up in the headset's gallery.
            using var unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
            using var activity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
            using var scanner = new AndroidJavaClass("android.media.MediaScannerConnection");
            // A failure here is only logged; the file is already on disk.
            scanner.CallStatic("scanFile", activity, new string[] { path }, new string[] { mimeType }, null);
        }
        catch (Exception ex) { MelonLogger.Warning("[QuestLumen] Media scan note: " + ex.Message); }
    }

    private static void EncoderWorkerLoop()
    {
        try
        {
            while (true)
            {
                // The timeout keeps audio flowing between video frames.
                _workerWakeEvent.WaitOne(10);
                bool finishing = _workerFinishRequested;

                DrainWorkerVideoQueue();
                // Audio is mixed, fed and drained on every wake, whether or not video arrived, and
                // these drains never wait for output.
                if (_aCodec != IntPtr.Zero)
                {
                    MixAudioRingsOnWorker();
                    FeedAudioFromMixBuffer(flushTail: false);
                    DrainCodecOutput(_aCodec, isVideo: false, flushAll: false);
                }

                // The flag was read before this pass drained the queue, so every frame queued
                // ahead of the request has been fed.
                if (finishing) break;
            }
            // Reached only through the finish request; an exception skips it and goes straight to
            // cleanup.
            FinishRecordingOnWorker();
        }
        catch (Exception ex) { MelonLogger.Error("[QuestLumen] Encoder worker failed: " + ex); }
        finally
        {
            // Cleanup runs after success or failure. _workerRunning goes false only after the
            // native handles and the file are released.
            CleanupNativeCodecsAndFileOnly();
            _workerRunning = false;
        }
    }

    private static void FeedAudioFromMixBuffer(bool flushTail)
    {
        // Nothing more is fed once the audio end of stream is queued.
        if (_aCodec == IntPtr.Zero || _aEosQueued) return;
        int consumed = 0;
        while (true)
        {
            int take = Math.Min(_pcmMixCount - consumed, AacChunkShorts);
            // Normal passes feed only whole 2048-short chunks, and a shorter tail waits unless
            // flushTail is set. For example, with 5000 shorts buffered, two chunks (4096) are fed
            // and 904 stay for the next pass.
            if (take <= 0 || (take < AacChunkShorts && !flushTail)) break;

            long idx = MediaNdk.AMediaCodec_dequeueInputBuffer(_aCodec, 2000);
            // If no input buffer frees up within 2 ms, this feed ends and the rest waits.
            if (idx < 0) break;
            nint dst = MediaNdk.AMediaCodec_getInputBuffer(_aCodec, (nuint)idx, out nuint capacity);
            // Whole stereo frames only.
            int shorts = (int)Math.Min(take, (long)capacity / 2) & ~1;
            // For example, at 48000 Hz the pts after 4800 frames is 100,000 µs.
            long ptsUs = _encodedAudioFrames * 1000000L / _sampleRate;
            if (dst == IntPtr.Zero || shorts <= 0)
            {
                // An unusable buffer is queued back empty so the codec gets it back.
                MediaNdk.AMediaCodec_queueInputBuffer(_aCodec, (nuint)idx, 0, 0, (ulong)ptsUs, 0);
                break;
            }
            Marshal.Copy(_pcmMixBuf, consumed, dst, shorts);
            MediaNdk.AMediaCodec_queueInputBuffer(_aCodec, (nuint)idx, 0, (nuint)(shorts * 2), (ulong)ptsUs, 0);
            // Audio pts count the stereo frames fed, so they rise with each buffer.
            _encodedAudioFrames += shorts / 2;
            consumed += shorts;
        }

        if (consumed > 0)
        {
            // The unfed samples are moved to the buffer's start.
            Array.Copy(_pcmMixBuf, consumed, _pcmMixBuf, 0, _pcmMixCount - consumed);
            _pcmMixCount -= consumed;
        }
    }

    private static void FinishRecordingOnWorker()
    {
        // Any video still queued is fed before the end-of-stream marker, which carries the stop's
        // timestamp.
        DrainWorkerVideoQueue();
        FeedVideoInputBytes(null, 0, _stopRequestedPtsUs, FLAG_END_OF_STREAM);

        if (_aCodec != IntPtr.Zero)
        {
            MixAudioRingsOnWorker();
            // Draining between feeds hands input buffers back to the encoder. The pass limit only
            // guards against an encoder that stops taking input.
            for (int pass = 0; pass < 64 && _pcmMixCount > 0; pass++)
            {
                FeedAudioFromMixBuffer(flushTail: true);
                DrainCodecOutput(_aCodec, isVideo: false, flushAll: false);
            }
            // Waits up to 50 ms for a buffer to carry the audio end of stream; if none comes,
            // _aEosQueued stays false.
            long idx = MediaNdk.AMediaCodec_dequeueInputBuffer(_aCodec, 50000);
            if (idx >= 0)
            {
                MediaNdk.AMediaCodec_queueInputBuffer(_aCodec, (nuint)idx, 0, 0, (ulong)(_encodedAudioFrames * 1000000L / _sampleRate), FLAG_END_OF_STREAM);
                _aEosQueued = true;
            }
        }

        // Video is drained to its end of stream.
        DrainCodecOutput(_vCodec, isVideo: true, flushAll: true);
        // Without a queued end of stream there is nothing to wait for.
        if (_aCodec != IntPtr.Zero) DrainCodecOutput(_aCodec, isVideo: false, flushAll: _aEosQueued);

        // An audio encoder that never reported its format leaves the muxer waiting; the video
        // alone is still saved.
        if (!_muxStarted && _vTrack >= 0) StartMuxerWithHeldPackets();

        // The file counts as written only when the muxer started and at least one video frame was
        // encoded; audio alone is not enough.
        bool wroteSamples = _muxStarted && _encodedFrames > 0;
        if (_muxStarted) MediaNdk.AMediaMuxer_stop(_muxer);
        _muxStarted = false;
        MediaNdk.AMediaMuxer_delete(_muxer);
        _muxer = IntPtr.Zero;
        // The file handle is closed after the muxer is deleted and before the move.
        _outFile?.Dispose();
        _outFile = null;

        string? finalPath = _activeVideoPath;
        if (!wroteSamples || string.IsNullOrEmpty(finalPath) || string.IsNullOrEmpty(_tempMuxPath))
        {
            MelonLogger.Warning("[QuestLumen] Recording held no frames; nothing saved.");
            // _tempMuxPath stays set, so the worker's cleanup deletes the temporary file.
            return;
        }

        // Any file already at the final name is overwritten.
        System.IO.File.Move(_tempMuxPath, finalPath, overwrite: true);
        _tempMuxPath = null;

        if (LumenPreferences.LckMirrorToUserData.Value && !string.IsNullOrEmpty(UserDataRecordingsDirectory))
            MirrorToUserDataDirectory(finalPath, UserDataRecordingsDirectory);

        _mainThreadMediaScans.Enqueue((finalPath, "video/mp4"));
        _mainThreadToasts.Enqueue(("LCK Video Saved!", System.IO.Path.GetFileName(finalPath)));
        MelonLogger.Msg($"[QuestLumen] Video saved ({_encodedFrames} frames, {_encodedAudioFrames} audio frames) -> {finalPath}");
    }

    private static void DrainCodecOutput(nint codec, bool isVideo, bool flushAll)
    {
        if (codec == IntPtr.Zero) return;
        // When flushing, up to a second of empty polls is allowed before the end of stream shows.
        int emptyPolls = 0;
        while (true)
        {
            // A drain that is not flushing returns at the first empty poll.
            long idx = MediaNdk.AMediaCodec_dequeueOutputBuffer(codec, out BufferInfo info, flushAll ? 10000 : 0);
            if (idx == INFO_TRY_AGAIN_LATER)
            {
                if (!flushAll || ++emptyPolls >= 100) return;
                continue;
            }
            if (idx == INFO_OUTPUT_FORMAT_CHANGED)
            {
                // A track can only be added before the muxer starts.
                if (!_muxStarted && (isVideo ? _vTrack : _aTrack) < 0)
                {
                    nint fmt = MediaNdk.AMediaCodec_getOutputFormat(codec);
                    // Each encoder's track is added once, from its first format report.
                    long track = MediaNdk.AMediaMuxer_addTrack(_muxer, fmt);
                    MediaNdk.AMediaFormat_delete(fmt);
                    if (isVideo) _vTrack = track; else _aTrack = track;

                    if (_vTrack >= 0 && (_aCodec == IntPtr.Zero || _aTrack >= 0)) StartMuxerWithHeldPackets();
                }
                continue;
            }
            // Other info codes (output buffers changed) carry no data.
            if (idx < 0)
            {
                if (idx == INFO_OUTPUT_BUFFERS_CHANGED) continue;
                return;
            }

            nint buf = MediaNdk.AMediaCodec_getOutputBuffer(codec, (nuint)idx, out nuint _);
            // Codec config data already travels in the track format.
            if ((info.flags & FLAG_CODEC_CONFIG) != 0) info.size = 0;
            if (info.size > 0 && buf != IntPtr.Zero) WriteMuxSample(isVideo, buf, info);
            // Every buffer is released, whether written or not, which returns it to the codec.
            MediaNdk.AMediaCodec_releaseOutputBuffer(codec, (nuint)idx, false);

            // End of stream ends the drain, in flush mode too.
            if ((info.flags & FLAG_END_OF_STREAM) != 0) return;
        }
    }

    private static void StartMuxerWithHeldPackets()
    {
        if (_muxStarted || _muxer == IntPtr.Zero) return;
        // If the muxer fails to start, the packets stay held and _muxStarted stays false.
        if (MediaNdk.AMediaMuxer_start(_muxer) != 0) return;
        _muxStarted = true;

        // Packets from before the start go out first, in the order they came.
        foreach (var p in _preMuxPackets)
        {
            // Each held array is pinned so its address stays fixed while it is written.
            GCHandle pin = GCHandle.Alloc(p.data, GCHandleType.Pinned);
            try { WriteMuxSample(p.isVideo, pin.AddrOfPinnedObject(), p.info); }
            finally { pin.Free(); }
        }
        // The list is cleared after the replay so no packet goes out twice.
        _preMuxPackets.Clear();
    }

    private static void CleanupNativeCodecsAndFileOnly()
    {
        if (_vCodec != IntPtr.Zero)
        {
            // Each codec is stopped before it is deleted. Errors are swallowed so one failed
            // release does not block the others.
            try { MediaNdk.AMediaCodec_stop(_vCodec); MediaNdk.AMediaCodec_delete(_vCodec); } catch { }
            _vCodec = IntPtr.Zero;
        }
        if (_aCodec != IntPtr.Zero)
        {
            try { MediaNdk.AMediaCodec_stop(_aCodec); MediaNdk.AMediaCodec_delete(_aCodec); } catch { }
            _aCodec = IntPtr.Zero;
        }
        if (_muxer != IntPtr.Zero)
        {
            // The muxer is stopped only if it started, and it is deleted before the file is closed
            // below.
            try { if (_muxStarted) MediaNdk.AMediaMuxer_stop(_muxer); MediaNdk.AMediaMuxer_delete(_muxer); } catch { }
            _muxer = IntPtr.Zero;
        }
        _muxStarted = false;
        if (_outFile != null)
        {
            try { _outFile.Dispose(); } catch { }
            _outFile = null;
        }
        // Still set only when the file was not moved into place.
        TryDeleteFile(_tempMuxPath);
        _tempMuxPath = null;
        // Track indices and held packets are reset so the next recording starts with no tracks.
        _vTrack = -1; _aTrack = -1;
        _preMuxPackets.Clear();
    }
}
