// Stand-in for the BetterArchery mod: a bare plug-in, since Dual Mastery's bridge reads only
// whether it is installed and whether the player holds a bow.
using BepInEx;

namespace BetterArchery
{
    [BepInPlugin("ishid4.mods.betterarchery", "BetterArchery", "1.0.0")]
    public class BetterArcheryPlugin : BaseUnityPlugin
    {
    }
}
