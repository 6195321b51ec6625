using System.Collections.Generic;
using BepInEx.Configuration;

namespace WeenieHutJrDifficultyManager
{
    // The skill groups the per-group switches address. Group membership controls only
    // what "keep all of this group" means; each skill also has its own switch.
    public enum SkillGroup
    {
        Combat,
        Life,
        Movement,
        Other
    }

    /// <summary>
    /// Per-skill death loss for the local player, following the All, group and per-skill switches.
    /// </summary>
    internal static class SkillLoss
    {
        // The game's skills and their groups. A skill missing from this list counts as
        // Other and follows the ModdedSkills switch.
        public static readonly (Skills.SkillType type, SkillGroup group)[] GameSkills =
        {
            (Skills.SkillType.Swords,      SkillGroup.Combat),
            (Skills.SkillType.Knives,      SkillGroup.Combat),
            (Skills.SkillType.Clubs,       SkillGroup.Combat),
            (Skills.SkillType.Polearms,    SkillGroup.Combat),
            (Skills.SkillType.Spears,      SkillGroup.Combat),
            (Skills.SkillType.Axes,        SkillGroup.Combat),
            (Skills.SkillType.Unarmed,     SkillGroup.Combat),
            (Skills.SkillType.Bows,        SkillGroup.Combat),
            (Skills.SkillType.Crossbows,   SkillGroup.Combat),
            (Skills.SkillType.ElementalMagic, SkillGroup.Combat),
            (Skills.SkillType.BloodMagic,  SkillGroup.Combat),
            (Skills.SkillType.Blocking,    SkillGroup.Combat),
            (Skills.SkillType.Dodge,       SkillGroup.Combat),
            (Skills.SkillType.Pickaxes,    SkillGroup.Life),
            (Skills.SkillType.WoodCutting, SkillGroup.Life),
            (Skills.SkillType.Fishing,     SkillGroup.Life),
            (Skills.SkillType.Cooking,     SkillGroup.Life),
            (Skills.SkillType.Farming,     SkillGroup.Life),
            (Skills.SkillType.Crafting,    SkillGroup.Life),
            (Skills.SkillType.Ride,        SkillGroup.Life),
            (Skills.SkillType.Jump,        SkillGroup.Movement),
            (Skills.SkillType.Sneak,       SkillGroup.Movement),
            (Skills.SkillType.Run,         SkillGroup.Movement),
            (Skills.SkillType.Swim,        SkillGroup.Movement),
        };

        /// <summary>
        /// Filled only by Bind, from GameSkills. A type listed twice keeps its last group.
        /// </summary>
        private static readonly Dictionary<Skills.SkillType, SkillGroup> groupOf = new Dictionary<Skills.SkillType, SkillGroup>();
        /// <summary>
        /// The skill's enum name is its config key. Renaming a SkillType leaves its stored value
        /// behind.
        /// </summary>
        private static readonly Dictionary<Skills.SkillType, ConfigEntry<bool>> keepSkill = new Dictionary<Skills.SkillType, ConfigEntry<bool>>();

        // Binds one keep switch per known skill. A mod's own skill is not in the list,
        // and KeepModdedSkills covers those.
        public static void Bind(ConfigFile config)
        {
            foreach ((Skills.SkillType type, SkillGroup group) in GameSkills)
            {
                groupOf[type] = group;
                keepSkill[type] = config.Bind(
                    "KeepSkillsPerSkill",
                    type.ToString(),
                    false,
                    $"Keep {Words(type)} on death. A {group} skill: with the {group} switch on it is kept whatever this says.");
            }
        }

        public static SkillGroup GroupOf(Skills.SkillType type)
        {
            // Any type not in GameSkills, whether added by another mod or a game skill missing
            // from the list, counts as Other.
            return groupOf.TryGetValue(type, out SkillGroup group) ? group : SkillGroup.Other;
        }

        // Whether a skill is lowered on death. Reads: the All switch; then the switch of
        // the skill's group; then the skill's own switch.
        public static bool Lowers(Skills.SkillType type)
        {
            // All and group switches can only add keeps. A skill's own switch cannot force a loss
            // once its group is kept.
            if (Plugin.KeepAllSkills.Value || GroupKept(GroupOf(type)))
            {
                return false;
            }
            // A skill with no switch of its own is lowered, unless ModdedSkills or All kept it
            // above.
            return !keepSkill.TryGetValue(type, out ConfigEntry<bool> entry) || !entry.Value;
        }

        private static bool GroupKept(SkillGroup group)
        {
            switch (group)
            {
                case SkillGroup.Combat:   return Plugin.KeepCombatSkills.Value;
                case SkillGroup.Life:     return Plugin.KeepLifeSkills.Value;
                case SkillGroup.Movement: return Plugin.KeepMovementSkills.Value;
                default:                  return Plugin.KeepModdedSkills.Value;
            }
        }

        // True when our death handling should replace vanilla's skill loss: this mod is on
        // and the player who died is the local one.
        public static bool Handles(Skills skills)
        {
            // The same local-player rule as DeathPenalty.Handles, but without the Mode check.
            return Plugin.Enabled.Value
                && skills != null && skills.m_player != null
                && skills.m_player == Player.m_localPlayer;
        }

        // Lowers each skill the switches do not keep, and shows the game's skill-loss
        // message when at least one skill was lowered.
        public static void OnDeath(Skills skills)
        {
            // For example, 0.25 × 1 = 0.25, so level 40 drops to 30. With a reduction rate of 0 no
            // level changes, but progress is still reset and the message still shows.
            float deathLowerFactor = skills.m_DeathLowerFactor * Game.m_skillReductionRate;
            var lowered = new List<string>();
            var kept = new List<string>();
            foreach (KeyValuePair<Skills.SkillType, Skills.Skill> pair in skills.m_skillData)
            {
                Skills.Skill skill = pair.Value;
                if (Lowers(pair.Key))
                {
                    float before = skill.m_level;
                    // Proportional loss: a factor between 0 and 1 never takes a level below zero,
                    // and level 0 stays 0.
                    skill.m_level -= skill.m_level * deathLowerFactor;
                    // Progress toward the next level is discarded too.
                    skill.m_accumulator = 0.0f;
                    lowered.Add($"{pair.Key} {before:0.#}>{skill.m_level:0.#}");
                }
                else
                {
                    kept.Add(pair.Key.ToString());
                }
            }
            if (lowered.Count > 0)
            {
                skills.m_player.Message(MessageHud.MessageType.TopLeft, "$msg_skills_lowered");
            }
            // P0 prints the factor as a percentage, so 0.25 shows as about 25 %.
            Plugin.Log.LogInfo($"Death: {lowered.Count} skill(s) lowered by {deathLowerFactor:P0} ({Join(lowered)}), {kept.Count} kept ({Join(kept)})");
        }

        private static string Join(List<string> parts)
        {
            return parts.Count == 0 ? "none" : string.Join(", ", parts);
        }

        // Plain words for the skills whose enum name does not read as one.
        private static string Words(Skills.SkillType type)
        {
            // Only changes the description text. The config key stays type.ToString().
            switch (type)
            {
                case Skills.SkillType.ElementalMagic: return "Elemental magic";
                case Skills.SkillType.BloodMagic:     return "Blood magic";
                case Skills.SkillType.WoodCutting:    return "Wood cutting";
                case Skills.SkillType.Ride:           return "Riding";
                default:                              return type.ToString();
            }
        }
    }
}
