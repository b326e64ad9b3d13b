/*
 * Harmony hooks that keep dual-wield visuals in step with game state. Player Awake and Update
 * postfixes refresh the animation controller and mounted pose, and Update also refreshes playback
 * speed. Prefixes on StartAttack and on local and remote animation triggers refresh the controller
 * just before an attack or trigger plays. Those hooks are ordered after three named external mods
 * at the lowest priority. OnDestroy clears per-player state in four places, and two VisEquipment
 * hooks mirror trail emission and place a second back weapon.
 */
using Brivovel.DualMastery.Assets;
using Brivovel.DualMastery.Compatibility;
using Brivovel.DualMastery.Core;
using HarmonyLib;
using UnityEngine;

namespace Brivovel.DualMastery.Patches;

[HarmonyPatch]
internal static class VisualPatches
{
    [HarmonyPatch(typeof(Player), "Awake")]
    [HarmonyPostfix]
    [HarmonyAfter("ishid4.mods.betterarchery", "Raelaziel.OdinHorse", "windstride.bowanimations")]
    [HarmonyPriority(Priority.Last)]
    private static void InitializeVisualState(Player __instance)
    {
        if (__instance != null)
        {
            AnimationControllerService.Refresh(__instance);
            MountedDualWieldPose.Ensure(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    [HarmonyPostfix]
    // External owners may replace procedural poses after their visual systems update.
    // This refresh runs last so its final controller and bridge intent remain runtime authoritative.
    [HarmonyAfter("ishid4.mods.betterarchery", "Raelaziel.OdinHorse", "windstride.bowanimations")]
    [HarmonyPriority(Priority.Last)]
    private static void RefreshVisualState(Player __instance)
    {
        // Equipment state is sanitized before the refreshes, so they read the sanitized state.
        EquipmentPatches.SanitizeRuntimeState(__instance);

        AnimationControllerService.Refresh(__instance);
        AnimationPlaybackSpeed.Refresh(__instance);
        MountedDualWieldPose.Ensure(__instance);
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    [HarmonyPrefix]
    [HarmonyAfter("ishid4.mods.betterarchery", "Raelaziel.OdinHorse", "windstride.bowanimations")]
    [HarmonyPriority(Priority.Last)]
    private static void RefreshBeforeLocalAttack(Humanoid __instance)
    {
        // StartAttack is shared with non-player humanoids, so only players trigger a refresh.
        if (__instance is Player player && player != null)
        {
            AnimationControllerService.Refresh(player);
        }
    }

    [HarmonyPatch(typeof(ZSyncAnimation), nameof(ZSyncAnimation.SetTrigger))]
    [HarmonyPrefix]
    [HarmonyAfter("ishid4.mods.betterarchery", "Raelaziel.OdinHorse", "windstride.bowanimations")]
    [HarmonyPriority(Priority.Last)]
    private static void RefreshBeforeLocalAnimationTrigger(
        ZSyncAnimation __instance,
        string name
    )
    {
        // Both the local trigger call and the remote RPC feed one shared check.
        RefreshBeforeTrigger(__instance, name);
    }

    [HarmonyPatch(typeof(ZSyncAnimation), "RPC_SetTrigger")]
    [HarmonyPrefix]
    [HarmonyAfter("ishid4.mods.betterarchery", "Raelaziel.OdinHorse", "windstride.bowanimations")]
    [HarmonyPriority(Priority.Last)]
    private static void RefreshBeforeRemoteAnimationTrigger(
        ZSyncAnimation __instance,
        string name
    )
    {
        RefreshBeforeTrigger(__instance, name);
    }

    private static void RefreshBeforeTrigger(
        ZSyncAnimation syncAnimation,
        string name
    )
    {
        // Valheim also uses this generic method for body equipment, such as `equip_hip`.
        if (string.Equals(name, "equip_hip", System.StringComparison.Ordinal))
        {
            return;
        }

        // The Player is looked up on the same object as the sync component, so triggers on
        // non-player objects are ignored.
        var player = syncAnimation != null
            ? syncAnimation.GetComponent<Player>()
            : null;
        if (player != null)
        {
            AnimationControllerService.Refresh(player);
        }
    }

    [HarmonyPatch(typeof(Player), "OnDestroy")]
    [HarmonyPostfix]
    private static void CleanupPlayerState(Player __instance)
    {
        if (__instance == null)
        {
            return;
        }

        // Each registry keyed by this player is cleared so no entry outlives the destroyed
        // instance.
        EquipmentPatches.ForgetPlayer(__instance);
        PairedAttackRuntime.ForgetPlayer(__instance);
        WindstrideCompatibility.ForgetPlayer(__instance);
        BetterArcheryCompatibility.ForgetTrackingForExternalOwner(__instance);
    }

    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetWeaponTrails))]
    [HarmonyPostfix]
    private static void MirrorTrailStateToOffhand(
        VisEquipment __instance,
        bool enabled
    )
    {
        GameObject offhand = __instance != null ? __instance.m_leftItemInstance : null;
        if (offhand == null)
        {
            return;
        }

        // Passing true includes inactive children, so trails on disabled objects are switched as
        // well.
        MeleeWeaponTrail[] trails = offhand.GetComponentsInChildren<MeleeWeaponTrail>(true);
        foreach (MeleeWeaponTrail trail in trails)
        {
            if (trail != null)
            {
                trail.Emit = enabled;
            }
        }
    }

    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.AttachItem))]
    [HarmonyPostfix]
    private static void OffsetSecondBackMelee(
        VisEquipment __instance,
        Transform joint,
        bool backAttach,
        GameObject __result
    )
    {
        // The hook acts only when the setting is on and the item was attached to the back melee
        // joint.
        if (!Configuration.ModSettings.SeparateBackWeapons.Value ||
            __instance == null ||
            joint == null ||
            __result == null ||
            !backAttach ||
            joint != __instance.m_backMelee)
        {
            return;
        }

        Transform attached = __result.transform;
        // The first child at index 0 stays put. Only a later item under the same joint is moved.
        if (attached.parent != joint || attached.GetSiblingIndex() <= 0)
            return;

        // Position and rotation are set absolutely, not added, so repeated attach calls give the
        // same pose.
        attached.localPosition = new UnityEngine.Vector3(-0.003f, 0f, 0.003f);
        attached.localEulerAngles = new UnityEngine.Vector3(0f, 80f, 0f);
    }
}
