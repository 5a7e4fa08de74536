// Stand-in for the game's NotificationUi: shows a notice for some seconds of game time. The notice's root object (UI)
// holds the parchment child "notification UI"; it is active while a notice shows. Each notice is also printed as
// "[Notice] text" and kept in shown.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class NotificationUi : MonoBehaviour
{
    public static NotificationUi instance;

    // Every notice shown, oldest first.
    public readonly List<string> shown = new List<string>();

    GameObject UI;
    Coroutine hiding;

    void Awake()
    {
        instance = this;
        UI = new GameObject("notification");
        UI.transform.SetParent(transform, false);
        new GameObject("notification UI").transform.SetParent(UI.transform, false);
        UI.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowNotification(string text, float seconds)
    {
        shown.Add(text);
        System.Console.WriteLine("[Notice] " + text);
        UI.SetActive(true);
        if (hiding != null) StopCoroutine(hiding);
        hiding = StartCoroutine(HideAfter(seconds));
    }

    IEnumerator HideAfter(float seconds)
    {
        yield return new WaitForSeconds(seconds);
        UI.SetActive(false);
        hiding = null;
    }
}
