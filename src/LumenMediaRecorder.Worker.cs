namespace QuestLumen;

public static partial class LumenMediaRecorder
{
    public static bool StartVideoRecording(int w, int h, int fps, int bitrate, bool gameAudio, bool mic) => false; // gap: recorder
    public static void Tick() { } // gap: recorder
    private static void DrainCodecOutput(nint codec, bool isVideo, bool flushAll) { } // gap: recorder
    private static void CleanupNativeCodecsAndFileOnly() { } // gap: recorder
}
