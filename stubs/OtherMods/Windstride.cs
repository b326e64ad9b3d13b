// Stand-in for Windstride's bow animations mod: a bare plug-in. Dual Mastery's bridge reads whether
// it is installed and looks for a BowDrawDriver type with a Drawing property; this stand-in has no
// such type, so the bridge works from the held bow alone, its own fallback.
using BepInEx;

namespace Windstride
{
    [BepInPlugin("windstride.bowanimations", "Windstride Bow Animations", "1.0.0")]
    public class WindstridePlugin : BaseUnityPlugin
    {
    }
}
