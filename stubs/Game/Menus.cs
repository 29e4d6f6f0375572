// Stand-in for the game's menus and session: the ability list on SteamManager, the ability
// picker grid, the character select screen, the level session and the version label, written
// from the mod's calls only.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>An ability's name, icon and prefab, as the ability list holds it.</summary>
public class NamedSprite
{
    public string name;
    public Sprite sprite;
    public GameObject associatedGameObject;
    public bool isOffensiveAbility;

    public NamedSprite(string name, Sprite sprite, GameObject associatedGameObject, bool isOffensiveAbility)
    {
        this.name = name;
        this.sprite = sprite;
        this.associatedGameObject = associatedGameObject;
        this.isOffensiveAbility = isOffensiveAbility;
    }
}

public class NamedSpriteList
{
    public List<NamedSprite> sprites = new List<NamedSprite>();

    /// <summary>The index of the entry with this name, or -1.</summary>
    public int IndexOf(string name) { return sprites.FindIndex(s => s.name == name); }
}

/// <summary>
/// Holds the game's ability list; wakes once at start-up.
/// </summary>
public class SteamManager : MonoBehaviour
{
    public static SteamManager instance;
    private NamedSpriteList abilityIconsFull;
    public NamedSpriteList abilityIcons;

    /// <summary>Called by the host before the manager wakes.</summary>
    public void SetAbilityList(NamedSpriteList list) { abilityIconsFull = list; }

    /// <summary>The full ability list, as the ability grid reads it.</summary>
    internal NamedSpriteList FullList { get { return abilityIconsFull; } }

    private void Awake()
    {
        instance = this;
        abilityIcons = abilityIconsFull;
    }
}

/// <summary>One icon of the ability picker grid.</summary>
public class AbilityGridEntry
{
    public RectTransform rectTrans;
}

/// <summary>
/// The ability picker: one entry per ability of the full list, in rows of `columns` filling the
/// panel; its player's stick or direction keys move the selection one entry per press.
/// </summary>
public class AbilityGrid : MonoBehaviour
{
    public int columns = 4;
    public int SelectedIcon;
    public RectTransform selectionCircle;
    public Image borderImage;
    private AbilityGridEntry[] grid;
    private RectTransform recTrans;
    private float entrySize = 100f;
    private bool usesKeyboardAndMouse;
    private Player linkedPlayer;
    private bool directionHeld;

    /// <summary>Links the grid to the player who picks with it.</summary>
    public void Init(int playerId)
    {
        linkedPlayer = PlayerHandler.Get().GetPlayer(playerId);
    }

    private void Awake()
    {
        recTrans = GetComponent<RectTransform>();
        List<NamedSprite> abilities = SteamManager.instance.FullList.sprites;
        grid = new AbilityGridEntry[abilities.Count];
        int rows = Mathf.CeilToInt(abilities.Count / (float)columns);
        float w = recTrans.rect.width, h = recTrans.rect.height;
        entrySize = Mathf.Sqrt(w * (h * 0.9f) / (columns * rows));
        for (int i = 0; i < grid.Length; i++)
        {
            GameObject go = new GameObject(abilities[i].name, typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(recTrans, false);
            rt.anchoredPosition = new Vector2(126f + (i % columns) * entrySize - w / 2f, -122f - (i / columns) * entrySize + h / 2f);
            grid[i] = new AbilityGridEntry { rectTrans = rt };
        }
    }

    private void Update()
    {
        if (linkedPlayer != null)
        {
            usesKeyboardAndMouse = linkedPlayer.UsesKeyboardAndMouse;
            Vec2 v = linkedPlayer.InputVector();
            int dx = (float)v.x > 0.5f ? 1 : (float)v.x < -0.5f ? -1 : 0;
            int dy = (float)v.y > 0.5f ? 1 : (float)v.y < -0.5f ? -1 : 0;
            if (!directionHeld && (dx != 0 || dy != 0))
                SelectedIcon = Mathf.Clamp(SelectedIcon + dx - dy * columns, 0, grid.Length - 1);
            directionHeld = dx != 0 || dy != 0;
        }
        foreach (AbilityGridEntry entry in grid)
        {
            entry.rectTrans.sizeDelta = new Vector2(entrySize, entrySize);
            entry.rectTrans.localScale = Vector3.one;
        }
        if (selectionCircle != null) selectionCircle.anchoredPosition = grid[SelectedIcon].rectTrans.anchoredPosition;
    }
}

/// <summary>
/// The character select screen. Its start request starts a local match when everyone is ready
/// (startButtonAvailable); the match itself then begins (see GameContent.StartLocalMatch).
/// </summary>
public class CharacterSelectHandler : MonoBehaviour
{
    public static bool startButtonAvailable;
    private PlayerColors playerColors;

    /// <summary>True once a start request went through.</summary>
    internal bool MatchStarting { get; private set; }

    internal void SetPlayerColors(PlayerColors colors) { playerColors = colors; }

    /// <summary>The start button: asks to start the match.</summary>
    internal void PressStart() { TryStartGame_inner(); }

    private void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TryStartGame_inner()
    {
        if (!startButtonAvailable) return;
        startButtonAvailable = false;
        MatchStarting = true;
    }
}

/// <summary>Reads the player's device into its input profile each frame.</summary>
public class InputUpdater : MonoBehaviour
{
    private Player linkedPlayer;
    private bool hasBeenInited;
    private PlayerDevice device;

    /// <summary>Links the player with this id and the device it joined with.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(int playerId)
    {
        linkedPlayer = PlayerHandler.Get().GetPlayer(playerId);
        device = linkedPlayer != null ? linkedPlayer.inputDevice : null;
        hasBeenInited = true;
    }

    private void Update()
    {
        if (!hasBeenInited || linkedPlayer == null || device == null) return;
        linkedPlayer.ForceSetInputProfile(false, false, device.jump, device.abilities[0], device.abilities[1], device.abilities[2],
            Player.InputProfile.JoyStickAngleByteFromVector(device.stick), false, false, false, false);
    }
}

/// <summary>
/// Picks the levels of a session from the game's rotation of LevelCount levels (level n is the
/// scene at build index 6 + n).
/// </summary>
public static class GameSession
{
    private const int LevelCount = 8;
    private static byte currentLevel;
    private static readonly List<int> bag = new List<int>();
    private static readonly System.Random rng = new System.Random(3);

    /// <summary>Draws a level from a bag of all levels, refilled once every level was drawn.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int RandomBagLevel()
    {
        if (bag.Count == 0) for (int i = 0; i < LevelCount; i++) bag.Add(i);
        int level = bag[rng.Next(bag.Count)];
        bag.Remove(level);
        currentLevel = (byte)level;
        return level;
    }

    /// <summary>The level after the current one, wrapping round.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int NextLevel()
    {
        currentLevel = (byte)((currentLevel + 1) % LevelCount);
        return currentLevel;
    }
}

public enum LevelType
{
    land,
    space
}

/// <summary>Runs a level: wakes with the level's scene, then starts the round.</summary>
public class GameSessionHandler : MonoBehaviour
{
    public static bool GameIsPaused;
    public GameObject Level;
    public Vec2[] teamSpawns = new Vec2[4];
    public LevelType levelType;

    private void Awake()
    {
        Init();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init()
    {
    }
}

/// <summary>The version label in the menus.</summary>
public class printText : MonoBehaviour
{
    private void Awake()
    {
        TextMeshProUGUI label = GetComponent<TextMeshProUGUI>();
        if (label != null) label.text = Constants.version;
    }
}
