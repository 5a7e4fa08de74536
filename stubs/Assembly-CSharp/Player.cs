// Stand-in for the game's PlayerSwimming, FootstepsAudio, MouseLook and BoatDamage: whether the player swims or wades,
// the ground collider under the player's feet, whether the cursor is free, and a boat's hull damage.
using UnityEngine;

public class PlayerSwimming
{
    public static bool swimming;
    public static bool inShallowWater;
}

// Sits on the player's character controller; the ground it last stepped on is shared.
public class FootstepsAudio : MonoBehaviour
{
    public static Collider currentGroundCol;
}

public class MouseLook
{
    // True while the cursor is free for a window and looking around with the mouse is off.
    public static bool cursorFree;

    public static void ToggleMouseLookAndCursor(bool mouseLook)
    {
        cursorFree = !mouseLook;
    }
}

// Sits on a boat's root.
public class BoatDamage : MonoBehaviour
{
    // Hull damage from 0 (sound) to 1.
    public float hullDamage;
}
