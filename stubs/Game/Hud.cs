// Stand-in for the game's screen and input: MessageHud (prints what it would show), Hud, InventoryGui,
// StoreGui, Menu, TextInput and ZInput. Only what this plug-in calls, written from its calls; members named
// StandIn* are the host's handles, not the game's.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    // Every line shown, as printed.
    public readonly List<string> StandInShown = new List<string>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool priority = false, bool localize = true)
    {
        if (string.IsNullOrEmpty(text)) return;
        string where = type == MessageType.Center ? "center" : "topleft";
        Show("[HUD " + where + "] " + text + (amount > 1 ? " x" + amount : ""));
    }

    // The big title shown on entering a new place, with an optional sound.
    public void ShowBiomeFoundMsg(string text, bool playStinger)
    {
        if (string.IsNullOrEmpty(text)) return;
        Show("[HUD title] " + text.Replace("\n", " | ") + (playStinger ? " (stinger)" : ""));
    }

    private void Show(string line)
    {
        StandInShown.Add(line);
        System.Console.Out.WriteLine(line);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public static bool StandInVisible;
    public Toggle m_pvp;

    private void Awake()
    {
        instance = this;
        if (m_pvp == null) m_pvp = gameObject.AddComponent<Toggle>();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && StandInVisible;

    private void Update()
    {
        if (IsVisible() && Player.m_localPlayer != null) UpdateCharacterStats(Player.m_localPlayer);
    }

    // Redraws the character panel; the PvP radio shows the player's flag.
    private void UpdateCharacterStats(Player player)
    {
        if (player == null || m_pvp == null) return;
        m_pvp.interactable = true;
        m_pvp.SetIsOnWithoutNotify(player.IsPVPEnabled());
    }

    // The player clicks the PvP radio.
    public void StandInClickPvP()
    {
        if (m_pvp == null || !m_pvp.interactable || Player.m_localPlayer == null) return;
        Player.m_localPlayer.SetPVP(!m_pvp.isOn);
        m_pvp.SetIsOnWithoutNotify(!m_pvp.isOn);
    }
}

public class StoreGui : MonoBehaviour
{
    public static bool StandInVisible;
    public static bool IsVisible() => StandInVisible;
}

public class Menu : MonoBehaviour
{
    public static bool StandInVisible;
    public static bool IsVisible() => StandInVisible;
}

public class TextInput : MonoBehaviour
{
    public static bool StandInVisible;
    public static bool IsVisible() => StandInVisible;
}

// The game's input layer. A key the host presses between frames is one press, as in the game: it joins the
// player's input queue (GUIStandIn.PressKey, one input a frame), and in the frame it is taken it is down here,
// in Update, and reaches OnGUI as that frame's KeyDown event; not after that. GUIStandIn.Reset forgets it.
public static class ZInput
{
    public static void StandInPress(KeyCode key) => GUIStandIn.PressKey(key);

    public static bool GetKeyDown(KeyCode key) => GUIStandIn.KeyDownThisFrame(key);

    public static bool GetKey(KeyCode key) => GetKeyDown(key);
}
