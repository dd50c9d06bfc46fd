// Stand-in for the game's player, characters and HUD (Character, Player, Chat, Menu, InventoryGui,
// TextInput, Localization, MessageHud): only what src/ calls, with the state the host's part sets
// (what the player points at and holds, which window is open) and the messages it shows.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    // The stand-in keeps no health; a hit only reaches the patches.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { }
}

public class Player : Character
{
    public static Player m_localPlayer;

    public GameObject m_hovering;
    public ItemDrop.ItemData m_rightItem;

    public GameObject GetHoverObject() { return m_hovering; }
    public ItemDrop.ItemData GetRightItem() { return m_rightItem; }

    // The player acts only while no text field or window has the keyboard.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        return !Chat.instance.HasFocus() && !Menu.IsVisible() && !InventoryGui.IsVisible() && !TextInput.IsVisible();
    }
}

public class Chat
{
    public static Chat instance;
    public bool m_focused;

    public bool HasFocus() { return m_focused; }
}

public class Menu : MonoBehaviour
{
    private static bool s_visible;

    public static bool IsVisible() { return s_visible; }

    private void Awake() { s_visible = false; }

    // Escape opens the menu, and closes it again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) s_visible = !s_visible;
    }
}

public static class InventoryGui
{
    public static bool s_visible;

    public static bool IsVisible() { return s_visible; }
}

public static class TextInput
{
    public static bool s_visible;

    public static bool IsVisible() { return s_visible; }
}

// The stand-in's names are already in plain words.
public class Localization
{
    public static Localization instance = new Localization();

    public string Localize(string text) { return text; }
}

public class MessageHud
{
    public static MessageHud instance;

    public enum MessageType { TopLeft = 1, Center = 2 }

    public string m_centerMessage = "";

    public void ShowMessage(MessageType type, string text)
    {
        if (type == MessageType.Center) m_centerMessage = text;
    }
}
