using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace DragonWars
{
    /// <summary>
    /// Builds a map's level in 3D from its cells, and answers where things are. Cells are 2
    /// units square; cell (x, y) is centred at (2x, 0, -2y), so grid north (y - 1) is world +z
    /// and east (x + 1) is +x. Each cell keeps its own north and west edges; the south and east
    /// edges are its neighbours' (see EdgeType). The level hangs under one root object, so
    /// destroying the root clears the map; its parts are named "Floor", "Ceiling", "Wall",
    /// "Door" and "Secret door", one object per wall, door or hidden door.
    /// </summary>
    public static class DungeonBuilder
    {
        /// <summary>What a map is made of, which decides its walls, ground, sky and sounds.</summary>
        public enum Look
        {
            Town,
            Wilds,
            Ruins,
            Cave,
            Bridge
        }

        private const float CellSize = 2f;
        /// <summary>Height of the roof indoors; Scenery.CeilingY and the sign checks use the same.</summary>
        private const float IndoorHeight = 2.5f;

        /// <summary>
        /// True when the party can walk off this map's border. The border edges that lie off the
        /// map are then left open instead of walled; the map's own north and west walls stand.
        /// </summary>
        public static bool EdgeExits;

        // One set of materials per look, painted once and shared by every build.
        private static readonly Dictionary<Look, Material[]> lookMaterials = new Dictionary<Look, Material[]>();
        private static readonly Dictionary<Look, Material[]> indoorMaterials = new Dictionary<Look, Material[]>();

        /// <summary>The centre of a cell on the floor.</summary>
        public static Vector3 CellCenter(int x, int y)
        {
            return new Vector3(x * CellSize, 0f, -y * CellSize);
        }

        /// <summary>
        /// The edge on one side of a cell: 0 open, 1 wall, 2 door, 3 secret door. Sides are 0
        /// north (y - 1), 1 east (x + 1), 2 south (y + 1) and 3 west (x - 1). A cell off the map,
        /// and the border past the last row or column, read as wall, unless the map wraps, when
        /// the far side is row or column 0.
        /// </summary>
        public static int EdgeType(MapData map, int x, int y, int side)
        {
            if (map == null || x < 0 || y < 0 || x >= map.width || y >= map.height) return 1;
            switch (side)
            {
                case 0: return map.NorthWall(x, y);
                case 3: return map.WestWall(x, y);
                case 2: return y + 1 < map.height ? map.NorthWall(x, y + 1) : (map.Wraps ? map.NorthWall(x, 0) : 1);
                default: return x + 1 < map.width ? map.WestWall(x + 1, y) : (map.Wraps ? map.WestWall(0, y) : 1);
            }
        }

        /// <summary>Maps under a roof: caves, cellars, tunnels, vaults and halls.</summary>
        public static bool Indoor(int mapId)
        {
            switch (mapId)
            {
                case 86:    // the Dwarf Clanhall
                case 101:   // the hidden house of Utnapishtim
                case 92:    // under the water
                case 103:   // the hunchback's cellars
                case 104:   // the cellars of the Yellow Mud Toad
                case 105:   // Jordan's rooms
                case 106:   // the Byzanople tunnels
                case 108:   // the vaults beneath Lansk
                case 109:   // the depths of the ancient ruins
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>The look of a map, by what the place is: streets, open country, ruins, caves or docks.</summary>
        public static Look LookFor(int mapId)
        {
            switch (mapId)
            {
                case 71: case 72: case 76: case 78: case 79: case 87: case 89: case 90: case 95: case 107:
                    return Look.Town;
                case 75: case 84: case 91: case 94: case 101: case 105: case 108: case 109:
                    return Look.Ruins;
                case 86: case 92: case 103: case 104: case 106:
                    return Look.Cave;
                case 96: case 98:
                    return Look.Bridge;
                default:
                    return Look.Wilds;
            }
        }

        /// <summary>
        /// Makes the level: the floor, a ceiling indoors, a wall for each wall edge, a door for
        /// each door and a wall-like secret door for each hidden one, and, outdoors, the sky and
        /// sun. Returns the root, which the caller destroys to clear the map.
        /// </summary>
        public static GameObject Build(MapData map, bool indoor)
        {
            var root = new GameObject("Dungeon");
            if (map == null) return root;
            Look look = LookFor(map.id);
            Material[] mats = MaterialsFor(look, indoor);
            Material wallMat = mats[0], floorMat = mats[1], doorMat = mats[2], roofMat = mats[3];
            float height = WallHeight(look, indoor);
            float thick = look == Look.Wilds && !indoor ? 0.6f : look == Look.Bridge ? 0.12f : 0.25f;
            bool ragged = look == Look.Ruins && !indoor;

            Transform t = root.transform;
            float w = map.width * CellSize, h = map.height * CellSize;
            // The cells run from x = -1 to 2·width - 1 and from z = 1 down to -(2·height - 1).
            Vector3 middle = new Vector3(w / 2f - CellSize / 2f, 0f, -(h / 2f - CellSize / 2f));
            bool painted = !indoor && (look == Look.Wilds || look == Look.Ruins);
            Material ground = painted ? GroundMaterial(map, look) : floorMat;
            GameObject floor = Flat(t, "Floor", middle, new Vector2(w, h), true, ground);
            if (!painted) floor.GetComponent<Renderer>().material.mainTextureScale = new Vector2(map.width, map.height);
            if (indoor)
            {
                GameObject ceiling = Flat(t, "Ceiling", middle + Vector3.up * IndoorHeight, new Vector2(w, h), false, roofMat);
                ceiling.GetComponent<Renderer>().material.mainTextureScale = new Vector2(map.width, map.height);
            }
            if (look == Look.Bridge && !indoor)
            {
                // The water far below the boards, wider than the map so no edge shows.
                Material sea = new Material(Shader.Find("Standard"));
                sea.mainTexture = ProceduralArt.Water(new Color(0.05f, 0.2f, 0.35f), new Color(0.5f, 0.72f, 0.85f), map.id);
                sea.mainTextureScale = new Vector2(map.width, map.height);
                Flat(t, "Sea", middle + Vector3.down * 1.6f, new Vector2(w + 60f, h + 60f), true, sea);
                root.AddComponent<WaterScroll>().mat = sea;
            }

            for (int y = 0; y < map.height; y++)
                for (int x = 0; x < map.width; x++)
                {
                    Vector3 c = CellCenter(x, y);
                    // Every cell's own north and west edges.
                    Edge(t, map.NorthWall(x, y), c + new Vector3(0f, 0f, CellSize / 2f), false, height, thick, ragged, wallMat, doorMat, x * 31 + y);
                    Edge(t, map.WestWall(x, y), c + new Vector3(-CellSize / 2f, 0f, 0f), true, height, thick, ragged, wallMat, doorMat, x * 17 + y * 3);
                    // The border past the last row and column has no cell of its own; off the
                    // map it is a wall, unless the party may walk off there.
                    if (y == map.height - 1)
                    {
                        int south = EdgeType(map, x, y, 2);
                        if (map.Wraps || !EdgeExits)
                            Edge(t, south, c + new Vector3(0f, 0f, -CellSize / 2f), false, height, thick, ragged, wallMat, doorMat, x + 7);
                    }
                    if (x == map.width - 1)
                    {
                        int east = EdgeType(map, x, y, 1);
                        if (map.Wraps || !EdgeExits)
                            Edge(t, east, c + new Vector3(CellSize / 2f, 0f, 0f), true, height, thick, ragged, wallMat, doorMat, y + 11);
                    }
                }

            if (!indoor) Scenery.SkyAndSun(root, look, map.id);
            return root;
        }

        /// <summary>
        /// Sets the mood of a map: the camera's background, the fog, the ambient light and the
        /// torch the party carries. Outdoors these are the base that the sky is mixed over. It
        /// is called again after a scene has borrowed the render settings, so it sets them all.
        /// </summary>
        public static void Atmosphere(int mapId, Camera cam, Light torch)
        {
            Look look = LookFor(mapId);
            bool indoor = Indoor(mapId);
            Color fog, ambient;
            float density;
            switch (look)
            {
                case Look.Town:
                    fog = new Color(0.56f, 0.58f, 0.6f); ambient = new Color(0.55f, 0.54f, 0.52f); density = 0.022f; break;
                case Look.Ruins:
                    fog = new Color(0.5f, 0.53f, 0.5f); ambient = new Color(0.48f, 0.5f, 0.48f); density = 0.03f; break;
                case Look.Cave:
                    fog = new Color(0.04f, 0.045f, 0.06f); ambient = new Color(0.12f, 0.12f, 0.15f); density = 0.06f; break;
                case Look.Bridge:
                    fog = new Color(0.6f, 0.68f, 0.74f); ambient = new Color(0.58f, 0.6f, 0.64f); density = 0.02f; break;
                default:
                    fog = new Color(0.62f, 0.7f, 0.8f); ambient = new Color(0.6f, 0.62f, 0.6f); density = 0.015f; break;
            }
            if (indoor && look != Look.Cave)
            {
                fog = new Color(0.03f, 0.03f, 0.035f); ambient = new Color(0.14f, 0.13f, 0.13f); density = 0.05f;
            }
            // Purgatory's stink hangs over the slums in a brown haze; Nisir is seen from afar.
            if (mapId == 71) { fog = new Color(0.44f, 0.4f, 0.32f); density = 0.03f; }
            if (mapId == 74) density = 0.006f;

            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogDensity = density;
            RenderSettings.fogColor = fog;
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = ambient;
            // A scene's skybox is dropped; the map's sky, if any, colours the background.
            RenderSettings.skybox = null;
            Skies.BaseFog = fog;
            Skies.BaseAmbient = ambient;
            Skies.FogMix = indoor ? 0f : 0.5f;
            Skies.AmbientMix = indoor ? 0f : 0.4f;
            if (cam != null)
            {
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = fog;
            }
            if (torch != null)
            {
                // Indoors the torch is the light; outdoors it only warms what is near.
                torch.intensity = indoor || look == Look.Cave ? 1.6f : 0.6f;
                torch.color = new Color(1f, 0.78f, 0.5f);
            }
        }

        /// <summary>Scrolls its material's texture slowly, so water flows.</summary>
        public class WaterScroll : MonoBehaviour
        {
            public Material mat;
            private Vector2 offset;

            private void Update()
            {
                if (mat == null) return;
                // About a tenth of a tile a second, slanting, so the ripples drift downstream.
                offset += new Vector2(0.06f, 0.035f) * Time.deltaTime;
                offset = new Vector2(Mathf.Repeat(offset.x, 1f), Mathf.Repeat(offset.y, 1f));
                mat.mainTextureOffset = offset;
            }
        }

        // Wall heights: town houses stand tall, hedges and railings low enough to see over
        // where the look is open.
        private static float WallHeight(Look look, bool indoor)
        {
            if (indoor) return IndoorHeight;
            switch (look)
            {
                case Look.Town: return 3.2f;
                case Look.Ruins: return 2.2f;
                case Look.Bridge: return 1.1f;
                case Look.Cave: return IndoorHeight;
                default: return 2.2f;
            }
        }

        // One edge of a cell: nothing for open, a wall, a door in its frame, or a hidden door
        // that looks like the wall round it. alongZ is true for a west or east edge.
        private static void Edge(Transform root, int type, Vector3 at, bool alongZ, float height, float thick,
            bool ragged, Material wallMat, Material doorMat, int seed)
        {
            if (type == 0) return;
            if (type == 2)
            {
                var door = new GameObject("Door").transform;
                door.SetParent(root, false);
                door.localPosition = at;
                door.localRotation = Quaternion.Euler(0f, alongZ ? 90f : 0f, 0f);
                float top = Mathf.Min(2.1f, height - 0.1f);
                Box(door, "Jamb", new Vector3(-0.8f, height / 2f, 0f), new Vector3(0.4f + thick * 0.5f, height, thick), wallMat);
                Box(door, "Jamb", new Vector3(0.8f, height / 2f, 0f), new Vector3(0.4f + thick * 0.5f, height, thick), wallMat);
                if (height > top) Box(door, "Lintel", new Vector3(0f, (top + height) / 2f, 0f), new Vector3(1.2f, height - top, thick), wallMat);
                Box(door, "Leaf", new Vector3(0f, top / 2f, 0f), new Vector3(1.2f, top, 0.08f), doorMat);
                return;
            }
            // Ruined walls stand at uneven heights; every other wall is whole.
            float hgt = height;
            if (ragged) hgt = height * (0.55f + 0.45f * ((seed * 7919 & 255) / 255f));
            Box(root, type == 3 ? "Secret door" : "Wall",
                at + new Vector3(0f, hgt / 2f, 0f),
                alongZ ? new Vector3(thick, hgt, CellSize + thick) : new Vector3(CellSize + thick, hgt, thick), wallMat);
        }

        private static GameObject Box(Transform root, string name, Vector3 pos, Vector3 size, Material mat)
        {
            return Scenery.Part(root, name, PrimitiveType.Cube, pos, size, mat);
        }

        // A flat quad facing up (a floor) or down (a ceiling).
        private static GameObject Flat(Transform root, string name, Vector3 pos, Vector2 size, bool up, Material mat)
        {
            GameObject q = GameObject.CreatePrimitive(PrimitiveType.Quad);
            q.name = name;
            q.transform.SetParent(root, false);
            q.transform.localPosition = pos;
            q.transform.localRotation = Quaternion.Euler(up ? 90f : -90f, 0f, 0f);
            q.transform.localScale = new Vector3(size.x, size.y, 1f);
            q.GetComponent<Renderer>().sharedMaterial = mat;
            return q;
        }

        // Wall, floor, door and ceiling materials for a look, made once. Indoor ruins are
        // dressed stone halls; caves are raw rock all round.
        private static Material[] MaterialsFor(Look look, bool indoor)
        {
            var cache = indoor ? indoorMaterials : lookMaterials;
            if (cache.TryGetValue(look, out Material[] mats)) return mats;
            Texture2D wall, floor, roof;
            string wallName = look + " wall";
            switch (look)
            {
                case Look.Town:
                    wall = ProceduralArt.Bricks(new Color(0.62f, 0.54f, 0.45f), 11);
                    floor = ProceduralArt.Flagstones(new Color(0.5f, 0.48f, 0.44f), 6);
                    roof = ProceduralArt.Planks(new Color(0.36f, 0.26f, 0.18f), 2);
                    break;
                case Look.Ruins:
                    wall = ProceduralArt.Bricks(new Color(0.52f, 0.52f, 0.47f), 23);
                    floor = ProceduralArt.Flagstones(new Color(0.46f, 0.45f, 0.42f), 9);
                    roof = ProceduralArt.Flagstones(new Color(0.34f, 0.33f, 0.31f), 12);
                    break;
                case Look.Cave:
                    wall = ProceduralArt.Flagstones(new Color(0.36f, 0.33f, 0.3f), 31);
                    floor = ProceduralArt.Flagstones(new Color(0.3f, 0.28f, 0.26f), 32);
                    roof = ProceduralArt.Flagstones(new Color(0.25f, 0.24f, 0.23f), 33);
                    break;
                case Look.Bridge:
                    wall = ProceduralArt.Planks(new Color(0.4f, 0.3f, 0.2f), 13);
                    floor = ProceduralArt.Planks(new Color(0.46f, 0.36f, 0.24f), 14);
                    roof = floor;
                    break;
                default:
                    wall = ProceduralArt.Foliage(new Color(0.22f, 0.38f, 0.16f), 15, false);
                    floor = ProceduralArt.Foliage(new Color(0.3f, 0.42f, 0.2f), 16, false);
                    roof = ProceduralArt.Flagstones(new Color(0.3f, 0.3f, 0.3f), 17);
                    break;
            }
            if (indoor && look != Look.Cave)
            {
                wall = ProceduralArt.Bricks(new Color(0.42f, 0.4f, 0.37f), 19);
                floor = ProceduralArt.Flagstones(new Color(0.38f, 0.36f, 0.33f), 20);
                roof = ProceduralArt.Flagstones(new Color(0.3f, 0.29f, 0.28f), 21);
                wallName = "Indoor wall";
            }
            mats = new[]
            {
                Surface(wallName, wall, 0.06f),
                Surface(look + " floor", floor, 0.1f),
                Surface("Door", ProceduralArt.Planks(new Color(0.38f, 0.24f, 0.13f), 41), 0.2f),
                Surface(look + " ceiling", roof, 0.05f),
            };
            cache[look] = mats;
            return mats;
        }

        private static Material Surface(string name, Texture2D tex, float gloss)
        {
            var m = new Material(Shader.Find("Standard")) { mainTexture = tex, color = Color.white };
            m.name = name;
            m.SetFloat("_Glossiness", gloss);
            return m;
        }

        // The open ground, painted cell by cell from each cell's ground type (bits 4-6 of its
        // first byte), the same types the footsteps go by: water, dirt, stone or grass.
        private static Material GroundMaterial(MapData map, Look look)
        {
            const int px = 8;
            int tw = map.width * px, th = map.height * px;
            var pix = new Color[tw * th];
            for (int y = 0; y < map.height; y++)
                for (int x = 0; x < map.width; x++)
                {
                    Color c = GroundColor(map.id, look, (map.Byte1(x, y) >> 4) & 7);
                    for (int j = 0; j < px; j++)
                        for (int i = 0; i < px; i++)
                        {
                            int X = x * px + i, Y = (map.height - 1 - y) * px + (px - 1 - j);
                            float n = Mathf.PerlinNoise(X * 0.35f, Y * 0.35f) * 0.2f + 0.9f;
                            Color p = c * n;
                            p.a = 1f;
                            pix[Y * tw + X] = p;
                        }
                }
            var tex = ProceduralArt.Finish(pix, tw, th, true, TextureWrapMode.Clamp);
            Material m = Surface(look + " ground", tex, 0.05f);
            return m;
        }

        private static Color GroundColor(int mapId, Look look, int type)
        {
            Color grass = new Color(0.3f, 0.42f, 0.2f), dirt = new Color(0.45f, 0.36f, 0.24f),
                stone = new Color(0.5f, 0.49f, 0.46f), water = new Color(0.16f, 0.32f, 0.46f);
            if (look == Look.Ruins) return type == 0 || type == 7 ? stone : grass;
            if (mapId == 70)
            {
                switch (type)
                {
                    case 0: return water;
                    case 2: return dirt;
                    case 4: return new Color(0.22f, 0.34f, 0.16f);     // forest floor
                    case 5: case 6: return stone;
                    case 7: return new Color(0.7f, 0.66f, 0.5f);       // sand and pale rock
                    default: return grass;
                }
            }
            return type == 3 || type == 4 ? dirt : grass;
        }
    }
}
