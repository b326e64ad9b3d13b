/*
 * Prices and launches off-hand attacks. Quote clones an attack template, binds it to the player
 * and weapon at full draw, and reads its stamina, eitr and health costs into a ResourceQuote.
 * Execute clones the off-hand's selected attack and scales damage, force and stagger by
 * CombatPolicy factors. It then normalizes the attack type and starts the clone without animation
 * at the source attack's draw. Both catch exceptions, log a warning and report failure instead of
 * throwing.
 */
using System;
using Brivovel.DualMastery.Compatibility;
using UnityEngine;

namespace Brivovel.DualMastery.Core;

internal static class OffhandAttackEngine
{
    private static bool TryCreateCostProbe(
        Player player,
        ItemDrop.ItemData weapon,
        Attack template,
        out Attack probe
    )
    {
        probe = null;
        if (player == null || weapon == null || template == null)
        {
            return false;
        }

        try
        {
            // The clone keeps the template unchanged. Forcing the draw to 1 makes the quote
            // reflect the full-draw cost.
            var attack = template.Clone();
            attack.m_character = player;
            attack.m_weapon = weapon;
            attack.m_attackDrawPercentage = 1f;
            probe = attack;
            return true;
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning(
                "Could not create off-hand resource probe: " + exception.Message
            );
            return false;
        }
    }

    internal static ResourceQuote Quote(
        Player player,
        ItemDrop.ItemData weapon,
        Attack template
    )
    {
        if (!TryCreateCostProbe(player, weapon, template, out var attack))
        {
            // On failure the default quote is all zeros, so a caller charging it takes nothing.
            return default;
        }

        return new ResourceQuote(
            attack.GetAttackStamina(),
            attack.GetAttackEitr(),
            attack.GetAttackHealth()
        );
    }

    internal static bool Execute(
        PairedLoadout loadout,
        Attack source,
        bool secondary
    )
    {
        // Only the owning process starts the attack. Any other copy of the player returns false
        // without side effects.
        if (loadout.Owner == null ||
            !NetworkAuthority.IsOwner(loadout.Owner) ||
            loadout.OffHand == null ||
            source == null)
            return false;

        var offhandAttack = PairedLoadout.SelectAttack(
            loadout.OffHand,
            secondary
        );
        if (offhandAttack == null)
        {
            return false;
        }

        // The main swing's draw, clamped to 0 through 1, is reused so the off-hand strike matches
        // it.
        var defaultDraw = Mathf.Clamp01(source.m_attackDrawPercentage);
        var damageFactor = CombatPolicy.DamageFactor(loadout.Owner, secondary);
        var forceFactor = CombatPolicy.ForceFactor(loadout.Owner);
        try
        {
            // SelectAttack returns the attack stored on the item's shared data. Scaling a clone
            // keeps the multipliers from compounding on that shared object swing after swing.
            var offhand = offhandAttack.Clone();
            offhand.m_damageMultiplier *= damageFactor;
            offhand.m_forceMultiplier *= forceFactor;
            // Stagger is scaled by the force factor, not by a separate setting.
            offhand.m_staggerMultiplier *= forceFactor;
            PairedAttackRuntime.NormalizeAttackTypeForPlayer(
                loadout.Owner,
                offhand,
                secondary
            );
            offhand.StartWithoutAnimation(
                loadout.Owner,
                loadout.Owner.m_body,
                loadout.Owner.m_visEquipment,
                loadout.OffHand,
                defaultDraw
            );
            return true;
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning(
                "Could not execute off-hand attack: " + exception.Message
            );
            return false;
        }
    }
}
