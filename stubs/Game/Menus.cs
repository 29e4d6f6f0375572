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

/// <summary>Picks the levels of a session.</summary>
public static class GameSession
{
    private static byte currentLevel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int RandomBagLevel() { return currentLevel; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int NextLevel() { return currentLevel; }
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
