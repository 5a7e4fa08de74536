// Stand-in for the Climate mod (com.pridalio.climate): the length of its year and its trade winds, as settings. The
// entries are public so a host can change them; changing one raises the config file's SettingChanged.
using BepInEx;
using BepInEx.Configuration;

namespace Climate
{
    [BepInPlugin("com.pridalio.climate", "Climate", "1.1.0")]
    public class ClimatePlugin : BaseUnityPlugin
    {
        public static ClimatePlugin Instance { get; private set; }

        public ConfigEntry<int> daysInAYear;
        public ConfigEntry<bool> enableCustomWinds;
        public ConfigEntry<int> maximumTradeWindSpeed;

        void Awake()
        {
            Instance = this;
            daysInAYear = Config.Bind("Settings", "Days In A Year", 120, "How many days a year of seasons lasts.");
            enableCustomWinds = Config.Bind("Settings", "Enable Custom Winds", true, "Blow the trade winds by season.");
            maximumTradeWindSpeed = Config.Bind("Wind Settings", "Maximum Trade Wind Speed", 12,
                "The strongest a trade wind blows.");
        }
    }
}
