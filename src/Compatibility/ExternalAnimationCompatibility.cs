namespace Brivovel.DualMastery.Compatibility
{
    /// <summary>
    /// Who drives the player's animator for the current refresh.
    /// </summary>
    internal enum AnimatorOwnershipMode
    {
        /// <summary>Dual Mastery owns the animator and may write its paired overrides.</summary>
        DualMastery,
        /// <summary>Another mod animates alongside Dual Mastery; only the paired clips are suspended.</summary>
        SharedExternal,
        /// <summary>Another mod owns the animator outright while its condition lasts.</summary>
        ExternalExclusive
    }

    /// <summary>
    /// Result of one ownership resolution. Owner is the owning mod's name as callers compare it
    /// ("OdinHorse", "BetterArchery" or "Windstride"), and null while Dual Mastery owns the animator.
    /// </summary>
    internal readonly struct AnimatorOwnershipDecision
    {
        internal static readonly AnimatorOwnershipDecision Own =
            new AnimatorOwnershipDecision(AnimatorOwnershipMode.DualMastery, null);

        internal AnimatorOwnershipDecision(AnimatorOwnershipMode mode, string owner)
        {
            Mode = mode;
            Owner = owner;
        }

        internal AnimatorOwnershipMode Mode { get; }
        internal string Owner { get; }
    }

    /// <summary>
    /// Single place that decides which installed animation mod, if any, holds the animator.
    /// Each bridge answers for its own mod; this class only fixes the precedence between them.
    /// </summary>
    internal static class ExternalAnimationCompatibility
    {
        /// <summary>
        /// Order matters: OdinHorse's mounted combat first, then BetterArchery's bow, then
        /// Windstride's bow, which shares the animator rather than taking it. The caller's
        /// wantsPairSet does not change the outcome: each owner claims the animator whether or
        /// not a paired set is wanted.
        /// </summary>
        internal static AnimatorOwnershipDecision Resolve(Player player, bool wantsPairSet)
        {
            if (player == null)
            {
                return AnimatorOwnershipDecision.Own;
            }

            if (OdinHorseCompatibility.IsMountedAnimationOwner(player))
            {
                return new AnimatorOwnershipDecision(AnimatorOwnershipMode.ExternalExclusive, "OdinHorse");
            }

            if (BetterArcheryCompatibility.IsBowAnimationOwner(player))
            {
                return new AnimatorOwnershipDecision(AnimatorOwnershipMode.ExternalExclusive, "BetterArchery");
            }

            // Windstride yields its bow writes without replacing the controller, so both mods
            // keep working on the same animator.
            if (WindstrideCompatibility.IsBowAnimationOwner(player))
            {
                return new AnimatorOwnershipDecision(AnimatorOwnershipMode.SharedExternal, "Windstride");
            }

            return AnimatorOwnershipDecision.Own;
        }

        /// <summary>
        /// True while OdinHorse owns mounted combat. Its primary attack keeps OdinHorse's own
        /// cadence, attack type and single trigger window.
        /// </summary>
        internal static bool PreserveExternalPrimaryAttackSemantics(Player player)
        {
            return OdinHorseCompatibility.IsMountedAnimationOwner(player);
        }

        /// <summary>
        /// True while any external owner, shared or exclusive, holds the animator; its speed is
        /// then left to that owner.
        /// </summary>
        internal static bool BlocksAnimatorSpeedControl(Player player)
        {
            return Resolve(player, false).Mode != AnimatorOwnershipMode.DualMastery;
        }
    }
}
