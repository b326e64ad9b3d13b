// Stand-in for the SkillsReworked mod: its plug-in and the three static members Dual Mastery's
// bridge calls. It manages the skills other mods add (types the game does not define), once
// RefreshMapping has seen them on a player, and reports their level as the effective one.
using System;
using System.Collections.Generic;
using BepInEx;

namespace SkillsReworked
{
    [BepInPlugin("M2Valheim.SkillsReworked", "SkillsReworked", "1.0.0")]
    public class SkillsReworkedPlugin : BaseUnityPlugin
    {
        private static readonly HashSet<Skills.SkillType> Managed = new HashSet<Skills.SkillType>();

        public static bool IsManaged(Skills.SkillType type) => Managed.Contains(type);

        public static bool TryGetEffectiveSkillLevel(Player player, Skills.SkillType type, out float level)
        {
            level = 0f;
            if (player == null || !IsManaged(type) || player.GetSkills() == null) return false;
            Skills.Skill skill = player.GetSkills().GetSkill(type);
            if (skill == null) return false;
            level = skill.m_level;
            return true;
        }

        public static void RefreshMapping(Player player)
        {
            if (player == null || player.GetSkills() == null) return;
            foreach (Skills.SkillDef def in player.GetSkills().m_skills)
            {
                if (!Enum.IsDefined(typeof(Skills.SkillType), def.m_skill)) Managed.Add(def.m_skill);
            }
        }
    }
}
