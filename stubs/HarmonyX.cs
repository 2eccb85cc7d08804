// Stand-in for the one member of HarmonyX, the Harmony build that the mod loader ships, that the
// plugin calls and the served Lib.Harmony package lacks. It hands on to Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Removes every patch made under this instance's id, and no other.
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
