// Stand-in for the Virtual Crew mod (com.crewauthor.virtualcrew): a crew whose navigator takes sightings of where
// the player is, off by an amount that shrinks as the navigator's Intelligence grows, and hands each result to
// RecordNavigationResult. TakeSighting and Instance are the stand-in's own entry points, with which a host asks the
// navigator for a fix.
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace SailwindVirtualCrew
{
    public enum NavigationMethod
    {
        // Latitude only.
        Sextant,
        // Longitude only.
        Chronometer,
        // Latitude and longitude.
        DeadReckoning
    }

    public class CrewMember
    {
        public string Name { get; set; }
        public int Intelligence { get; set; }
    }

    public class NavigationResult
    {
        public NavigationMethod Method { get; set; }
        public bool IsFailure { get; set; }
        public bool HasLatitude { get; set; }
        public double Latitude { get; set; }
        public bool HasLongitude { get; set; }
        public double Longitude { get; set; }
    }

    [BepInPlugin("com.crewauthor.virtualcrew", "Virtual Crew", "0.5.0")]
    public class VirtualCrewManager : BaseUnityPlugin
    {
        public static VirtualCrewManager Instance { get; private set; }

        // The crew member who navigates; null when nobody does.
        public CrewMember Navigator { get; set; } = new CrewMember { Name = "Ines", Intelligence = 4 };

        // Seeded, so a run gives the same errors each time.
        readonly System.Random random = new System.Random(7);

        void Awake()
        {
            Instance = this;
        }

        // The navigator takes a sighting with the method named (a NavigationMethod name, any case) of the player's
        // globe position, each coordinate off by up to 1 / Intelligence degrees either way, and records it. Without
        // a navigator, the observer or the floating origin the sighting fails and carries no position.
        public NavigationResult TakeSighting(string method)
        {
            NavigationMethod kind = (NavigationMethod)Enum.Parse(typeof(NavigationMethod), method, true);
            NavigationResult result = new NavigationResult { Method = kind };
            if (Navigator == null || Refs.observerMirror == null || FloatingOriginManager.instance == null)
            {
                result.IsFailure = true;
            }
            else
            {
                Vector3 globe = FloatingOriginManager.instance.GetGlobeCoords(Refs.observerMirror);
                double reach = 1.0 / Math.Max(1, Navigator.Intelligence);
                if (kind != NavigationMethod.Chronometer)
                {
                    result.HasLatitude = true;
                    result.Latitude = globe.z + (random.NextDouble() * 2.0 - 1.0) * reach;
                }
                if (kind != NavigationMethod.Sextant)
                {
                    result.HasLongitude = true;
                    result.Longitude = globe.x + (random.NextDouble() * 2.0 - 1.0) * reach;
                }
            }
            RecordNavigationResult(result);
            return result;
        }

        // Records a result. Not inlined, so a patch on it runs whenever a sighting is recorded.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecordNavigationResult(NavigationResult result)
        {
        }
    }
}
