// Stand-in for the game's GameState and SaveSlots: the game's global state as plain statics, which the game's other
// stand-ins change (loading, a new game, sleep) and a host sets for the rest (boats, recovery, ratlines, the day).
using System.Collections.Generic;
using UnityEngine;

public class GameState
{
    // In play: not on the start menu.
    public static bool playing;
    public static bool currentlyLoading;
    public static bool justStarted;
    public static bool recovering;
    public static bool sleeping;
    public static bool sleepingInTavern;
    public static bool inCursorMenu;
    public static bool onRatlines;
    public static int day = 1;
    // The boat the player is aboard (null ashore or swimming), and the boat the player last left.
    public static Transform currentBoat;
    public static Transform lastBoat;
    // Mods' own values kept in the save, by key; the loaded slot's, see SaveLoadManager.
    public static Dictionary<string, string> modData = new Dictionary<string, string>();
}

public class SaveSlots
{
    // The save slot loaded or started.
    public static int currentSlot;
}
