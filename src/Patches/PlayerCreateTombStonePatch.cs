using HarmonyLib;

namespace WeenieHutJrDifficultyManager.Patches
{
    // The item half of the death penalty replaces Player.CreateTombStone; skill loss is a
    // separate patch on Skills.OnDeath. Each falls back to the game's own implementation
    // on any failure, and both are skipped for remote players.
    [HarmonyPatch(typeof(Player), nameof(Player.CreateTombStone))]
    internal static class PlayerCreateTombStonePatch
    {
        /// <summary>
        /// Runs first among the prefixes on this method.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Player __instance)
        {
            if (!DeathPenalty.Handles(__instance))
            {
                return true; // some other player: vanilla death handling
            }
            try
            {
                DeathPenalty.OnDeath(__instance);
                // Returning false skips the game's CreateTombStone, so no second grave is made.
                return false; // our handling ran; the vanilla body must not run as well
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"Death handling failed, the game's own death penalty runs instead: {e}");
                // Steps OnDeath finished before the throw are not undone. The game's version then
                // works on the inventory as it stands.
                return true;
            }
        }
    }
}
