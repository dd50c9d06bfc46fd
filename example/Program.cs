/*
 * Drives the plug-in from a text script. It starts a world, adds Plugin to a loader object kept
 * across scene loads, and announces that the game's prefabs are ready. Then it reads standard
 * input one action a line until end of input or quit. Act turns each line into a world or player
 * change and returns null on success or an error text. After every line one 0.1-second frame runs,
 * so Update, coroutines and OnGUI react. Placed pieces are remembered by name as ZDOs, so they can
 * be unloaded, reloaded and found again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using UnityEngine;

namespace SmelterLink.Example
{
    // The host's part: starts a world, loads the plug-in as the loader does, lets the game's prefabs
    // become ready, then plays the player's actions read from standard input, one a line.
    public static class Program
    {
        /// <summary>
        /// Game time one frame advances; both the frame after each line and each step of wait use
        /// it.
        /// </summary>
        private const float FrameSeconds = 0.1f;
        /// <summary>
        /// Names given by place, mapped to the pieces' ZDOs. Entries stay after unload, which lets
        /// load bring a piece back and lets show list an unloaded chest.
        /// </summary>
        private static readonly Dictionary<string, ZDO> _pieces = new Dictionary<string, ZDO>();

        public static void Main()
        {
            World.Start();
            GameObject loader = new GameObject("BepInEx_Manager");
            // Marking it keeps it alive when the scene is unloaded, since unloading destroys every
            // unmarked root object.
            UnityEngine.Object.DontDestroyOnLoad(loader);
            // The loader is active, so the plug-in's Awake runs inside this call, before the
            // prefabs event below is raised.
            loader.AddComponent<Plugin>();
            PrefabManager.RaiseVanillaPrefabsAvailable();

            string line;
            // Ends at end of input or at a line that trims to quit. Blank lines and lines whose
            // first character is # are skipped, so an indented # is read as an action.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim().Length == 0 || line.StartsWith("#")) { continue; }
                Console.WriteLine("> " + line.Trim());
                string error;
                // A malformed number (float.Parse) or key name (Enum.Parse) becomes one error
                // message; other exceptions are not caught.
                try { error = Act(line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)); }
                catch (Exception e) when (e is FormatException || e is ArgumentException) { error = "not a number or key"; }
                if (error != null) { Console.WriteLine("cannot read '" + line.Trim() + "': " + error); }
                // One frame runs after every line, whether it was read or not, so a pressed key is
                // seen in that frame and then cleared.
                Frames.Run(FrameSeconds);
            }

            World.Stop();
            UnityEngine.Object.Destroy(loader);
        }

        private static string Act(string[] a)
        {
            Player player = Player.m_localPlayer;
            // Dispatch uses the verb and the word count together, e.g. place smelter s1 3 4
            // becomes place/5. A wrong count falls to unknown action, which keeps every index
            // below in range.
            switch (a[0] + "/" + a.Length)
            {
                case "place/5":
                    if (a[1] != "smelter" && a[1] != "chest") { return "place smelter or chest"; }
                    // Pieces sit at height 0; a name used again is rebound to the new piece.
                    _pieces[a[2]] = World.Place(a[1], new Vector3(Number(a[3]), 0f, Number(a[4])));
                    return null;
                case "look/2":
                    if (a[1] == "nothing") { player.m_hovering = null; return null; }
                    // s1 hovers the piece itself, while s1/fuel and s1/empty hover a smelter's two
                    // switches. Words after the second part are ignored.
                    string[] part = a[1].Split('/');
                    GameObject go = Loaded(part[0]);
                    if (go == null) { return "no loaded piece " + part[0]; }
                    Smelter smelter = go.GetComponent<Smelter>();
                    if (part.Length == 1) { player.m_hovering = go; }
                    else if (smelter != null && part[1] == "fuel") { player.m_hovering = smelter.m_addWoodSwitch.gameObject; }
                    else if (smelter != null && part[1] == "empty") { player.m_hovering = smelter.m_emptyOreSwitch.gameObject; }
                    else { return "a smelter has fuel and empty"; }
                    return null;
                case "press/2":
                    // Case is ignored, so e gives KeyCode.E.
                    Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), a[1], true));
                    return null;
                case "wait/2":
                    // Frames are counted up: wait 0.25 runs three frames (0.25, 0.15 and 0.05
                    // left), besides the frame Main runs after the line.
                    for (float t = Number(a[1]); t > 0f; t -= FrameSeconds) { Frames.Run(FrameSeconds); }
                    return null;
                case "put/4":
                    Container chest = Loaded<Container>(a[1]);
                    if (chest == null) { return "no loaded chest " + a[1]; }
                    // The amount is truncated, so 2.7 stores 2.
                    return World.Store(chest, a[2], (int)Number(a[3])) ? null : "it does not fit";
                case "unload/2":
                case "load/2":
                    if (!_pieces.ContainsKey(a[1])) { return "no piece " + a[1]; }
                    if (a[0] == "unload") { World.Unload(_pieces[a[1]]); }
                    else if (Loaded(a[1]) == null) { World.Load(_pieces[a[1]]); }
                    return null;
                case "spawn/4":
                    Smelter spawner = Loaded<Smelter>(a[1]);
                    if (spawner == null) { return "no loaded smelter " + a[1]; }
                    spawner.Spawn(a[2], (int)Number(a[3]));
                    return null;
                case "hold/2":
                    // A rod exists only if a recipe for an item named Linking Rod was registered;
                    // the player then holds a clone of its item data.
                    Recipe rod = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item.m_itemData.m_shared.m_name == "Linking Rod");
                    if (a[1] != "rod" || rod == null) { return "there is no rod to craft"; }
                    player.m_rightItem = rod.m_item.m_itemData.Clone();
                    return null;
                case "hit/1":
                    player.Damage(new HitData());
                    return null;
                case "show/1":
                    Show(player);
                    return null;
                default:
                    return "unknown action";
            }
        }

        private static float Number(string text)
        {
            // Invariant culture, so 1.5 parses on every locale and 1,5 throws FormatException.
            return float.Parse(text, CultureInfo.InvariantCulture);
        }

        private static GameObject Loaded(string name)
        {
            ZDO zdo;
            // Null when the name was never placed or World.Instance gives no object for its ZDO.
            return _pieces.TryGetValue(name, out zdo) ? World.Instance(zdo) : null;
        }

        private static T Loaded<T>(string name) where T : Component
        {
            GameObject go = Loaded(name);
            return go == null ? null : go.GetComponent<T>();
        }

        private static void Show(Player player)
        {
            GameObject hover = player.GetHoverObject();
            string text = "nothing";
            // A switch is checked before smelter and chest, so hovering a fuel switch shows the
            // switch's own text.
            if (hover != null && hover.GetComponent<Switch>() != null) { text = hover.GetComponent<Switch>().GetHoverText(); }
            else if (hover != null && hover.GetComponent<Smelter>() != null) { text = hover.GetComponent<Smelter>().OnHoverAddOre(); }
            else if (hover != null && hover.GetComponent<Container>() != null) { text = hover.GetComponent<Container>().GetHoverText(); }
            Console.WriteLine("  hover: " + Plain(text));

            // Labels from the last frame's OnGUI, since the list is cleared before each frame's
            // OnGUI.
            foreach (KeyValuePair<string, Color> label in GUILayout.s_labels)
            {
                Console.WriteLine("  panel: " + label.Key);
            }
            // Only enabled renderers on active objects are listed, each printed by its first two
            // points, its colour as RRGGBB, its alpha and its width.
            foreach (LineRenderer line in UnityEngine.Object.FindObjectsOfType<LineRenderer>().Where(l => l.enabled))
            {
                Console.WriteLine("  line: " + line.GetPosition(0).ToString("0.#") + " -> " + line.GetPosition(1).ToString("0.#")
                                  + " #" + ColorUtility.ToHtmlStringRGB(line.startColor) + " alpha " + line.startColor.a.ToString("0.##", CultureInfo.InvariantCulture)
                                  + " width " + line.widthMultiplier.ToString("0.##", CultureInfo.InvariantCulture));
            }
            Console.WriteLine("  message: " + MessageHud.instance.m_centerMessage);

            // Read from the stored bytes, so an unloaded chest shows too.
            foreach (KeyValuePair<string, ZDO> piece in _pieces.Where(p => p.Value.GetPrefab() == "chest".GetStableHashCode()))
            {
                string items = string.Join(", ", World.Stored(piece.Value).GetAllItems().Select(i => i.m_dropPrefab.name + " x" + i.m_stack));
                // An empty join is the empty string, printed as empty.
                Console.WriteLine("  chest " + piece.Key + ": " + (items.Length == 0 ? "empty" : items));
            }
            // Only items on active objects are found.
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsOfType<ItemDrop>())
            {
                Console.WriteLine("  on the ground: " + drop.gameObject.name + " x" + drop.m_itemData.m_stack);
            }
        }

        // Rich-text tags are left out and rows joined, so each view is one line.
        private static string Plain(string text)
        {
            // E.g. [<color=yellow><b>E</b></color>] Open followed by a newline and x becomes [E]
            // Open | x.
            return Regex.Replace(text, "<[^>]*>", "").Replace("\n", " | ");
        }
    }
}
