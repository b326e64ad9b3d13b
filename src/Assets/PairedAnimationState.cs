using Brivovel.DualMastery.Core;

namespace Brivovel.DualMastery.Assets
{
    internal static class PairedAnimationState
    {
        /// <summary>
        /// Whether the paired clip set should be written. It holds while the pair is drawn or
        /// sheathed, so drawing a sheathed pair already plays the paired guard.
        /// </summary>
        internal static bool Resolve(Player player) => PairedLoadout.HasAnimationIntent(player);
    }
}
