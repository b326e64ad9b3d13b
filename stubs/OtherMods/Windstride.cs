// Stand-in for Windstride's bow animations mod: a bare plug-in, since Dual Mastery's bridge
// reads only whether it is installed and whether the player holds a bow.
using BepInEx;

namespace Windstride
{
    [BepInPlugin("windstride.bowanimations", "Windstride Bow Animations", "1.0.0")]
    public class WindstridePlugin : BaseUnityPlugin
    {
    }
}
