// Stand-in for the optional DraggableUI mod, which cannot be had here: its plugin, and the
// 1.1.1 API that the mod finds by name, with three Arrow, three Consumable and three Food
// slots on the row just below the player's 8 x 4 main grid.
using BepInEx;

namespace DraggableUI
{
    [BepInPlugin("privozo.draggableui", "DraggableUI", "1.1.1")]
    public class DraggableUIPlugin : BaseUnityPlugin
    {
    }

    public static class DraggableApi
    {
        public static string ExtraSlotKindAt(int x, int y)
        {
            if (y != 4 || x < 0 || x > 8)
            {
                return null;
            }
            return x < 3 ? "Arrow" : x < 6 ? "Consumable" : "Food";
        }
    }
}
