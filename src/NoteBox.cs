using UnityEngine;

namespace VoyageRecorder
{
    /// <summary>
    /// The window a note is typed into: a text area and a Save button.
    ///
    /// It releases the cursor while it is open because the game captures the mouse and keeps it
    /// centred, in which case none of the window's buttons can be reached.
    /// </summary>
    internal sealed class NoteBox : MonoBehaviour
    {
        const string FieldName = "VoyageRecorderNote";
        const float Width = 520f;
        const float Height = 300f;

        /// <summary>
        /// The typed text lives only in this component and is lost when the box closes without
        /// saving.
        /// </summary>
        string text = "";
        // Keyboard focus is asked for on the first frame rather than at construction: the text
        // field may not exist as a control yet when the window is first drawn.
        bool focused;
        bool closed;
        /// <summary>
        /// Returns whether the note was taken. The box stays open on false.
        /// </summary>
        System.Func<string, bool> save;
        Rect window;

        /// <summary>
        /// Opened as a child of an object that outlives the window. Left un-parented, the window
        /// would survive a load of another save with the cursor still freed.
        /// </summary>
        public static NoteBox Open(MonoBehaviour owner, System.Func<string, bool> save)
        {
            var box = new GameObject("Voyage Recorder note").AddComponent<NoteBox>();
            box.transform.SetParent(owner.transform, false);
            box.save = save;
            MouseLook.ToggleMouseLookAndCursor(false);
            return box;
        }

        public void Close()
        {
            // Escape and a button can both close in one frame. The flag keeps the cursor from
            // being toggled twice.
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

            // Scaled off a 1080p blueprint, so the note box is the same size at every
            // resolution instead of being tiny on a 4K screen.
            var scale = Screen.height / 1080f;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            var width = Screen.width / scale;

            // Placed once, centred across the width and 390 units down a 1080-high screen.
            // Dragging it then sticks.
            if (window.width == 0f) window = new Rect((width - Width) / 2f, 390f, Width, Height);
            window = GUI.ModalWindow(GetInstanceID(), window, Draw, "Note");
        }

        void Draw(int id)
        {
            GUI.SetNextControlName(FieldName);
            // The area refuses input past MaxNoteLength, so the box never holds more than the log
            // keeps.
            text = GUI.TextArea(new Rect(12f, 28f, Width - 24f, 220f), text, LogFormat.MaxNoteLength);

            if (!focused)
            {
                GUI.FocusControl(FieldName);
                focused = true;
            }

            // A blank or all-whitespace note closes without calling save. A note that save refuses
            // keeps the box open with its text.
            if (GUI.Button(new Rect(308f, 258f, 96f, 30f), "Cancel")) Close();
            else if (GUI.Button(new Rect(412f, 258f, 96f, 30f), "Save") && (text.Trim().Length == 0 || save(text))) Close();

            // Only the title bar drags the window, so the text area and the buttons still take
            // their clicks.
            GUI.DragWindow(new Rect(0f, 0f, Width, 24f));
        }
    }
}
