namespace Brivovel.DualMastery.Core;

/// <summary>
/// What one Hit trigger of a paired primary attack does: the first strikes with the off-hand, the
/// second lets the main hand strike, and any later one is swallowed.
/// </summary>
internal enum PrimaryTriggerRole
{
    Ignore,
    OffhandFirst,
    MainSecond
}
