using UnityEngine;

namespace SmelterLink
{
    // Interactive marking. Hover a smelter, press the key. First press records the smelter and opens
    // a small picker for which chest that smelter is looking for. Then every press aims at a chest;
    // each press files that chest under the selected slot, and [1]/[2]/[3] change which slot the
    // next chest goes into. A shared key keeps the mod to one hotkey to learn and one to rebind.
    internal static class LinkMode
    {
        /// <summary>
        /// ZDOID.None means no marking session is open, and Selecting reads nothing but this field.
        /// An id is kept rather than the ZDO itself, so every later lookup can see that the smelter
        /// is gone.
        /// </summary>
        private static ZDOID _smelter = ZDOID.None;
        private static string _smelterName = "";
        /// <summary>
        /// This is not reset by Cancel. Each new session overwrites it in HandleKey through
        /// SlotForHover.
        /// </summary>
        private static Slot _slot = Slot.Input;
        private static float _flashUntil;
        private static string _flash = "";

        private static GUIStyle _panel;
        private static GUIStyle _title;
        private static GUIStyle _line;

        public static bool Selecting { get { return !_smelter.IsNone(); } }

        // The slot the next marked chest is filed under.
        public static Slot ActiveSlot { get { return _slot; } }

        // Display name of the smelter currently being marked.
        public static string SmelterName { get { return _smelterName; } }

        // Called every frame.
        public static void Update()
        {
            Player player = Player.m_localPlayer;
            // While the world is unloaded or still loading, any open session is dropped so a stale
            // smelter id is never kept.
            if (player == null || ZNetScene.instance == null || ZDOMan.instance == null)
            {
                if (Selecting) Cancel();
                return;
            }

            // This returns before the picker keys are read, so digits or X typed into chat never
            // change or clear a slot.
            if (TypingOrInMenu()) return;

            // Slot picker while a smelter is selected: 1/2/3 change target, Esc cancels, X clears the
            // selected slot. These are checked before anything else so they work even when the
            // pointer is not over a chest.
            if (Selecting)
            {
                // Esc returns at once, so no other key pressed in the same frame is acted on after
                // cancelling.
                if (Input.GetKeyDown(KeyCode.Escape)) { Cancel(); return; }
                if (Input.GetKeyDown(KeyCode.Alpha1)) SetSlot(Slot.Input);
                if (Input.GetKeyDown(KeyCode.Alpha2)) SetSlot(Slot.Fuel);
                if (Input.GetKeyDown(KeyCode.Alpha3)) SetSlot(Slot.Output);
                if (Input.GetKeyDown(KeyCode.X)) ClearSlot();
            }

            // The link key is read after the slot keys, so pressing [2] and the key in the same
            // frame files the chest under the new slot.
            if (Plugin.LinkKey.Value.IsDown()) HandleKey(player);
        }

        // Lines from the marked smelter to each linked chest, in that chest's colour.
        public static void Draw()
        {
            // A smelter that has vanished between frames ends the session here instead of leaving
            // a dangling selection.
            if (!Selecting || ZDOMan.instance == null) return;

            ZDO smelter = ZDOMan.instance.GetZDO(_smelter);
            if (smelter == null || !smelter.IsValid())
            {
                Cancel();
                return;
            }

            // Lines start one unit above the smelter's pivot and end half a unit above each
            // chest's pivot.
            Vector3 origin = smelter.GetPosition() + Vector3.up;
            for (int i = 0; i < 3; i++)
            {
                Slot slot = (Slot)i;
                ZDO chest = Links.Resolve(smelter, slot);
                if (chest == null) continue;

                Color c = Links.Tint(slot);
                // The active slot is drawn opaque and thicker (0.14) and the others faint and
                // thinner (0.08), so the chest the next press will replace stands out.
                c.a = slot == _slot ? 1f : 0.3f;
                LinkLines.Add(origin, chest.GetPosition() + Vector3.up * 0.5f, c, slot == _slot ? 0.14f : 0.08f);
            }
        }

        // Text fields and open menus own the keyboard; the key must not steal it.
        private static bool TypingOrInMenu()
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (Menu.IsVisible()) return true;
            if (InventoryGui.IsVisible()) return true;
            if (TextInput.IsVisible()) return true;
            return false;
        }

        private static void HandleKey(Player player)
        {
            // A second press while marking is dispatched before the smelter check below, so
            // pointing at another smelter ends the session instead of starting a new one.
            GameObject hover = player.GetHoverObject();

            if (Selecting)
            {
                // Pick a target slot first by pressing 1/2/3, then point at a chest and press again.
                if (hover != null)
                {
                    // GetComponentInParent also finds the chest when the hovered collider is one
                    // of its children.
                    Container container = hover.GetComponentInParent<Container>();
                    if (container != null)
                    {
                        Bind(container);
                        return;
                    }
                }

                // Looking anywhere else leaves the marking session, so aim elsewhere and try again.
                Cancel();
                return;
            }

            if (hover == null) return;

            Smelter smelter = hover.GetComponentInParent<Smelter>();
            if (smelter == null) return;

            // This is null when the smelter's net view is missing or invalid, for example on a
            // piece still being placed.
            ZDO zdo = Links.ZdoOf(smelter);
            if (zdo == null) return;

            _smelter = zdo.m_uid;
            // The name is stored already localised because the panel and chest hover text show it
            // every frame.
            _smelterName = Localization.instance.Localize(smelter.m_name);
            // The first slot offered depends on which part of the smelter was hovered when the key
            // was pressed.
            _slot = SlotForHover(smelter, hover);
            Flash("Select " + Links.Label(_slot).ToUpper() + " chest");
        }

        // Looking at the smelter's empty switch selects the output chest, looking at its fuel switch
        // selects the fuel chest, anything else the input chest. Either can be changed afterwards
        // with [1]/[2]/[3].
        public static Slot SlotForHover(Smelter smelter, GameObject hovering)
        {
            // A null hover object falls through to Slot.Input.
            Switch sw = hovering == null ? null : hovering.GetComponentInParent<Switch>();
            if (sw != null)
            {
                if (smelter.m_addWoodSwitch != null && sw == smelter.m_addWoodSwitch) return Slot.Fuel;
                if (smelter.m_emptyOreSwitch != null && sw == smelter.m_emptyOreSwitch) return Slot.Output;
            }

            return Slot.Input;
        }

        private static void Bind(Container container)
        {
            // The smelter is looked up again because it may have been destroyed between the first
            // press and this one.
            ZDO smelter = ZDOMan.instance.GetZDO(_smelter);
            if (smelter == null || !smelter.IsValid())
            {
                Cancel();
                return;
            }

            ZDO chest = Links.ZdoOf(container);
            // Pointing at the smelter itself does nothing and keeps the session open; a smelter
            // that is also a container cannot be linked to itself.
            if (chest == null || chest.m_uid == _smelter) return;

            // Set writes the link, Track lists the smelter at once, and the environment cache is
            // filled now so catch-up has roof, smoke and wind values even before the first owned
            // tick.
            Links.Set(smelter, _slot, chest);
            Registry.Track(smelter);
            Patches.CacheEnvironment(smelter);

            // The distance is shown in whole metres, so 12.6 m reads "13m".
            float distance = Vector3.Distance(smelter.GetPosition(), chest.GetPosition());
            string name = Localization.instance.Localize(container.m_name);
            Message(Links.Label(_slot).ToUpper() + " set to " + name + " (" + distance.ToString("0") + "m)");
            Flash(Links.Label(_slot).ToUpper() + " set");
        }

        // Switches which chest the next chosen container is filed under without ending the selection.
        private static void SetSlot(Slot slot)
        {
            _slot = slot;
            Flash("Select " + Links.Label(slot).ToUpper() + " chest");
        }

        private static void ClearSlot()
        {
            // The smelter's validity is not checked here. A missing ZDO simply makes X do nothing.
            ZDO smelter = ZDOMan.instance.GetZDO(_smelter);
            if (smelter == null) return;

            Links.Clear(smelter, _slot);
            // A smelter is removed from the registry only when its last slot is cleared, so the
            // registry keeps holding exactly the smelters with at least one link.
            if (!Links.HasAny(smelter)) Registry.Forget(smelter.m_uid);

            Message(Links.Label(_slot).ToUpper() + " cleared");
            Flash(Links.Label(_slot).ToUpper() + " cleared");
        }

        private static void Cancel()
        {
            _smelter = ZDOID.None;
            _smelterName = "";
        }

        public static void CancelFromOutside()
        {
            if (!Selecting) return;
            Cancel();
            Message("Marking cancelled");
        }

        public static string KeyName()
        {
            return Plugin.LinkKey.Value.MainKey.ToString();
        }

        private static void Message(string text)
        {
            if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
        }

        private static void Flash(string text)
        {
            _flash = text;
            // The flash text shows for two seconds of Time.time, so it follows the game's time
            // scale.
            _flashUntil = Time.time + 2f;
        }

        public static void DrawGui()
        {
            if (!Selecting) return;

            EnsureStyles();

            // DrawGui runs from OnGUI and can be reached before the manager exists or after it is
            // gone.
            ZDO smelter = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(_smelter);
            if (smelter == null) return;

            const float Width = 520f;
            const float Height = 150f;

            // The panel is centred horizontally, 60 px from the top. On a 1920 px wide screen x =
            // (1920 - 520) / 2 = 700.
            float x = (Screen.width - Width) * 0.5f;
            Rect box = new Rect(x, 60f, Width, Height);
            GUI.Box(box, GUIContent.none, _panel);

            GUILayout.BeginArea(new Rect(box.x + 16f, box.y + 12f, box.width - 32f, box.height - 24f));
            GUILayout.Label("Marking storage for " + _smelterName, _title);

            for (int i = 0; i < 3; i++)
            {
                Slot slot = (Slot)i;
                ZDO chest = Links.Resolve(smelter, slot);

                string state;
                if (chest == null)
                {
                    state = "not set";
                }
                else
                {
                    Container prefab = ContainerIO.PrefabFor(chest);
                    string name = prefab == null ? "chest" : Localization.instance.Localize(prefab.m_name);
                    float distance = Vector3.Distance(smelter.GetPosition(), chest.GetPosition());
                    state = name + " (" + distance.ToString("0") + "m)";
                }

                string marker = slot == _slot ? "> " : "   ";
                Color tint = Links.Tint(slot);
                // Only inactive rows are dimmed, to alpha 0.55. The active row keeps the slot's
                // full tint.
                if (slot != _slot) tint.a = 0.55f;
                _line.normal.textColor = tint;
                GUILayout.Label(marker + "[" + (i + 1) + "] " + Links.Label(slot) + ": " + state, _line);
            }

            // _line is one style shared by all rows, so its colour must be put back or the hint
            // would take on the last row's tint.
            _line.normal.textColor = new Color(0.85f, 0.85f, 0.85f);
            string hint = "Look at a chest and press " + KeyName()
                        + "   ·   [X] clear   ·   [Esc] cancel";
            // The flash is shown before the hint rather than replacing it, so the keys stay
            // visible.
            if (Time.time < _flashUntil) hint = _flash + "   —   " + hint;
            GUILayout.Label(hint, _line);

            GUILayout.EndArea();
        }

        private static void EnsureStyles()
        {
            // Styles are built once, on first use, because GUI.skin can only be read while OnGUI
            // is running.
            if (_panel != null) return;

            // This 1x1 texture is stretched by the box to give a 75% black backdrop.
            Texture2D backdrop = new Texture2D(1, 1);
            backdrop.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.75f));
            backdrop.Apply();

            _panel = new GUIStyle(GUI.skin.box);
            _panel.normal.background = backdrop;

            _title = new GUIStyle(GUI.skin.label);
            _title.fontSize = 16;
            _title.fontStyle = FontStyle.Bold;
            _title.normal.textColor = Color.white;

            _line = new GUIStyle(GUI.skin.label);
            _line.fontSize = 14;
        }

        public static void Shutdown()
        {
            // This is silent, unlike CancelFromOutside, because no HUD may be left to show a
            // message.
            Cancel();
        }
    }
}
