// Stand-in for the Climate mod (com.pridalio.climate): the length of its year and its trade winds, as settings. A host
// changes them through the config file, which raises its SettingChanged.
using BepInEx;

namespace Climate
{
    [BepInPlugin("com.pridalio.climate", "Climate", "1.1.0")]
    public class ClimatePlugin : BaseUnityPlugin
    {
        void Awake()
        {
            Config.Bind("Settings", "Days In A Year", 120, "How many days a year of seasons lasts.");
            Config.Bind("Settings", "Enable Custom Winds", true, "Blow the trade winds by season.");
            Config.Bind("Wind Settings", "Maximum Trade Wind Speed", 12,
                "The strongest a trade wind blows.");
        }
    }
}
