// Stand-in for the game's Sun and Wind: the clock of the day and the wind blowing now.
using UnityEngine;

public class Sun : MonoBehaviour
{
    public static Sun sun;

    // Hour of the day, 0 to 24.
    public float globalTime = 12f;
    // Scale between world and sea distances: world metres times this, over 0.514444, give nautical miles, so a
    // degree (9000 world metres) is 60 miles.
    public float initialTimescale = 60f * 0.514444f / 9000f;

    void Awake()
    {
        sun = this;
    }
}

public class Wind
{
    // The wind's velocity, pointing where it blows to.
    public static Vector3 currentWind;
}
