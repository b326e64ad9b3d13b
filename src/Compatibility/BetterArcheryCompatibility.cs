using System.Collections.Generic;

namespace Brivovel.DualMastery.Compatibility
{
    /// <summary>
    /// Yields the animator to BetterArchery while it is installed and the player holds a bow in
    /// either hand, drawn or sheathed. Dual Mastery's paired overrides are handed back to stock
    /// clips for that time and the hand-over is tracked per player.
    /// </summary>
    internal static class BetterArcheryCompatibility
    {
        private const string PluginGuid = "ishid4.mods.betterarchery";

        private static bool _initialized;
        private static bool _installed;
        /// <summary>
        /// Instance ids of players whose pair overrides were handed to BetterArchery. Entries leave
        /// only through ForgetTrackingForExternalOwner.
        /// </summary>
        private static readonly HashSet<int> ReleasedPlayers = new HashSet<int>();
        private static bool _activationLogged;

        /// <summary>
        /// A bow in either hand counts, including hidden (sheathed) items. Without BetterArchery
        /// this is always false.
        /// </summary>
        internal static bool IsBowAnimationOwner(Player player)
        {
            EnsureInitialized();
            if (!_installed || player == null) return false;

            return IsBow(player.m_rightItem) ||
                   IsBow(player.m_leftItem) ||
                   IsBow(player.m_hiddenRightItem) ||
                   IsBow(player.m_hiddenLeftItem);
        }

        /// <summary>
        /// Records that the player's pair overrides now belong to BetterArchery. Does nothing when
        /// BetterArchery is absent, so callers may use it on any non-paired transition.
        /// </summary>
        internal static void ReleasePairOverridesFor(Player player)
        {
            EnsureInitialized();
            if (!_installed || player == null) return;

            if (!ReleasedPlayers.Add(player.GetInstanceID())) return;
            if (!_activationLogged)
            {
                Plugin.Log.LogInfo(
                    "BetterArchery compatibility active: Dual Mastery hands its paired animation overrides to BetterArchery while a bow is equipped.");
                _activationLogged = true;
            }
        }

        internal static void ForgetTrackingForExternalOwner(Player player)
        {
            if (player != null) ReleasedPlayers.Remove(player.GetInstanceID());
        }

        private static bool IsBow(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && item.m_shared.m_skillType == Skills.SkillType.Bows;
        }

        private static void EnsureInitialized()
        {
            if (_initialized) return;
            // Set before discovery, so a failed lookup is not retried; the result holds for the
            // rest of the process.
            _initialized = true;
            _installed = PluginAssemblyLocator.Resolve(PluginGuid, "BetterArchery", "Better Archery") != null;
            if (_installed) Plugin.Log.LogDebug("BetterArchery detected; bow animation ownership will be yielded.");
        }
    }
}
