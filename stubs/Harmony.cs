// Stand-in for the one member of the loader's own Harmony build that Lib.Harmony lacks.
namespace HarmonyLib
{
    public static class LoaderHarmonyExtensions
    {
        // Only this instance's patches: a null id would remove every mod's.
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
