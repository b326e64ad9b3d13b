/*
 * Keeps a player's hand slots consistent when a second supported weapon is held in the left hand
 * as a pair with the right-hand weapon. Prefixes on the game's equip, unequip, unequip-all, hide,
 * show and tombstone calls take a snapshot of the right, left and hidden slots. Postfixes then
 * rewrite those slots and the items' m_equipped flags, and run SetupEquipment again. Static depth
 * counters go up in prefixes and down in finalizers, so nested calls made inside one game
 * operation skip their own handling. The _normalizing flag marks this class's own slot writes and
 * SetupEquipment calls so the patches they trigger return early; only players the local instance
 * owns are handled.
 */
using System;
using BepInEx.Configuration;
using Brivovel.DualMastery.Assets;
using Brivovel.DualMastery.Configuration;
using Brivovel.DualMastery.Core;
using HarmonyLib;

namespace Brivovel.DualMastery.Patches
{
    /// <summary>
    /// Class-level HarmonyPatch with no target, so each method names its own target method and
    /// patch kind.
    /// </summary>
    [HarmonyPatch]
    internal static class EquipmentPatches
    {
        /// <summary>
        /// Counts EquipItem calls in progress: CaptureEquip increments it and EndEquipTransaction
        /// decrements it. While it is above zero, unequip handling and SanitizeRuntimeState skip,
        /// and the equip postfix settles the slots instead.
        /// </summary>
        private static int _equipDepth;
        /// <summary>
        /// Above zero during HideHandItems or ShowHandItems while a pair is captured, so the equip
        /// and unequip calls the game makes inside them are not reprocessed before the pair is
        /// restored.
        /// </summary>
        private static int _handVisibilityDepth;
        /// <summary>
        /// Above zero inside UnequipAllItems for an owned player; equip, unequip, hide, show and
        /// sanitize handling all stand aside until the finalizer lowers it.
        /// </summary>
        private static int _bulkUnequipDepth;
        /// <summary>
        /// Above zero inside CreateTombStone, so item moves made while the tombstone is being
        /// filled are left alone until EndDeathTransfer reconciles the pair.
        /// </summary>
        private static int _deathTransferDepth;
        /// <summary>
        /// A plain flag, not a counter: RunSetupEquipment refuses to start while it is set, and
        /// every prefix and postfix here returns early on it.
        /// </summary>
        private static bool _normalizing;

        /// <summary>
        /// Handed from BeginDeathTransfer to EndDeathTransfer through Harmony's __state. Pair is
        /// true only when the captured main and offhand could pair. EnteredDepth records that this
        /// call raised the counter, so the finalizer lowers only what it added.
        /// </summary>
        private struct DeathTransferCapture
        {
            internal Player Player;
            internal ItemDrop.ItemData Main;
            internal ItemDrop.ItemData Offhand;
            internal bool Pair;
            internal bool EnteredDepth;
        }

        /// <summary>
        /// Snapshot taken before EquipItem. ConvertToOffhand and ForceOffhandReplacement select
        /// which rewrite the postfix applies. PreviousMain may be replaced by the visible-or-hidden
        /// right item chosen in the prefix.
        /// </summary>
        private struct EquipCapture
        {
            internal Player Player;
            internal ItemDrop.ItemData RequestedItem;
            internal ItemDrop.ItemData PreviousMain;
            internal ItemDrop.ItemData PreviousOffhand;
            internal ItemDrop.ItemData PreviousHiddenMain;
            internal ItemDrop.ItemData PreviousHiddenOffhand;
            internal bool ConvertToOffhand;
            internal bool ForceOffhandReplacement;
            internal bool EnteredDepth;
        }

        /// <summary>
        /// Pair captured before a hide or show call; Main and Offhand come from the visible slots
        /// for hide and from the hidden slots for show.
        /// </summary>
        private struct HandVisibilityCapture
        {
            internal Player Player;
            internal ItemDrop.ItemData Main;
            internal ItemDrop.ItemData Offhand;
            internal bool Pair;
            internal bool EnteredDepth;
        }

        /// <summary>
        /// WasHandReference is taken before the game clears the slot, because afterwards the item
        /// no longer shows up in any hand.
        /// </summary>
        private struct UnequipCapture
        {
            internal Player Player;
            internal ItemDrop.ItemData Item;
            internal ItemDrop.ItemData PreviousMain;
            internal ItemDrop.ItemData PreviousOffhand;
            internal ItemDrop.ItemData PreviousHiddenMain;
            internal ItemDrop.ItemData PreviousHiddenOffhand;
            internal bool WasHandReference;
        }

        /// <summary>
        /// Runs before the two named Harmony ids and at first priority, so the slots are read
        /// before other prefixes change them. Example: right holds axe A and the player equips a
        /// pairable axe B with no modifier; ConvertToOffhand is set with PreviousMain = A, and the
        /// postfix later places B in the right hand and A in the left.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        [HarmonyPrefix]
        [HarmonyBefore("windstride.bowanimations", "ishid4.mods.betterarchery")]
        [HarmonyPriority(Priority.First)]
        private static void CaptureEquip(Humanoid __instance, ItemDrop.ItemData item, out EquipCapture __state)
        {
            // With the default state Player stays null, so the postfix does nothing and the
            // finalizer does not decrement.
            __state = default;
            if (_normalizing || _handVisibilityDepth > 0 || _bulkUnequipDepth > 0 || _deathTransferDepth > 0 ||
                __instance is not Player player || !NetworkAuthority.IsOwner(player)) return;
            // While disabled there is no snapshot and no depth entry, so the game's equip runs
            // without interference.
            if (!ModSettings.Enabled.Value) return;
            // Animation preparation for non-paired items happens before any capture, including on
            // the modifier path below.
            if (!PairedLoadout.IsSupportedWeapon(item))
                AnimationControllerService.PrepareForNonPairedHandTransition(player);

            __state.Player = player;
            __state.RequestedItem = item;
            __state.PreviousMain = player.m_rightItem;
            __state.PreviousOffhand = player.m_leftItem;
            __state.PreviousHiddenMain = player.m_hiddenRightItem;
            __state.PreviousHiddenOffhand = player.m_hiddenLeftItem;
            // EnteredDepth is set next to the increment so the finalizer can match them even if
            // EquipItem throws.
            __state.EnteredDepth = true;
            _equipDepth++;

            // Falling back to the hidden slots lets a pair form or be replaced while the weapons
            // are sheathed.
            ItemDrop.ItemData previousMain = player.m_rightItem ?? player.m_hiddenRightItem;
            ItemDrop.ItemData target = player.m_leftItem ?? player.m_hiddenLeftItem;
            // The keyboard shortcut is read only for the local player, because key state says
            // nothing about remote players.
            bool localOffhandModifier = ReferenceEquals(player, Player.m_localPlayer) && IsOffhandSwapModifierHeld();
            // The forced path needs an existing main, a left item this code may displace, a
            // requested weapon, shield or torch, and a main that accepts it beside it.
            if (localOffhandModifier && previousMain != null && target != null && IsReplaceableLeftItem(target) &&
                IsOffhandTarget(item) && CanPlaceInOffhand(previousMain, item))
            {
                __state.PreviousMain = previousMain;
                __state.PreviousOffhand = target;
                __state.ForceOffhandReplacement = true;
                return;
            }

            if (!PairedLoadout.IsSupportedWeapon(item)) return;
            // Equipping the current main again, or equipping with an empty main, is left to the
            // game.
            if (previousMain == null || ReferenceEquals(previousMain, item)) return;
            if (!PairedLoadout.CanPair(previousMain, item)) return;

            __state.PreviousMain = previousMain;
            __state.ConvertToOffhand = true;
        }

        /// <summary>
        /// The conversion runs only when EquipItem succeeded. After it the hand rule is enforced
        /// and the captured items' flags are recomputed. If the rule changed any slot,
        /// SetupEquipment runs again and the flags are reconciled once more against the final
        /// slots.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        [HarmonyPostfix]
        private static void NormalizeAfterEquip(ItemDrop.ItemData item, ref bool __result, EquipCapture __state)
        {
            Player player = __state.Player;
            if (player == null || _normalizing) return;
            if (__result && __state.ForceOffhandReplacement && __state.PreviousMain != null)
                ConvertSuccessfulOffhandReplacement(player, item, __state);
            else if (__result && __state.ConvertToOffhand && __state.PreviousMain != null)
                ConvertSuccessfulEquip(player, item, __state);
            // A failed equip skips normalization, but the captured flags are still reconciled
            // below.
            bool changed = __result && NormalizeHandInvariant(player);
            ReconcileCapturedFlags(player, __state);
            if (!changed) return;
            RunSetupEquipment(player);
            ReconcileCapturedFlags(player, __state);
        }

        /// <summary>
        /// A finalizer runs even when EquipItem or another patch throws, so the depth always comes
        /// back down; returning __exception unchanged lets any error propagate.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        [HarmonyFinalizer]
        private static Exception EndEquipTransaction(Exception __exception, EquipCapture __state)
        {
            if (__state.EnteredDepth && _equipDepth > 0) _equipDepth--;
            return __exception;
        }

        /// <summary>
        /// Applies only if the game put the requested item in the right slot. The new item becomes
        /// main and the previous main moves to the left hand. Both hidden slots are cleared, so a
        /// sheathed pair comes out drawn. The old offhand loses its flag unless it is one of the
        /// pair.
        /// </summary>
        private static bool ConvertSuccessfulEquip(Player player, ItemDrop.ItemData item, EquipCapture state)
        {
            if (!ReferenceEquals(player.m_rightItem, item)) return false;
            ItemDrop.ItemData main = state.PreviousMain;
            if (!PairedLoadout.CanPair(main, item)) return false;

            // Set before writing slots so that the equip and unequip patches triggered by
            // SetupEquipment return early; finally clears it even on an exception.
            _normalizing = true;
            try
            {
                player.m_hiddenRightItem = null;
                player.m_hiddenLeftItem = null;
                player.m_rightItem = item;
                player.m_leftItem = main;
                item.m_equipped = true;
                main.m_equipped = true;
                ItemDrop.ItemData oldOffhand = state.PreviousOffhand ?? state.PreviousHiddenOffhand;
                if (oldOffhand != null && !ReferenceEquals(oldOffhand, main) && !ReferenceEquals(oldOffhand, item))
                    oldOffhand.m_equipped = false;
                AnimationControllerService.Refresh(player);
                player.SetupEquipment();
                return true;
            }
            finally
            {
                _normalizing = false;
            }
        }

        /// <summary>
        /// Puts the captured main back in the right hand and the requested item in the left,
        /// wherever the game put that item. Example: right sword, left shield, modifier held, equip
        /// axe; the game may move the axe to the right hand, but afterwards right = sword, left =
        /// axe, and the shield's flag is false.
        /// </summary>
        private static void ConvertSuccessfulOffhandReplacement(Player player, ItemDrop.ItemData item, EquipCapture state)
        {
            if (player == null || item == null || state.PreviousMain == null) return;
            // Proceeds only if the game took the item into a hand or flagged it equipped, and the
            // item still fits beside the captured main.
            if ((!ReferenceEquals(player.m_rightItem, item) && !ReferenceEquals(player.m_leftItem, item) && !item.m_equipped) ||
                !CanPlaceInOffhand(state.PreviousMain, item)) return;
            _normalizing = true;
            try
            {
                ItemDrop.ItemData oldOffhand = state.PreviousOffhand ?? state.PreviousHiddenOffhand;
                ItemDrop.ItemData currentMain = player.m_rightItem;
                ItemDrop.ItemData currentOffhand = player.m_leftItem;
                player.m_hiddenRightItem = null;
                player.m_hiddenLeftItem = null;
                player.m_rightItem = state.PreviousMain;
                player.m_leftItem = item;
                state.PreviousMain.m_equipped = true;
                item.m_equipped = true;
                if (oldOffhand != null && !ReferenceEquals(oldOffhand, state.PreviousMain) && !ReferenceEquals(oldOffhand, item)) oldOffhand.m_equipped = false;
                // Whatever the game left in either visible hand that is not part of the new
                // arrangement is flagged unequipped as well.
                if (currentMain != null && !ReferenceEquals(currentMain, state.PreviousMain) && !ReferenceEquals(currentMain, item)) currentMain.m_equipped = false;
                if (currentOffhand != null && !ReferenceEquals(currentOffhand, state.PreviousMain) && !ReferenceEquals(currentOffhand, item)) currentOffhand.m_equipped = false;
                AnimationControllerService.Refresh(player);
                player.SetupEquipment();
            }
            finally
            {
                _normalizing = false;
            }
        }

        /// <summary>
        /// Also skips during an equip, because unequips inside EquipItem are settled by the equip
        /// postfix.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        [HarmonyPrefix]
        private static void CaptureUnequip(Humanoid __instance, ItemDrop.ItemData item, out UnequipCapture __state)
        {
            __state = default;
            if (_normalizing || _equipDepth > 0 || _handVisibilityDepth > 0 || _bulkUnequipDepth > 0 || _deathTransferDepth > 0 ||
                __instance is not Player player || !NetworkAuthority.IsOwner(player)) return;
            __state.Player = player;
            __state.Item = item;
            __state.PreviousMain = player.m_rightItem;
            __state.PreviousOffhand = player.m_leftItem;
            __state.PreviousHiddenMain = player.m_hiddenRightItem;
            __state.PreviousHiddenOffhand = player.m_hiddenLeftItem;
            __state.WasHandReference = IsHandReference(player, item);
        }

        /// <summary>
        /// Enforces the hand rule after a standalone unequip, for example dropping the main weapon
        /// so that the offhand weapon moves into the right hand. Flags are recomputed from the
        /// slots for every captured item, and again after SetupEquipment if the slots changed.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        [HarmonyPostfix]
        private static void NormalizeAfterUnequip(UnequipCapture __state)
        {
            Player player = __state.Player;
            if (player == null || _normalizing || _equipDepth > 0 || _bulkUnequipDepth > 0 || _deathTransferDepth > 0) return;
            bool changed = NormalizeHandInvariant(player);
            if (__state.WasHandReference) ReconcileItemFlag(player, __state.Item);
            ReconcileItemFlag(player, __state.PreviousMain);
            ReconcileItemFlag(player, __state.PreviousOffhand);
            ReconcileItemFlag(player, __state.PreviousHiddenMain);
            ReconcileItemFlag(player, __state.PreviousHiddenOffhand);
            if (!changed) return;
            RunSetupEquipment(player);
            ReconcileItemFlag(player, __state.Item);
            ReconcileItemFlag(player, __state.PreviousMain);
            ReconcileItemFlag(player, __state.PreviousOffhand);
            ReconcileItemFlag(player, __state.PreviousHiddenMain);
            ReconcileItemFlag(player, __state.PreviousHiddenOffhand);
        }

        /// <summary>
        /// The bool state records whether this call raised the counter, so the finalizer only
        /// lowers what was raised here.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipAllItems))]
        [HarmonyPrefix]
        private static void BeginBulkUnequip(Humanoid __instance, out bool __state)
        {
            Player player = __instance as Player;
            __state = player != null && NetworkAuthority.IsOwner(player);
            if (__state) _bulkUnequipDepth++;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipAllItems))]
        [HarmonyFinalizer]
        private static Exception EndBulkUnequip(Exception __exception, bool __state)
        {
            if (__state && _bulkUnequipDepth > 0) _bulkUnequipDepth--;
            return __exception;
        }

        /// <summary>
        /// Depth is entered for any owned player, but main and offhand are captured only when they
        /// can pair; otherwise the finalizer just lowers the counter.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.CreateTombStone))]
        [HarmonyPrefix]
        private static void BeginDeathTransfer(Player __instance, out DeathTransferCapture __state)
        {
            __state = default;
            if (__instance == null || !NetworkAuthority.IsOwner(__instance)) return;
            __state.Player = __instance;
            __state.EnteredDepth = true;
            _deathTransferDepth++;
            ItemDrop.ItemData main = __instance.m_rightItem ?? __instance.m_hiddenRightItem;
            ItemDrop.ItemData offhand = __instance.m_leftItem ?? __instance.m_hiddenLeftItem;
            if (!PairedLoadout.CanPair(main, offhand)) return;
            __state.Main = main;
            __state.Offhand = offhand;
            __state.Pair = true;
        }

        /// <summary>
        /// Reconciliation runs in try so the finally block lowers the depth even if it throws; the
        /// game's own exception, if any, is then returned unchanged.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.CreateTombStone))]
        [HarmonyFinalizer]
        private static Exception EndDeathTransfer(Exception __exception, DeathTransferCapture __state)
        {
            try
            {
                if (__state.Pair && __state.Player != null)
                {
                    ReconcilePairAfterDeathTransfer(__state);
                }
            }
            finally
            {
                if (__state.EnteredDepth && _deathTransferDepth > 0) _deathTransferDepth--;
            }

            return __exception;
        }

        /// <summary>
        /// When the first bool argument (__0) is true, nothing is captured. Otherwise a visible
        /// pair is recorded and depth entered, so the nested unequips inside the hide are ignored.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.HideHandItems), typeof(bool), typeof(bool))]
        [HarmonyPrefix]
        private static void CaptureHideHands(Humanoid __instance, bool __0, out HandVisibilityCapture __state)
        {
            __state = default;
            if (__0) return;
            Player player = __instance as Player;
            if (_normalizing || _bulkUnequipDepth > 0 || _deathTransferDepth > 0 || player == null || !NetworkAuthority.IsOwner(player) ||
                !PairedLoadout.CanPair(player.m_rightItem, player.m_leftItem)) return;
            __state.Player = player; __state.Main = player.m_rightItem; __state.Offhand = player.m_leftItem;
            __state.Pair = true; __state.EnteredDepth = true; _handVisibilityDepth++;
        }

        /// <summary>
        /// If the visible hands still hold exactly the captured pair, nothing happened and nothing
        /// is done. Otherwise both items go into the hidden slots together with their flags set.
        /// This prevents a state where one weapon is hidden and the other dropped or left drawn.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.HideHandItems), typeof(bool), typeof(bool))]
        [HarmonyPostfix]
        private static void RestoreHiddenPairAfterHide(HandVisibilityCapture __state)
        {
            Player player = __state.Player;
            if (!__state.Pair || player == null || _normalizing) return;
            ItemDrop.ItemData main = __state.Main, offhand = __state.Offhand;
            if (!PairedLoadout.CanPair(main, offhand)) return;
            if (ReferenceEquals(player.m_rightItem, main) && ReferenceEquals(player.m_leftItem, offhand)) return;
            player.m_rightItem = null; player.m_leftItem = null;
            player.m_hiddenRightItem = main; player.m_hiddenLeftItem = offhand;
            main.m_equipped = true; offhand.m_equipped = true;
            RunSetupEquipment(player);
            ReconcileItemFlag(player, main); ReconcileItemFlag(player, offhand);
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.HideHandItems), typeof(bool), typeof(bool))]
        [HarmonyFinalizer]
        private static Exception EndHideHands(Exception __exception, HandVisibilityCapture __state)
        {
            EndHandVisibilityDepth(__state);
            return __exception;
        }

        /// <summary>
        /// Mirror of CaptureHideHands, capturing a pair that is currently in the hidden slots.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.ShowHandItems), typeof(bool), typeof(bool))]
        [HarmonyPrefix]
        private static void CaptureShowHands(Humanoid __instance, bool __0, out HandVisibilityCapture __state)
        {
            __state = default;
            if (__0) return;
            Player player = __instance as Player;
            if (_normalizing || _bulkUnequipDepth > 0 || _deathTransferDepth > 0 || player == null || !NetworkAuthority.IsOwner(player) ||
                !PairedLoadout.CanPair(player.m_hiddenRightItem, player.m_hiddenLeftItem)) return;
            __state.Player = player; __state.Main = player.m_hiddenRightItem; __state.Offhand = player.m_hiddenLeftItem;
            __state.Pair = true; __state.EnteredDepth = true; _handVisibilityDepth++;
        }

        /// <summary>
        /// Returns early only when the pair is still hidden and both visible hands are empty. In
        /// every other case both items are written to the visible slots, the hidden slots are
        /// cleared, and SetupEquipment runs, even if the game had already drawn the pair.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.ShowHandItems), typeof(bool), typeof(bool))]
        [HarmonyPostfix]
        private static void RestoreDrawnPairAfterShow(HandVisibilityCapture __state)
        {
            Player player = __state.Player;
            if (!__state.Pair || player == null || _normalizing) return;
            ItemDrop.ItemData main = __state.Main, offhand = __state.Offhand;
            if (!PairedLoadout.CanPair(main, offhand)) return;
            if (ReferenceEquals(player.m_hiddenRightItem, main) && ReferenceEquals(player.m_hiddenLeftItem, offhand) &&
                player.m_rightItem == null && player.m_leftItem == null) return;
            player.m_hiddenRightItem = null; player.m_hiddenLeftItem = null;
            player.m_rightItem = main; player.m_leftItem = offhand;
            main.m_equipped = true; offhand.m_equipped = true;
            RunSetupEquipment(player);
            ReconcileItemFlag(player, main); ReconcileItemFlag(player, offhand);
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.ShowHandItems), typeof(bool), typeof(bool))]
        [HarmonyFinalizer]
        private static Exception EndShowHands(Exception __exception, HandVisibilityCapture __state)
        {
            EndHandVisibilityDepth(__state);
            return __exception;
        }

        /// <summary>
        /// Shared by the hide and show finalizers; EnteredDepth keeps an uncaptured call from
        /// lowering a counter it never raised.
        /// </summary>
        private static void EndHandVisibilityDepth(HandVisibilityCapture state)
        {
            if (state.EnteredDepth && _handVisibilityDepth > 0) _handVisibilityDepth--;
        }

        /// <summary>
        /// Rule: a supported weapon may sit in a left slot, visible or hidden, only when a right
        /// item exists that can pair with it. With no main at all, the offhand weapon moves to the
        /// right slot of the same layer. With a main it cannot pair with, it is removed from both
        /// left slots and unflagged. Example: left = axe, other slots empty, so right = axe, left =
        /// null.
        /// </summary>
        private static bool NormalizeHandInvariant(Player player)
        {
            if (player == null) return false;

            // Duplicates are removed first so that primary and offhand below are read from slots
            // holding distinct items.
            bool changed = RemoveDuplicateHandReferences(player);
            ItemDrop.ItemData primary = player.m_rightItem ?? player.m_hiddenRightItem;
            ItemDrop.ItemData offhand = player.m_leftItem ?? player.m_hiddenLeftItem;
            if (primary == null && PairedLoadout.IsSupportedWeapon(offhand))
            {
                // The visible left slot is checked first, matching the ?? order used to pick the
                // offhand.
                if (player.m_leftItem != null)
                {
                    player.m_leftItem = null;
                    player.m_rightItem = offhand;
                }
                else
                {
                    player.m_hiddenLeftItem = null;
                    player.m_hiddenRightItem = offhand;
                }

                // The flag is derived from the slots rather than forced true.
                offhand.m_equipped = IsHandReference(player, offhand);
                return true;
            }

            if (PairedLoadout.IsSupportedWeapon(offhand) && (primary == null || !PairedLoadout.CanPair(primary, offhand)))
            {
                if (ReferenceEquals(player.m_leftItem, offhand))
                    player.m_leftItem = null;
                if (ReferenceEquals(player.m_hiddenLeftItem, offhand))
                    player.m_hiddenLeftItem = null;
                offhand.m_equipped = false;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// On each side, a visible item clears the same item from the hidden slot. Then if the
        /// resolved primary and offhand are the same instance, both left slots are cleared.
        /// Example: right = sword, hidden left = sword, so hidden left becomes null and the result
        /// is true.
        /// </summary>
        private static bool RemoveDuplicateHandReferences(Player player)
        {
            bool changed = false;
            if (player.m_rightItem != null && ReferenceEquals(player.m_rightItem, player.m_hiddenRightItem))
            {
                player.m_hiddenRightItem = null;
                changed = true;
            }

            if (player.m_leftItem != null && ReferenceEquals(player.m_leftItem, player.m_hiddenLeftItem))
            {
                player.m_hiddenLeftItem = null;
                changed = true;
            }

            ItemDrop.ItemData primary = player.m_rightItem ?? player.m_hiddenRightItem;
            ItemDrop.ItemData offhand = player.m_leftItem ?? player.m_hiddenLeftItem;
            if (primary != null && ReferenceEquals(primary, offhand))
            {
                if (player.m_leftItem != null) player.m_leftItem = null;
                if (player.m_hiddenLeftItem != null) player.m_hiddenLeftItem = null;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Entry point for outside callers. It does nothing during any tracked operation or for
        /// players not owned locally. Left-slot weapons that are no longer in the inventory are
        /// cleared even while the mod is disabled, but the pairing rule is applied only when it is
        /// enabled.
        /// </summary>
        internal static void SanitizeRuntimeState(Player player)
        {
            if (player == null || _normalizing || _equipDepth > 0 || _handVisibilityDepth > 0 || _bulkUnequipDepth > 0 || _deathTransferDepth > 0 ||
                !NetworkAuthority.IsOwner(player))
                return;

            Inventory inventory = player.GetInventory();
            if (inventory == null) return;

            bool changed = false;
            changed |= ClearOrphanedHandReference(player, inventory, player.m_leftItem);
            changed |= ClearOrphanedHandReference(player, inventory, player.m_hiddenLeftItem);
            if (ModSettings.Enabled.Value) changed |= NormalizeHandInvariant(player);
            if (changed) RunSetupEquipment(player);
        }

        /// <summary>
        /// A supported weapon missing from the inventory is removed from every slot. Its flag is
        /// cleared only if a slot actually referred to it.
        /// </summary>
        private static bool ClearOrphanedHandReference(Player player, Inventory inventory, ItemDrop.ItemData item)
        {
            if (player == null || inventory == null || item == null || !PairedLoadout.IsSupportedWeapon(item))
                return false;
            if (inventory.ContainsItem(item)) return false;
            bool cleared = RemoveHandReferences(player, item);
            if (cleared) item.m_equipped = false;
            return cleared;
        }

        /// <summary>
        /// Checks each captured pair item against the inventory left after the tombstone was
        /// filled.
        /// </summary>
        private static void ReconcilePairAfterDeathTransfer(DeathTransferCapture state)
        {
            Player player = state.Player;
            if (player == null) return;
            Inventory inventory = player.GetInventory();
            if (inventory == null) return;

            ReconcileDeathItem(player, inventory, state.Main);
            ReconcileDeathItem(player, inventory, state.Offhand);
        }

        private static void ReconcileDeathItem(Player player, Inventory inventory, ItemDrop.ItemData item)
        {
            if (item == null) return;

            // If tombstone creation removed this instance, release every hand
            // reference to it.
            if (!inventory.ContainsItem(item))
            {
                RemoveHandReferences(player, item);
                item.m_equipped = false;
            }
            else if (!item.m_equipped)
            {
                RemoveHandReferences(player, item);
            }
        }

        /// <summary>
        /// Checks all four slots independently, so an item held twice is fully released; returns
        /// true if any slot changed.
        /// </summary>
        private static bool RemoveHandReferences(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null) return false;
            bool changed = false;
            if (ReferenceEquals(player.m_rightItem, item)) { player.m_rightItem = null; changed = true; }
            if (ReferenceEquals(player.m_leftItem, item)) { player.m_leftItem = null; changed = true; }
            if (ReferenceEquals(player.m_hiddenRightItem, item)) { player.m_hiddenRightItem = null; changed = true; }
            if (ReferenceEquals(player.m_hiddenLeftItem, item)) { player.m_hiddenLeftItem = null; changed = true; }
            return changed;
        }

        /// <summary>
        /// Does nothing while _normalizing is already set, so calls made during a conversion never
        /// nest a second SetupEquipment.
        /// </summary>
        private static void RunSetupEquipment(Player player)
        {
            if (player == null || _normalizing) return;
            _normalizing = true;
            try
            {
                AnimationControllerService.Refresh(player);
                player.SetupEquipment();
            }
            finally
            {
                _normalizing = false;
            }
        }

        /// <summary>
        /// Counts hidden slots too, so a sheathed weapon still counts as held.
        /// </summary>
        private static bool IsHandReference(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null) return false;
            return ReferenceEquals(player.m_rightItem, item) || ReferenceEquals(player.m_leftItem, item) ||
                   ReferenceEquals(player.m_hiddenRightItem, item) || ReferenceEquals(player.m_hiddenLeftItem, item);
        }

        /// <summary>
        /// Visible slots only; a sheathed item returns false.
        /// </summary>
        private static bool IsActiveHandReference(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null) return false;
            return ReferenceEquals(player.m_rightItem, item) || ReferenceEquals(player.m_leftItem, item);
        }

        /// <summary>
        /// Any exception thrown while reading the shortcut counts as not pressed, so an equip is
        /// never blocked by it.
        /// </summary>
        private static bool IsOffhandSwapModifierHeld()
        {
            ConfigEntry<BepInEx.Configuration.KeyboardShortcut> shortcut = ModSettings.OffhandSwapShortcut;
            if (shortcut == null) return false;
            try { return shortcut.Value.IsPressed(); }
            catch { return false; }
        }

        private static bool IsOffhandTarget(ItemDrop.ItemData item)
        {
            return PairedLoadout.IsSupportedWeapon(item) || IsShieldOrTorch(item);
        }

        /// <summary>
        /// Left-hand contents that the modifier path may displace: supported weapons, any
        /// one-handed weapon, shields and torches.
        /// </summary>
        private static bool IsReplaceableLeftItem(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            return PairedLoadout.IsSupportedWeapon(item) || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon ||
                   IsShieldOrTorch(item);
        }

        /// <summary>
        /// A supported weapon target follows the pairing rule. A shield or torch needs a one-handed
        /// main whose m_buildPieces is null. Any other target is refused.
        /// </summary>
        private static bool CanPlaceInOffhand(ItemDrop.ItemData main, ItemDrop.ItemData target)
        {
            if (main == null || main.m_shared == null || target == null || target.m_shared == null) return false;
            if (PairedLoadout.IsSupportedWeapon(target)) return PairedLoadout.CanPair(main, target);
            if (!IsShieldOrTorch(target)) return false;

            return main.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon && main.m_shared.m_buildPieces == null;
        }

        private static bool IsShieldOrTorch(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            // The item type is matched by its enum name, ignoring case.
            string type = item.m_shared.m_itemType.ToString();
            return string.Equals(type, "Shield", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(type, "Torch", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Has an empty body, so calling it changes no state.
        /// </summary>
        internal static void ForgetPlayer(Player player)
        {
        }

        /// <summary>
        /// Turning the mod on runs the sanitize pass. Turning it off removes a supported weapon
        /// from the left slots, preferring the visible one, unflags it and reruns SetupEquipment. A
        /// shield or other item in the left hand is left in place.
        /// </summary>
        internal static void HandleEnabledChanged(Player player, bool enabled)
        {
            if (player == null || !NetworkAuthority.IsOwner(player)) return;
            if (enabled)
            {
                SanitizeRuntimeState(player);
                return;
            }

            ItemDrop.ItemData item = player.m_leftItem ?? player.m_hiddenLeftItem;
            if (!PairedLoadout.IsSupportedWeapon(item)) return;

            bool changed = false;
            if (ReferenceEquals(player.m_leftItem, item)) { player.m_leftItem = null; changed = true; }
            if (ReferenceEquals(player.m_hiddenLeftItem, item)) { player.m_hiddenLeftItem = null; changed = true; }
            if (changed)
            {
                item.m_equipped = false;
                RunSetupEquipment(player);
            }
        }

        /// <summary>
        /// Recomputes flags for every item in the equip snapshot; ReconcileItemFlag skips nulls and
        /// unsupported items.
        /// </summary>
        private static void ReconcileCapturedFlags(Player player, EquipCapture state)
        {
            ReconcileItemFlag(player, state.RequestedItem);
            ReconcileItemFlag(player, state.PreviousMain);
            ReconcileItemFlag(player, state.PreviousOffhand);
            ReconcileItemFlag(player, state.PreviousHiddenMain);
            ReconcileItemFlag(player, state.PreviousHiddenOffhand);
        }

        /// <summary>
        /// Only supported weapons are touched. Their flag becomes true exactly when some hand slot,
        /// visible or hidden, holds them, so a sheathed pair stays equipped.
        /// </summary>
        private static void ReconcileItemFlag(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null || !PairedLoadout.IsSupportedWeapon(item)) return;
            item.m_equipped = IsHandReference(player, item);
        }
    }
}
