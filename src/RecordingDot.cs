/*
 * The flashing red dot shown in a corner of the screen while recording. RecordingDot is what the
 * plugin holds; the drawing is done by a small component on a child object of the plugin's own,
 * the way NoteBox and MarkerMenu are placed, so the dot goes when the plugin does. It blinks on
 * unscaled time, so it keeps flashing while the game is paused or sped up, and its size and margin
 * are in units of a 1080-pixel-high screen.
 */
using UnityEngine;

namespace VoyageRecorder
{
    internal sealed class RecordingDot
    {
        readonly MonoBehaviour owner;
        /// <summary>
        /// Created by the first Show and destroyed by Hide; null while hidden.
        /// </summary>
        Drawer drawer;

        public RecordingDot(MonoBehaviour owner)
        {
            this.owner = owner;
        }

        /// <summary>Shows the dot, or moves and resizes it when it is already showing.</summary>
        public void Show(DotCorner corner, DotSize size)
        {
            if (drawer == null)
            {
                drawer = new GameObject("Voyage Recorder dot").AddComponent<Drawer>();
                // false keeps the dot's local transform; only the parenting matters.
                drawer.transform.SetParent(owner.transform, false);
            }
            drawer.Corner = corner;
            drawer.Size = size;
        }

        public void Hide()
        {
            if (drawer != null) Object.Destroy(drawer.gameObject);
            drawer = null;
        }

        sealed class Drawer : MonoBehaviour
        {
            /// <summary>Seconds a full blink takes, and the part of it the dot is lit.</summary>
            const float Period = 1f;
            const float Lit = 0.6f;
            const float Margin = 24f;
            const int TextureSide = 32;

            public DotCorner Corner;
            public DotSize Size;
            Texture2D red;

            void Awake()
            {
                // A red disc on a clear square, which DrawTexture scales to the dot's size.
                red = new Texture2D(TextureSide, TextureSide);
                var centre = (TextureSide - 1) / 2f;
                for (int y = 0; y < TextureSide; y++)
                    for (int x = 0; x < TextureSide; x++)
                    {
                        var inside = (x - centre) * (x - centre) + (y - centre) * (y - centre) <= centre * centre;
                        red.SetPixel(x, y, inside ? new Color(0.9f, 0.1f, 0.1f, 1f) : new Color(0f, 0f, 0f, 0f));
                    }
                red.Apply();
            }

            void OnDestroy()
            {
                if (red != null) Destroy(red);
            }

            void OnGUI()
            {
                if (Time.unscaledTime % Period >= Lit) return;
                var scale = Screen.height / 1080f;
                GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
                var width = Screen.width / scale;
                var side = Size == DotSize.Large ? 32f : 16f;
                var left = Corner == DotCorner.TopLeft || Corner == DotCorner.BottomLeft;
                var top = Corner == DotCorner.TopLeft || Corner == DotCorner.TopRight;
                var x = left ? Margin : width - Margin - side;
                var y = top ? Margin : 1080f - Margin - side;
                GUI.DrawTexture(new Rect(x, y, side, side), red);
            }
        }
    }
}
