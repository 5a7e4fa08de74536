/*
 * Holds two optional per-setting values, Order and Browsable; null leaves either unset.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace VoyageRecorder
{
    internal sealed class ConfigurationManagerAttributes
    {
        public int? Order = null;
        public bool? Browsable = null;
    }
}
