/*
 * Receives SPEED animation events on the animator's GameObject under three spellings and passes
 * the parsed factor to the owning player's AnimationSpeedLease. It does nothing when Owner, the
 * event, a valid factor or the lease is missing.
 */
using UnityEngine;

namespace Brivovel.DualMastery.Assets
{
    internal sealed class AnimationSpeedEventReceiver : MonoBehaviour
    {
        internal Player Owner;

        public void SPEED(AnimationEvent animationEvent) { Apply(animationEvent); }
        public void Speed(AnimationEvent animationEvent) { Apply(animationEvent); }
        public void speed(AnimationEvent animationEvent) { Apply(animationEvent); }

        private void Apply(AnimationEvent animationEvent)
        {
            if (Owner == null || animationEvent == null) return;
            if (!AnimationPlaybackSpeed.TryReadSpeedFactor(animationEvent, out float factor)) return;
            var lease = Owner.GetComponent<AnimationSpeedLease>();
            if (lease != null)
                lease.ApplySpeedEvent(factor);
        }
    }
}
