using System.Reflection;
using BepInEx;
using HarmonyLib;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace WeenieHutJrDifficultyManager
{
    // What happens to the player's inventory when they die.
    //   Vanilla          the game's own death penalty
    //   WeenieHutJr      everything ticked below stays; the rest goes to the grave
    //   SuperWeenieHutJr everything stays, no grave
    public enum DeathMode
    {
        Vanilla,
        WeenieHutJr,
        SuperWeenieHutJr
    }

    // Soft dependency on DraggableUI: reads where its panel puts the Arrow, Consumable and
    // Food slots of version 1.1.1. No type from it is referenced, and a version without the
    // 1.1.1 API simply has no such slot.
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(DraggableUILink.DraggableUIGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the Harmony id and the name of the BepInEx config file. Changing it leaves existing
        /// settings behind.
        /// </summary>
        public const string PluginGUID = "privozo.weeniehutjrdifficultymanager";
        public const string PluginName = "WeenieHutJrDifficultyManager";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// UnpatchSelf removes only the patches made under this id.
        /// </summary>
        private readonly Harmony harmony = new Harmony(PluginGUID);

        /// <summary>
        /// Set first, before any binding or patching, so everything after can log.
        /// </summary>
        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<DeathMode> Mode;
        internal static ConfigEntry<bool> KeepEquipped;
        /// <summary>
        /// Indexed by an item's m_gridPos.x, so the length must stay HotbarSlots.
        /// </summary>
        internal static ConfigEntry<bool>[] KeepSlots;       // the eight hotbar slots, index 0..7
        internal static ConfigEntry<bool> KeepArrows;        // DraggableUI Arrow slots
        internal static ConfigEntry<bool> KeepConsumables;   // DraggableUI Consumable slots
        internal static ConfigEntry<bool> KeepFood;          // DraggableUI Food slots
        internal static ConfigEntry<bool> KeepAllSkills;
        internal static ConfigEntry<bool> KeepCombatSkills;
        internal static ConfigEntry<bool> KeepLifeSkills;
        internal static ConfigEntry<bool> KeepMovementSkills;
        internal static ConfigEntry<bool> KeepModdedSkills;

        private void Awake()
        {
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true,
                "Master switch. Set to false and the game's own death penalty applies, whatever the settings below say.");

            Mode = Config.Bind("General", "DeathMode", DeathMode.WeenieHutJr,
                "What happens to your inventory when you die. " +
                "Vanilla: the world's own death penalty setting decides, as without this mod. " +
                "WeenieHutJr: everything ticked in the KeepOnDeath section stays with you, the rest goes to your grave. " +
                "Named for the player who asked for it, like the Super mode. " +
                "SuperWeenieHutJr: nothing goes to a grave, you keep every item, the grid too.");

            KeepEquipped = Config.Bind("KeepOnDeath", "Equipped", true,
                "Keep what you are wearing and holding: armour, cape, belt, trinket, the weapon and shield in your hands and the arrows loaded in your bow. This is what the game's Casual preset keeps.");

            // The eight hotbar slots along the top row of the inventory (key 1 to 8).
            KeepSlots = new ConfigEntry<bool>[DeathPenalty.HotbarSlots];
            // Keys are 1-based (Slot1..Slot8), while the array index is 0-based. KeepSlots[0] is
            // Slot1.
            for (int i = 0; i < KeepSlots.Length; i++)
            {
                int key = i + 1;
                KeepSlots[i] = Config.Bind("KeepOnDeath", $"Slot{key}", true,
                    $"Keep whatever sits in hotbar slot {key} (the top row of the inventory, key {key}), equipped or not.");
            }

            // DraggableUI's own slot panels, read from DraggableUI 1.1.1's Extra slots;
            // without it they match nothing and the items go to the grave like any other.
            KeepArrows = Config.Bind("KeepOnDeath", "Arrows", true,
                "Keep the arrows and bolts in DraggableUI's three Arrow slots. Needs DraggableUI 1.1.1 or later with its Extra slots on; does nothing otherwise.");
            KeepConsumables = Config.Bind("KeepOnDeath", "Consumables", true,
                "Keep the mead and potions in DraggableUI's three Consumable slots. Needs DraggableUI 1.1.1 or later with its Extra slots on; does nothing otherwise.");
            KeepFood = Config.Bind("KeepOnDeath", "Food", true,
                "Keep the food in DraggableUI's three Food slots. Needs DraggableUI 1.1.1 or later with its Extra slots on; does nothing otherwise.");

            // The skill switches are read whenever Enabled is on, whatever DeathMode says.
            KeepAllSkills = Config.Bind("KeepSkillsOnDeath", "All", false,
                "Keep every skill on death: no skill is ever lowered, whatever the group and skill switches say. (Independent of DeathMode, which is about items.)");
            KeepCombatSkills = Config.Bind("KeepSkillsOnDeath", "Combat", false,
                "Keep the Combat skills: Swords, Knives, Clubs, Polearms, Spears, Axes, Unarmed, Bows, Crossbows, Elemental magic, Blood magic, Blocking, Dodge. On keeps them all; off lets each skill's own switch decide.");
            KeepLifeSkills = Config.Bind("KeepSkillsOnDeath", "Life", false,
                "Keep the Life skills: Pickaxes, Wood cutting, Fishing, Cooking, Farming, Crafting, Riding. On keeps them all; off lets each skill's own switch decide.");
            KeepMovementSkills = Config.Bind("KeepSkillsOnDeath", "Movement", false,
                "Keep the Movement skills: Jump, Sneak, Run, Swim. On keeps them all; off lets each skill's own switch decide.");
            KeepModdedSkills = Config.Bind("KeepSkillsOnDeath", "ModdedSkills", false,
                "Keep skills added by other mods, which this mod cannot list by name. On keeps them all.");

            // Must run before PatchAll. Until Bind fills the tables, every skill counts as Other
            // with no switch of its own.
            SkillLoss.Bind(Config);

            // Patched last, after every entry is bound, because the prefixes read these values on
            // the first death.
            harmony.PatchAll(Assembly.GetExecutingAssembly());
            Log.LogInfo($"{PluginName} {PluginVersion} loaded. Enabled = {Enabled.Value}, DeathMode = {Mode.Value}");
        }

        private void OnDestroy()
        {
            // Removes the prefixes, so the game's own death penalty applies again.
            harmony.UnpatchSelf();
        }
    }
}
