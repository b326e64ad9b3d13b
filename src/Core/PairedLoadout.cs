/*
 * Decides whether a player's two hands form a supported dual-wield pair and captures that pair as
 * a loadout. TryGet checks only the currently held items. HasAnimationIntent falls back to the
 * hidden right and left items, so a pair can be recognised while the weapons are hidden. Both go
 * through CanPair, which checks each item with IsSupportedWeapon. SelectAttack returns the
 * secondary attack when it is requested and present, and otherwise the primary attack.
 */
using Brivovel.DualMastery.Compatibility;
using Brivovel.DualMastery.Configuration;

namespace Brivovel.DualMastery.Core;

internal readonly struct PairedLoadout
{
    internal Player Owner { get; }
    internal ItemDrop.ItemData MainHand { get; }
    internal ItemDrop.ItemData OffHand { get; }

    private PairedLoadout(
        Player owner,
        ItemDrop.ItemData mainHand,
        ItemDrop.ItemData offHand
    )
    {
        Owner = owner;
        MainHand = mainHand;
        OffHand = offHand;
    }

    internal static bool TryGet(
        Player player,
        out PairedLoadout loadout
    )
    {
        loadout = default;
        if (player == null || !ModSettings.Enabled.Value)
        {
            return false;
        }

        ItemDrop.ItemData main = player.m_rightItem;
        ItemDrop.ItemData off = player.m_leftItem;
        if (!CanPair(main, off))
        {
            return false;
        }

        loadout = new PairedLoadout(player, main, off);
        return true;
    }

    internal static bool HasAnimationIntent(Player player)
    {
        if (player == null || !ModSettings.Enabled.Value)
        {
            return false;
        }

        ItemDrop.ItemData main = player.m_rightItem ?? player.m_hiddenRightItem;
        ItemDrop.ItemData off = player.m_leftItem ?? player.m_hiddenLeftItem;
        return CanPair(main, off);
    }

    internal static bool CanPair(
        ItemDrop.ItemData main,
        ItemDrop.ItemData off
    )
    {
        // The same item object in both slots never counts as a pair.
        if (ReferenceEquals(main, off) ||
            !IsSupportedWeapon(main) ||
            !IsSupportedWeapon(off))
            return false;

        // Without mixed skills allowed, the skill types must match. Two swords pass, while a sword
        // and an axe fail.
        return ModSettings.AllowMixedWeaponSkills.Value ||
            main.m_shared.m_skillType == off.m_shared.m_skillType;
    }

    internal static bool IsSupportedWeapon(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.SharedData shared = item?.m_shared;
        if (shared == null)
        {
            return false;
        }

        if (OdinHorseCompatibility.IsReservedPairWeapon(item))
        {
            return false;
        }

        // An item is supported only if it is a one-handed weapon with no build pieces and a
        // primary attack, and it is not a spear.
        return shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon &&
            shared.m_buildPieces == null &&
            shared.m_attack != null &&
            shared.m_skillType != Skills.SkillType.Spears;
    }

    internal static Attack SelectAttack(
        ItemDrop.ItemData weapon,
        bool secondary
    )
    {
        ItemDrop.ItemData.SharedData shared = weapon?.m_shared;
        if (shared == null)
        {
            return null;
        }

        if (secondary && shared.m_secondaryAttack != null)
        {
            return shared.m_secondaryAttack;
        }

        // Also covers a requested secondary attack that the weapon lacks, so a caller still gets
        // an attack whenever shared data exists.
        return shared.m_attack;
    }
}
