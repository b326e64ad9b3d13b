namespace Brivovel.DualMastery.Assets
{
    /// <summary>
    /// The animator slots the five embedded paired clips replace: the guard idle, the three primary
    /// combo steps and the secondary (special) attack.
    /// </summary>
    internal enum MotionSlot
    {
        Guard,
        PrimaryOne,
        PrimaryTwo,
        PrimaryThree,
        Special
    }
}
