/*
 * Passes each audio buffer Unity gives this component's filter callback, plus its channel count,
 * to one static handler that every instance shares.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

namespace QuestLumen;
[RegisterTypeInIl2Cpp]
public sealed class LumenAudioTap : MonoBehaviour
{
    public LumenAudioTap(System.IntPtr ptr) : base(ptr) { }
    internal static System.Action<Il2CppStructArray<float>, int> OnAudioSamples;
    public void OnAudioFilterRead(Il2CppStructArray<float> data, int channels)
    {
        // Exceptions from the handler are caught and dropped, so none leaves the audio callback.
        try { OnAudioSamples?.Invoke(data, channels); }
        catch { }
    }
}
