/*
 * Turns the mastery skill level and mod settings into the multipliers a paired off-hand swing
 * uses: damage, force, extra resource cost, XP and animation speed. Mastery yields a value from 0
 * to 1. The damage, force and resource factors interpolate between configured zero-mastery and
 * max-mastery settings using that value. ResourceQuote carries a stamina, eitr and health cost
 * triple whose parts are never negative.
 */
using Brivovel.DualMastery.Compatibility;
using Brivovel.DualMastery.Configuration;
using Brivovel.DualMastery.Progression;
using UnityEngine;

namespace Brivovel.DualMastery.Core;

internal struct ResourceQuote
{
    internal float Stamina { get; private set; }
    internal float Eitr { get; private set; }
    internal float Health { get; private set; }

    internal ResourceQuote(float stamina, float eitr, float health)
    {
        // Every component is floored at zero, so Scale with a negative factor gives an all-zero
        // quote rather than a refund.
        Stamina = Mathf.Max(0f, stamina);
        Eitr = Mathf.Max(0f, eitr);
        Health = Mathf.Max(0f, health);
    }

    internal ResourceQuote Scale(float factor)
    {
        return new ResourceQuote(Stamina * factor, Eitr * factor, Health * factor);
    }

    internal ResourceQuote Add(ResourceQuote other)
    {
        return new ResourceQuote(
            Stamina + other.Stamina,
            Eitr + other.Eitr,
            Health + other.Health
        );
    }
}

internal static class CombatPolicy
{
    internal static float Mastery(Player player)
    {
        // A skill id collision forces mastery to 0, so every factor falls back to its zero-mastery
        // setting.
        if (MasterySkillPatches.HasIdCollision)
        {
            return 0f;
        }

        if (SkillsReworkedCompatibility.TryGetEffectiveSkillLevel(
            player,
            MasterySkill.Type,
            out float adjustedLevel
        ))
        {
            // The compatibility level is on a 0 to 100 scale. For example, 55 becomes 0.55, and
            // anything above 100 clamps to 1.
            return Mathf.Clamp01(adjustedLevel / 100f);
        }

        return player != null
            ? Mathf.Clamp01(player.GetSkillFactor(MasterySkill.Type))
            : 0f;
    }

    internal static float DamageFactor(
        Player player,
        bool secondary
    )
    {
        float maximum = ModSettings.OffhandDamageAtMax.Value;
        float zero = ModSettings.OffhandDamageAtZero.Value;
        // Example: zero 0.5, max 1.0 and mastery 0.4 give 0.7. A secondary multiplier of 0.8 and a
        // paired scale of 1 then return 0.56.
        float skillFactor = Mathf.Lerp(zero, maximum, Mastery(player));
        float roleFactor = secondary
            ? Mathf.Max(0f, ModSettings.SecondaryDamageMultiplier.Value)
            : 1f;
        float finalScale = Mathf.Max(0f, ModSettings.PairedDamageScale.Value);
        return Mathf.Max(0f, skillFactor * roleFactor * finalScale);
    }

    internal static float ForceFactor(Player player)
    {
        float maximum = ModSettings.OffhandForceAtMax.Value;
        float zero = ModSettings.OffhandForceAtZero.Value;
        return Mathf.Max(0f, Mathf.Lerp(zero, maximum, Mastery(player)));
    }

    internal static float ExtraResourceFactor(
        Player player,
        bool secondary
    )
    {
        float baseRatio = secondary
            ? ModSettings.SecondaryExtraResourceRatio.Value
            : ModSettings.PrimaryExtraResourceRatio.Value;
        // Example: base ratio 0.5, discount setting 0.4 and full mastery give 0.5 × (1 − 0.4) =
        // 0.3. The setting is clamped first, so the discount never exceeds the whole ratio.
        float discount = Mathf.Clamp01(ModSettings.ResourceDiscountAtMaxMastery.Value)
            * Mastery(player);
        return Mathf.Max(0f, baseRatio * (1f - discount));
    }

    internal static float MasteryXp(bool secondary)
    {
        if (MasterySkillPatches.HasIdCollision ||
            !ModSettings.MasteryProgressionEnabled.Value)
        {
            return 0f;
        }

        float baseXp = secondary
            ? ModSettings.SecondaryMasteryXp.Value
            : ModSettings.PrimaryMasteryXp.Value;
        // The multiplier is floored on its own, so a negative multiplier yields 0 instead of
        // flipping the sign of the base XP.
        return Mathf.Max(
            0f,
            baseXp * Mathf.Max(0f, ModSettings.MasteryXpMultiplier.Value)
        );
    }

    internal static float AnimationSpeed(bool secondary)
    {
        float value = secondary
            ? ModSettings.SecondaryAnimationSpeed.Value
            : ModSettings.PrimaryAnimationSpeed.Value;
        // Keeps the configured speed between 0.05 and 5 whatever value the setting holds.
        return Mathf.Clamp(value, 0.05f, 5f);
    }
}
