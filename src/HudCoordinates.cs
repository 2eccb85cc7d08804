using UnityEngine;

namespace MycopunkShared
{
    public static class HudCoordinates
    {
        // The camera for converting between screen and canvas: none for an overlay canvas.
        public static Camera CameraFor(Canvas root)
        {
            if (root.renderMode == RenderMode.ScreenSpaceOverlay)
                return null;
            // Falls back to Camera.main when the canvas has no camera set.
            return root.worldCamera != null ? root.worldCamera : Camera.main;
        }
    }
}
