// Stand-in for the game's GoPointerButton: a world object the player points at and clicks (activates). Pointing at it
// lights its outline, when it has an Outline component.
using UnityEngine;

public class GoPointerButton : MonoBehaviour
{
    // The text shown while pointed at, and a longer description.
    public string lookText;
    public string description;
    // Set while clicks must do nothing.
    public bool unclickable;
    // Keeps the outline lit while set.
    public bool overrideEnableOutline;

    Component outline;

    public virtual void Start()
    {
        outline = GetComponent("Outline");
    }

    // Runs when the player clicks the object.
    public virtual void OnActivate()
    {
    }
}
