/*
 * Swaps a player's stock melee clips for paired-weapon motions through a per-player
 * AnimatorOverrideController, and puts the stock clips back when pairing ends or another mod takes
 * the animator. Refresh is the entry point. It first asks the compatibility layer who owns the
 * animator. Depending on the answer, it suspends its own overrides, releases its controller, or
 * builds or reuses the shared override and applies the pair state. An AnimatorLease component
 * holds the source controller, the override built from it and the baseline clip mapping captured
 * at build time, which ApplyPairState toggles against. Before a replacement clip goes in,
 * EnsureHitEvents fixes its "Hit" events using timings from a stock clip chosen by
 * ResolveHitEventSource, and TryClassifyGameClip maps clip names to slots for all of these steps.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Brivovel.DualMastery.Assets
{
    /// <summary>
    /// Per-player state kept as a component on the player object, so it lives and dies with that
    /// player.
    /// </summary>
    internal sealed class AnimatorLease : MonoBehaviour
    {
        /// <summary>
        /// The controller that was on the animator when the lease was last reset;
        /// ReleaseOwnController puts it back.
        /// </summary>
        internal RuntimeAnimatorController SourceController;
        /// <summary>
        /// Override built from SourceController; stays null until a pair set is first needed, and
        /// is dropped on every reset so it is rebuilt from the new source.
        /// </summary>
        internal AnimatorOverrideController SharedController;
        /// <summary>
        /// Maps each classified original clip to the override value it had at build time, which may
        /// be null when no override was set; ApplyPairState only rewrites clips listed here and
        /// reverts them to these values.
        /// </summary>
        internal readonly Dictionary<AnimationClip, AnimationClip> BaselineOverrides =
            new Dictionary<AnimationClip, AnimationClip>();
        /// <summary>
        /// Which state the override's clips are in, letting ApplyPairState skip redundant work; it
        /// must be reset to false whenever SharedController is rebuilt, because a fresh override
        /// holds stock clips.
        /// </summary>
        internal bool PairOverridesApplied;
    }

    internal static class AnimationControllerService
    {
        /// <summary>
        /// Instance IDs of replacement clips already processed by EnsureHitEvents, shared by all
        /// players, so each clip's events are edited once, including after a failed attempt.
        /// </summary>
        private static readonly HashSet<int> HitEventValidated = new HashSet<int>();
        /// <summary>
        /// Keeps the no-matching-slots warning to a single log line across all players and
        /// rebuilds.
        /// </summary>
        private static bool SharedMappingWarningLogged;

        internal static void Refresh(Player player)
        {
            if (player == null || player.m_animator == null) return;

            Animator animator = player.m_animator;
            DualSwingFeedback.Ensure(player, animator);
            AnimatorLease lease = player.GetComponent<AnimatorLease>() ?? player.gameObject.AddComponent<AnimatorLease>();
            // Pairing needs both a loaded motion set and a paired state for this player; the
            // result also feeds the ownership decision.
            bool shouldUsePairSet = ContentPack.HasMotionSet && PairedAnimationState.Resolve(player);
            Compatibility.AnimatorOwnershipDecision ownership =
                Compatibility.ExternalAnimationCompatibility.Resolve(player, shouldUsePairSet);

            if (ownership.Mode == Compatibility.AnimatorOwnershipMode.SharedExternal)
            {
                // Another mod shares the animator: only Dual Mastery's own pair overrides are suspended.
                SuspendOwnPairOverrides(lease);
                return;
            }

            if (ownership.Mode == Compatibility.AnimatorOwnershipMode.ExternalExclusive)
            {
                // For the "OdinHorse" owner, the source controller is put back and the lease is
                // cleared, so after that owner lets go the next refresh re-captures whatever
                // controller is then on the animator.
                if (string.Equals(ownership.Owner, "OdinHorse", StringComparison.Ordinal))
                {
                    Compatibility.BetterArcheryCompatibility.ForgetTrackingForExternalOwner(player);
                    ReleaseOwnController(lease, animator, true);
                    return;
                }

                // Other exclusive owners leave the lease and the assigned controller as they are;
                // only the override clips revert to baseline.
                SuspendOwnPairOverrides(lease);
                if (string.Equals(ownership.Owner, "BetterArchery", StringComparison.Ordinal))
                    Compatibility.BetterArcheryCompatibility.ReleasePairOverridesFor(player);
                else
                    Compatibility.BetterArcheryCompatibility.ForgetTrackingForExternalOwner(player);
                return;
            }

            // Any controller that is neither the lease's source nor its shared override counts as
            // new, for example one assigned by the game or another mod, and causes a full
            // re-capture.
            RuntimeAnimatorController current = animator.runtimeAnimatorController;
            if (current == null) return;

            // No shared override currently owned by this animator: treat the actual controller
            // as fresh gameplay/third-party data.
            if (!ReferenceEquals(current, lease.SharedController) && !ReferenceEquals(current, lease.SourceController))
            {
                ResetLeaseToCurrentController(lease, current);
            }
            else if (lease.SourceController == null && !ReferenceEquals(current, lease.SharedController))
            {
                ResetLeaseToCurrentController(lease, current);
            }
            // Reached with a null source only when the animator already holds the shared override
            // but the lease has lost its source, so there is nothing to rebuild from.
            if (lease.SourceController == null) return;

            // Without a motion set there is nothing to pair, so the stock controller is restored
            // and the lease forgotten.
            if (!ContentPack.HasMotionSet)
            {
                ReleaseOwnController(lease, animator, true);
                return;
            }
            // No override is built until pairing is first wanted; once built, it is kept and only
            // toggled between baseline and pair clips.
            if (lease.SharedController == null && !shouldUsePairSet) return;

            if (lease.SharedController == null)
            {
                // Building refills BaselineOverrides from the source, and the new override starts
                // with stock clips, hence the applied flag is reset.
                lease.SharedController = BuildSharedOverride(lease.SourceController, lease.BaselineOverrides);
                lease.PairOverridesApplied = false;
            }
            if (lease.SharedController == null) return;

            // The clips are set before assignment so the animator receives the override already in
            // the wanted state.
            ApplyPairState(lease, shouldUsePairSet);

            // Assigns only when a different controller is present, so repeated refreshes do not
            // reassign the same one.
            if (!ReferenceEquals(animator.runtimeAnimatorController, lease.SharedController))
                animator.runtimeAnimatorController = lease.SharedController;
        }

        /// <summary>
        /// Reverts both Dual Mastery's own pair clips and BetterArchery's pair overrides, keeping
        /// the lease so pairing can be reapplied later; a player without a lease is handled by
        /// SuspendOwnPairOverrides.
        /// </summary>
        internal static void PrepareForNonPairedHandTransition(Player player)
        {
            if (player == null || player.m_animator == null) return;
            var lease = player.GetComponent<AnimatorLease>();
            SuspendOwnPairOverrides(lease);
            Compatibility.BetterArcheryCompatibility.ReleasePairOverridesFor(player);
        }

        /// <summary>
        /// Reverts clips to baseline without changing the assigned controller or the lease
        /// contents.
        /// </summary>
        private static void SuspendOwnPairOverrides(AnimatorLease lease)
        {
            if (lease == null || lease.SharedController == null) return;
            ApplyPairState(lease, false);
        }

        /// <summary>
        /// Restores the source controller only if the animator still holds this lease's override,
        /// so a controller assigned meanwhile by someone else is left alone; clearLease then drops
        /// all captured state.
        /// </summary>
        private static void ReleaseOwnController(AnimatorLease lease, Animator animator, bool clearLease)
        {
            if (lease == null || animator == null) return;
            if (lease.SharedController != null)
            {
                ApplyPairState(lease, false);
                if (lease.SourceController != null && ReferenceEquals(animator.runtimeAnimatorController, lease.SharedController))
                    animator.runtimeAnimatorController = lease.SourceController;
            }

            if (clearLease)
            {
                lease.SourceController = null;
                lease.SharedController = null;
                lease.BaselineOverrides.Clear();
                lease.PairOverridesApplied = false;
            }
        }

        /// <summary>
        /// Adopts the given controller as the new source; nulling SharedController forces
        /// BuildSharedOverride on the next refresh that wants pairing.
        /// </summary>
        private static void ResetLeaseToCurrentController(AnimatorLease lease, RuntimeAnimatorController source)
        {
            lease.SourceController = source;
            lease.SharedController = null;
            lease.BaselineOverrides.Clear();
            lease.PairOverridesApplied = false;
        }

        /// <summary>
        /// Builds an override of the source and records, for every clip TryClassifyGameClip
        /// recognises, the override value present at build time, which becomes the state reverted
        /// to later.
        /// </summary>
        private static AnimatorOverrideController BuildSharedOverride(
            RuntimeAnimatorController source,
            Dictionary<AnimationClip, AnimationClip> baselineOverrides)
        {
            if (source == null) return null;
            var controller = new AnimatorOverrideController(source);
            var overrides = new List<KeyValuePair<AnimationClip, AnimationClip>>(controller.overridesCount);
            controller.GetOverrides(overrides);
            baselineOverrides.Clear();
            for (int i = 0; i < overrides.Count; i++)
            {
                AnimationClip originalSource = overrides[i].Key;
                if (originalSource != null && TryClassifyGameClip(originalSource.name, out _))
                    baselineOverrides[originalSource] = overrides[i].Value;
            }

            controller.name = "QuaroZa_SharedController";
            // With no recognised clips the override is still returned and assigned, but
            // ApplyPairState can never change anything on it.
            if (baselineOverrides.Count == 0)
            {
                if (!SharedMappingWarningLogged)
                {
                    SharedMappingWarningLogged = true;
                    Plugin.Log.LogWarning("Dual Mastery shared controller was created, but no source animation clips matched the known attack/guard slots. Source controller: " +
                        (source != null ? source.name : "<null>") + ".");
                }
            }
            else
            {
                Plugin.Log.LogDebug("Dual Mastery shared controller captured " + baselineOverrides.Count +
                    " melee animation slots from source controller '" + (source != null ? source.name : "<null>") + "'.");
            }
            return controller;
        }

        /// <summary>
        /// For each baseline clip, the wanted value is the baseline value unless pairing is on and
        /// the content pack has a clip for that slot; changes are collected and written back in one
        /// ApplyOverrides call.
        /// </summary>
        private static void ApplyPairState(AnimatorLease lease, bool shouldUsePairSet)
        {
            AnimatorOverrideController controller = lease.SharedController;
            // An empty baseline leaves nothing to toggle; the flag stays false, so later calls
            // keep stopping here.
            if (controller == null || lease.BaselineOverrides.Count == 0)
            {
                lease.PairOverridesApplied = false;
                return;
            }
            // Skips the rewrite when already in the requested state, which is why the flag must be
            // reset when the override is rebuilt.
            if (lease.PairOverridesApplied == shouldUsePairSet) return;

            var overrides = new List<KeyValuePair<AnimationClip, AnimationClip>>(controller.overridesCount);
            controller.GetOverrides(overrides);
            bool changed = false;

            for (int i = 0; i < overrides.Count; i++)
            {
                AnimationClip source = overrides[i].Key;
                if (source == null || !lease.BaselineOverrides.TryGetValue(source, out AnimationClip stockSelection)) continue;

                // A null baseline value leaves the slot without an override, so the original clip
                // plays.
                AnimationClip desired = stockSelection;
                if (shouldUsePairSet &&
                    TryClassifyGameClip(source.name, out MotionSlot slotForClip) &&
                    ContentPack.TryGetMotion(slotForClip, out AnimationClip replacement) &&
                    replacement != null)
                {
                    // Guard slots, the idle and block clips, get no Hit events; every other slot
                    // gets its damage events checked before use.
                    if (slotForClip != MotionSlot.Guard)
                    {
                        // Hit timing is taken from the clip that plays in the stock state: the
                        // baseline override if present, otherwise the original clip.
                        AnimationClip hitSource = ResolveHitEventSource(slotForClip, stockSelection ?? source, lease.BaselineOverrides);
                        EnsureHitEvents(slotForClip, replacement, hitSource);
                    }
                    desired = replacement;
                }

                if (!ReferenceEquals(overrides[i].Value, desired))
                {
                    overrides[i] = new KeyValuePair<AnimationClip, AnimationClip>(source, desired);
                    changed = true;
                }
            }
            if (changed) controller.ApplyOverrides(overrides);
            // Recorded even when no clip differed, so the next call with the same request returns
            // early.
            lease.PairOverridesApplied = shouldUsePairSet;
        }

        /// <summary>
        /// Search order, for example for PrimaryTwo when the preferred clip has no Hit: a
        /// PrimaryTwo baseline clip with Hit, then any PrimaryOne, Two or Three clip with Hit, then
        /// any non-Guard classified clip with Hit, otherwise the preferred clip unchanged. Ties go
        /// to dictionary enumeration order.
        /// </summary>
        internal static AnimationClip ResolveHitEventSource(
            MotionSlot requestedSlot,
            AnimationClip preferred,
            Dictionary<AnimationClip, AnimationClip> baselineOverrides)
        {
            if (HasHitEvent(preferred)) return preferred;
            if (baselineOverrides == null || baselineOverrides.Count == 0) return preferred;

            // Prefer a captured source of the same slot that carries a Hit event.
            AnimationClip exactSlotSource = FindHitEventSourceForSlot(requestedSlot, baselineOverrides);
            if (exactSlotSource != null) return exactSlotSource;

            if (requestedSlot == MotionSlot.PrimaryOne ||
                requestedSlot == MotionSlot.PrimaryTwo ||
                requestedSlot == MotionSlot.PrimaryThree)
            {
                AnimationClip fallbackPrimary =
                    FindHitEventSourceForSlot(MotionSlot.PrimaryOne, baselineOverrides) ??
                    FindHitEventSourceForSlot(MotionSlot.PrimaryTwo, baselineOverrides) ??
                    FindHitEventSourceForSlot(MotionSlot.PrimaryThree, baselineOverrides);
                if (fallbackPrimary != null) return fallbackPrimary;
            }

            foreach (var pair in baselineOverrides)
            {
                if (pair.Key == null || !TryClassifyGameClip(pair.Key.name, out MotionSlot slot) ||
                    slot == MotionSlot.Guard) continue;
                // Checks the clip that plays in the stock state, the override value, falling back
                // to the original clip.
                AnimationClip candidate = pair.Value ?? pair.Key;
                if (HasHitEvent(candidate)) return candidate;
            }
            return preferred;
        }

        /// <summary>
        /// Returns the first baseline clip of the requested slot that carries a Hit event, or null
        /// when none does.
        /// </summary>
        private static AnimationClip FindHitEventSourceForSlot(
            MotionSlot requestedSlot,
            Dictionary<AnimationClip, AnimationClip> baselineOverrides)
        {
            if (baselineOverrides == null) return null;
            foreach (var pair in baselineOverrides)
            {
                if (pair.Key == null || !TryClassifyGameClip(pair.Key.name, out MotionSlot slot) || slot != requestedSlot) continue;
                AnimationClip candidate = pair.Value ?? pair.Key;
                if (HasHitEvent(candidate)) return candidate;
            }
            return null;
        }

        /// <summary>
        /// Matches "Hit" case-sensitively, while EnsureHitEvents matches case-insensitively; an
        /// exception while reading events reads as no Hit.
        /// </summary>
        private static bool HasHitEvent(AnimationClip clip)
        {
            if (clip == null) return false;
            try
            {
                AnimationEvent[] events = clip.events;
                for (int e = 0; e < events.Length; e++)
                    if (string.Equals(events[e].functionName, "Hit", StringComparison.Ordinal)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Leaves the replacement clip with exactly two Hit events for primary slots and one for
        /// others. It keeps the earliest existing hits, drops extras and adds missing ones. The
        /// clip is edited in place, so all players using it share the result.
        /// </summary>
        internal static void EnsureHitEvents(MotionSlot slot, AnimationClip replacement, AnimationClip source)
        {
            // Zero-length clips are skipped without being recorded, so they are checked again on
            // later calls.
            if (replacement == null || replacement.length <= 0f) return;
            int replacementId = replacement.GetInstanceID();
            if (HitEventValidated.Contains(replacementId)) return;

            bool primaryPair = slot == MotionSlot.PrimaryOne ||
                               slot == MotionSlot.PrimaryTwo ||
                               slot == MotionSlot.PrimaryThree;
            int required = primaryPair ? 2 : 1;

            try
            {
                var events = new List<AnimationEvent>(replacement.events ?? Array.Empty<AnimationEvent>());
                var hits = new List<AnimationEvent>();
                for (int i = 0; i < events.Count; i++)
                {
                    AnimationEvent evt = events[i];
                    // Names are normalised to "Hit" so that the ordinal match in RemoveAll below
                    // and in HasHitEvent finds them.
                    if (evt == null || !string.Equals(evt.functionName, "Hit", StringComparison.OrdinalIgnoreCase)) continue;
                    evt.functionName = "Hit";
                    hits.Add(evt);
                }
                hits.Sort((a, b) => a.time.CompareTo(b.time));

                // Example: a primary clip with Hit events at 0.2, 0.5 and 0.7 s keeps 0.2 and 0.5
                // and loses 0.7.
                if (hits.Count > required)
                {
                    var keep = new HashSet<AnimationEvent>();
                    for (int k = 0; k < required; k++) keep.Add(hits[k]);
                    events.RemoveAll(animationEvent => animationEvent != null &&
                        string.Equals(animationEvent.functionName, "Hit", StringComparison.Ordinal) &&
                        !keep.Contains(animationEvent));
                    hits.RemoveRange(required, hits.Count - required);
                }

                var sourceHits = new List<AnimationEvent>();
                if (source != null && source.length > 0f)
                {
                    AnimationEvent[] sourceEvents = source.events;
                    for (int i = 0; i < sourceEvents.Length; i++)
                    {
                        AnimationEvent evt = sourceEvents[i];
                        if (evt != null && string.Equals(evt.functionName, "Hit", StringComparison.OrdinalIgnoreCase))
                            sourceHits.Add(evt);
                    }
                    sourceHits.Sort((a, b) => a.time.CompareTo(b.time));
                }

                while (hits.Count < required)
                {
                    float time;
                    int missing = hits.Count;
                    // The Nth missing hit copies the source's Nth hit, scaled by length: a source
                    // hit at 0.3 s of a 1.0 s source becomes 0.45 s in a 1.5 s replacement.
                    if (missing < sourceHits.Count && source != null && source.length > 0f)
                    {
                        time = Mathf.Clamp01(sourceHits[missing].time / source.length) * replacement.length;
                    }
                    else if (hits.Count == 0)
                    {
                        // With no timing to borrow, the first hit lands at 34% of the clip, for
                        // example 0.51 s in a 1.5 s clip.
                        time = replacement.length * 0.34f;
                    }
                    else
                    {
                        // The second hit goes 66% of the way from the last hit to the first
                        // TrailOff event, or to 86% of the length if there is none. Example: last
                        // hit 0.51 s, length 1.5 s, no TrailOff gives a target of 1.29 s and a
                        // time of about 1.02 s.
                        float trailEnd = replacement.length * 0.86f;
                        for (int i = 0; i < events.Count; i++)
                            if (events[i] != null && string.Equals(events[i].functionName, "TrailOff", StringComparison.OrdinalIgnoreCase))
                            { trailEnd = events[i].time; break; }
                        time = Mathf.Lerp(hits[hits.Count - 1].time, Mathf.Max(hits[hits.Count - 1].time + 0.04f, trailEnd), 0.66f);
                    }
                    // Keeps each added hit at least 0.02 s after the previous one, then keeps it
                    // 0.01 s before the clip end, but never earlier than 0.01 s.
                    if (hits.Count > 0) time = Mathf.Max(time, hits[hits.Count - 1].time + 0.02f);
                    time = Mathf.Min(time, Mathf.Max(0.01f, replacement.length - 0.01f));
                    var injected = new AnimationEvent { functionName = "Hit", time = time };
                    events.Add(injected);
                    hits.Add(injected);
                }

                // Events are written back sorted by time, with injected hits merged among the
                // existing events.
                events.Sort((a, b) => a.time.CompareTo(b.time));
                replacement.events = events.ToArray();
                HitEventValidated.Add(replacementId);
                if (primaryPair)
                    Plugin.Log.LogDebug("Validated exactly two primary damage windows for paired animation '" + replacement.name + "'.");
            }
            catch (Exception ex)
            {
                // Failures are also recorded, so a clip that cannot be edited is not retried on
                // every refresh.
                HitEventValidated.Add(replacementId);
                Plugin.Log.LogWarning("Could not validate/inject Hit events for paired animation '" + replacement.name + "': " + ex.Message);
            }
        }

        /// <summary>
        /// The name is trimmed and lowercased, and checks run in order with the first match
        /// winning. For example, "JumpAttack" hits the Special rule before any primary rule, and
        /// "Attack2" becomes PrimaryTwo. On false the slot is left as Guard, so callers must check
        /// the return value.
        /// </summary>
        internal static bool TryClassifyGameClip(string clipName, out MotionSlot slot)
        {
            slot = MotionSlot.Guard;
            if (string.IsNullOrWhiteSpace(clipName)) return false;
            string n = clipName.Trim().ToLowerInvariant();
            if (n == "fight idle" || n == "block idle") { slot = MotionSlot.Guard; return true; }
            if (n.Contains("jumpattack") || n.Contains("altattack") || n.Contains("secondary") || n.Contains("special") ||
                n.Contains("attack-r4")) { slot = MotionSlot.Special; return true; }
            if (n == "attack3" || n.EndsWith("slash2", StringComparison.Ordinal) || n.Contains("combo 3")) { slot = MotionSlot.PrimaryThree; return true; }
            if (n == "attack2" || n.EndsWith("slash1", StringComparison.Ordinal) || n.Contains("combo 2")) { slot = MotionSlot.PrimaryTwo; return true; }
            if (n == "attack1" || n.EndsWith("slash0", StringComparison.Ordinal) || n == "axe_swing") { slot = MotionSlot.PrimaryOne; return true; }
            return false;
        }
    }
}
