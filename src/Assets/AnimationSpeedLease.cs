/*
 * Scales a player's animator speed while one of the embedded motion clips dominates layer 0, then
 * restores the earlier speed. Refresh picks the highest-weight clip across the current and next
 * state and maps it to a MotionSlot through ContentPack. It multiplies a remembered base speed by
 * CombatPolicy's item speed and, for the Special slot only, by the event speed. The event speed
 * comes from SPEED events delivered through ApplySpeedEvent and from the clip's authored markers,
 * which are read on each refresh; it resets when the dominant clip changes. Guard clips, clips
 * that aren't motions, and an external compatibility block all restore the base speed.
 */
using System.Collections.Generic;
using Brivovel.DualMastery.Compatibility;
using Brivovel.DualMastery.Core;
using UnityEngine;

namespace Brivovel.DualMastery.Assets
{
    internal sealed class AnimationSpeedLease : MonoBehaviour
    {
        /// <summary>
        /// Animator speed before this component's scaling. It is captured again whenever something
        /// else changes animator.speed.
        /// </summary>
        private float _baseSpeed = 1f;
        private float _appliedSpeed = 1f;
        private float _eventSpeed = 1f;
        private bool _active;
        /// <summary>
        /// Instance ID of the clip that _eventSpeed belongs to; 0 means none.
        /// </summary>
        private int _eventClipId;
        private struct DominantClip
        {
            internal AnimationClip Clip;
            internal MotionSlot Slot;
            internal bool FromNextState;
        }
        /// <summary>
        /// These lists are reused on each refresh for clip-info queries, so no new lists are
        /// allocated.
        /// </summary>
        private readonly List<AnimatorClipInfo> _currentClips = new List<AnimatorClipInfo>(4);
        private readonly List<AnimatorClipInfo> _nextClips = new List<AnimatorClipInfo>(4);

        internal void Refresh(Player player)
        {
            if (player == null || player.m_animator == null) return;
            var animator = player.m_animator;
            EnsureEventReceiver(player, animator);
            if (ExternalAnimationCompatibility.BlocksAnimatorSpeedControl(player))
            {
                ResetEventSpeed();
                Restore(animator);
                return;
            }
            DominantClip dominant;
            if (!TryGetDominantMotionClip(animator, out dominant) || dominant.Clip == null || dominant.Slot == MotionSlot.Guard)
            {
                ResetEventSpeed();
                Restore(animator);
                return;
            }

            UpdateAuthoredSpeedFromClip(animator, dominant);
            float current = animator.speed;
            // If animator.speed no longer equals the value last applied, something else set it, so
            // that value becomes the new base. Example: base 1, item speed 1.2 and event speed 0.5
            // apply 0.6. The next refresh still sees 0.6 and keeps base 1. If the game had set 0.8
            // instead, the base becomes 0.8 and 0.8 × 1.2 × 0.5 = 0.48 is applied.
            if (!_active || !Mathf.Approximately(current, _appliedSpeed))
                _baseSpeed = current;

            bool isSpecial = dominant.Slot == MotionSlot.Special;
            float itemSpeed = CombatPolicy.AnimationSpeed(isSpecial);
            float eventSpeed = isSpecial ? Mathf.Clamp(_eventSpeed, 0.05f, 5f) : 1f;
            _appliedSpeed = _baseSpeed * itemSpeed * eventSpeed;
            animator.speed = _appliedSpeed;
            _active = true;
        }

        internal void ApplySpeedEvent(float factor)
        {
            // NaN, infinite and non-positive factors are ignored, so the previous event speed
            // stays.
            if (factor > 0f && !float.IsNaN(factor) && !float.IsInfinity(factor))
                _eventSpeed = Mathf.Clamp(factor, 0.05f, 5f);
        }

        private bool TryGetDominantMotionClip(Animator animator, out DominantClip dominant)
        {
            dominant = default;
            if (animator == null || animator.layerCount <= 0) return false;

            _currentClips.Clear();
            // Only layer 0 is inspected.
            animator.GetCurrentAnimatorClipInfo(0, _currentClips);
            _nextClips.Clear();
            bool nextState = animator.IsInTransition(0);
            if (nextState)
                animator.GetNextAnimatorClipInfo(0, _nextClips);

            AnimationClip chosen = null;
            float bestWeight = -1f;
            bool chosenNext = false;
            for (int i = 0; i < _currentClips.Count; i++)
            {
                var info = _currentClips[i];
                // Because the comparison is strict, a tie keeps the earlier clip. Current-state
                // clips are scanned first, so they win ties against next-state clips.
                if (info.clip != null && info.weight > bestWeight)
                {
                    chosen = info.clip;
                    bestWeight = info.weight;
                    chosenNext = false;
                }
            }
            for (int i = 0; i < _nextClips.Count; i++)
            {
                var info = _nextClips[i];
                if (info.clip != null && info.weight > bestWeight)
                {
                    chosen = info.clip;
                    bestWeight = info.weight;
                    chosenNext = true;
                }
            }
            // The chosen clip must be one of ContentPack's loaded motions, otherwise there is
            // nothing to scale.
            if (chosen == null || !ContentPack.TryGetMotionSlot(chosen, out var slot)) return false;

            dominant.Clip = chosen;
            dominant.Slot = slot;
            dominant.FromNextState = chosenNext;
            return true;
        }

        private void UpdateAuthoredSpeedFromClip(Animator animator, DominantClip dominant)
        {
            int clipId = dominant.Clip != null ? dominant.Clip.GetInstanceID() : 0;
            // A new dominant clip starts again from factor 1, so the previous clip's SPEED value
            // does not carry over.
            if (clipId != _eventClipId)
            {
                _eventClipId = clipId;
                _eventSpeed = 1f;
            }
            if (dominant.Clip == null || dominant.Clip.length <= 0f) return;

            var stateInfo = dominant.FromNextState ? animator.GetNextAnimatorStateInfo(0) : animator.GetCurrentAnimatorStateInfo(0);
            float normalized = stateInfo.normalizedTime;
            // Looping states keep only the fractional part, so a normalized time of 2.3 becomes
            // 0.3. Non-looping states are clamped to 1, the clip's end.
            if (stateInfo.loop && normalized > 1f)
                normalized -= Mathf.Floor(normalized);
            float clipTime = Mathf.Clamp01(normalized) * dominant.Clip.length;
            // An authored marker overrides any runtime event value. Without a marker, the last
            // value from ApplySpeedEvent stays.
            if (AnimationPlaybackSpeed.TryGetAuthoredSpeedAt(dominant.Clip, clipTime, out float authored))
                _eventSpeed = authored;
        }

        private void ResetEventSpeed()
        {
            _eventSpeed = 1f;
            _eventClipId = 0;
        }

        private void Restore(Animator animator)
        {
            // The speed is put back only if it still equals the applied value, so a speed set
            // meanwhile by other code is not overwritten.
            if (_active && animator != null && Mathf.Approximately(animator.speed, _appliedSpeed))
                animator.speed = _baseSpeed;
            _active = false;
            _appliedSpeed = 1f;
            _eventSpeed = 1f;
            _eventClipId = 0;
        }

        private static void EnsureEventReceiver(Player player, Animator animator)
        {
            if (player == null || animator == null) return;
            // The receiver goes on the animator's GameObject because Unity delivers animation
            // events to components there, and that object may differ from the player's.
            var receiver = animator.gameObject.GetComponent<AnimationSpeedEventReceiver>();
            if (receiver == null)
                receiver = animator.gameObject.AddComponent<AnimationSpeedEventReceiver>();
            receiver.Owner = player;
            DualSwingFeedback.Ensure(player, animator);
        }

        /// <summary>
        /// Returns the animator to its base speed when this component is disabled.
        /// </summary>
        private void OnDisable()
        {
            var player = GetComponent<Player>();
            Restore(player != null ? player.m_animator : null);
        }
    }
}
