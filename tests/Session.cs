using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmelterLink.Tests
{
    // A world with the plug-in loaded through the loader stand-in, as example/ starts it; the log is
    // kept for the test to read.
    public class Session : IDisposable
    {
        public readonly StringWriter Log = new StringWriter();
        public readonly Plugin Plugin;
        private readonly TextWriter _console = Console.Out;
        private readonly GameObject _loader = new GameObject("BepInEx_Manager");

        public Session(bool prefabsReady = true, bool dedicated = false)
        {
            Console.SetOut(Log);
            World.Start(dedicated);
            UnityEngine.Object.DontDestroyOnLoad(_loader);
            Plugin = _loader.AddComponent<Plugin>();
            if (prefabsReady) { PrefabManager.RaiseVanillaPrefabsAvailable(); }
        }

        public Player Player { get { return Player.m_localPlayer; } }

        public ConfigEntryBase Setting(string section, string key) { return Plugin.Config[section, key]; }

        public GameObject Place(string prefab, float x, float z)
        {
            return World.Instance(World.Place(prefab, new Vector3(x, 0f, z)));
        }

        public static ZDO Zdo(GameObject piece) { return piece.GetComponent<ZNetView>().GetZDO(); }

        public static string Panel() { return string.Join("\n", GUILayout.s_labels.Select(l => l.Key)); }

        // Marks the chest under the slot as the player does: G at the smelter, the slot key, G at
        // the chest, then Esc.
        public void Link(GameObject smelter, KeyCode slot, GameObject chest)
        {
            Press(KeyCode.G, smelter);
            Press(slot, smelter);
            Press(KeyCode.G, chest);
            Press(KeyCode.Escape, null);
        }

        public static void Put(GameObject chest, string item, int amount)
        {
            World.Store(chest.GetComponent<Container>(), item, amount);
        }

        // The stacks as stored on the chest's ZDO, so what is read is what was saved.
        public static int[] Stacks(ZDO chest, string item)
        {
            return World.Stored(chest).GetAllItems().Where(i => i.m_dropPrefab.name == item).Select(i => i.m_stack).ToArray();
        }

        public void Run(float seconds)
        {
            for (float t = seconds; t > 0f; t -= 0.1f) { Frames.Run(0.1f); }
        }

        public void Press(KeyCode key, GameObject lookAt)
        {
            Player.m_hovering = lookAt;
            Input.Press(key);
            Frames.Run(0.1f);
        }

        public void Dispose()
        {
            if (ZNet.instance != null) { World.Stop(); }
            UnityEngine.Object.Destroy(_loader);
            Console.SetOut(_console);
        }
    }
}
