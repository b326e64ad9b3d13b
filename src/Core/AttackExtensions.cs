using UnityEngine;

namespace Brivovel.DualMastery.Core;

internal static class AttackExtensions
{
    /// <summary>
    /// Sets the attack up as started by this character with this weapon, then delivers its hit at
    /// once through the attack's own trigger. No animation is started, so the strike lands inside
    /// the triggering swing with whatever multipliers the caller set on the attack.
    /// </summary>
    internal static void StartWithoutAnimation(
        this Attack attack,
        Humanoid character,
        Rigidbody body,
        VisEquipment visEquipment,
        ItemDrop.ItemData weapon,
        float attackDrawPercentage
    )
    {
        attack.m_character = character;
        attack.m_body = body;
        attack.m_visEquipment = visEquipment;
        attack.m_weapon = weapon;
        attack.m_attackDrawPercentage = attackDrawPercentage;
        attack.OnAttackTrigger();
    }
}
