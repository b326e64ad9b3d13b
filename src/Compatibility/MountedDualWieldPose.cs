using Brivovel.DualMastery.Core;
using Brivovel.DualMastery.Runtime;
using UnityEngine;

namespace Brivovel.DualMastery.Compatibility
{
    internal static class MountedDualWieldPose
    {
        /// <summary>
        /// While OdinHorse owns the mounted animator and a pair is held, the off-hand's item is set
        /// apart from its captured pose; otherwise a captured pose is put back. Both are absolute, so
        /// calling this every frame does not add up.
        /// </summary>
        internal static void Ensure(Player player)
        {
            GameObject offhand = player != null && player.m_visEquipment != null ? player.m_visEquipment.m_leftItemInstance : null;
            if (offhand == null) return;

            HolsterBaseline baseline = offhand.GetComponent<HolsterBaseline>();
            if (OdinHorseCompatibility.IsMountedAnimationOwner(player) && PairedLoadout.TryGet(player, out _))
            {
                if (baseline == null)
                    baseline = offhand.AddComponent<HolsterBaseline>();
                baseline.ApplySeparation();
            }
            else if (baseline != null)
            {
                baseline.Restore();
            }
        }
    }
}
