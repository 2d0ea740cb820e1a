/*
 * Checks LCK photo and video capture. Tests load the level with chosen recording settings, press
 * menu buttons or poke the camera deck's buttons, then step frames until a saved toast names the
 * output file. Videos are finished on an encoder thread, so WaitSaved polls with short sleeps. A
 * video file is a flat record stream that Records splits into track 0 video and track 1 audio;
 * photos are PNGs that Png decodes for size and pixel checks. Every path WaitSaved returns is kept
 * so that Dispose can stop a leftover recording and delete the files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppTMPro;
using UnityEngine;
using Xunit;

namespace QuestLumen.Tests;

public class RecorderTests : HostTest, IDisposable
{
    private const string Lck = "LCK Camera & Recording > ";
    /// <summary>
    /// The paths returned by WaitSaved, deleted in Dispose.
    /// </summary>
    private readonly List<string> _saved = new();

    private void Level(params string[] settings)
    {
        Start();
        // Each setting is turned into a set command on the LCK page and applied before the load.
        Run(settings.Select(s => "set " + Lck + s).ToArray());
        Run("load", "frames 3");
    }

    /// <summary>Steps frames until a "saved" toast shows (videos are finished on the encoder thread) and returns the file.</summary>
    private string WaitSaved(string kind, string before = "")
    {
        // The search starts from output already gathered, so a toast printed by the triggering
        // command is not missed.
        var output = new StringBuilder(before);
        var toast = new Regex(@"\[toast\] LCK " + kind + @" Saved!: (\S+)");
        // At most 1000 frames with 5 ms sleeps each, about 5 s of sleep in total.
        for (int i = 0; i < 1000 && !toast.IsMatch(output.ToString()); i++)
        {
            output.Append(Run("frames 1"));
            Thread.Sleep(5);
        }
        Match m = toast.Match(output.ToString());
        // On failure, the whole collected output is shown.
        Assert.True(m.Success, output.ToString());
        // The toast gives only a file name; the directory comes from the kind.
        string dir = kind == "Photo" ? LumenMediaRecorder.PhotoSaveDirectory : LumenMediaRecorder.VideoSaveDirectory;
        string path = Path.Combine(dir, m.Groups[1].Value);
        _saved.Add(path);
        Assert.True(File.Exists(path), path);
        return path;
    }

    private string RecordFromMenu(int frames)
    {
        Assert.Contains("LCK Recording Started!", Run("press " + Lck + "Start / Stop Video (.mp4)"));
        Run($"frames {frames}", "press " + Lck + "Start / Stop Video (.mp4)");
        return WaitSaved("Video");
    }

    /// <summary>The libmediandk stand-in's records: int32 track, int64 pts in µs, int32 size, bytes.</summary>
    private static List<(int track, long pts, byte[] data)> Records(string path)
    {
        var list = new List<(int, long, byte[])>();
        // Records are read until the stream ends. A header cut short makes BinaryReader throw,
        // while a short payload comes back with fewer bytes.
        using var r = new BinaryReader(File.OpenRead(path));
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            int track = r.ReadInt32();
            long pts = r.ReadInt64();
            list.Add((track, pts, r.ReadBytes(r.ReadInt32())));
        }
        return list;
    }

    /// <summary>
    /// Audio payloads are joined and read as 16-bit samples; an odd trailing byte is dropped by
    /// length / 2.
    /// </summary>
    private static short[] Pcm(IEnumerable<(int track, long pts, byte[] data)> audio) =>
        audio.SelectMany(a => Enumerable.Range(0, a.data.Length / 2).Select(i => BitConverter.ToInt16(a.data, i * 2))).ToArray();

    /// <summary>Decodes an 8-bit RGB PNG (filters None and Sub, the ones the encoder writes).</summary>
    private static (int w, int h, byte[] rgb) Png(string path)
    {
        byte[] f = File.ReadAllBytes(path);
        // Reads a big-endian 32-bit integer at offset o.
        int Be(int o) => f[o] << 24 | f[o + 1] << 16 | f[o + 2] << 8 | f[o + 3];
        // Width and height sit at 16 and 20: after the 8-byte signature come IHDR's length and
        // type.
        int w = Be(16), h = Be(20);
        var idat = new MemoryStream();
        // Chunks start after the signature, and each one takes length + 12 bytes (length, type and
        // CRC). IDAT payloads are joined because image data may span several chunks.
        for (int o = 8; o < f.Length; o += Be(o) + 12)
            if (Encoding.ASCII.GetString(f, o + 4, 4) == "IDAT") idat.Write(f, o + 8, Be(o));
        idat.Position = 0;
        var raw = new MemoryStream();
        using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
        byte[] src = raw.ToArray(), rgb = new byte[w * h * 3];
        for (int y = 0; y < h; y++)
        {
            // Each row starts with a filter byte, so rows are w × 3 + 1 bytes long.
            int filter = src[y * (w * 3 + 1)];
            for (int x = 0; x < w * 3; x++)
            {
                // Sub adds the byte three places to the left, the same channel of the previous
                // pixel, with byte wrap-around. Any other filter is read as None.
                byte left = x >= 3 && filter == 1 ? rgb[y * w * 3 + x - 3] : (byte)0;
                rgb[y * w * 3 + x] = (byte)(src[y * (w * 3 + 1) + 1 + x] + left);
            }
        }
        return (w, h, rgb);
    }

    [Fact]
    public void TakePhotoFromMenu_SpawnsTheDeck_AndSavesThe1920x1080LensPictureAsPng()
    {
        Level();
        string output = Run("press " + Lck + "Take Photo (.png -> Quest)");
        Assert.Contains("LCK Camera Ready!", output);
        var (w, h, rgb) = Png(WaitSaved("Photo", output));
        Assert.Equal((1920, 1080), (w, h));

        // The stand-in renders the lens as its background colour, and the post-FX pass copies it.
        Color bg = Host.HeadCamera.backgroundColor;
        // The background colour is scaled to 0–255, and each channel is allowed ±1 for rounding.
        byte[] expected = { (byte)Mathf.RoundToInt(bg.r * 255f), (byte)Mathf.RoundToInt(bg.g * 255f), (byte)Mathf.RoundToInt(bg.b * 255f) };
        // Samples the two top corners, the centre and the last pixel. At 1920 × 1080 the centre is
        // 1920 × 540 + 960 = 1,037,760.
        foreach (int p in new[] { 0, w - 1, w * h / 2 + w / 2, w * h - 1 })
            for (int c = 0; c < 3; c++) Assert.InRange(rgb[p * 3 + c], expected[c] - 1, expected[c] + 1);
    }

    [Fact]
    public void PhotoButtonInPortrait_Saves1072x1920()
    {
        Level();
        // Pokes are 0.18 s apart at least (the deck's button cooldown).
        string path = WaitSaved("Photo", Run("press " + Lck + "Spawn / Recall LCK Camera", "frames 2", "poke QL_LCK_Aspect", "frames 10", "poke QL_LCK_Photo"));
        // IsPortrait outlives the level, so it is put back for the next test.
        Run("frames 10", "poke QL_LCK_Aspect");
        Assert.False(LumenLckCamera.IsPortrait);
        Assert.Equal((1072, 1920), (Png(path).w, Png(path).h));
    }

    [Fact]
    public void PhotoWhileRecording_UsesTheVideoFrame()
    {
        Level("Video Quality = Performance_540p_30fps");
        // A photo taken while recording at 540p comes out 960 × 540, not 1920 × 1080.
        Run("press " + Lck + "Start / Stop Video (.mp4)", "frames 5", "press " + Lck + "Take Photo (.png -> Quest)");
        var (w, h, _) = Png(WaitSaved("Photo"));
        Assert.Equal((960, 540), (w, h));
        // Recording is stopped and waited for, so the video is kept for deletion.
        Run("press " + Lck + "Start / Stop Video (.mp4)");
        WaitSaved("Video");
    }

    [Fact]
    public void StartStopFromMenu_EachVideoQuality_SavesVideoAndGameAudio()
    {
        Level();
        // The encoder pads its luma plane to 16 rows: 540p frames hold 544.
        foreach (var (quality, w, h) in new[] { ("Performance_540p_30fps", 960, 544), ("HD_720p_30fps", 1280, 720), ("HD_720p_60fps", 1280, 720), ("FullHD_1080p_30fps", 1920, 1088) })
        {
            Run("set " + Lck + "Video Quality = " + quality);
            var records = Records(RecordFromMenu(10));
            var video = records.Where(r => r.track == 0).ToList();
            Assert.NotEmpty(video);
            // Each frame is w × h × 3 / 2 bytes, a luma plane plus two quarter-size chroma planes;
            // for example 960 × 544 × 1.5 = 783,360.
            Assert.All(video, v => Assert.Equal(w * h * 3 / 2, v.data.Length));
            // The game's tone reaches the audio track.
            Assert.Contains(Pcm(records.Where(r => r.track == 1)), s => s != 0);
        }
    }

    [Fact]
    public void RecordButton_WithBothAudioSourcesOff_SavesVideoOnly()
    {
        Level("Record Game Audio = false");
        // Spawns the deck, then pokes its record button.
        Run("press " + Lck + "Spawn / Recall LCK Camera", "frames 2", "poke QL_LCK_Record");
        Assert.True(LumenMediaRecorder.IsRecording);
        var records = Records(WaitSaved("Video", Run("frames 20", "poke QL_LCK_Record")));
        Assert.NotEmpty(records);
        // With no audio source, every record is track 0.
        Assert.All(records, r => Assert.Equal(0, r.track));
    }

    [Fact]
    public void MicrophoneOnly_SavesTheMicsSilenceAsTheAudioTrack_AndStopsOnlyAMicItStarted()
    {
        Level("Record Game Audio = false", "Record Quest Microphone = true");
        var audio = Records(RecordFromMenu(20)).Where(r => r.track == 1).ToList();
        Assert.NotEmpty(audio);
        // The mic track must be all zero samples, and the mic is stopped once recording ends.
        Assert.All(Pcm(audio), s => Assert.Equal(0, s));
        Assert.False(Microphone.IsRecording(null));

        // Voice chat already has the microphone.
        Microphone.Start(null, true, 1, 48000);
        RecordFromMenu(5);
        // A mic that was already running is left running, so the test ends it itself.
        Assert.True(Microphone.IsRecording(null));
        Microphone.End(null);
    }

    [Fact]
    public void TwoPhotosInOneSecond_LeaveTwoFiles_AndTwoMirrorCopies()
    {
        Level();
        // Two photos ten frames apart. Distinct folds repeated toasts, and two names show the
        // second did not overwrite the first.
        string output = Run("press " + Lck + "Take Photo (.png -> Quest)", "frames 10", "press " + Lck + "Take Photo (.png -> Quest)", "frames 10");
        string[] names = Regex.Matches(output, @"LCK Photo Saved!: (\S+)").Select(m => m.Groups[1].Value).Distinct().ToArray();
        Assert.Equal(2, names.Length);
        foreach (string dir in new[] { LumenMediaRecorder.PhotoSaveDirectory, LumenMediaRecorder.UserDataRecordingsDirectory })
            Assert.All(names, name => Assert.True(File.Exists(Path.Combine(dir, name))));
    }

    [Fact]
    public void WhileRecording_TheLcdShowsTheCaptureTexture_AndTheHudCountsTheTime()
    {
        Level();
        Run("press " + Lck + "Start / Stop Video (.mp4)", "frames 150");
        // After 150 frames the LCD's _BaseMap is the graded capture texture and the HUD reads
        // 00:02.
        Assert.Contains("_BaseMap = QL_LCK_CaptureGraded", Run("mat QL_LCK_Screen"));
        Assert.Contains("REC  00:02", GameObject.Find("QL_LCK_Txt_HudStatus").GetComponent<TMP_Text>().text);
        Run("press " + Lck + "Start / Stop Video (.mp4)");
        WaitSaved("Video");
    }

    [Fact]
    public void LevelUnload_StopsAndFinalizesTheRecording()
    {
        Level();
        // Unloading in mid-recording must stop and finish the file and leave no .ql_recording_
        // file behind.
        Run("press " + Lck + "Start / Stop Video (.mp4)", "frames 10", "unload");
        Assert.False(LumenMediaRecorder.IsRecording);
        Assert.False(LumenMediaRecorder.IsBusyFinalizing);
        Assert.Contains(Records(WaitSaved("Video")), r => r.track == 0);
        Assert.Empty(Directory.GetFiles(LumenMediaRecorder.VideoSaveDirectory, ".ql_recording_*"));
    }

    [Fact]
    public void MirrorCopy_OffLeavesUserDataWithout_OnCopiesTheVideo()
    {
        Level("Mirror Copy in UserData = false");
        string mirror = LumenMediaRecorder.UserDataRecordingsDirectory;
        string photo = Path.GetFileName(WaitSaved("Photo", Run("press " + Lck + "Take Photo (.png -> Quest)")));
        // Without a writable gallery folder the captures are saved in the mirror folder itself.
        if (Path.GetFullPath(LumenMediaRecorder.PhotoSaveDirectory) != Path.GetFullPath(mirror))
            Assert.False(File.Exists(Path.Combine(mirror, photo)));

        Run("set " + Lck + "Mirror Copy in UserData = true");
        string video = RecordFromMenu(5);
        // The mirror copy must be byte-identical to the saved video.
        Assert.Equal(File.ReadAllBytes(video), File.ReadAllBytes(Path.Combine(mirror, Path.GetFileName(video))));
    }

    [Fact]
    public void VideoTimestamps_SitOnTheFrameGrid_AndRiseStrictly()
    {
        Level("Video Quality = HD_720p_60fps", "Record Game Audio = false");
        // Three runs of frames with different second arguments vary the pacing. Every pts must be
        // a multiple of 16,666 µs (1,000,000 / 60 in integer division) and must rise strictly.
        Run("press " + Lck + "Start / Stop Video (.mp4)", "frames 20 9", "frames 15 23", "frames 20 5");
        Run("press " + Lck + "Start / Stop Video (.mp4)");
        long[] pts = Records(WaitSaved("Video")).Select(r => r.pts).ToArray();
        Assert.True(pts.Length > 10);
        Assert.All(pts, p => Assert.Equal(0, p % (1000000 / 60)));
        for (int i = 1; i < pts.Length; i++) Assert.True(pts[i] > pts[i - 1], $"{pts[i - 1]} then {pts[i]}");
    }

    [Fact]
    public void AThirdFrame_IsDropped_WhileTwoReadbacksAreInFlight()
    {
        Level("Record Game Audio = false");
        Run("press " + Lck + "Start / Stop Video (.mp4)");
        var rt = new RenderTexture(1280, 720, 0);
        // Three frames are submitted with no frame stepped between them; only two are accepted.
        for (int i = 0; i < 3; i++) LumenMediaRecorder.SubmitVideoFrame(rt);
        Run("unload");
        // Both accepted frames asked for the same slot, so the second moved one interval on.
        Assert.Equal(new long[] { 0, 33333 }, Records(WaitSaved("Video")).Select(r => r.pts).ToArray());
    }

    [Fact]
    public void LoudGameAudio_IsClampedNotWrapped()
    {
        Level();
        Run("press " + Lck + "Start / Stop Video (.mp4)", "frames 2");
        // One loud block, +1.5 left and -1.5 right, as the audio thread would hand it to the tap.
        var block = new Il2CppStructArray<float>(Enumerable.Range(0, 9600).Select(i => i % 2 == 0 ? 1.5f : -1.5f).ToArray());
        Host.HeadCamera.GetComponent<LumenAudioTap>().OnAudioFilterRead(block, 2);
        Run("frames 4", "press " + Lck + "Start / Stop Video (.mp4)");
        short[] pcm = Pcm(Records(WaitSaved("Video")).Where(r => r.track == 1));
        // Samples at ±1.5 must saturate to short.MaxValue and short.MinValue.
        Assert.Equal(4800, pcm.Count(s => s == short.MaxValue));
        Assert.Equal(4800, pcm.Count(s => s == short.MinValue));
    }

    /// <summary>
    /// This hides the base Dispose; base.Dispose runs last.
    /// </summary>
    public new void Dispose()
    {
        // The recorder is static: a test that failed mid-recording must not leave it running.
        LumenMediaRecorder.StopVideoRecording(true);
        // Only IOException is swallowed, so one locked file does not stop the remaining deletes.
        foreach (string f in _saved) try { File.Delete(f); } catch (IOException) { }
        base.Dispose();
    }
}
