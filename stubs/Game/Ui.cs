// Stand-in for the game: HUD, build menu and its piece lists, messages, map, menu, chat, text input, camera and button input.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    public BuildUi m_buildUi;
    public bool m_radialOpen;
    public string m_hoverName = "";

    public void Awake()
    {
        instance = this;
        if (m_buildUi == null) m_buildUi = new GameObject("BuildHud").AddComponent<BuildUi>();
        m_buildUi.transform.SetParent(transform, false);
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Piece piece = Player.m_localPlayer == null ? null : Player.m_localPlayer.GetHoveringPiece();
        m_hoverName = piece == null ? "" : piece.m_name;
    }

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_buildUi != null && instance.m_buildUi.m_open;
    public static bool InRadial() => instance != null && instance.m_radialOpen;
}

// The build menu: the current tool's pieces as shown by the chosen piece list.
public partial class BuildUi : MonoBehaviour
{
    public object m_currentBuildTool;
    public bool m_open;
    public string m_currentTag = "";
    public int m_listMode;
    public List<Piece> m_shownPieces = new List<Piece>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenBuildMenu()
    {
        Player player = Player.m_localPlayer;
        if (player == null || !player.InPlaceMode()) return;
        m_currentBuildTool = player.GetRightItem();
        m_open = true;
        UpdatePieceButtons();
    }

    public void UpdatePieceButtons()
    {
        Player player = Player.m_localPlayer;
        m_shownPieces.Clear();
        if (player == null) return;
        switch (m_listMode)
        {
            case 1: new ByMaterialPieceList().GetAvailablePiecesWithTag(m_currentTag, player, m_shownPieces); break;
            case 2: new FavoritePieceList().GetAvailablePiecesWithTag(m_currentTag, player, m_shownPieces); break;
            case 3: new RecentPieceList().GetAvailablePiecesWithTag(m_currentTag, player, m_shownPieces); break;
            default: new ByUsagePieceList().GetAvailablePiecesWithTag(m_currentTag, player, m_shownPieces); break;
        }
    }

    // The tool's pieces whose category name matches the tag ("" is every piece).
    public static IEnumerable<Piece> Tagged(string tag, Player player)
    {
        List<Piece> pieces = player == null ? null : player.GetBuildPieces();
        if (pieces == null) yield break;
        foreach (Piece piece in pieces)
            if (piece != null && (string.IsNullOrEmpty(tag) || piece.m_category.ToString() == tag)) yield return piece;
    }
}

// Pieces most placed first.
public partial class ByUsagePieceList
{
    public static Dictionary<string, int> s_usage = new Dictionary<string, int>();

    public void GetAvailablePiecesWithTag(string tag, Player player, List<Piece> result)
    {
        var pieces = new List<Piece>(BuildUi.Tagged(tag, player));
        int Uses(Piece p) => s_usage.TryGetValue(p.m_name, out int uses) ? uses : 0;
        pieces.Sort((a, b) => Uses(b).CompareTo(Uses(a)));
        result.AddRange(pieces);
    }
}

// Pieces grouped by their first material.
public partial class ByMaterialPieceList
{
    public void GetAvailablePiecesWithTag(string tag, Player player, List<Piece> result)
    {
        var pieces = new List<Piece>(BuildUi.Tagged(tag, player));
        string Material(Piece p) => p.m_resources.Length > 0 && p.m_resources[0].m_resItem != null ? p.m_resources[0].m_resItem.m_itemData.m_shared.m_name : "";
        pieces.Sort((a, b) => string.CompareOrdinal(Material(a), Material(b)));
        result.AddRange(pieces);
    }
}

// Only the pieces marked favourite.
public partial class FavoritePieceList
{
    public static HashSet<string> s_favorites = new HashSet<string>();

    public void GetAvailablePiecesWithTag(string tag, Player player, List<Piece> result)
    {
        foreach (Piece piece in BuildUi.Tagged(tag, player))
            if (s_favorites.Contains(piece.m_name)) result.Add(piece);
    }
}

// The pieces placed most recently, newest first.
public partial class RecentPieceList
{
    public static List<string> s_recent = new List<string>();

    public void GetAvailablePiecesWithTag(string tag, Player player, List<Piece> result)
    {
        var pieces = new List<Piece>(BuildUi.Tagged(tag, player));
        foreach (string name in s_recent)
        {
            Piece piece = pieces.Find(p => p.m_name == name);
            if (piece != null) result.Add(piece);
        }
    }
}

// Messages shown on screen, kept for reading.
public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public List<string> m_centerMessages = new List<string>();
    public List<string> m_cornerMessages = new List<string>();

    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        // The text is only appended to one of two lists, and the icon argument is never used. The
        // game draws the message on screen, with its icon where one is given.
        string line = Localization.instance != null ? Localization.instance.Localize(text) : text;
        if (amount > 1) line += " x" + amount;
        (type == MessageType.Center ? m_centerMessages : m_cornerMessages).Add(line);
    }
}

public partial class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public bool m_open;
    public GameObject m_smallRoot;

    public void Awake()
    {
        instance = this;
        m_smallRoot = new GameObject("small", typeof(RectTransform));
        m_smallRoot.transform.SetParent(transform, false);
    }
    public static bool IsOpen() => instance != null && instance.m_open;
}

public partial class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;
    public void Awake() { instance = this; }
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public partial class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;
    public void Awake() { instance = this; }
    public bool HasFocus() => m_focused;
}

public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;
    public void Awake() { instance = this; }
    public static bool IsVisible() => instance != null && instance.m_visible;
}

// The game camera: follows the local player's eye each frame.
public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public LayerMask m_blockCameraMask;
    [NonSerialized] public Camera m_camera;

    public void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
        m_blockCameraMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public void LateUpdate() { UpdateCamera(Time.deltaTime); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.m_eye == null) return;
        // The camera is placed exactly at the eye with the eye's rotation, so the view is always
        // first-person. The game's camera can stand back behind the player.
        transform.SetPositionAndRotation(player.m_eye.position, player.m_eye.rotation);
    }
}

// Named game buttons; the host presses them with SetButton (the host's helper, not game API).
public static partial class ZInput
{
    public static event Action OnInputLayoutChanged;
    public static bool s_gamepadActive;
    public static bool s_gamepadMouseActive;
    public static bool s_nonClassic;
    public static Vector2 s_mouseDelta;
    public static Vector2 s_rightStick;
    public static HashSet<string> s_held = new HashSet<string>();
    public static Dictionary<string, int> s_downFrame = new Dictionary<string, int>();

    // Held state changes; GetButtonDown reports a press during the frame that sees it.
    public static void SetButton(string name, bool down)
    {
        if (!down) s_held.Remove(name);
        else if (s_held.Add(name)) s_downFrame[name] = Time.frameCount + (Host.InFrame ? 0 : 1);
    }

    public static bool GetButton(string name) => s_held.Contains(name);
    public static bool GetButtonDown(string name) => s_downFrame.TryGetValue(name, out int frame) && frame == Time.frameCount;
    public static bool IsGamepadActive() => s_gamepadActive;
    public static bool IsMouseActive() => !s_gamepadActive;
    public static bool IsGamepadMouseActive() => s_gamepadMouseActive;
    public static bool IsNonClassicFunctionality() => s_nonClassic;
    public static float GetJoyRightStickX(bool smooth = false) => s_rightStick.x;
    public static float GetJoyRightStickY(bool smooth = true) => s_rightStick.y;
    public static Vector2 GetMouseDelta() => s_mouseDelta;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ApplyRebind() { OnInputLayoutChanged?.Invoke(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ResetToDefault()
    {
        // Only the held buttons are cleared before listeners are told, and no bindings change. The
        // game's reset restores the default key bindings.
        s_held.Clear();
        OnInputLayoutChanged?.Invoke();
    }
}
