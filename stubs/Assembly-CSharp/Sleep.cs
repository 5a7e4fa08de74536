// Stand-in for the game's Sleep: the player falls asleep (in a tavern bed or elsewhere) and wakes up.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Sleep : MonoBehaviour
{
    public static Sleep instance;

    void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FallAsleep(bool inTavern = false)
    {
        GameState.sleeping = true;
        GameState.sleepingInTavern = inTavern;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WakeUp()
    {
        GameState.sleeping = false;
        GameState.sleepingInTavern = false;
    }
}
