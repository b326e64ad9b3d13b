/*
 * Defines the custom skill: a fixed numeric id cast to Skills.SkillType, a SkillDef that is built
 * once and cached, and a loose name matcher used by the console commands.
 */
namespace Brivovel.DualMastery.Progression;

using Brivovel.DualMastery.Assets;

internal static class MasterySkill
{
    internal const int NumericId = 874_298;
    internal const string DisplayName = "Dual Mastery";
    internal const string DescriptionKey = "$brivovel_dualmastery_tooltip";

    internal static readonly Skills.SkillType Type = (Skills.SkillType)NumericId;

    private static Skills.SkillDef _definition;

    internal static void Initialize()
    {
        // Builds the definition once. Definition does the same lazily, so both return one shared
        // instance, which MasterySkillPatches compares by reference.
        _definition ??= CreateDefinition();
    }

    internal static Skills.SkillDef Definition => _definition ??= CreateDefinition();

    private static Skills.SkillDef CreateDefinition()
    {
        return new Skills.SkillDef
        {
            m_skill = Type,
            m_icon = ContentPack.SkillIcon,
            m_description = DescriptionKey,
            m_increseStep = 1f
        };
    }

    /// <summary>
    /// Cheat names use the same matching as external names.
    /// </summary>
    internal static bool MatchesCheatName(string value)
    {
        return MatchesExternalName(value);
    }

    internal static bool MatchesExternalName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Trimming and removing $, _, - and spaces turns inputs such as "$dual_mastery" or "Dual
        // Mastery" into "dualmastery", which then matches case-insensitively, and the bare id
        // "874298" matches too.
        var normalized = value.Trim()
            .Replace("$", string.Empty)
            .Replace("_", string.Empty)
            .Replace("-", string.Empty)
            .Replace(" ", string.Empty);

        return normalized.Equals("DualMastery", System.StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("DualWield", System.StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("QuaroZa", System.StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("skill874298", System.StringComparison.OrdinalIgnoreCase)
            || normalized.Equals(NumericId.ToString(System.Globalization.CultureInfo.InvariantCulture), System.StringComparison.OrdinalIgnoreCase);
    }
}
