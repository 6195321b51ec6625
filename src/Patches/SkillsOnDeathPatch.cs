using HarmonyLib;

namespace WeenieHutJrDifficultyManager.Patches
{
    // Skill loss is decided per skill here, with the same fallback contract as the item
    // half of the death penalty: any problem runs the game's own loss of every skill.
    [HarmonyPatch(typeof(Skills), nameof(Skills.OnDeath))]
    internal static class SkillsOnDeathPatch
    {
        /// <summary>
        /// Runs first among the prefixes on Skills.OnDeath.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Skills __instance)
        {
            // There is no Mode check here, so skills are decided by the switches even in Vanilla
            // mode.
            if (!SkillLoss.Handles(__instance))
            {
                return true; // some other player's skills: vanilla death handling
            }
            try
            {
                SkillLoss.OnDeath(__instance);
                return false;
            }
            catch (System.Exception e)
            {
                // Levels already lowered before the throw are not restored before the game's own
                // loss runs.
                Plugin.Log.LogError($"Skill loss handling failed, the game's own skill loss runs instead: {e}");
                return true;
            }
        }
    }
}
