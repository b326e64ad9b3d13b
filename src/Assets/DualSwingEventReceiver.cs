/*
 * Forwards DualSwing animation events to DualSwingFeedback.Play for Owner, passing the event's
 * intParameter, or 0 when the event is null.
 */
using UnityEngine;

namespace Brivovel.DualMastery.Assets
{
    internal sealed class DualSwingEventReceiver : MonoBehaviour
    {
        internal Player Owner;

        public void DualSwing(AnimationEvent animationEvent)
        {
            if (Owner != null)
                DualSwingFeedback.Play(Owner, animationEvent != null ? animationEvent.intParameter : 0);
        }
    }
}
