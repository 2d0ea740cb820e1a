using System;
using System.IO;
using System.Linq;
using Xunit;

// The mod keeps its state in statics, as it does in the game, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuestLumen.Tests;

/// <summary>Each test starts the mod afresh through the game host, in its own UserData folder.</summary>
public abstract class HostTest : IDisposable
{
    protected readonly GameHost.Host Host = new();
    protected readonly string Dir = Path.Combine(Path.GetTempPath(), "ql-tests", Guid.NewGuid().ToString("N"));
    private readonly DateTime _started = DateTime.Now.AddSeconds(-1);

    protected HostTest()
    {
        Directory.CreateDirectory(Dir);
        Directory.SetCurrentDirectory(Dir);
    }

    protected string PresetsDir => Path.Combine(Dir, "UserData", "QuestLumen", "Presets");

    protected string Start(bool pcvr = false) => Host.Start(pcvr);

    /// <summary>Runs host commands, one a line, and returns what they printed.</summary>
    protected string Run(params string[] lines) => string.Concat(lines.Select(Host.Run));

    public void Dispose()
    {
        // Captures land in the headset's gallery folders where they are writable, so a test's
        // own captures are removed there.
        if (LumenMediaRecorder.IsRecording || LumenMediaRecorder.IsBusyFinalizing) LumenMediaRecorder.StopVideoRecording(true);
        foreach (string d in new[] { LumenMediaRecorder.VideoSaveDirectory, LumenMediaRecorder.PhotoSaveDirectory })
            if (d != null && Directory.Exists(d))
                foreach (string f in Directory.GetFiles(d, "com.StressLevelZero.BONELAB-*").Where(f => File.GetLastWriteTime(f) >= _started))
                    File.Delete(f);
        Directory.SetCurrentDirectory(Path.GetTempPath());
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
