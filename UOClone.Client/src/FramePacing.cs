using UnityEngine;

namespace UOClone.Client
{
    // Runs the game at a fixed frame rate with vsync off, applied before the
    // first scene loads.
    public static class FramePacing
    {
        public const int TargetFps = 60;

        /// <summary>
        /// Runs before the first scene loads, so no scene starts with the default pacing.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Apply()
        {
            // Vsync must be off; while it is on the target frame rate is ignored.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = TargetFps;
        }
    }
}
