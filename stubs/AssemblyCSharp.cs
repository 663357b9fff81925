// Stand-in for the game's own assembly (Assembly-CSharp, with the Netcode and DunGen types it
// uses): plain data the host fills in. Nothing here plays the game.
using System.Collections.Generic;
using UnityEngine;

public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

public class EnemyType : ScriptableObject
{
    public string enemyName = "";
    public bool isOutsideEnemy;
    public bool isDaytimeEnemy;
}

public class Item : ScriptableObject
{
    public string itemName = "";
    public bool isScrap;
    public int minValue;
    public int maxValue;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName = "";
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
    public int minScrap, maxScrap, minTotalScrapValue, maxTotalScrapValue;
    public int maxEnemyPowerCount, maxDaytimeEnemyPowerCount, maxOutsideEnemyPowerCount;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
}

/// <summary>Exists while a match is loaded.</summary>
public class StartOfRound
{
    public static StartOfRound Instance { get; set; }
}

public class GameNetworkManager
{
    public static GameNetworkManager Instance { get; set; }
    public GameNetcodeStuff.PlayerControllerB localPlayerController;
}

public class QuickMenuManager
{
    public bool isMenuOpen;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB
    {
        public bool disableLookInput, disableMoveInput, inTerminalMenu, isPlayerDead;
        public QuickMenuManager quickMenuManager;
    }
}

namespace Unity.Netcode
{
    public class NetworkManager
    {
        public static NetworkManager Singleton { get; set; }
        /// <summary>
        /// These are plain settable flags here. In Unity Netcode they are read-only and follow from
        /// starting a host or client.
        /// </summary>
        public bool IsClient { get; set; }
        public bool IsHost { get; set; }
    }
}

namespace DunGen.Graph
{
    public class DungeonFlow : ScriptableObject { }
}
