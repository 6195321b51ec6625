// The host's part and no more: the loader loads DraggableUI and the mod, the game sets up a
// world and the local player, and the player dies. What stays is the mod's work, through its
// patches; edit BepInEx/config/privozo.weeniehutjrdifficultymanager.cfg and run again.
using System;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

// The loader: DraggableUI first, as the mod's soft dependency.
var loader = new GameObject();
loader.AddComponent<DraggableUI.DraggableUIPlugin>();
loader.AddComponent<WeenieHutJrDifficultyManager.Plugin>();

// The game.
Game.instance = new Game { m_playerProfile = new PlayerProfile { m_playerName = "Ragnar", m_playerID = 1001 } };
ZoneSystem.instance = new ZoneSystem();
var tombstone = new GameObject();
tombstone.AddComponent<Container>();
tombstone.AddComponent<TombStone>();

Player player = new GameObject().AddComponent<Player>();
Player.m_localPlayer = player;
player.m_tombstone = tombstone;
player.m_timeSinceDeath = 3600f;
player.m_hardDeathCooldown = 600f;

void Add(string name, int stack, int x, int y, bool equipped = false, bool quest = false)
{
    player.m_inventory.m_inventory.Add(new ItemDrop.ItemData
    {
        m_shared = { m_name = name, m_questItem = quest },
        m_stack = stack,
        m_gridPos = new Vector2i(x, y),
        m_equipped = equipped
    });
}
Add("Bronze axe", 1, 0, 0, equipped: true);
Add("Cooked meat", 5, 1, 0);
Add("Torch", 1, 2, 0);
Add("Bronze helmet", 1, 3, 1, equipped: true);
Add("Wishbone", 1, 5, 2, quest: true);
Add("Stone", 50, 0, 1);
Add("Resin", 12, 6, 3);
Add("Flint arrow", 40, 0, 4);
Add("Minor healing mead", 3, 3, 4);
Add("Bread", 4, 6, 4);

Skills skills = player.m_skills;
skills.m_DeathLowerFactor = 0.25f;
var modded = (Skills.SkillType)500; // a skill another mod added
foreach ((Skills.SkillType type, float level) in new[]
{
    (Skills.SkillType.Swords, 30f), (Skills.SkillType.Bows, 20f), (Skills.SkillType.WoodCutting, 40f),
    (Skills.SkillType.Fishing, 10f), (Skills.SkillType.Run, 25f), (Skills.SkillType.Swim, 15f), (modded, 12f)
})
{
    skills.m_skillData[type] = new Skills.Skill { m_level = level, m_accumulator = 0.5f };
}
var before = skills.m_skillData.ToDictionary(s => s.Key, s => s.Value.m_level);

// The death.
player.OnDeath();

// What the player sees afterwards.
string Describe(ItemDrop.ItemData i) =>
    $"  {i.m_shared.m_name} x{i.m_stack} at ({i.m_gridPos.x}, {i.m_gridPos.y}){(i.m_equipped ? ", equipped" : "")}";
Console.WriteLine($"\nStill held ({player.m_inventory.NrOfItems()}):");
player.m_inventory.GetAllItems().ForEach(i => Console.WriteLine(Describe(i)));
TombStone[] graves = Object.FindObjectsOfType<TombStone>();
Console.WriteLine(graves.Length == 0 ? "\nNo grave." : "");
foreach (TombStone grave in graves)
{
    Inventory held = grave.gameObject.GetComponent<Container>().GetInventory();
    Console.WriteLine($"Grave of {grave.m_ownerName} ({grave.m_ownerId}), {held.NrOfItems()} item(s):");
    held.GetAllItems().ForEach(i => Console.WriteLine(Describe(i)));
}
Console.WriteLine("\nSkills:");
foreach (var skill in skills.m_skillData)
{
    Console.WriteLine($"  {skill.Key}: {before[skill.Key]:0.##} -> {skill.Value.m_level:0.##}");
}
