namespace QuestLumen
{
    public static partial class LumenPostFXController
    {
        private static void EnsureHookState() { } // gap: pipeline
        private static void Unhook() { } // gap: pipeline
    }
}
