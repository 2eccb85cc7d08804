namespace MycopunkShared
{
    using TMPro;
    using UnityEngine;

    // Part of BelmeLix: whether the results screen is open, so an overlay has
    // one rule about the results instead of each mod guessing from the player.
    public static class HudVisibility
    {
        public static bool ResultsOpen()
        {
            // Before the game manager or its window system exists, the results count as closed.
            var game = GameManager.Instance;
            var system = game != null ? game.WindowSystem : null;
            if (system == null)
            {
                return false;
            }

            for (int index = 0; index < system.Count; index++)
            {
                // Either the rewards or the stats window counts as the results being open.
                if (system[index] is MissionRewardsWindow || system[index] is MissionStatsWindow)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
