// Stand-in for Valheim's Skills: the game's own skill definitions, levels that grow with
// RaiseSkill (factor × the definition's increase step, to 100 at most) and the console's
// raiseskill/resetskill commands, which find a skill by its type's name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Unarmed }

    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public string m_description = string.Empty;
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public Skill(SkillDef info) => m_info = info;
        public SkillDef m_info;
        public float m_level;
    }

    public List<SkillDef> m_skills = Enum.GetValues(typeof(SkillType)).Cast<SkillType>().Where(t => t != SkillType.None)
        .Select(t => new SkillDef { m_skill = t }).ToList();
    public Player m_player;
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => m_player = GetComponent<Player>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public SkillDef GetSkillDef(SkillType type) => m_skills.FirstOrDefault(def => def.m_skill == type);

    /// <summary>Only the game's own skill types are valid.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSkillValid(SkillType type) => type != SkillType.None && Enum.IsDefined(typeof(SkillType), type);

    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill skill)) return skill;
        SkillDef def = GetSkillDef(skillType);
        if (def == null) return null;
        return m_skillData[skillType] = new Skill(def);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<Skill> GetSkillList() =>
        m_skills.Where(def => IsSkillValid(def.m_skill)).Select(def => GetSkill(def.m_skill)).ToList();

    public float GetSkillFactor(SkillType skillType) => GetSkill(skillType) is Skill skill ? skill.m_level / 100f : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        Skill skill = GetSkill(skillType);
        // The level grows at once by factor times the increase step, capped at 100. In the game,
        // raising a skill fills an accumulator instead, and the level goes up by one point when
        // the accumulator passes the next level's requirement.
        if (skill != null) skill.m_level = Mathf.Min(100f, skill.m_level + factor * skill.m_info.m_increseStep);
    }

    public void ResetSkill(SkillType skillType)
    {
        Skill skill = GetSkill(skillType);
        if (skill != null) skill.m_level = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        Skill skill = FindByName(name);
        if (skill == null) return;
        skill.m_level = Mathf.Clamp(skill.m_level + value, 0f, 100f);
        if (showMessage) Print($"Skill {skill.m_info.m_skill} = {skill.m_level:0.##}");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheatResetSkill(string name)
    {
        Skill skill = FindByName(name);
        if (skill == null) return;
        skill.m_level = 0f;
        Print($"Skill {skill.m_info.m_skill} reset");
    }

    private Skill FindByName(string name)
    {
        SkillDef def = m_skills.FirstOrDefault(d => string.Equals(d.m_skill.ToString(), name, StringComparison.OrdinalIgnoreCase));
        if (def == null) Print("Skill not found " + name);
        return def == null ? null : GetSkill(def.m_skill);
    }

    private static void Print(string text)
    {
        if (Console.instance != null) Console.instance.Print(text);
    }
}
