using UnityEngine;
using UnityEngine.UI;

namespace MycopunkShared
{
    // A mod drawing its own HUD has to hide it itself while a finished mission's
    // results screen is open.
    public static class HudVisibility
    {
        // True while the player's own HUD health bar is on screen (not the results screen).
        // For mods whose HUD should exist only then.
        public static bool HealthBarVisible(Pigeon.Movement.Player player, Graphic bar, Canvas canvas)
        {
            return player != null && player.IsAlive
                && bar != null && bar.isActiveAndEnabled
                && canvas != null && canvas.isActiveAndEnabled
                && !ResultsOpen();
        }

        /// <summary>
        /// True while a mission rewards or stats window is open. Without a game manager or window
        /// system it is false.
        /// </summary>
        public static bool ResultsOpen()
        {
            var windowSystem = GameManager.Instance != null ? GameManager.Instance.WindowSystem : null;
            if (windowSystem == null)
                return false;
            for (int i = 0; i < windowSystem.Count; i++)
            {
                if (windowSystem[i] is MissionRewardsWindow || windowSystem[i] is MissionStatsWindow)
                    return true;
            }
            return false;
        }
    }
}
