/*
 * Runs the mod's death handling end to end in the stub game. A static constructor deletes the .cfg
 * and loads DraggableUI and then Plugin once, so the plugin's binds write a fresh file of
 * defaults. Each test then gets a new instance, whose constructor builds a fresh game, zone
 * system, tombstone prefab and local player with four skills at 40. Tests change settings through
 * Set, which queues an undo in restore. Dispose replays those undos and destroys every grave, so
 * each test starts from defaults with no grave in the scene. Die forces a hard death, and Held,
 * Grave and Lowered read back what stayed, what was buried and which skills fell.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using WeenieHutJrDifficultyManager;
using Xunit;
using Object = UnityEngine.Object;

// The settings and patches are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The mod as the loader and the game join it: Plugin added once behind DraggableUI, each test
// a fresh world and local player who dies through Player.OnDeath().
public class DeathTests : IDisposable
{
    /// <summary>
    /// This is the path the stub BaseUnityPlugin builds from the plugin's GUID, relative to the
    /// working directory. The tests read and edit it as plain text.
    /// </summary>
    private const string CfgPath = "BepInEx/config/privozo.weeniehutjrdifficultymanager.cfg";
    /// <summary>
    /// This value is outside the enum's named members, so it stands for a skill the enum lacks. Its
    /// ToString is "500", which is how it shows up in Lowered's result.
    /// </summary>
    private const Skills.SkillType Modded = (Skills.SkillType)500;

    /// <summary>
    /// Shared by every test. Reload and the unload test destroy and re-add Plugin on it, while
    /// DraggableUIPlugin stays.
    /// </summary>
    private static readonly GameObject loader;

    private readonly Player player;
    private readonly List<Action> restore = new List<Action>();

    /// <summary>
    /// This runs once before any test. Deleting the file first means Plugin finds nothing to read
    /// and writes defaults, which LoadingBindsEverySettingAndPatchesTheGame expects.
    /// DraggableUIPlugin's base constructor registers it in Chainloader.PluginInfos before Plugin
    /// is created.
    /// </summary>
    static DeathTests()
    {
        if (File.Exists(CfgPath))
        {
            File.Delete(CfgPath); // a fresh .cfg of defaults
        }
        loader = new GameObject();
        loader.AddComponent<DraggableUI.DraggableUIPlugin>();
        loader.AddComponent<Plugin>();
    }

    /// <summary>
    /// The cooldown of 10 against Die's 100 makes a hard death. With a factor of 0.5 and the
    /// default reduction rate of 1, the game alone lowers each skill from 40 to 20.
    /// </summary>
    public DeathTests()
    {
        Game.instance = new Game { m_playerProfile = new PlayerProfile { m_playerName = "Ragnar", m_playerID = 7 } };
        ZoneSystem.instance = new ZoneSystem();
        var tombstone = new GameObject();
        tombstone.AddComponent<Container>();
        tombstone.AddComponent<TombStone>();
        // AddComponent runs Player.Awake, which creates m_skills, so the lines below can use it.
        player = new GameObject().AddComponent<Player>();
        player.m_tombstone = tombstone;
        player.m_hardDeathCooldown = 10f;
        player.m_skills.m_DeathLowerFactor = 0.5f;
        foreach (Skills.SkillType type in new[] { Skills.SkillType.Swords, Skills.SkillType.Fishing, Skills.SkillType.Run, Modded })
        {
            player.m_skills.m_skillData[type] = new Skills.Skill { m_level = 40f, m_accumulator = 0.5f };
        }
        Player.m_localPlayer = player;
    }

    /// <summary>
    /// Undoes every Set and Reload in the order they were added, then destroys each grave that
    /// Instantiate made. This way Grave's Assert.Single in the next test sees only that test's
    /// grave.
    /// </summary>
    public void Dispose()
    {
        restore.ForEach(undo => undo());
        foreach (TombStone grave in Object.FindObjectsOfType<TombStone>())
        {
            Object.Destroy(grave.gameObject);
        }
    }

    /// <summary>
    /// The undo is queued before the change, so Dispose restores the value this entry had when Set
    /// was called.
    /// </summary>
    private void Set<T>(ConfigEntry<T> entry, T value)
    {
        T old = entry.Value;
        restore.Add(() => entry.Value = old);
        entry.Value = value;
    }

    // Unloads the mod, edits its .cfg as a user would, and loads it again.
    private static void Reload(string from, string to)
    {
        Object.Destroy(loader.GetComponent<Plugin>());
        File.WriteAllText(CfgPath, File.ReadAllText(CfgPath).Replace(from, to));
        loader.AddComponent<Plugin>();
    }

    private ItemDrop.ItemData Item(string name, int x, int y, bool equipped = false, bool quest = false)
    {
        var item = new ItemDrop.ItemData { m_gridPos = new Vector2i(x, y), m_equipped = equipped };
        item.m_shared.m_name = name;
        item.m_shared.m_questItem = quest;
        player.m_inventory.m_inventory.Add(item);
        return item;
    }

    /// <summary>
    /// 100 exceeds the cooldown of 10, so the stub Player.OnDeath also calls Skills.OnDeath.
    /// </summary>
    private void Die()
    {
        player.m_timeSinceDeath = 100f; // a hard death
        player.OnDeath();
    }

    private static string[] Names(Inventory inventory) => inventory.GetAllItems().Select(i => i.m_shared.m_name).ToArray();

    private string[] Held() => Names(player.m_inventory);

    /// <summary>
    /// Assert.Single fails the test if there is no grave or more than one, and the owner name must
    /// come from the profile set in the constructor.
    /// </summary>
    private static string[] Grave()
    {
        TombStone grave = Assert.Single(Object.FindObjectsOfType<TombStone>());
        Assert.Equal("Ragnar", grave.m_ownerName);
        return Names(grave.gameObject.GetComponent<Container>().GetInventory());
    }

    // The skills a hard death lowers from 40, then "message" if the game's message showed.
    private string Lowered()
    {
        foreach (Skills.Skill skill in player.m_skills.m_skillData.Values)
        {
            skill.m_level = 40f;
        }
        var console = new StringWriter();
        TextWriter was = Console.Out;
        Console.SetOut(console);
        try
        {
            Die();
        }
        finally
        {
            Console.SetOut(was);
        }
        IEnumerable<string> lowered = player.m_skills.m_skillData.Where(s => s.Value.m_level < 40f).Select(s => s.Key.ToString());
        return string.Join(",", console.ToString().Contains("$msg_skills_lowered") ? lowered.Append("message") : lowered);
    }

    [Fact]
    public void LoadingBindsEverySettingAndPatchesTheGame()
    {
        // Lines are matched with a trailing newline, as File.WriteAllLines ends them, so a setting
        // only counts with exactly that value.
        string cfg = File.ReadAllText(CfgPath);
        foreach (string line in new[] { "[General]", "Enabled = True", "DeathMode = WeenieHutJr", "[KeepOnDeath]", "Equipped = True",
            "Slot1 = True", "Slot8 = True", "Arrows = True", "Consumables = True", "Food = True", "[KeepSkillsOnDeath]", "All = False",
            "Combat = False", "Life = False", "Movement = False", "ModdedSkills = False", "[KeepSkillsPerSkill]" })
        {
            Assert.Contains(line + Environment.NewLine, cfg);
        }
        // Enum.GetValues gives only the named members, so the modded skill is not expected to have
        // a line of its own here.
        foreach (Skills.SkillType skill in Enum.GetValues<Skills.SkillType>())
        {
            Assert.Contains($"{Environment.NewLine}{skill} = False", cfg);
        }
        foreach (MethodBase method in new[] { AccessTools.Method(typeof(Player), nameof(Player.CreateTombStone)), AccessTools.Method(typeof(Skills), nameof(Skills.OnDeath)) })
        {
            // Owners holds the Harmony ids of those that patched the method, so this checks both
            // methods were patched under the plugin's GUID.
            Assert.Contains(Plugin.PluginGUID, Harmony.GetPatchInfo(method).Owners);
        }
    }

    [Fact]
    public void WeenieHutJrKeepsWhatIsTickedAndBuriesTheRest()
    {
        // With index 2 off, the Torch at (2, 0) is buried while the Axe at (0, 0) stays. The
        // equipped Helmet and the quest Wishbone stay too, and the Stone on row 1 goes to the
        // grave.
        Set(Plugin.KeepSlots[2], false);
        Item("Axe", 0, 0);
        Item("Torch", 2, 0);
        Item("Helmet", 3, 1, equipped: true);
        Item("Wishbone", 5, 2, quest: true);
        Item("Stone", 0, 1);

        Die();

        Assert.Equal(new[] { "Axe", "Helmet", "Wishbone" }, Held());
        Assert.Equal(new[] { "Torch", "Stone" }, Grave());
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    public void DraggableUISlotsFollowTheirSwitches(int off)
    {
        // The three items sit on row 4 at x 2, 3 and 8, which the DraggableUI stub reports as
        // Arrow, Consumable and Food. For example, off = 1 turns off consumables, so only the Mead
        // is buried.
        Set(new[] { Plugin.KeepArrows, Plugin.KeepConsumables, Plugin.KeepFood }[off], false);
        string[] slots = { "Arrows", "Mead", "Bread" };
        Item(slots[0], 2, 4);
        Item(slots[1], 3, 4);
        Item(slots[2], 8, 4);

        Die();

        // The indexed Where keeps every slot but the one switched off, in its original order.
        Assert.Equal(slots.Where((_, i) => i != off), Held());
        Assert.Equal(new[] { slots[off] }, Grave());
    }

    [Fact]
    public void SuperWeenieHutJrKeepsEverythingWithoutAGrave()
    {
        Set(Plugin.Mode, DeathMode.SuperWeenieHutJr);
        Item("Torch", 2, 0);
        Item("Stone", 0, 1);

        Die();

        Assert.Equal(new[] { "Torch", "Stone" }, Held());
        Assert.Empty(Object.FindObjectsOfType<TombStone>());
    }

    // DeathMode is about items alone: in Vanilla the mod still decides the skills.
    [Theory]
    [InlineData("Vanilla")]
    [InlineData("Disabled")]
    [InlineData("OtherPlayer")]
    public void TheGamesOwnPenaltyBuriesEverything(string why)
    {
        // Every test case keeps all skills. Swords therefore stays at 40 only in Vanilla, where
        // the mod still handles skills; otherwise the game lowers 40 by 40 x 0.5 x 1 to 20.
        Set(Plugin.KeepAllSkills, true);
        if (why == "Vanilla")
        {
            Set(Plugin.Mode, DeathMode.Vanilla);
        }
        if (why == "Disabled")
        {
            Set(Plugin.Enabled, false);
        }
        if (why == "OtherPlayer")
        {
            // Another player becomes the local one, so the player who dies is not local.
            Player.m_localPlayer = new GameObject().AddComponent<Player>();
        }
        ItemDrop.ItemData axe = Item("Axe", 0, 0, equipped: true);
        Item("Wishbone", 5, 2, quest: true);

        Die();

        Assert.Empty(Held());
        Assert.Equal(new[] { "Axe", "Wishbone" }, Grave());
        // The stub CreateTombStone unequips every item before moving it into the grave.
        Assert.False(axe.m_equipped);
        Assert.Equal(why == "Vanilla" ? 40f : 20f, player.m_skills.m_skillData[Skills.SkillType.Swords].m_level);
    }

    [Fact]
    public void NoItemLossWorldKeepsEverythingWithoutAGrave()
    {
        ZoneSystem.instance.m_globalKeys.Add((GlobalKeys)23);
        Item("Stone", 0, 1);

        Die();

        Assert.Equal(new[] { "Stone" }, Held());
        Assert.Empty(Object.FindObjectsOfType<TombStone>());
    }

    [Fact]
    public void SkillSwitchesDecideWhatIsLowered()
    {
        // The rate is static, so the queued undo puts it back to 1; later tests expecting 20 would
        // otherwise see 30.
        Game.m_skillReductionRate = 0.5f;
        restore.Add(() => Game.m_skillReductionRate = 1f);

        Assert.Equal("Swords,Fishing,Run,500,message", Lowered());
        Skills.Skill swords = player.m_skills.m_skillData[Skills.SkillType.Swords];
        Assert.Equal((30f, 0f), (swords.m_level, swords.m_accumulator)); // 40 less 0.5 x 0.5 of it

        // With combat and movement kept, Swords and Run stay at 40, while Fishing and the modded
        // skill still fall.
        Set(Plugin.KeepCombatSkills, true);
        Set(Plugin.KeepMovementSkills, true);
        Assert.Equal("Fishing,500,message", Lowered());

        // With all skills kept, nothing falls and the game's message does not show either.
        Set(Plugin.KeepAllSkills, true);
        Assert.Equal("", Lowered());

        Reload("Fishing = False", "Fishing = True"); // every other switch is back off, from the file
        // Dispose edits Fishing back to False and reloads, so the following tests read defaults
        // again.
        restore.Add(() => Reload("Fishing = True", "Fishing = False"));
        Assert.Equal("Swords,Run,500,message", Lowered());

        // Only the modded skill changes from the previous call, because it is the one outside the
        // named enum.
        Set(Plugin.KeepModdedSkills, true);
        Assert.Equal("Swords,Run,message", Lowered());
    }

    [Fact]
    public void SoftDeathWithNothingHeldLeavesSkillsAndMakesNoGrave()
    {
        // 5 is below the cooldown of 10, so this is a soft death that lowers no skills. An empty
        // inventory also means no grave is made.
        player.m_timeSinceDeath = 5f;

        player.OnDeath();

        Assert.Empty(Object.FindObjectsOfType<TombStone>());
        Assert.All(player.m_skills.m_skillData.Values, skill => Assert.Equal(40f, skill.m_level));
    }

    [Fact]
    public void EquippedOffBuriesAnEquippedItemUnequipped()
    {
        Set(Plugin.KeepEquipped, false);
        ItemDrop.ItemData helmet = Item("Helmet", 3, 1, equipped: true);

        Die();

        Assert.Equal(new[] { "Helmet" }, Grave());
        Assert.False(helmet.m_equipped);
    }

    [Fact]
    public void UnloadingGivesTheGamesPenaltyBackAndLoadingReadsTheEditedCfg()
    {
        // The test expects the game's own penalty once Plugin has been destroyed, with the Torch
        // in a grave.
        Object.Destroy(loader.GetComponent<Plugin>());
        Item("Torch", 2, 0);
        Die();
        Assert.Equal(new[] { "Torch" }, Grave());

        File.WriteAllText(CfgPath, File.ReadAllText(CfgPath).Replace("DeathMode = WeenieHutJr", "DeathMode = SuperWeenieHutJr"));
        // The undo is queued before the plugin is re-added, so Dispose destroys that new plugin,
        // writes the default mode back and loads again.
        restore.Add(() => Reload("DeathMode = SuperWeenieHutJr", "DeathMode = WeenieHutJr"));
        loader.AddComponent<Plugin>();
        Item("Stone", 0, 1);
        Die();
        Assert.Equal(new[] { "Stone" }, Held());
        // The one grave is the Torch's from the first death, since the second death kept the Stone
        // and made none.
        Assert.Single(Object.FindObjectsOfType<TombStone>());
    }

    [Fact]
    public void AFailureInTheModFallsBackToTheGamesPenalty()
    {
        Item("Torch", 2, 0);
        Item("Broken", 0, 1).m_shared = null; // the mod reads it, the game does not

        Die();

        // Both items leave the player and one grave is made, which is the game's own penalty.
        Assert.Equal(0, player.m_inventory.NrOfItems());
        Assert.Single(Object.FindObjectsOfType<TombStone>());
    }
}
