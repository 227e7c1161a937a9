using UnityEngine;

namespace UOClone.Client
{
    /// <summary>
    /// Draws the windows registered with <see cref="GuiWindows.RegisterLayer"/>: they have no
    /// OnGUI of their own, so the scene holds this one, which draws every layer, bottom to top,
    /// on each GUI pass.
    /// </summary>
    public sealed class GuiLayers : MonoBehaviour
    {
        private void OnGUI() => GuiWindows.DrawLayers();
    }
}
