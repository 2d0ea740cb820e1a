using UnityEngine;

namespace QuestLumen;

public static partial class LumenShaderBank
{
    public static bool EnsureLoaded() => false; // gap: pipeline
}
