/*
 * The Chartroom Voyages board's window: a modal IMGUI window, sized in units of a 1080-high
 * screen, that frees the cursor while it is open the way the note box does and hands it back on
 * closing. Plugin creates it once under its own object and opens it again on every later use.
 * Closing aborts any site request still in flight, and for a moment afterwards the board cannot be
 * reopened from the world, so the click that closed the window does not open it again.
 */
using UnityEngine;

namespace VoyageRecorder
{
    internal sealed class VoyageBoardUI : MonoBehaviour
    {
        const float Width = 900f;
        const float Height = 640f;
        // How long, in real seconds, a world board ignores clicks after the window closes.
        const float ReopenDelaySeconds = 0.3f;

        Plugin plugin;
        bool open;
        float closedAt = float.NegativeInfinity;
        Rect window;

        public bool IsOpen => open;

        public bool CanReopenFromWorld =>
            !open && Time.realtimeSinceStartup - closedAt >= ReopenDelaySeconds;

        public void Init(Plugin owner)
        {
            plugin = owner;
        }

        /// <summary>
        /// Opening an open window does nothing, so the cursor is freed only once. resumePinned is
        /// set when a world board asks for the course pinned to the boards.
        /// </summary>
        public void Open(bool resumePinned)
        {
            if (open) return;
            open = true;
            MouseLook.ToggleMouseLookAndCursor(false);
        }

        public void CloseFromEscape()
        {
            Close();
        }

        public void Close()
        {
            // The Close button and Escape can both close in one frame; the flag hands the cursor
            // back only once.
            if (!open) return;
            open = false;
            closedAt = Time.realtimeSinceStartup;
            plugin?.SiteClient?.AbortPending();
            MouseLook.ToggleMouseLookAndCursor(true);
        }

        void OnGUI()
        {
            if (!open) return;
            // Scaled off a 1080-high blueprint, as the note box and the marker menu are.
            var scale = Screen.height / 1080f;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            // Placed once, centred; a drag then sticks.
            if (window.width == 0f) window = new Rect((Screen.width / scale - Width) / 2f, (1080f - Height) / 2f, Width, Height);
            window = GUI.ModalWindow(GetInstanceID(), window, Draw, "Chartroom Voyages");
        }

        void Draw(int id)
        {
            if (GUI.Button(new Rect(Width - 108f, Height - 42f, 96f, 30f), "Close")) Close();
            GUI.DragWindow(new Rect(0f, 0f, Width, 24f));
        }
    }
}
