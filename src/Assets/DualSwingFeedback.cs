using UnityEngine;

namespace Brivovel.DualMastery.Assets
{
    internal static class DualSwingFeedback
    {
        /// <summary>
        /// Adds the receiver only once, but rebinds its owner on every call.
        /// </summary>
        internal static void Ensure(Player player, Animator animator)
        {
            if (player == null || animator == null) return;
            var receiver = animator.gameObject.GetComponent<DualSwingEventReceiver>();
            if (receiver == null)
                receiver = animator.gameObject.AddComponent<DualSwingEventReceiver>();
            receiver.Owner = player;
        }

        /// <summary>
        /// Answers the DualSwing events ContentPack writes into the primary clips: phase 1 opens the
        /// off-hand's swing window and turns its trails on, 0 closes it. Inactive children are
        /// included, as when the main hand's trail state is mirrored.
        /// </summary>
        internal static void Play(Player player, int phase)
        {
            GameObject offhand = player != null && player.m_visEquipment != null ? player.m_visEquipment.m_leftItemInstance : null;
            if (offhand == null) return;
            foreach (MeleeWeaponTrail trail in offhand.GetComponentsInChildren<MeleeWeaponTrail>(true))
            {
                if (trail != null)
                    trail.Emit = phase == 1;
            }
        }
    }
}
