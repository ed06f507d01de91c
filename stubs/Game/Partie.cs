// Stand-in for the game's global state (the host program): the running game and its data, saves, settings,
// language, research and statistics. The world lives in GameMain.data, built by the host with ordinary code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class GameMain
{
    public static GameMain instance;
    public static GameData data;
    public static bool isRunning;
    public static long gameTick;
    public static string gameName;
    public static GameScenarioLogic gameScenario;
    public bool isMenuDemo;

    public static GalaxyData galaxy { get { return data?.galaxy; } }
    public static Player mainPlayer { get { return data?.mainPlayer; } }
    public static PlanetData localPlanet { get { return data?.localPlanet; } }
    public static StarData localStar { get { return data?.localStar; } }
    public static GameHistoryData history { get { return data?.history; } }
    public static GameStatData statistics { get { return data?.statistics; } }
    public static SpaceSector spaceSector { get { return data?.spaceSector; } }
}

public partial class GameData
{
    public GameDesc gameDesc = new GameDesc();
    public GalaxyData galaxy;
    public Player mainPlayer;
    public PlanetData localPlanet;
    public StarData localStar;
    public GameHistoryData history = new GameHistoryData();
    public GameStatData statistics = new GameStatData();
    public SpaceSector spaceSector = new SpaceSector();
    public WarningSystem warningSystem;
    public TrashSystem trashSystem = new TrashSystem();
    public GalacticDigitalSystem galacticDigital = new GalacticDigitalSystem();
    public PlanetFactory[] factories = new PlanetFactory[0];
    public int factoryCount;
    public DysonSphere[] dysonSpheres = new DysonSphere[0];

    // Une usine de plus sur la planète, rangée à l'index suivant.
    public PlanetFactory GetOrCreateFactory(PlanetData planet)
    {
        if (planet.factory != null) return planet.factory;
        var f = new PlanetFactory { planet = planet, planetId = planet.id, index = factoryCount, gameData = this };
        if (factoryCount >= factories.Length) Array.Resize(ref factories, factoryCount + 8);
        factories[factoryCount++] = f;
        planet.factory = f;
        planet.factoryIndex = f.index;
        statistics.production.Agrandir(factoryCount);
        return f;
    }
}

public partial class GameDesc
{
    public int galaxySeed;
    public int starCount;
    public bool isSandboxMode;
    public int goalLevel;
}

public partial class GameScenarioLogic
{
    public DoodadManager doodadManager = new DoodadManager();
    public int removedPits;
    public void NotifyOnRemovePit() { removedPits++; }
}

public partial class GameVersion
{
    public int Major, Minor, Release, Build;
    public string ToFullString() { return Major + "." + Minor + "." + Release + "." + Build; }
}

public static partial class GameConfig
{
    public static GameVersion gameVersion = new GameVersion { Major = 0, Minor = 10, Release = 0, Build = 1 };
    public static string gameDocumentFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Jeu");
    public static string gameSaveFolder { get { return Path.Combine(gameDocumentFolder, "Save"); } }
    public static string gameXMLOptionPath { get { return Path.Combine(gameDocumentFolder, "options.xml"); } }
    public static string mechaFolder { get { return Path.Combine(gameDocumentFolder, "Customize", "Mecha"); } }
}

public partial class GameOption
{
    private bool newlyCreated;
    public float broadcastWarningVolume = 1f;
}

// Le jeu : partie lancée par nom de sauvegarde ; l'hôte fait le chargement (Charger).
public static partial class DSPGame
{
    public static GameOption globalOption = new GameOption();
    public static KeyConfig key = new KeyConfig();
    public static bool WillEnableSandboxTools;
    public static int LoadWithGoalLevel;
    public static string LoadFile;
    public static string playedVersion;
    public static bool inMechaEditor;
    public static Action<string> Charger;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void StartGame(string _loadFile)
    {
        LoadFile = _loadFile;
        // This stub loads nothing itself. It only records the save name and passes it to the
        // Charger callback, whereas the game's own StartGame loads the saved game.
        Charger?.Invoke(_loadFile);
    }

    public static void RecordPlayVersion() { playedVersion = GameConfig.gameVersion.ToFullString(); }
    public static void PauseGameToMechaEditor() { inMechaEditor = true; }

    // Les noms des raccourcis : un mot « KEY<nom> » par touche, que la langue peut traduire.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitBuiltinKeyStringTokens()
    {
        foreach (BuiltinKey k in key.builtinKeys)
            if (!Localization.textes.ContainsKey("KEY" + k.name)) Localization.textes["KEY" + k.name] = k.name;
    }
}

// Sauvegardes : un fichier <nom>.dsv dans le dossier des sauvegardes, dont la première ligne est la description.
public static partial class GameSave
{
    public const string LastExit = "_lastexit_";

    public static string Chemin(string saveName) { return Path.Combine(GameConfig.gameSaveFolder, saveName + ".dsv"); }
    public static bool SaveExist(string saveName) { return File.Exists(Chemin(saveName)); }

    public static GameDesc LoadGameDesc(string saveName)
    {
        if (!SaveExist(saveName)) return null;
        string[] c = File.ReadAllLines(Chemin(saveName))[0].Split(' ');
        return new GameDesc { galaxySeed = int.Parse(c[0]), starCount = int.Parse(c[1]), isSandboxMode = c[2] == "1", goalLevel = int.Parse(c[3]) };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SaveCurrentGame(string saveName)
    {
        if (GameMain.data == null || string.IsNullOrEmpty(saveName)) return false;
        GameDesc d = GameMain.data.gameDesc;
        Directory.CreateDirectory(GameConfig.gameSaveFolder);
        // This stub writes only the description line and the current tick as plain text, whereas a
        // real save of the game holds the whole world state.
        File.WriteAllText(Chemin(saveName), d.galaxySeed + " " + d.starCount + " " + (d.isSandboxMode ? 1 : 0) + " " + d.goalLevel + "\n" + GameMain.gameTick + "\n");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SaveAsLastExit() { SaveCurrentGame(LastExit); }
}

// Langue du jeu : table de traductions chargée par l'hôte ; un mot absent reste tel quel.
public static partial class Localization
{
    public static bool isZHCN, isFRFR, isDEDE, isESES, isJAJA, Loaded;
    public static readonly Dictionary<string, string> textes = new Dictionary<string, string>();
    public static string Translate(string s) { return s != null && textes.TryGetValue(s, out string t) ? t : s; }
}

public partial class GameHistoryData
{
    public int currentTech;
    public int[] techQueue = new int[8];
    public Dictionary<int, TechState> techStates = new Dictionary<int, TechState>();
    public HashSet<int> recipeUnlocked = new HashSet<int>();
    public HashSet<int> featureKeys = new HashSet<int>();
    public CombatSettings combatSettings = new CombatSettings();
    public long dfTruceTimer;
    public float miningCostRate = 1f;
    public float miningSpeedScale = 1f;
    public int universeObserveLevel = 1;
    public int remoteStationExtraStorage, localStationExtraStorage;
    public int logisticShipCarries = 200;
    public int storageLevel = 1;

    public TechState TechState(int techId) { return techStates.TryGetValue(techId, out TechState t) ? t : default(TechState); }
    public bool RecipeUnlocked(int recipeId) { return recipeUnlocked.Contains(recipeId); }
    public bool HasFeatureKey(int key) { return featureKeys.Contains(key); }
}

public partial class CombatSettings
{
    public bool isEnemyPassive;
}

public partial struct TechState
{
    public bool unlocked;
    public int curLevel, maxLevel;
    public long hashUploaded, hashNeeded;
}

public partial class GameStatData
{
    public ProductionStatistics production = new ProductionStatistics();
    public int[] techHashedHistory = new int[60];
    public int techHashedRecorded;
    public int techHashedFor10Frames;
}

public partial class ProductionStatistics
{
    public FactoryProductionStat[] factoryStatPool = new FactoryProductionStat[0];
    public ExtraInfoCalculator extraInfoCalculator = new ExtraInfoCalculator();

    internal void Agrandir(int n)
    {
        int avant = factoryStatPool.Length;
        if (n <= avant) return;
        Array.Resize(ref factoryStatPool, n);
        for (int i = avant; i < n; i++) factoryStatPool[i] = new FactoryProductionStat();
    }
}

// Stocks du réseau logistique, recalculés à la demande pour les usines ajoutées.
public partial class ExtraInfoCalculator
{
    private readonly List<int> usines = new List<int>();
    public void AddFactory(int factoryIndex) { if (!usines.Contains(factoryIndex)) usines.Add(factoryIndex); }
    public void CalculateImmediately()
    {
        foreach (int i in usines)
        {
            PlanetFactory f = GameMain.data.factories[i];
            FactoryProductionStat s = GameMain.statistics.production.factoryStatPool[i];
            for (int k = 1; k < s.productCursor; k++)
            {
                ProductStat p = s.productPool[k];
                p.storageCount = p.importStorageCount = p.exportStorageCount = 0;
                if (f == null) continue;
                for (int j = 1; j < f.factoryStorage.storageCursor; j++)
                    if (f.factoryStorage.storagePool[j] != null) p.storageCount += f.factoryStorage.storagePool[j].GetItemCount(p.itemId);
                if (f.transport == null) continue;
                for (int j = 1; j < f.transport.stationCursor; j++)
                {
                    StationComponent st = f.transport.stationPool[j];
                    if (st == null || st.id != j) continue;
                    foreach (StationStore e in st.storage)
                    {
                        if (e.itemId != p.itemId) continue;
                        p.storageCount += e.count;
                        if (e.remoteLogic == ELogisticStorage.Demand) p.importStorageCount += e.count;
                        if (e.remoteLogic == ELogisticStorage.Supply) p.exportStorageCount += e.count;
                    }
                }
            }
        }
        usines.Clear();
    }
}

// Statistiques d'une usine : un ProductStat par objet, total[] par période (voir AddProduct / AddConsume).
public partial class FactoryProductionStat
{
    public ProductStat[] productPool = new ProductStat[1];
    public int productCursor = 1;
    public int[] productIndices = new int[12000];

    public ProductStat Stat(int itemId)
    {
        int i = productIndices[itemId];
        if (i > 0) return productPool[i];
        if (productCursor >= productPool.Length) Array.Resize(ref productPool, productCursor * 2);
        var p = new ProductStat { itemId = itemId };
        productPool[productCursor] = p;
        productIndices[itemId] = productCursor++;
        return p;
    }

    // Quantités par fenêtre : production dans total[0..6], consommation dans total[7..13] (instant, 1 min,
    // 10 min, 1 h, 10 h, 100 h, depuis le début) ; l'hôte y ajoute ce que ses machines font.
    public void AddProduct(int itemId, long n) { var p = Stat(itemId); for (int k = 0; k < 7; k++) p.total[k] += n; }
    public void AddConsume(int itemId, long n) { var p = Stat(itemId); for (int k = 7; k < 14; k++) p.total[k] += n; }
}

public partial class ProductStat
{
    public int itemId;
    public long[] total = new long[14];
    public float refProductSpeed, refConsumeSpeed;
    public long storageCount, importStorageCount, exportStorageCount;
}

// Proliférateur : bonus par niveau, en millièmes.
public static partial class Cargo
{
    public static readonly int[] incTableMilli = { 0, 125, 200, 225, 250 };
    public static readonly int[] accTableMilli = { 0, 250, 500, 750, 1000 };
    public static readonly double[] powerTableRatio = { 1.0, 1.3, 1.7, 2.1, 2.5 };
}

public partial class Configs
{
    public static Configs builtin = new Configs();
    public static FreeModeConfig freeMode = new FreeModeConfig();
    public MechaMaterialSetting[] mechaArmorMaterials = new MechaMaterialSetting[0];
    public Vector3[] mechaArmorProperties = new Vector3[0];
}

public partial class FreeModeConfig
{
    public float mechaCommandGroundFleetRange = 1200f;
}
