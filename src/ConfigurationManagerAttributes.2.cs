namespace VoyageRecorder
{
    /// <summary>
    /// Hints that steer how a plugin's settings are drawn in BepInEx's Configuration Manager.
    /// VoyageRecorder never reads these; they are metadata for the manager.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>Whether the setting appears in the manager.</summary>
        public bool? Browsable;

        /// <summary>Place among its category's settings; a smaller number comes first.</summary>
        public int? Order;
    }
}
