// Stand-in for the Windicators mod (com.nandbrew.Windicators): its anemometer reads in knots or in the game's own
// units, as its setting says. The entry is public so a host can change it.
using BepInEx;
using BepInEx.Configuration;

namespace Windicators
{
    [BepInPlugin("com.nandbrew.Windicators", "Windicators", "1.0.2")]
    public class WindicatorsPlugin : BaseUnityPlugin
    {
        public static WindicatorsPlugin Instance { get; private set; }

        public ConfigEntry<bool> knotsConversion;

        void Awake()
        {
            Instance = this;
            knotsConversion = Config.Bind("Settings", "Knots Conversion", false,
                "Show wind speeds in knots instead of the game's units.");
        }
    }
}
