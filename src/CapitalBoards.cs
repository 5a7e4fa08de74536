/*
 * Builds a wooden chart board beside the port of each capital island that has a preset. Boards are
 * built when a port starts and when EnsureAllSpawned sweeps every port, and each island is tracked
 * so it gets one board. Each board is a holder with cube timbers and one chart quad. Static lists
 * let later events restyle boards already built: PinChartTexture swaps the chart on every board,
 * and a wood material sampled from island 9's port replaces the generated grain on every timber.
 * Clicking the backing opens the voyage board through Plugin.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace VoyageRecorder
{
    // The chart board at capital docks, built at runtime out of Unity primitives — one quad for
    // the chart and cubes for the timber — and dressed in the game's own wood material when one
    // can be sampled off a capital port.
    internal static class CapitalBoards
    {
        private readonly struct Placement
        {
            public readonly Vector3 Pos;
            public readonly Vector3 Euler;

            public Placement(float x, float y, float z, float rx, float ry, float rz)
            {
                Pos = new Vector3(x, y, z);
                Euler = new Vector3(rx, ry, rz);
            }
        }

        // Board placement per capital island, relative to its port.
        static readonly Dictionary<int, Placement> Presets = new Dictionary<int, Placement>
        {
            [1] = new Placement(-2.2566f, -0.7034f, 9.0651f, 0f, 82.7f, 0f),
            [9] = new Placement(8.9790f, -1.2850f, 1.1933f, 0.05f, 270.66f, 0f),
            [15] = new Placement(3.3204f, -0.4496f, -1.8458f, 0f, 3.5f, 0f),
        };

        /// <summary>
        /// One holder per island. An entry whose object was destroyed compares equal to null, so
        /// TryAttach builds that island's board again.
        /// </summary>
        static readonly Dictionary<int, GameObject> spawnedByIsland = new Dictionary<int, GameObject>();

        // Chart materials whose texture is swapped when a new chart arrives.
        static readonly List<Material> displayMaterials = new List<Material>();

        // The wood and parchment materials made for each island's board, released when it is rebuilt.
        static readonly Dictionary<int, Material[]> materialsByIsland = new Dictionary<int, Material[]>();

        // Every timber piece of the board, so it can all wear the same sampled wood material.
        static readonly List<Renderer> woodRenderers = new List<Renderer>();

        /// <summary>
        /// Stays null until sampling finds a material, so every TryAttach call tries again. Once
        /// set, it is shared by all timbers and never re-sampled.
        /// </summary>
        static Material sharedTimberMaterial;
        static Texture2D pinnedChart;
        static Texture2D defaultChart;
        static Texture2D woodTexture;

        // Point every board already in the scene at the new chart, and use it for boards built later.
        internal static void PinChartTexture(Texture2D chart)
        {
            if (chart == null)
            {
                return;
            }

            pinnedChart = chart;
            // The loop runs backwards so that RemoveAt on a destroyed material does not skip the
            // next entry. A null chart was already ignored, so the previous chart stays on
            // display.
            for (int i = displayMaterials.Count - 1; i >= 0; i--)
            {
                if (displayMaterials[i] == null)
                {
                    displayMaterials.RemoveAt(i);
                    continue;
                }

                displayMaterials[i].mainTexture = pinnedChart;
            }
        }

        // Place a board at every known capital port. Never overwrite an already-spawned board.
        internal static void EnsureAllSpawned()
        {
            if (Port.ports == null)
            {
                return;
            }

            foreach (Port port in Port.ports)
            {
                if (port == null)
                {
                    continue;
                }

                // Each port gets its own try block, so one failure is logged without stopping the
                // boards for the remaining ports.
                try
                {
                    TryAttach(port);
                }
                catch (Exception e)
                {
                    Plugin.LogOnce("Voyage Recorder could not place a capital board: " + e);
                }
            }
        }

        static void TryAttach(Port port)
        {
            int islandId = Discoveries.IslandOf(port);
            Placement preset;
            if (!Presets.TryGetValue(islandId, out preset))
            {
                return;
            }

            GameObject existing;
            if (spawnedByIsland.TryGetValue(islandId, out existing) && existing != null)
            {
                return;
            }

            // A destroyed board's own materials and timbers go before its island is built again.
            Material[] previous;
            if (materialsByIsland.TryGetValue(islandId, out previous))
            {
                foreach (Material mat in previous)
                {
                    displayMaterials.Remove(mat);
                    if (mat != sharedTimberMaterial) UnityEngine.Object.Destroy(mat);
                }
                woodRenderers.RemoveAll(r => r == null);
            }

            GameObject holder = new GameObject("VoyageRecorderCapitalBoard");
            holder.transform.SetParent(port.transform, false);

            // The port's scale rides along the hierarchy. Undo it here so the board sits where
            // the placement coordinates say.
            Vector3 lossy = port.transform.lossyScale;
            // Children are built in unscaled units. With a port lossy scale of (2, 2, 2) the
            // holder gets 0.5, so a post 1.84 tall is 1.84 world units tall. The 0.01 floor keeps
            // a zero scale from dividing by zero, which caps the factor at 100.
            holder.transform.localScale = new Vector3(
                1f / Mathf.Max(0.01f, Mathf.Abs(lossy.x)),
                1f / Mathf.Max(0.01f, Mathf.Abs(lossy.y)),
                1f / Mathf.Max(0.01f, Mathf.Abs(lossy.z)));
            holder.transform.localPosition = preset.Pos;
            holder.transform.localEulerAngles = preset.Euler;

            Shader shader = Shader.Find("Legacy Shaders/Diffuse");
            if (shader == null)
            {
                shader = Shader.Find("Standard");
            }

            if (sharedTimberMaterial == null)
            {
                // Only island 9's port is sampled. When this port is not on island 9, only the
                // first island-9 port in Port.ports is tried, even if it yields nothing.
                if (islandId == 9)
                {
                    sharedTimberMaterial = FindNativeWoodMaterial(port);
                }
                else if (Port.ports != null)
                {
                    foreach (Port candidate in Port.ports)
                    {
                        if (candidate == null || Discoveries.IslandOf(candidate) != 9)
                        {
                            continue;
                        }

                        sharedTimberMaterial = FindNativeWoodMaterial(candidate);
                        break;
                    }
                }

                if (sharedTimberMaterial != null)
                {
                    // Boards built before the sample existed wear generated wood, so every live
                    // timber is switched now. Destroyed renderers are pruned on the way.
                    for (int i = woodRenderers.Count - 1; i >= 0; i--)
                    {
                        if (woodRenderers[i] == null)
                        {
                            woodRenderers.RemoveAt(i);
                            continue;
                        }

                        woodRenderers[i].sharedMaterial = sharedTimberMaterial;
                    }
                }
            }

            // Use the sampled native wood if one was found, else a generated grain texture.
            Material wood = sharedTimberMaterial;
            if (wood == null)
            {
                // This fallback material is new for each board, but all of them share the one
                // cached grain texture. Glossiness and Metallic are set only when the shader has
                // those properties.
                wood = new Material(shader) { color = Color.white, mainTexture = EnsureWoodTexture() };
                if (wood.HasProperty("_Glossiness")) wood.SetFloat("_Glossiness", 0.04f);
                if (wood.HasProperty("_Metallic")) wood.SetFloat("_Metallic", 0f);
            }
            Material parchment = new Material(shader) { color = new Color(0.95f, 0.93f, 0.89f, 1f) };
            if (parchment.HasProperty("_Glossiness")) parchment.SetFloat("_Glossiness", 0.02f);
            if (parchment.HasProperty("_Metallic")) parchment.SetFloat("_Metallic", 0f);
            // Each board gets its own parchment material. It is registered so a later
            // PinChartTexture replaces its texture.
            parchment.mainTexture = pinnedChart != null ? pinnedChart : EnsureDefaultChart();
            displayMaterials.Add(parchment);

            // Two posts carry the backing, framed by four rails.
            Transform board = holder.transform;
            // The posts span y -0.24 to 1.60 and the backing spans 0.80 to 1.64. The top rail at
            // 1.66 and the bottom rail at 0.78 sit on its edges. The backing alone keeps its
            // collider, because it is the click target.
            Part(board, "PostLeft", new Vector3(-0.58f, 0.68f, 0f), new Vector3(0.09f, 1.84f, 0.09f), wood, keepCollider: false);
            Part(board, "PostRight", new Vector3(0.58f, 0.68f, 0f), new Vector3(0.09f, 1.84f, 0.09f), wood, keepCollider: false);
            GameObject backing = Part(board, "Backing", new Vector3(0f, 1.22f, 0f), new Vector3(1.16f, 0.84f, 0.05f), wood, keepCollider: true);

            Part(board, "RailTop", new Vector3(0f, 1.66f, 0.02f), new Vector3(1.26f, 0.07f, 0.09f), wood, keepCollider: false);
            Part(board, "RailBottom", new Vector3(0f, 0.78f, 0.02f), new Vector3(1.26f, 0.07f, 0.09f), wood, keepCollider: false);
            Part(board, "RailLeft", new Vector3(-0.6f, 1.22f, 0.02f), new Vector3(0.06f, 0.88f, 0.09f), wood, keepCollider: false);
            Part(board, "RailRight", new Vector3(0.6f, 1.22f, 0.02f), new Vector3(0.06f, 0.88f, 0.09f), wood, keepCollider: false);

            GameObject chart = GameObject.CreatePrimitive(PrimitiveType.Quad);
            chart.name = "ChartDisplay";
            chart.transform.SetParent(board, false);
            // The backing's front face is at z 0.025, so the chart at 0.032 sits just in front of
            // it. The rails reach to 0.065 and stand proud of it. At 1.08 × 0.74 the chart fits
            // inside the rails' inner edges at x ±0.57 and y 0.815 to 1.625.
            chart.transform.localPosition = new Vector3(0f, 1.22f, 0.032f);
            chart.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            chart.transform.localScale = new Vector3(1.08f, 0.74f, 1f);
            Collider chartCollider = chart.GetComponent<Collider>();
            if (chartCollider != null)
            {
                // The collider is removed so that pointing at the chart hits the backing's
                // collider behind it.
                UnityEngine.Object.Destroy(chartCollider);
            }
            Renderer chartRend = chart.GetComponent<Renderer>();
            if (chartRend != null)
            {
                chartRend.sharedMaterial = parchment;
            }

            CapitalBoardButton button = backing.AddComponent<CapitalBoardButton>();
            button.lookText = "Chartroom Voyages";
            button.description = string.Empty;

            // The island is recorded only after the whole board is built. A throw before this
            // point leaves no entry, so the next call tries that island again.
            spawnedByIsland[islandId] = holder;
            materialsByIsland[islandId] = new[] { wood, parchment };
        }

        // Any timber material worn by the port or its parent's meshes.
        static Material FindNativeWoodMaterial(Port port)
        {
            if (port == null)
            {
                return null;
            }

            // The port's own subtree is scanned first, then its parent's subtree, which contains
            // the port again. Inactive objects are included.
            Transform[] scan = port.transform.parent != null
                ? new[] { port.transform, port.transform.parent }
                : new[] { port.transform };

            Material fallback = null;
            foreach (Transform root in scan)
            {
                foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (mr == null || mr.sharedMaterials == null)
                    {
                        continue;
                    }

                    string meshName = mr.gameObject.name.ToLowerInvariant();
                    foreach (Material mat in mr.sharedMaterials)
                    {
                        if (mat == null || mat.shader == null)
                        {
                            continue;
                        }

                        string shaderName = mat.shader.name.ToLowerInvariant();
                        // Skip glass, water and UI shaders.
                        if (shaderName.Contains("transparent") || shaderName.Contains("particle") ||
                            shaderName.Contains("water") || shaderName.Contains("gui") ||
                            shaderName.Contains("ui/") || shaderName.Contains("sprite") || shaderName.Contains("text"))
                        {
                            continue;
                        }

                        string materialName = mat.name.ToLowerInvariant();
                        if ((materialName.Contains("wood") || materialName.Contains("plank") ||
                             materialName.Contains("timber") || materialName.Contains("dock") ||
                             materialName.Contains("pier") || materialName.Contains("board")) ||
                            (meshName.Contains("dock") || meshName.Contains("pier") || meshName.Contains("wood") ||
                             meshName.Contains("plank")))
                        {
                            // A timber-named material or a dock mesh wins outright.
                            return mat;
                        }

                        // Keeps the first crate, barrel, post or sign material as a weaker match.
                        // It is returned after the port's subtree is scanned, so in that case the
                        // parent is never searched.
                        if (fallback == null &&
                            (materialName.Contains("crate") || materialName.Contains("barrel") ||
                             materialName.Contains("post") || materialName.Contains("sign")))
                        {
                            fallback = mat;
                        }
                    }
                }
                if (fallback != null)
                {
                    return fallback;
                }
            }

            return null;
        }

        static Texture2D EnsureWoodTexture()
        {
            if (woodTexture != null)
            {
                return woodTexture;
            }

            const int w = 64;
            const int h = 128;
            // 64 × 128 RGBA32 pixels, stored row by row at four bytes each. Grain ranges from 0 to
            // 1 and knots from 0 to 0.5, so shade runs from 0.78 to 0.97. Red peaks at round(96 ×
            // 0.97) = 93, so the 255 clamp never binds.
            byte[] raw = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    double grain = (Math.Sin(x * 0.55 + Math.Sin(y * 0.08) * 2.2) * 0.5 + 0.5);
                    double knots = Math.Sin(x * 1.9 + y * 0.05) * 0.25 + 0.25;
                    double shade = 0.78 + grain * 0.16 + knots * 0.06;
                    // Columns 0 and 32 are darkened to 0.68 of their shade. With Repeat wrapping
                    // they draw seams between planks 32 pixels wide.
                    if (x == 0 || x == 32)
                    {
                        shade *= 0.68;
                    }

                    int i = (y * w + x) * 4;
                    raw[i] = (byte)Math.Min(255, Math.Round(96 * shade));
                    raw[i + 1] = (byte)Math.Min(255, Math.Round(66 * shade));
                    raw[i + 2] = (byte)Math.Min(255, Math.Round(42 * shade));
                    raw[i + 3] = 255;
                }
            }

            woodTexture = new Texture2D(w, h, TextureFormat.RGBA32, false);
            woodTexture.filterMode = FilterMode.Bilinear;
            woodTexture.wrapMode = TextureWrapMode.Repeat;
            woodTexture.LoadRawTextureData(raw);
            // Passing true frees the CPU copy and makes the texture non-readable. It is cached, so
            // every fallback wood material shares it.
            woodTexture.Apply(false, true);
            return woodTexture;
        }

        static Texture2D EnsureDefaultChart()
        {
            if (defaultChart != null)
            {
                return defaultChart;
            }

            const int w = 360;
            const int h = 248;
            // Built once and shared by every board until a chart is pinned. Clamp keeps the edges
            // from bleeding across at the borders.
            byte[] raw = ChartPreview.RenderDefaultBoardChart(w, h);
            defaultChart = new Texture2D(w, h, TextureFormat.RGBA32, false);
            defaultChart.filterMode = FilterMode.Bilinear;
            defaultChart.wrapMode = TextureWrapMode.Clamp;
            defaultChart.LoadRawTextureData(raw);
            defaultChart.Apply(false, true);
            return defaultChart;
        }

        static GameObject Part(Transform parent, string name, Vector3 pos, Vector3 scale, Material mat, bool keepCollider)
        {
            GameObject block = GameObject.CreatePrimitive(PrimitiveType.Cube);
            block.name = name;
            block.transform.SetParent(parent, false);
            block.transform.localPosition = pos;
            block.transform.localScale = scale;

            Renderer rend = block.GetComponent<Renderer>();
            if (rend != null)
            {
                rend.sharedMaterial = mat;
                // Every cube is registered, so a wood material sampled later can be applied to it.
                woodRenderers.Add(rend);
            }

            if (!keepCollider)
            {
                Collider collider = block.GetComponent<Collider>();
                if (collider != null)
                {
                    // The cube's collider is removed unless keepCollider asks to keep it.
                    UnityEngine.Object.Destroy(collider);
                }
            }

            return block;
        }

        [HarmonyPatch(typeof(Port), "Start")]
        private static class PortStartPatch
        {
            /// <summary>
            /// Runs after each Port.Start, so ports created later also get boards. Because of the
            /// per-island check in TryAttach, this and EnsureAllSpawned can both reach the same
            /// port without building twice.
            /// </summary>
            private static void Postfix(Port __instance)
            {
                if (__instance == null)
                {
                    return;
                }

                try
                {
                    TryAttach(__instance);
                }
                catch (Exception e)
                {
                    Plugin.LogOnce("Voyage Recorder could not place a capital board: " + e);
                }
            }
        }
    }

    internal sealed class CapitalBoardButton : GoPointerButton
    {
        /// <summary>
        /// The board opens only when Plugin.CanOpenBoardFromWorld allows it. Otherwise the click
        /// does nothing.
        /// </summary>
        public override void OnActivate()
        {
            if (Plugin.CanOpenBoardFromWorld())
            {
                Plugin.OpenBoardFromWorld();
            }
        }
    }
}
