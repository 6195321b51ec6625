// Stand-in for the game's own classes, which cannot be had here: the members the mod, the
// example and the tests use, and the game's own death penalty done plainly, since that is
// what the mod falls back to.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x, y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class ItemDrop
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name;
            public bool m_questItem;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public Vector2i m_gridPos;
        public bool m_equipped;
    }
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public int m_width = 8;
    public int m_height = 4;

    public int NrOfItems() => m_inventory.Count;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    // The game redraws and saves here; nothing here is drawn or saved.
    public void Changed(bool itemsChanged, bool sizeChanged)
    {
    }
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft
    }
}

public enum GlobalKeys
{
}

public class ZoneSystem
{
    public static ZoneSystem instance;

    // The keys the world holds.
    public HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}

public class PlayerProfile
{
    public string m_playerName;
    public long m_playerID;

    public string GetName() => m_playerName;

    public long GetPlayerID() => m_playerID;
}

public class Game
{
    public static Game instance;
    public static float m_skillReductionRate = 1f;

    public PlayerProfile m_playerProfile;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class Container : MonoBehaviour
{
    private Inventory m_inventory;

    private void Awake()
    {
        m_inventory = new Inventory();
    }

    public Inventory GetInventory() => m_inventory;
}

public class TombStone : MonoBehaviour
{
    public string m_ownerName;
    public long m_ownerId;

    public void Setup(string ownerName, long ownerId)
    {
        m_ownerName = ownerName;
        m_ownerId = ownerId;
    }
}

public class Skills
{
    public enum SkillType
    {
        Swords, Knives, Clubs, Polearms, Spears, Axes, Unarmed, Bows, Crossbows, ElementalMagic, BloodMagic, Blocking, Dodge,
        Pickaxes, WoodCutting, Fishing, Cooking, Farming, Crafting, Ride,
        Jump, Sneak, Run, Swim
    }

    public class Skill
    {
        public float m_level;
        public float m_accumulator;
    }

    public Player m_player;
    public float m_DeathLowerFactor;
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    // The game's own skill loss: every skill.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        float factor = m_DeathLowerFactor * Game.m_skillReductionRate;
        foreach (Skill skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * factor;
            skill.m_accumulator = 0f;
        }
        m_player.Message(MessageHud.MessageType.TopLeft, "$msg_skills_lowered");
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public float m_timeSinceDeath;
    public float m_hardDeathCooldown;
    public Inventory m_inventory = new Inventory();
    public GameObject m_tombstone;
    public Skills m_skills;

    private void Awake()
    {
        m_skills = new Skills { m_player = this };
    }

    // The game's part of a death; the skills are lowered only on a hard death.
    public void OnDeath()
    {
        CreateTombStone();
        if (m_timeSinceDeath > m_hardDeathCooldown)
        {
            m_skills.OnDeath();
        }
        m_timeSinceDeath = 0f;
    }

    // The game's own item penalty: every item, unequipped, into one grave.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0)
        {
            return;
        }
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            UnequipItem(item, false);
        }
        GameObject grave = Object.Instantiate(m_tombstone, GetCenterPoint(), transform.rotation);
        grave.GetComponent<Container>().GetInventory().m_inventory.AddRange(m_inventory.m_inventory);
        m_inventory.m_inventory.Clear();
        m_inventory.Changed(false, false);
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        grave.GetComponent<TombStone>().Setup(profile.GetName(), profile.GetPlayerID());
    }

    /// <summary>
    /// This stub only clears the flag and ignores triggerEquipEffects, while the game's version
    /// also takes the item out of the player's equipment slots.
    /// </summary>
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects)
    {
        item.m_equipped = false;
    }

    public Vector3 GetCenterPoint() => transform.position;

    /// <summary>
    /// The message is written to the console here, which is where Lowered looks for it; the game
    /// shows it on its HUD instead.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg)
    {
        System.Console.WriteLine($"[{type}] {msg}");
    }
}
