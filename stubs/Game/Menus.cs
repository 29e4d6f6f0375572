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
/// The ability picker: one entry per ability of the full list, in rows of `columns`.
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

    private void Awake()
    {
    }

    private void Update()
    {
    }
}

/// <summary>The character select screen, which starts a local match.</summary>
public class CharacterSelectHandler : MonoBehaviour
{
    public static bool startButtonAvailable;
    private PlayerColors playerColors;

    private void Start()
    {
    }

    private void TryStartGame_inner()
    {
        if (!startButtonAvailable) return;
        startButtonAvailable = false;
    }
}

/// <summary>Reads the player's device into its input profile each frame.</summary>
public class InputUpdater : MonoBehaviour
{
    private Player linkedPlayer;
    private bool hasBeenInited;

    public void Init(int playerId)
    {
        linkedPlayer = PlayerHandler.Get().GetPlayer(playerId);
        hasBeenInited = true;
    }

    private void Update()
    {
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
