using System.Reflection;
using BepInEx.Bootstrap;

namespace WeenieHutJrDifficultyManager
{
    // Soft dependency on DraggableUI. When it is installed, this mod can ask which grid
    // cells are its Arrow, Consumable and Food slots, added in version 1.1.1.
    // No type from it is referenced, so neither assembly is linked against the other.
    // The call is located by name at first use, which is why a DraggableUI without the
    // 1.1.1 API is not an error: it simply has no such slot.
    internal static class DraggableUILink
    {
        /// <summary>
        /// This must equal DraggableUI's plugin GUID. It is also the id in Plugin's
        /// BepInDependency.
        /// </summary>
        public const string DraggableUIGuid = "privozo.draggableui";

        private const string ApiTypeName = "DraggableUI.DraggableApi";

        /// <summary>
        /// Set once and never cleared. A failed lookup is not retried, so a DraggableUI that
        /// appears later is not picked up.
        /// </summary>
        private static bool resolved;
        private static MethodInfo extraSlotKindAt;

        // "Arrow", "Consumable" or "Food" for a grid cell DraggableUI has turned into one of
        // its extra slots; null for any other cell, or when DraggableUI is absent or can no
        // longer be asked. Null means only "do not keep this one".
        public static string ExtraSlotKindAt(int x, int y)
        {
            if (!Resolve())
            {
                return null;
            }
            try
            {
                // A return value that is not a string throws InvalidCastException. A throw inside
                // DraggableUI arrives wrapped in TargetInvocationException. Both are caught below
                // and treated as "no extra slot".
                return (string)extraSlotKindAt.Invoke(null, new object[] { x, y });
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"DraggableUI refused ExtraSlotKindAt({x}, {y}): {e.Message}");
                return null;
            }
        }

        private static bool Resolve()
        {
            if (resolved)
            {
                return extraSlotKindAt != null;
            }
            // Set before the lookup, so a lookup that throws is not repeated on every item of
            // every death.
            resolved = true; // look only once, whatever the answer

            // An entry with a null Instance is a plugin that is listed but not loaded. It is
            // treated as absent.
            if (!Chainloader.PluginInfos.TryGetValue(DraggableUIGuid, out BepInEx.PluginInfo info) || info.Instance == null)
            {
                Plugin.Log.LogInfo("DraggableUI is not installed: the Arrows, Consumables and Food settings match nothing");
                return false;
            }
            try
            {
                // The API type is searched only in the assembly of DraggableUI's plugin class.
                Assembly assembly = info.Instance.GetType().Assembly;
                System.Type api = assembly.GetType(ApiTypeName);
                if (api != null)
                {
                    extraSlotKindAt = api.GetMethod("ExtraSlotKindAt", BindingFlags.Public | BindingFlags.Static);
                }
                if (extraSlotKindAt == null)
                {
                    Plugin.Log.LogWarning($"DraggableUI {info.Metadata.Version} has no ExtraSlotKindAt (added in 1.1.1): the Arrows, Consumables and Food settings match nothing until it is updated");
                    return false;
                }
                Plugin.Log.LogDebug($"DraggableUI {info.Metadata.Version} found; its Extra slots are asked about on death");
                return true;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"DraggableUI could not be reached: {e.Message}");
                // Cleared so a method found before the failure is never used.
                extraSlotKindAt = null;
                return false;
            }
        }
    }
}
