using UnityEngine;

namespace VoyageRecorder
{
    /// <summary>
    /// The menu of what to mark as you go: a race mark or a note.
    ///
    /// It opens at the boat, alongside the note box, and releases the mouse for the same reason -
    /// the menu cannot be clicked while the cursor is hidden.
    /// </summary>
    internal sealed class MarkerMenu : MonoBehaviour
    {
        /// <summary>
        /// All sizes are in units of a 1080-pixel-high screen, scaled up or down in OnGUI.
        /// </summary>
        const float Width = 300f;
        const float ButtonHeight = 34f;
        const float Gap = 8f;

        /// <summary>What each marker is asked to record, in the order the menu shows it.</summary>
        internal static readonly (string Id, string Label)[] Choices =
        {
            ("race-start", "Race start"),
            ("race-checkpoint", "Race checkpoint"),
            ("race-finish", "Race finish"),
            ("note", "Write a note"),
        };

        /// <summary>
        /// Escape in Update and a button in OnGUI can both call Close. The flag makes the second
        /// call do nothing, so the cursor is handed back only once.
        /// </summary>
        bool closed;
        System.Action<string> choose;
        string undoLabel;
        Rect window;

        /// <summary>Opened under the owner the way the note box is, for its destroy-on-unload.</summary>
        public static MarkerMenu Open(MonoBehaviour owner, string undoLabel, System.Action<string> choose)
        {
            var menu = new GameObject("Voyage Recorder markers").AddComponent<MarkerMenu>();
            // false keeps the menu's local transform. Only the parenting matters, so the menu goes
            // when the owner is destroyed.
            menu.transform.SetParent(owner.transform, false);
            menu.choose = choose;
            menu.undoLabel = undoLabel;
            MouseLook.ToggleMouseLookAndCursor(false);
            return menu;
        }

        public void Close()
        {
            if (closed) return;
            closed = true;
            MouseLook.ToggleMouseLookAndCursor(true);
            Destroy(gameObject);
        }

        private void Update()
        {
            if (!closed && Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        void OnGUI()
        {
            if (closed) return;
            var scale = Screen.height / 1080f;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));

            // The number of choices, not a hand-laid layout, decides how tall the window is.
            var height = 28f + (Choices.Length + (undoLabel == null ? 1 : 2)) * (ButtonHeight + Gap) + Gap;
            // A zero width means the window has not been placed yet. It is placed once, so a drag
            // is not undone the next frame.
            if (window.width == 0f) window = new Rect((Screen.width / scale - Width) / 2f, (1080f - height) / 2f, Width, height);
            window = GUI.ModalWindow(GetInstanceID(), window, Draw, "Mark this location");
        }

        void Draw(int id)
        {
            var y = 28f;
            foreach (var choice in Choices)
            {
                // Close runs before choose. If the callback opens the note box and frees the
                // cursor, closing afterwards would lock the mouse again under the open box.
                if (GUI.Button(new Rect(12f, y, Width - 24f, ButtonHeight), choice.Label)) { Close(); choose(choice.Id); return; }
                y += ButtonHeight + Gap;
            }
            if (undoLabel != null)
            {
                if (GUI.Button(new Rect(12f, y, Width - 24f, ButtonHeight), "Undo " + undoLabel)) { Close(); choose("undo"); return; }
                y += ButtonHeight + Gap;
            }
            if (GUI.Button(new Rect(12f, y, Width - 24f, ButtonHeight), "Cancel")) Close();

            // The window can be dragged by its title bar.
            GUI.DragWindow(new Rect(0f, 0f, Width, 24f));
        }
    }
}
