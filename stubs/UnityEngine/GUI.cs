// Stand-in for UnityEngine's immediate-mode GUI: each call records what it draws for the driver (Driver.DrawnTexts,
// Driver.DrawnTextures); a Button or Toggle reports the click and a text field returns the text the driver gives
// during the pass (Driver.Click, Driver.Type). Windows call their window function at once.
namespace UnityEngine
{
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        static string nextControlName;
        static string focusedControl;

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;

        // State that Unity resets before each OnGUI pass.
        internal static void BeginPass()
        {
            matrix = Matrix4x4.identity;
            color = Color.white;
            enabled = true;
            nextControlName = null;
        }

        static void Drew(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                StandIn.Driver.Texts.Add(text);
            }
        }

        /// <summary>
        /// Here a modal window acts just like Window, so controls outside it stay usable, unlike
        /// Unity's ModalWindow, which disables every control outside the modal window.
        /// </summary>
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text)
        {
            return Window(id, clientRect, func, text);
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Drew(text);
            func(id);
            return clientRect;
        }

        public static void DragWindow(Rect position)
        {
            // Nothing is dragged without a mouse.
        }

        public static void DragWindow()
        {
        }

        public static void Label(Rect position, string text)
        {
            Drew(text);
        }

        public static void Label(Rect position, Texture image)
        {
            DrawTexture(position, image);
        }

        public static void Box(Rect position, string text)
        {
            Drew(text);
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            if (!(image is null))
            {
                StandIn.Driver.Textures.Add(image);
            }
        }

        public static bool Button(Rect position, string text)
        {
            Drew(text);
            return TakeClick(text);
        }

        public static bool Toggle(Rect position, bool value, string text)
        {
            Drew(text);
            return TakeClick(text) ? !value : value;
        }

        /// <summary>
        /// A click goes to the first enabled Button or Toggle whose label equals
        /// Driver.PendingClick, at most once until ClickTaken is cleared, whatever its rect; Unity
        /// instead acts on the control under the mouse.
        /// </summary>
        static bool TakeClick(string text)
        {
            nextControlName = null;
            if (enabled && StandIn.Driver.PendingClick != null && !StandIn.Driver.ClickTaken && text == StandIn.Driver.PendingClick)
            {
                StandIn.Driver.ClickTaken = true;
                return true;
            }
            return false;
        }

        public static string TextField(Rect position, string text)
        {
            return TextField(position, text, -1);
        }

        public static string TextField(Rect position, string text, int maxLength)
        {
            return Edit(text, maxLength);
        }

        public static string TextArea(Rect position, string text)
        {
            return TextArea(position, text, -1);
        }

        public static string TextArea(Rect position, string text, int maxLength)
        {
            return Edit(text, maxLength);
        }

        // A text field takes the driver's text when it is the one aimed at: named, else focused, else the first.
        static string Edit(string text, int maxLength)
        {
            string name = nextControlName;
            nextControlName = null;
            string wanted = StandIn.Driver.PendingTextControl ?? focusedControl;
            if (enabled && StandIn.Driver.PendingText != null && !StandIn.Driver.TextTaken && (wanted == null || wanted == name))
            {
                StandIn.Driver.TextTaken = true;
                text = StandIn.Driver.PendingText;
                if (maxLength >= 0 && text.Length > maxLength)
                {
                    text = text.Substring(0, maxLength);
                }
            }
            Drew(text);
            return text ?? "";
        }

        public static void SetNextControlName(string name)
        {
            nextControlName = name;
        }

        public static void FocusControl(string name)
        {
            focusedControl = name;
        }
    }
}
