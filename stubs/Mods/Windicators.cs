// Stand-in for the Windicators mod (com.nandbrew.Windicators): its anemometer reads in knots or in the game's own
// units, as its setting says. A host changes it through the config file.
using BepInEx;

namespace Windicators
{
    [BepInPlugin("com.nandbrew.Windicators", "Windicators", "1.0.2")]
    public class WindicatorsPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            Config.Bind("Settings", "Knots Conversion", false,
                "Show wind speeds in knots instead of the game's units.");
        }
    }
}
