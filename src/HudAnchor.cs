namespace MycopunkShared
{
    // Where a moved element sits, as a fraction of its parent on each axis.
    //
    // Free of Unity types: a stored position always resolves to at most 1 on each axis,
    // so a bad config value cannot push an element off screen.
    public static class HudAnchor
    {
        // A negative coordinate means "not placed: use the default". One sentinel on both
        // axes keeps the two config values coherent: a half-placed element cannot exist.
        public const float Unset = -1f;

        public static bool IsCustom(float x, float y)
        {
            // Both axes must be non-negative. One unset axis puts the whole element at its
            // default.
            return x >= 0f && y >= 0f;
        }

        // The position to use for an element, in 0..1 on each axis of its own parent.
        public static void Resolve(float x, float y, float defaultX, float defaultY,
            out float anchorX, out float anchorY)
        {
            if (IsCustom(x, y))
            {
                // Only the upper bound needs clamping, since negatives already route to the
                // default. For example, (1.4, 0.5) resolves to (1, 0.5).
                anchorX = x > 1f ? 1f : x;
                anchorY = y > 1f ? 1f : y;
                return;
            }
            anchorX = defaultX;
            anchorY = defaultY;
        }
    }
}
