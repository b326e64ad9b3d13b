/*
 * Harmony patches on Humanoid.StartAttack and Humanoid.OnAttackTrigger that, for a locally owned
 * player with a paired loadout, charge both weapons' costs and route each attack trigger to the
 * main or off hand. The StartAttack prefix checks the combined cost and may block the attack, and
 * its postfix pays the off-hand share and starts the paired runtime, with a StartQuote passed
 * between them. The trigger prefix decides which hand a trigger belongs to, and its postfix runs
 * the off-hand strike and awards mastery, using a TriggerState. Both pairs turn the player toward
 * the cursor and restore the earlier rotation.
 */
namespace Brivovel.DualMastery.Patches;

using System;
using Brivovel.DualMastery.Compatibility;
using Brivovel.DualMastery.Core;
using Brivovel.DualMastery.Progression;
using HarmonyLib;
using UnityEngine;

[HarmonyPatch]
internal static class CombatPatches
{
    /// <summary>
    /// Passed from the StartAttack prefix to its postfix; Active is set only when every combined
    /// cost check passed, and Extra is the scaled off-hand share that the postfix charges.
    /// </summary>
    private struct StartQuote
    {
        internal bool Active;
        internal ResourceQuote Extra;
        internal Player Player;
        internal bool Secondary;
        internal bool FacingChanged;
        internal Quaternion PreviousRotation;
    }

    /// <summary>
    /// Passed from the trigger prefix to its postfix; Paired marks that the prefix found a paired
    /// loadout, and the last three flags record which trigger path was taken.
    /// </summary>
    private struct TriggerState
    {
        internal Player Player;
        internal bool Changed;
        internal Quaternion PreviousRotation;
        internal bool Paired;
        internal bool Secondary;
        internal bool PrimaryMainWindow;
        internal bool ExternalSingleWindowPrimary;
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    [HarmonyPrefix]
    private static bool CheckCombinedResources(Humanoid __instance, bool secondaryAttack, ref bool __result, out StartQuote __state)
    {
        __state = default;
        if (__instance is not Player player
            || !NetworkAuthority.IsOwner(player)
            || !PairedLoadout.TryGet(player, out var loadout))
        {
            return true;
        }

        __state.Player = player;
        __state.Secondary = secondaryAttack;
        // Facing is turned before the cost checks, so every early return after this point restores
        // it and clears FacingChanged, which keeps the postfix from restoring it a second time.
        __state.FacingChanged = PairedAttackRuntime.TryFaceCursor(player, out __state.PreviousRotation);
        var mainAttack = PairedLoadout.SelectAttack(loadout.MainHand, secondaryAttack);
        var offhandAttack = PairedLoadout.SelectAttack(loadout.OffHand, secondaryAttack);
        if (mainAttack == null || offhandAttack == null)
        {
            PairedAttackRuntime.RestoreFacing(player, __state.FacingChanged, __state.PreviousRotation);
            __state.FacingChanged = false;
            return true;
        }
        var mainQuote = OffhandAttackEngine.Quote(player, loadout.MainHand, mainAttack);
        var offhandQuote = OffhandAttackEngine.Quote(player, loadout.OffHand, offhandAttack);
        // The off-hand quote is scaled by a policy factor for this player and button and then
        // added to the main-hand quote, so the checks below test the combined total.
        var extraQuote = offhandQuote.Scale(CombatPolicy.ExtraResourceFactor(player, secondaryAttack));
        var totalQuote = mainQuote.Add(extraQuote);

        // Blocking sets __result false and skips the original method, so nothing is spent and no
        // attack starts; the eitr and health checks below follow the same pattern.
        if (totalQuote.Stamina > 0f && !player.HaveStamina(totalQuote.Stamina))
        {
            PairedAttackRuntime.RestoreFacing(player, __state.FacingChanged, __state.PreviousRotation);
            __state.FacingChanged = false;
            __result = false;
            return false;
        }

        if (totalQuote.Eitr > 0f && !player.HaveEitr(totalQuote.Eitr))
        {
            PairedAttackRuntime.RestoreFacing(player, __state.FacingChanged, __state.PreviousRotation);
            __state.FacingChanged = false;
            __result = false;
            return false;
        }

        if (totalQuote.Health > 0f && !player.HaveHealth(totalQuote.Health))
        {
            PairedAttackRuntime.RestoreFacing(player, __state.FacingChanged, __state.PreviousRotation);
            __state.FacingChanged = false;
            __result = false;
            return false;
        }

        __state.Active = true;
        __state.Extra = extraQuote;
        return true;
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    [HarmonyPostfix]
    private static void PayOffhandSurcharge(bool __result, StartQuote __state, Humanoid __instance)
    {
        if (__result && __state.Active
            && __instance is Player player)
        {
            if (__state.Extra.Stamina > 0f) player.UseStamina(__state.Extra.Stamina);
            if (__state.Extra.Eitr > 0f) player.UseEitr(__state.Extra.Eitr);
            if (__state.Extra.Health > 0f) player.UseHealth(__state.Extra.Health);
            if (player.m_currentAttack != null)
            {
                PairedAttackRuntime.Begin(player, player.m_currentAttack, __state.Secondary);
            }
        }
        else
        {
            // FacingChanged is false here when the prefix already restored facing or exited before
            // turning the player.
            PairedAttackRuntime.RestoreFacing(__state.Player, __state.FacingChanged, __state.PreviousRotation);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.OnAttackTrigger))]
    [HarmonyPrefix]
    private static bool RoutePairedAttackTrigger(Humanoid __instance, out TriggerState __state)
    {
        __state = default;
        if (__instance is not Player player
            || !NetworkAuthority.IsOwner(player)
            || player.m_currentAttack == null)
        {
            return true;
        }

        if (!PairedLoadout.TryGet(player, out var loadout))
        {
            return true;
        }

        __state.Player = player;
        __state.Paired = true;
        __state.Secondary = player.m_currentAttackIsSecondary;
        __state.Changed = PairedAttackRuntime.TryFaceCursor(player, out __state.PreviousRotation);

        var attack = player.m_currentAttack;
        PairedAttackRuntime.NormalizePrimaryAttackType(player, attack, __state.Secondary);
        if (__state.Secondary)
        {
            return true;
        }

        // When an external animation mod keeps its own primary semantics, a refused
        // ConsumeExternalSingleWindowPrimary skips the original trigger. Otherwise the main strike
        // runs, and the postfix tries the off-hand strike in the same window.
        if (ExternalAnimationCompatibility.PreserveExternalPrimaryAttackSemantics(player))
        {
            if (!PairedAttackRuntime.ConsumeExternalSingleWindowPrimary(player, attack))
            {
                return false;
            }
            __state.ExternalSingleWindowPrimary = true;
            return true;
        }

        // Otherwise the role decides the outcome: the off-hand strike replaces the original
        // trigger, the main-hand role lets the original run, and any other role suppresses the
        // trigger.
        switch (PairedAttackRuntime.ConsumePrimaryTrigger(player, attack))
        {
            case PrimaryTriggerRole.OffhandFirst:
                OffhandAttackEngine.Execute(loadout, attack, false);
                return false;
            case PrimaryTriggerRole.MainSecond:
                __state.PrimaryMainWindow = true;
                return true;
            default:
                return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.OnAttackTrigger))]
    [HarmonyPostfix]
    private static void FinishPairedAttackTrigger(Humanoid __instance, TriggerState __state)
    {
        try
        {
            // Exits unless the prefix marked this trigger as paired and the player still owns a
            // paired loadout and a current attack; the finally block restores facing in every
            // case.
            if (!__state.Paired
                || __instance is not Player player
                || !NetworkAuthority.IsOwner(player)
                || !PairedLoadout.TryGet(player, out var loadout))
            {
                return;
            }

            var attack = player.m_currentAttack;
            if (attack == null)
            {
                return;
            }

            var triggerWasConsumed = false;
            // For secondary attacks the original trigger has already run, and the off hand fires
            // here only if the runtime allows it.
            if (__state.Secondary)
            {
                PairedAttackRuntime.NormalizePrimaryAttackType(player, attack, true);
                if (PairedAttackRuntime.TryConsumeSecondaryOffhand(player, attack)
                    && OffhandAttackEngine.Execute(loadout, attack, true))
                {
                    triggerWasConsumed = true;
                }
            }
            else if (__state.ExternalSingleWindowPrimary)
            {
                if (PairedAttackRuntime.TryConsumeSameWindowOffhand(player, attack)
                    && OffhandAttackEngine.Execute(loadout, attack, false))
                {
                    triggerWasConsumed = true;
                }
            }
            else if (__state.PrimaryMainWindow)
            {
                // The main-hand window already ran in the original trigger, so it counts as
                // consumed without a second strike.
                triggerWasConsumed = true;
            }

            // Award mastery only for a consumed trigger.
            if (triggerWasConsumed
                && PairedAttackRuntime.TryAwardMastery(player, attack))
            {
                var xp = CombatPolicy.MasteryXp(__state.Secondary);
                if (xp > 0f)
                {
                    player.RaiseSkill(MasterySkill.Type, xp);
                }
            }
        }
        finally
        {
            PairedAttackRuntime.RestoreFacing(__state.Player, __state.Changed, __state.PreviousRotation);
        }
    }
}
