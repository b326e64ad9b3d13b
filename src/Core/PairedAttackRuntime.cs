/*
 * Tracks one paired swing per player, keyed by Unity instance id. It records which Attack is
 * active, whether it is secondary, how many primary triggers have fired, and whether the off-hand
 * strike and mastery award were used. Begin resets this for a new attack, and the Consume and
 * TryConsume methods act as one-shot gates on it. GetOrCreateState starts fresh whenever a
 * different Attack object appears, so counters from an earlier swing do not carry over. It also
 * rewrites m_attackType by reflection, and TryFaceCursor with RestoreFacing briefly turns the
 * local player toward the camera.
 */
using System.Collections.Generic;
using System.Reflection;
using Brivovel.DualMastery.Compatibility;
using Brivovel.DualMastery.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Brivovel.DualMastery.Core;

internal static class PairedAttackRuntime
{
    private sealed class State
    {
        internal Attack Attack;
        internal bool Secondary;
        internal int PrimaryTriggerIndex;
        internal bool OffhandConsumed;
        internal bool MasteryAwarded;
    }

    /// <summary>
    /// Entries stay until ForgetPlayer removes them, so a destroyed player must be forgotten to
    /// drop its entry.
    /// </summary>
    private static readonly Dictionary<int, State> States =
        new Dictionary<int, State>();
    /// <summary>
    /// The field is looked up by name and may be null. In that case NormalizeAttackType does
    /// nothing.
    /// </summary>
    private static readonly FieldInfo AttackTypeField =
        AccessTools.Field(typeof(Attack), "m_attackType");

    internal static void ForgetPlayer(Player player)
    {
        if (player != null)
        {
            States.Remove(player.GetInstanceID());
        }
    }

    internal static void Begin(
        Player player,
        Attack attack,
        bool secondary
    )
    {
        if (player == null || attack == null)
        {
            return;
        }

        int instanceId = player.GetInstanceID();
        // An existing State object is reused and fully reset, so no field from the previous swing
        // survives Begin.
        if (!States.TryGetValue(instanceId, out State state))
        {
            state = new State();
            States[instanceId] = state;
        }

        state.Attack = attack;
        state.Secondary = secondary;
        state.PrimaryTriggerIndex = 0;
        state.OffhandConsumed = false;
        state.MasteryAwarded = false;
        NormalizePrimaryAttackType(player, attack, secondary);
    }

    internal static PrimaryTriggerRole ConsumePrimaryTrigger(
        Player player,
        Attack attack
    )
    {
        State state = GetOrCreateState(player, attack);
        if (state == null || state.Secondary)
        {
            return PrimaryTriggerRole.Ignore;
        }

        // Trace: the first call sees index 0, returns OffhandFirst and marks the off-hand used.
        // The second call returns MainSecond, and the third and later calls return Ignore.
        // Secondary attacks always return Ignore.
        int index = state.PrimaryTriggerIndex++;
        if (index == 0)
        {
            state.OffhandConsumed = true;
            return PrimaryTriggerRole.OffhandFirst;
        }

        return index == 1
            ? PrimaryTriggerRole.MainSecond
            : PrimaryTriggerRole.Ignore;
    }

    /// <summary>
    /// Consumes one externally selected single-window primary signal. Unlike a normal close
    /// paired trigger, the second call is not treated as a main-hand fallback because the
    /// external animation system owns the window and may emit an unrelated second signal.
    /// </summary>
    internal static bool ConsumeExternalSingleWindowPrimary(
        Player player,
        Attack attack
    )
    {
        State state = GetOrCreateState(player, attack);
        if (state == null || state.Secondary)
        {
            return false;
        }

        // Shares PrimaryTriggerIndex with ConsumePrimaryTrigger. Only the first call across both
        // methods for this attack gets true.
        return state.PrimaryTriggerIndex++ == 0;
    }

    internal static bool TryConsumeSameWindowOffhand(
        Player player,
        Attack attack
    )
    {
        State state = GetOrCreateState(player, attack);
        // Once ConsumePrimaryTrigger has returned OffhandFirst, this returns false, so the
        // off-hand fires once per swing.
        if (state == null || state.OffhandConsumed)
        {
            return false;
        }

        state.OffhandConsumed = true;
        return true;
    }

    internal static bool TryConsumeSecondaryOffhand(
        Player player,
        Attack attack
    )
    {
        // If no state matches this attack, the fresh state is marked secondary so this gate can
        // still open. An existing state keeps its own Secondary flag.
        State state = GetOrCreateState(player, attack, secondaryFallback: true);
        if (state == null || !state.Secondary)
        {
            return false;
        }

        return TryConsumeSameWindowOffhand(player, attack);
    }

    internal static bool TryAwardMastery(Player player, Attack attack)
    {
        State state = GetOrCreateState(player, attack);
        // Grants at most one award per Attack object. A new attack instance resets the flag.
        if (state == null || state.MasteryAwarded)
        {
            return false;
        }

        state.MasteryAwarded = true;
        return true;
    }

    private static State GetOrCreateState(
        Player player,
        Attack attack,
        bool secondaryFallback = false
    )
    {
        if (player == null || attack == null)
        {
            return null;
        }

        int instanceId = player.GetInstanceID();
        // Matching is by reference, so a cloned or new Attack instance starts with zeroed
        // counters.
        if (!States.TryGetValue(instanceId, out State state) ||
            state == null ||
            !ReferenceEquals(state.Attack, attack))
        {
            state = new State
            {
                Attack = attack,
                Secondary = secondaryFallback,
                PrimaryTriggerIndex = 0,
                OffhandConsumed = false,
                MasteryAwarded = false
            };
            States[instanceId] = state;
        }

        return state;
    }

    internal static void NormalizePrimaryAttackType(
        Player player,
        Attack attack,
        bool secondary
    )
    {
        NormalizeAttackTypeForPlayer(player, attack, secondary);
    }

    internal static void NormalizeAttackTypeForPlayer(
        Player player,
        Attack attack,
        bool secondary
    )
    {
        // When an external animation system keeps its own primary attack semantics, the attack
        // type is left as is.
        if (ExternalAnimationCompatibility.PreserveExternalPrimaryAttackSemantics(player))
        {
            return;
        }

        NormalizeAttackType(attack, secondary);
    }

    internal static void NormalizeAttackType(Attack attack, bool secondary)
    {
        if (attack == null || AttackTypeField == null || !AttackTypeField.FieldType.IsEnum)
        {
            return;
        }

        try
        {
            // Secondary attacks map to Vertical and primary attacks to Horizontal. If the enum
            // lacks the name, Parse throws, and the failure is only logged at debug level.
            string requested = secondary ? "Vertical" : "Horizontal";
            object value = System.Enum.Parse(AttackTypeField.FieldType, requested, true);
            AttackTypeField.SetValue(attack, value);
        }
        catch (System.Exception exception)
        {
            Plugin.Log.LogDebug(
                "Could not normalize paired attack type: " + exception.Message
            );
        }
    }

    internal static bool TryFaceCursor(
        Player player,
        out Quaternion previousRotation
    )
    {
        previousRotation = Quaternion.identity;
        // Only the local player is turned, and never while external attack semantics are
        // preserved.
        if (player == null ||
            player != Player.m_localPlayer ||
            ExternalAnimationCompatibility.PreserveExternalPrimaryAttackSemantics(player))
        {
            return false;
        }

        var forward = Vector3.zero;
        if (GameCamera.instance != null)
        {
            forward = GameCamera.instance.transform.forward;
        }
        forward.y = 0f;
        // A camera pointing nearly straight up or down leaves almost no horizontal direction.
        // Below a squared length of 0.0001, which is a length of 0.01, no turn happens.
        if (forward.sqrMagnitude < 0.0001f)
        {
            return false;
        }

        forward.Normalize();
        // The old rotation is saved before being overwritten so the caller can pass it to
        // RestoreFacing.
        previousRotation = player.transform.rotation;
        player.transform.rotation = Quaternion.LookRotation(forward, Vector3.up);
        return true;
    }

    internal static void RestoreFacing(
        Player player,
        bool changed,
        Quaternion previousRotation
    )
    {
        // When changed is false, previousRotation is only identity and must not be applied.
        if (changed && player != null)
        {
            player.transform.rotation = previousRotation;
        }
    }
}
