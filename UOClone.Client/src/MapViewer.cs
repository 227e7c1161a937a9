using Stopwatch = System.Diagnostics.Stopwatch;
using Mirror;
using UnityEngine;

namespace UOClone.Client
{
    // Builds the map around a center tile and points the main camera at it.
    [RequireComponent(typeof(MapRenderer))]
    public sealed class MapViewer : MonoBehaviour
    {
        // Center tile (Britannia). Default is central Britain.
        [Header("Center tile (Britannia). Default is central Britain.")]
        public int centerX = 1345;
        public int centerY = 1732;

        // Blocks (8x8 tiles) rendered in each direction from the center block.
        [Tooltip("Blocks (8x8 tiles) rendered in each direction from the center block.")]
        public int radiusBlocks = 6;

        private void Start()
        {
            // The timing covers both the map build and the camera centring.
            Stopwatch sw = Stopwatch.StartNew();
            MapRenderer map = GetComponent<MapRenderer>();
            int visible;
            try
            {
                // Build reports failure by throwing InvalidOperationException. The catch logs it
                // and disables this component, so the camera is left where it was.
                visible = map.Build(centerX, centerY, radiusBlocks);
            }
            catch (System.InvalidOperationException e)
            {
                Debug.LogError(e.Message);
                enabled = false;
                return;
            }
            CenterCamera();
            Debug.Log($"MapViewer: {visible} objects around ({centerX},{centerY}) in {sw.ElapsedMilliseconds} ms");
        }

        // Orthographic sorting, camera placed over the center tile's iso
        // position (UO y-down flipped for Unity).
        private void CenterCamera()
        {
            Camera cam = Camera.main;
            if (cam == null)
                return;

            // Orthographic sorting orders transparent sprites by depth along the camera's view
            // direction instead of by distance from the camera position.
            cam.transparencySortMode = TransparencySortMode.Orthographic;
            cam.nearClipPlane = 0.3f;
            cam.farClipPlane = 1000f;
            // Y is negated because the iso Y grows downward. The camera sits 400 units back,
            // inside the 1000 far clip plane.
            cam.transform.position = new Vector3(
                MapRenderer.IsoX(centerX, centerY),
                -MapRenderer.IsoYDown(centerX, centerY),
                -400f);
        }
    }
}
