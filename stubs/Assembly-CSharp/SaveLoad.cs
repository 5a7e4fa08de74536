// Stand-in for the game's SaveLoadManager and StartMenu: loading a save slot, starting a new game, and the game's
// menu that Escape (or F10, or the controller's menu button) opens and closes while playing. Saves are kept in
// memory: each slot keeps its modData, so loading a slot again brings back what mods stored in it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SaveLoadManager : MonoBehaviour
{
    public static SaveLoadManager instance;

    // Each slot's saved modData.
    public static readonly Dictionary<int, Dictionary<string, string>> savedModData =
        new Dictionary<int, Dictionary<string, string>>();

    void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame(int slot)
    {
        GameState.currentlyLoading = true;
        SaveSlots.currentSlot = slot;
        if (!savedModData.TryGetValue(slot, out Dictionary<string, string> data))
        {
            data = new Dictionary<string, string>();
            savedModData[slot] = data;
        }
        GameState.modData = data;
        StartMenu.ClearPlayState();
        GameState.currentlyLoading = false;
        GameState.playing = true;
    }
}

public class StartMenu : MonoBehaviour
{
    // Whether the game's menu is open.
    public bool menuOpen;

    // Starts a new game in SaveSlots.currentSlot. The modData in hand (what mods put there before the start) becomes
    // the new save's.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartNewGame()
    {
        if (GameState.modData == null) GameState.modData = new Dictionary<string, string>();
        SaveLoadManager.savedModData[SaveSlots.currentSlot] = GameState.modData;
        ClearPlayState();
        GameState.day = 1;
        GameState.playing = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        if (!GameState.playing) return;
        if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.F10) ||
            Input.GetKeyDown(KeyCode.JoystickButton6))
        {
            menuOpen = !menuOpen;
            System.Console.WriteLine(menuOpen ? "[Menu] opened" : "[Menu] closed");
        }
    }

    // What a loaded or new game starts without: sleep, recovery, an open menu.
    internal static void ClearPlayState()
    {
        GameState.sleeping = false;
        GameState.sleepingInTavern = false;
        GameState.recovering = false;
        GameState.inCursorMenu = false;
    }
}
