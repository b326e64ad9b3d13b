/*
 * Keeps the custom skill's SkillDef in each Skills component's m_skills list and makes the game's
 * skill lookups, validity checks and cheat commands accept it. EnsureDefinitionInList is the
 * shared gate: it adds the definition once and returns false when another SkillDef already uses
 * the same id, and each patch then leaves the skill alone. The Awake and Player.Load hooks also
 * refresh the SkillsReworked mapping. The cheat raise and reset commands hand off to the original
 * method when SkillsReworked manages the skill.
 */
namespace Brivovel.DualMastery.Progression;

using Brivovel.DualMastery.Compatibility;
using Brivovel.DualMastery;
using HarmonyLib;
using UnityEngine;

[HarmonyPatch]
internal static class MasterySkillPatches
{
    /// <summary>
    /// _collisionLogged limits the error to one log line per session; _idCollision is overwritten
    /// by every check, so it reflects the list checked most recently.
    /// </summary>
    private static bool _collisionLogged;
    private static bool _idCollision;
    internal static bool HasIdCollision => _idCollision;

    private static bool EnsureDefinitionInList(System.Collections.Generic.List<Skills.SkillDef> definitions)
    {
        if (definitions == null)
        {
            return false;
        }

        var ownDefinition = MasterySkill.Definition;
        var alreadyPresent = false;
        var foreignDefinition = false;
        // Looks at every entry with the skill's id and tells the cached instance (by reference)
        // apart from any other object; for example, a list holding our definition plus another
        // object with id 874298 counts as a collision.
        for (var index = 0; index < definitions.Count; index++)
        {
            var definition = definitions[index];
            if (definition == null || definition.m_skill != MasterySkill.Type)
            {
                continue;
            }

            if (ReferenceEquals(definition, ownDefinition))
            {
                alreadyPresent = true;
            }
            else
            {
                foreignDefinition = true;
            }
        }

        _idCollision = foreignDefinition;
        if (foreignDefinition)
        {
            if (!_collisionLogged && Plugin.Log != null)
            {
                _collisionLogged = true;
                Plugin.Log.LogError(
                    $"Dual Mastery skill ID collision: {MasterySkill.NumericId} is already registered by another SkillDef. " +
                    "Dual Mastery will keep gameplay active at skill-0 scaling, but it will not overwrite, raise, reset, or resolve that foreign skill as Dual Mastery.");
            }
            // On a collision the list is left untouched, and callers do not substitute our
            // definition.
            return false;
        }

        if (!alreadyPresent)
        {
            definitions.Add(ownDefinition);
        }

        return true;
    }

    private static bool EnsureDefinition(Skills skills)
    {
        return skills != null && EnsureDefinitionInList(skills.m_skills);
    }

    /// <summary>
    /// The refresh runs only when the definition is registered without a collision and GetSkill
    /// returns a skill for a player; any exception is logged at debug level and swallowed.
    /// </summary>
    private static void SeedAndRefresh(Skills skills)
    {
        if (skills == null || !EnsureDefinition(skills))
        {
            return;
        }

        try
        {
            var skill = skills.GetSkill(MasterySkill.Type);
            var player = skills.m_player;
            if (skill != null && player != null)
            {
                SkillsReworkedCompatibility.RefreshMapping(player);
            }
        }
        catch (System.Exception error)
        {
            if (Plugin.Log != null)
            {
                Plugin.Log.LogDebug(
                    $"Dual Mastery custom-skill seed/SkillsReworked refresh failed safely: {error.GetBaseException().Message}");
            }
        }
    }

    /// <summary>
    /// Highest priority and ordered before SkillsReworked, so that mod's own Awake hooks find the
    /// definition already listed.
    /// </summary>
    [HarmonyPatch(typeof(Skills), nameof(Skills.Awake))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    [HarmonyBefore("M2Valheim.SkillsReworked")]
    private static void SkillsAwakePrefix(Skills __instance)
    {
        // Register the definition before the original Awake runs.
        EnsureDefinition(__instance);
    }

    /// <summary>
    /// Runs last and after SkillsReworked, so the mapping refresh sees that mod's setup.
    /// </summary>
    [HarmonyPatch(typeof(Skills), nameof(Skills.Awake))]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    [HarmonyAfter("M2Valheim.SkillsReworked")]
    private static void SkillsAwakePostfix(Skills __instance)
    {
        SeedAndRefresh(__instance);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    [HarmonyAfter("M2Valheim.SkillsReworked")]
    private static void PlayerLoadPostfix(Player __instance)
    {
        if (__instance != null)
        {
            SeedAndRefresh(__instance.GetSkills());
        }
    }

    [HarmonyPatch(typeof(Skills), nameof(Skills.GetSkillList))]
    [HarmonyPrefix]
    private static void SeedBeforeSkillList(Skills __instance)
    {
        EnsureDefinition(__instance);
    }

    /// <summary>
    /// Forces IsSkillValid to true for our id only when registration succeeded; other ids keep the
    /// original result.
    /// </summary>
    [HarmonyPatch(typeof(Skills), nameof(Skills.IsSkillValid))]
    [HarmonyPostfix]
    private static void AcceptCustomSkill(Skills __instance, Skills.SkillType type, ref bool __result)
    {
        if (type == MasterySkill.Type && EnsureDefinition(__instance))
        {
            __result = true;
        }
    }

    /// <summary>
    /// Substitutes our definition for our id; on a collision the original result is left as it is.
    /// </summary>
    [HarmonyPatch(typeof(Skills), nameof(Skills.GetSkillDef))]
    [HarmonyPostfix]
    private static void SupplyDefinition(Skills __instance, Skills.SkillType type, ref Skills.SkillDef __result)
    {
        if (type != MasterySkill.Type)
        {
            return;
        }

        if (EnsureDefinition(__instance))
        {
            __result = MasterySkill.Definition;
        }
    }

    [HarmonyPatch(typeof(Skills), nameof(Skills.CheatRaiseSkill))]
    [HarmonyPrefix]
    private static bool RaiseCustomSkill(Skills __instance, string name, float value, bool showMessage)
    {
        if (!MasterySkill.MatchesCheatName(name))
        {
            return true;
        }

        if (__instance != null)
        {
            EnsureDefinition(__instance);
        }

        // HasIdCollision reflects the EnsureDefinition call just above when __instance is
        // non-null; with a null instance it keeps whatever the last check left.
        if (HasIdCollision)
        {
            if (showMessage && Console.instance != null)
            {
                Console.instance.Print($"Dual Mastery skill ID {MasterySkill.NumericId} is occupied by another mod; command ignored.");
            }
            return false;
        }

        // When SkillsReworked manages the skill, the mapping is refreshed and the original command
        // runs instead of this one.
        if (SkillsReworkedCompatibility.IsManaged(MasterySkill.Type))
        {
            var ownerForSync = __instance != null ? __instance.m_player : null;
            if (ownerForSync != null)
            {
                SkillsReworkedCompatibility.RefreshMapping(ownerForSync);
            }
            return true;
        }

        if (__instance == null)
        {
            return false;
        }

        EnsureDefinition(__instance);
        var skill = __instance.GetSkill(MasterySkill.Type);
        if (skill != null)
        {
            // Raises the level directly, clamped to 0..100; for example, level 95 raised by 10
            // becomes 100, and a negative value can lower the level to 0.
            skill.m_level = Mathf.Clamp(skill.m_level + value, 0f, 100f);
        }
        if (showMessage && Console.instance != null)
        {
            Console.instance.Print($"Dual Mastery raised by {value}");
        }
        return false;
    }

    [HarmonyPatch(typeof(Skills), nameof(Skills.CheatResetSkill))]
    [HarmonyPrefix]
    private static bool ResetCustomSkill(Skills __instance, string name)
    {
        if (!MasterySkill.MatchesCheatName(name))
        {
            return true;
        }

        if (__instance != null)
        {
            EnsureDefinition(__instance);
        }

        if (HasIdCollision)
        {
            if (Console.instance != null)
            {
                Console.instance.Print($"Dual Mastery skill ID {MasterySkill.NumericId} is occupied by another mod; reset ignored.");
            }
            return false;
        }

        if (SkillsReworkedCompatibility.IsManaged(MasterySkill.Type))
        {
            var ownerForSync = __instance != null ? __instance.m_player : null;
            if (ownerForSync != null)
            {
                SkillsReworkedCompatibility.RefreshMapping(ownerForSync);
            }
            return true;
        }

        if (__instance != null)
        {
            // The reset goes through the game's ResetSkill for our id, and returning false stops
            // the original command.
            __instance.ResetSkill(MasterySkill.Type);
        }
        return false;
    }

    [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
    [HarmonyPrefix]
    private static void EnsureBeforeRaise(Skills __instance, Skills.SkillType skillType)
    {
        if (skillType == MasterySkill.Type)
        {
            EnsureDefinition(__instance);
        }
    }
}
