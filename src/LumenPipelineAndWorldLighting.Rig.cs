namespace QuestLumen
{
    public static partial class LumenPipelineAndWorldLighting
    {
        public static int LumenExclusionMask => 0; // gap: pipeline
        public static void BeginFastSecondaryCameraRender() { } // gap: pipeline
        public static void EndFastSecondaryCameraRender() { } // gap: pipeline
        private static void ApplyPipelineSettings() { } // gap: pipeline
        private static void ApplySceneLightAndProbeSettings() { } // gap: pipeline
        private static void BuildLevelLightingRig() { } // gap: pipeline
        private static void ClearSceneState() { } // gap: pipeline
    }
}
