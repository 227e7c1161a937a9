using System.Collections;
using UnityEngine;

namespace UOClone.Client
{
    /// <summary>
    /// Verification aid: when the player is launched with `-uoshot file.png`, capture
    /// the framebuffer a few seconds in and quit so a build host can collect the frame.
    /// No effect on normal launches.
    /// </summary>
    public sealed class AutoScreenshot : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void PlayerHook()
        {
            string[] args = System.Environment.GetCommandLineArgs();
            if (System.Array.IndexOf(args, "-uoshot") < 0)
                return;
            new GameObject("uoshot").AddComponent<AutoScreenshot>();
        }

        private IEnumerator Start()
        {
            string[] args = System.Environment.GetCommandLineArgs();
            int at = System.Array.IndexOf(args, "-uoshot");
            // A missing file name after the flag means no capture at all.
            if (at < 0 || at + 1 >= args.Length) yield break;
            // The optional third argument is the delay in seconds; absent or unparsable gives 5,
            // so "-uoshot a.png 2" waits 2.
            float wait = at + 2 < args.Length && float.TryParse(args[at + 2], out float seconds) ? seconds : 5f;
            yield return new WaitForSeconds(wait);
            ScreenCapture.CaptureScreenshot(args[at + 1]);
            Debug.Log($"AutoScreenshot: captured to {args[at + 1]}");
            // The capture is written asynchronously, so the extra wait lets the file land before
            // quitting.
            yield return new WaitForSeconds(1.5f);
            Application.Quit();
        }
    }
}
