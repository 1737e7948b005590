// Stand-in world builder shared by the example and the tests: it makes the host game's content plainly (moons, an
// interior with nodes, walls and doors, the outside, the ship, items, unlockables, enemy types, the terminal, the HUD
// and the players) and offers the few host actions the example and tests need. Not the game's content; built from
// what the plug-in looks up.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DunGen;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

/// <summary>
/// One stand-in game session. Typical use: <c>StandInWorld.UseSaveFolder(dir)</c>, load the plug-in, then
/// <c>var world = StandInWorld.Build(dir); world.Route("Vow"); world.Land(); world.EnterBuilding(); world.Frames(60);</c>.
/// The engine is not reset here; a caller that builds several worlds in one process resets it first.
/// </summary>
public sealed class StandInWorld
{
    /// <summary>The moons with their level ids; "71 Gordion" is the Company.</summary>
    public static readonly string[] MoonNames =
        { "Experimentation", "Assurance", "Vow", "71 Gordion", "March", "Offense", "Adamance", "Rend", "Dine", "Titan", "Embrion", "Artifice" };
    public const int CompanyLevelId = 3;
    /// <summary>Every enemy class the plug-in names, each with an EnemyType and a networked prefab.</summary>
    public static readonly Type[] EnemyClasses =
    {
        typeof(NutcrackerEnemyAI), typeof(MaskedPlayerEnemy), typeof(ButlerBeesEnemyAI), typeof(HoarderBugAI), typeof(SandSpiderAI),
        typeof(CrawlerAI), typeof(RadMechAI), typeof(FlowermanAI), typeof(SpringManAI), typeof(CentipedeAI), typeof(JesterAI),
        typeof(PufferAI), typeof(BlobAI), typeof(ButlerEnemyAI), typeof(ClaySurgeonAI), typeof(CaveDwellerAI), typeof(BushWolfEnemy),
        typeof(ForestGiantAI), typeof(CadaverGrowthAI), typeof(CadaverBloomAI), typeof(LassoManAI), typeof(MouthDogAI),
        typeof(SandWormAI), typeof(DressGirlAI), typeof(TestEnemy),
    };
    static readonly Type[] OutsideClasses = { typeof(RadMechAI), typeof(ForestGiantAI), typeof(MouthDogAI), typeof(SandWormAI), typeof(BushWolfEnemy) };
    /// <summary>Layer of rooms, walls and the ship floor (within every room mask and the supply mask).</summary>
    public const int RoomLayer = 8;
    const int PlayerLayer = 3, EnemyLayer = 19, IgnoreRaycastLayer = 2;
    /// <summary>The interior lies this far below the outside.</summary>
    public const float InteriorDepth = -100f;

    public NetworkManager Network;
    public GameNetworkManager Game;
    public MenuManager Menu;
    public StartOfRound Round;
    public RoundManager RoundManager;
    public TimeOfDay TimeOfDay;
    public HUDManager Hud;
    public QuickMenuManager QuickMenu;
    public Terminal Terminal;
    public StartMatchLever Lever;
    public ItemDropship Dropship;
    public MoldSpreadManager Mold;
    public DepositItemsDesk Desk;
    public PlayerControllerB[] Players = new PlayerControllerB[0];
    /// <summary>This peer's own player: player 0 on the host, the client's id on a client.</summary>
    public PlayerControllerB Local => Game != null ? Game.localPlayerController : null;
    /// <summary>The outside doors: the main entrance (id 0) and the fire exit (id 1).</summary>
    public EntranceTeleport MainEntrance, FireExit;
    public SelectableLevel[] Levels;
    public IndoorMapType[] Flows;
    public Item Shovel, Shotgun, Ammo, MapperItem, BodyItem;
    public UnlockablesList Unlockables;
    public AllItemsList AllItems;
    public TerminalNodesList TerminalNodes;
    public readonly Dictionary<string, EnemyType> EnemyTypes = new Dictionary<string, EnemyType>();
    public IndoorMapHazardType Landmines, Turrets, SpikeTraps;
    public bool RoundBuilt { get; private set; }

    GameObject ragdollPrefab, grabbableBodyPrefab, explosionPrefab, interiorPrefab, nestPrefab, moldPrefab;
    GameObject teleporterPrefab, inverseTeleporterPrefab;
    TMP_FontAsset font;

    /// <summary>
    /// Places the game's folders in this folder: the data folder is "Game Data" in it, so the plug-in's isolated saves
    /// lie in "The Final Quota" beside it. Call before loading the plug-in.
    /// </summary>
    public static void UseSaveFolder(string saveFolder)
    {
        Application.persistentDataPath = Path.Combine(Path.GetFullPath(saveFolder), "Game Data");
        Application.dataPath = Path.Combine(Path.GetFullPath(saveFolder), "Game", "Game_Data");
        Directory.CreateDirectory(Application.persistentDataPath);
    }

    /// <summary>
    /// Builds the game's assets and the menu (network managers) with this save slot; as host it then starts hosting
    /// and builds the round (ship, moon outside, crew, terminal, HUD) and runs one frame.
    /// </summary>
    public static StandInWorld Build(string saveFolder, string saveFile = "LCSaveFile1", bool host = true)
    {
        UseSaveFolder(saveFolder);
        var world = new StandInWorld();
        world.BuildAssets();
        world.BuildMenu(saveFile);
        if (host) world.Host();
        return world;
    }

    /// <summary>Starts hosting (through the main menu when viaMenu) and builds the round.</summary>
    public void Host(bool viaMenu = false)
    {
        if (viaMenu) Menu.StartHosting();
        else Game.StartHost();
        BuildRound();
        Frames(1);
    }

    /// <summary>
    /// Joins a host as a client: the connection starts a frame later. The round is built with the crew spawned as the
    /// host spawned it; the other objects the host spawns reach this client through CustomMessagingManager.DeliverSpawn.
    /// </summary>
    public void Join()
    {
        Game.StartClient();
        Frames(2);
        BuildRound();
        Frames(1);
    }

    // ---- host actions ----

    public void Frames(int count, float deltaTime = 1f / 60f) => EngineLoop.Frames(count, deltaTime);

    /// <summary>Runs frames until the condition holds (checked before each frame); false if maxFrames ran out.</summary>
    public bool RunUntil(Func<bool> condition, int maxFrames = 3600, float deltaTime = 1f / 60f)
    {
        for (int i = 0; i < maxFrames; i++)
        {
            if (condition()) return true;
            EngineLoop.Frame(deltaTime);
        }
        return condition();
    }

    /// <summary>The level whose name contains the text (any case).</summary>
    public SelectableLevel Level(string moon) =>
        Levels.First(level => level.PlanetName.IndexOf(moon, StringComparison.OrdinalIgnoreCase) >= 0);

    /// <summary>Routes the ship to the moon (in orbit).</summary>
    public void Route(string moon) => Round.ChangeLevel(Level(moon).levelID);

    /// <summary>
    /// Lands on the routed moon: the host through StartOfRound.StartGame, a client as the host's landing reaches it, with
    /// the host's map seed.
    /// </summary>
    public void Land(int hostMapSeed = 1)
    {
        if (Network.IsServer) Round.StartGame();
        else Round.LandAsClient(hostMapSeed);
    }

    /// <summary>A player goes in through the door with that entrance id: the local player uses it, others by RPC.</summary>
    public void EnterBuilding(int player = 0, int entranceId = 0)
    {
        var door = entranceId == 0 ? MainEntrance : FireExit;
        if (Players[player] == Local) door.TeleportPlayer();
        else door.TeleportPlayerServerRpc(player);
    }

    /// <summary>A player leaves the building through the inside door with that entrance id.</summary>
    public void ExitBuilding(int player = 0, int entranceId = 0)
    {
        var door = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().FirstOrDefault(d => !d.isEntranceToBuilding && d.entranceId == entranceId);
        if (door == null) return;
        if (Players[player] == Local) door.TeleportPlayer();
        else door.TeleportPlayerServerRpc(player);
    }

    /// <summary>Asks the landed ship to leave and runs frames until it is back in orbit; false if it did not leave.</summary>
    public bool Leave(int maxFrames = 1200)
    {
        Round.EndGameServerRpc(0);
        return RunUntil(() => Round.inShipPhase, maxFrames);
    }

    public EnemyType EnemyType(string aiClass) => EnemyTypes[aiClass];

    /// <summary>The "buy" verb's confirmation node for the noun (e.g. "shovel").</summary>
    public TerminalNode BuyRequestNode(string noun) =>
        TerminalNodes.allKeywords.First(word => word.word == "buy").compatibleNouns
            .First(option => option.noun != null && string.Equals(option.noun.word, noun, StringComparison.OrdinalIgnoreCase)).result;

    /// <summary>The node behind "confirm" for the noun: loading it buys.</summary>
    public TerminalNode BuyConfirmNode(string noun) =>
        BuyRequestNode(noun).terminalOptions.First(option => option.noun != null && option.noun.word == "confirm").result;

    // ---- assets ----

    static GameObject Prefab(string name)
    {
        var prefab = new GameObject(name);
        EngineLoop.MakeAsset(prefab);
        return prefab;
    }

    static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = localPosition;
        return child;
    }

    static BoxCollider Box(GameObject parent, string name, Vector3 localPosition, Vector3 size, int layer, bool trigger = false)
    {
        var go = Child(parent, name, localPosition);
        go.layer = layer;
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.isTrigger = trigger;
        return box;
    }

    static T Asset<T>(string name) where T : ScriptableObject
    {
        var asset = ScriptableObject.CreateInstance<T>();
        asset.name = name;
        return asset;
    }

    void BuildAssets()
    {
        font = Asset<TMP_FontAsset>("StandIn Font");
        Shovel = MakeItem("Shovel", 30, 1.1f, typeof(GrabbableObject));
        Shotgun = MakeItem("Shotgun", 0, 1.2f, typeof(GrabbableObject));
        Ammo = MakeItem("Ammo", 0, 1f, typeof(GrabbableObject));
        MapperItem = MakeItem("Mapping device", 150, 1f, typeof(MapDevice));
        MapperItem.requiresBattery = true;
        MapperItem.saveItemVariable = true;
        BodyItem = MakeItem("Body", 0, 2f, typeof(RagdollGrabbableObject));
        grabbableBodyPrefab = BodyItem.spawnPrefab;
        AllItems = Asset<AllItemsList>("AllItemsList");
        AllItems.itemsList.AddRange(new[] { Shovel, Shotgun, Ammo, MapperItem, BodyItem });

        ragdollPrefab = Prefab("PlayerRagdoll");
        ragdollPrefab.AddComponent<DeadBodyInfo>().beamUpParticle = Child(ragdollPrefab, "BeamUp", Vector3.zero).AddComponent<ParticleSystem>();
        explosionPrefab = Prefab("Explosion");
        nestPrefab = Prefab("Nest");
        moldPrefab = Prefab("Weed");

        teleporterPrefab = MakeTeleporter("Teleporter", false);
        inverseTeleporterPrefab = MakeTeleporter("InverseTeleporter", true);
        Unlockables = Asset<UnlockablesList>("UnlockablesList");
        Unlockables.unlockables.Add(new UnlockableItem { unlockableName = "Teleporter", prefabObject = teleporterPrefab });
        Unlockables.unlockables.Add(new UnlockableItem { unlockableName = "Inverse Teleporter", prefabObject = inverseTeleporterPrefab });

        Landmines = MakeHazard("Landmine", typeof(Landmine), true, 4f);
        Turrets = MakeHazard("Turret", typeof(Turret), true, 2f);
        SpikeTraps = MakeHazard("SpikeRoofTrap", typeof(SpikeRoofTrap), false, 2f);

        foreach (var type in EnemyClasses) EnemyTypes[type.Name] = MakeEnemy(type);
        // Old Birds cannot die in the game; the plug-in makes them mortal on Artifice only.
        EnemyTypes[nameof(RadMechAI)].canDie = false;
        var growth = EnemyTypes[nameof(CadaverGrowthAI)].enemyPrefab.GetComponent<CadaverGrowthAI>();
        growth.bloomEnemyType = EnemyTypes[nameof(CadaverBloomAI)];
        growth.backFlowersPrefab = Prefab("BackFlowers");

        interiorPrefab = MakeInterior();
        Flows = new IndoorMapType[5];
        for (int i = 0; i < Flows.Length; i++)
        {
            var flow = Asset<DungeonFlow>("Interior" + i + "Flow");
            flow.Tile = interiorPrefab;
            Flows[i] = new IndoorMapType { dungeonFlow = flow };
        }

        Levels = new SelectableLevel[MoonNames.Length];
        for (int id = 0; id < MoonNames.Length; id++) Levels[id] = MakeLevel(id, MoonNames[id]);
        TerminalNodes = MakeShopKeywords();
    }

    Item MakeItem(string name, int price, float weight, Type component)
    {
        var item = Asset<Item>(name);
        item.itemName = name;
        item.creditsWorth = price;
        item.weight = weight;
        var prefab = Prefab(name);
        prefab.AddComponent<NetworkObject>();
        var grab = (GrabbableObject)prefab.AddComponent(component);
        grab.itemProperties = item;
        item.spawnPrefab = prefab;
        return item;
    }

    static GameObject MakeTeleporter(string name, bool inverse)
    {
        var prefab = Prefab(name);
        prefab.AddComponent<NetworkObject>();
        var teleporter = prefab.AddComponent<ShipTeleporter>();
        teleporter.isInverseTeleporter = inverse;
        teleporter.teleporterPosition = Child(prefab, "Pad", new Vector3(inverse ? 3f : -3f, 0f, 2f)).transform;
        return prefab;
    }

    static IndoorMapHazardType MakeHazard(string name, Type component, bool allowInMineshaft, float most)
    {
        var prefab = Prefab(name);
        prefab.AddComponent<NetworkObject>();
        Child(prefab, name + "Body", Vector3.zero).AddComponent(component);
        var type = Asset<IndoorMapHazardType>(name);
        type.prefabToSpawn = prefab;
        type.allowInMineshaft = allowInMineshaft;
        return type;
    }

    EnemyType MakeEnemy(Type aiClass)
    {
        bool outside = OutsideClasses.Contains(aiClass);
        var type = Asset<EnemyType>(aiClass == typeof(TestEnemy) ? "RedPillEnemyType" : aiClass.Name + "Type");
        type.enemyName = aiClass == typeof(DressGirlAI) ? "Girl" : aiClass.Name.Replace("EnemyAI", "").Replace("AI", "").Replace("Enemy", "");
        type.isOutsideEnemy = outside;
        type.requireNestObjectsToSpawn = aiClass == typeof(RadMechAI);
        type.nestSpawnPrefab = type.requireNestObjectsToSpawn ? nestPrefab : null;
        type.spawnFromWeeds = aiClass == typeof(BushWolfEnemy);
        type.PowerLevel = aiClass == typeof(RadMechAI) || aiClass == typeof(ForestGiantAI) ? 3f : 1f;
        var prefab = Prefab(aiClass.Name);
        prefab.AddComponent<NetworkObject>();
        var ai = (EnemyAI)prefab.AddComponent(aiClass);
        ai.enemyType = type;
        ai.agent = prefab.AddComponent<NavMeshAgent>();
        if (ai is LassoManAI)
        {
            ai.creatureAnimator = Child(prefab, "Model", Vector3.zero).AddComponent<Animator>();
            var clip = new AnimationClip { name = "BeginPulling", length = 2.1f };
            ai.creatureAnimator.runtimeAnimatorController = new RuntimeAnimatorController { name = "LassoManAnimator", m_Clips = new[] { clip } };
        }
        // The mech's armour is a body collider on the enemy layer without a collision detector.
        if (aiClass == typeof(RadMechAI)) Box(prefab, "Armor", new Vector3(0f, 3f, 0f), new Vector3(2f, 2f, 2f), EnemyLayer);
        if (ai is JesterAI jester)
        {
            jester.creatureSFX = prefab.AddComponent<AudioSource>();
            jester.farAudio = Child(prefab, "FarAudio", Vector3.zero).AddComponent<AudioSource>();
            jester.popGoesTheWeaselTheme = new AudioClip { name = "JesterTheme" };
            jester.popUpSFX = new AudioClip { name = "JesterPopUp" };
        }
        if (aiClass == typeof(TestEnemy))
            Child(prefab, "Mesh", Vector3.zero).AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material((Shader)null) { name = "obunga" } };
        type.enemyPrefab = prefab;
        return type;
    }

    /// <summary>
    /// The interior: a row of rooms along +z, walled off from each other, with two inside AI nodes in each, two vents,
    /// the main entrance's inside door (id 0) at the start and the fire exit's inside door (id 1) at the end.
    /// </summary>
    GameObject MakeInterior()
    {
        var interior = Prefab("Interior");
        interior.transform.position = new Vector3(0f, InteriorDepth, 0f);
        MakeDoor(interior, "Entrance Door", 0, false, Vector3.zero, Vector3.forward * 2f);
        MakeDoor(interior, "Fire Exit", 1, false, new Vector3(0f, 0f, 80f), new Vector3(0f, 0f, -2f));
        foreach (var z in new[] { 12f, 28f, 43f, 57f, 70f })
            Box(interior, "Wall", new Vector3(0f, 3f, z), new Vector3(40f, 6f, 0.5f), RoomLayer);
        int node = 0;
        foreach (var z in new[] { 20f, 35f, 50f, 64f })
            foreach (var x in new[] { -6f, 6f })
                Child(interior, "AINode" + node++, new Vector3(x, 0f, z)).tag = "AINode";
        foreach (var spot in new[] { new Vector3(-15f, 0f, 35f), new Vector3(15f, 0f, 50f) })
        {
            var vent = Child(interior, "Vent", spot).AddComponent<EnemyVent>();
            vent.floorNode = Child(vent.gameObject, "FloorNode", Vector3.right * (spot.x < 0 ? 1f : -1f)).transform;
        }
        Child(interior, "MapPropsContainer", Vector3.zero).tag = "MapPropsContainer";
        return interior;
    }

    static EntranceTeleport MakeDoor(GameObject parent, string name, int id, bool entrance, Vector3 localPosition, Vector3 pointOffset)
    {
        var door = Child(parent, name, localPosition).AddComponent<EntranceTeleport>();
        door.entranceId = id;
        door.isEntranceToBuilding = entrance;
        door.entrancePoint = Child(door.gameObject, "EntrancePoint", pointOffset).transform;
        Box(door.gameObject, "DoorTrigger", Vector3.up, new Vector3(2f, 2f, 0.5f), IgnoreRaycastLayer, true).gameObject.AddComponent<InteractTrigger>().hoverTip = "Enter : [E]";
        return door;
    }

    SelectableLevel MakeLevel(int id, string name)
    {
        var level = Asset<SelectableLevel>(name + "Level");
        level.levelID = id;
        level.PlanetName = name;
        bool company = id == CompanyLevelId;
        level.sceneName = company ? "CompanyBuilding" : name.Replace(" ", "") + "Level";
        level.spawnEnemiesAndScrap = !company;
        if (company) return level;
        level.dungeonFlowTypes = new[] { new IntWithRarity(0, 100), new IntWithRarity(1, 60), new IntWithRarity(4, 40) };
        var curve = new Func<float, AnimationCurve>(most => new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, most)));
        level.indoorMapHazards = new[]
        {
            new IndoorMapHazard { hazardType = Landmines, numberToSpawn = curve(4f) },
            new IndoorMapHazard { hazardType = Turrets, numberToSpawn = curve(2f) },
            new IndoorMapHazard { hazardType = SpikeTraps, numberToSpawn = curve(2f) },
        };
        foreach (var pair in EnemyTypes)
        {
            var entry = new SpawnableEnemyWithRarity { enemyType = pair.Value, rarity = pair.Key == nameof(DressGirlAI) ? 5 : 20 };
            if (pair.Key == nameof(CadaverBloomAI) || pair.Key == nameof(ButlerBeesEnemyAI)) continue;
            if (pair.Value.isOutsideEnemy) level.OutsideEnemies.Add(entry);
            else level.Enemies.Add(entry);
        }
        level.randomWeathers = new[]
        {
            new RandomWeatherWithVariables { weatherType = LevelWeatherType.Rainy, weatherVariable = 2, weatherVariable2 = 5 },
            new RandomWeatherWithVariables { weatherType = LevelWeatherType.Stormy, weatherVariable = 3, weatherVariable2 = 8 },
            new RandomWeatherWithVariables { weatherType = LevelWeatherType.Foggy, weatherVariable = 1, weatherVariable2 = 4 },
        };
        return level;
    }

    /// <summary>The shop's keywords: "buy" with "shovel" (a confirmation node whose "confirm" buys, "deny" cancels).</summary>
    TerminalNodesList MakeShopKeywords()
    {
        var buy = Asset<TerminalKeyword>("Buy");
        buy.word = "buy";
        buy.isVerb = true;
        var confirm = Asset<TerminalKeyword>("Confirm");
        confirm.word = "confirm";
        var deny = Asset<TerminalKeyword>("Deny");
        deny.word = "deny";
        var shovel = Asset<TerminalKeyword>("Shovel");
        shovel.word = "shovel";
        shovel.defaultVerb = buy;
        var denied = Asset<TerminalNode>("CancelledOrder");
        denied.displayText = "Cancelled order.\n\n";
        var bought = Asset<TerminalNode>("BuyShovel2");
        bought.buyItemIndex = 0;
        bought.displayText = "Ordered [variableAmount] shovels. Your new balance is [playerCredits].\n\n";
        var request = Asset<TerminalNode>("BuyShovel");
        request.buyItemIndex = 0;
        request.itemCost = Shovel.creditsWorth;
        request.isConfirmationNode = true;
        request.displayText = "You have requested to order shovels. Total cost of items: [totalCost].\n\nPlease CONFIRM or DENY.\n\n";
        request.terminalOptions = new[] { new CompatibleNoun(confirm, bought), new CompatibleNoun(deny, denied) };
        buy.compatibleNouns = new[] { new CompatibleNoun(shovel, request) };
        var nodes = Asset<TerminalNodesList>("TerminalNodes");
        nodes.allKeywords = new[] { buy, confirm, deny, shovel };
        return nodes;
    }

    // ---- menu ----

    void BuildMenu(string saveFile)
    {
        var network = new GameObject("NetworkManager");
        UnityEngine.Object.DontDestroyOnLoad(network);
        Network = network.AddComponent<NetworkManager>();
        foreach (var prefab in new[] { Shovel.spawnPrefab, Shotgun.spawnPrefab, Ammo.spawnPrefab, MapperItem.spawnPrefab, grabbableBodyPrefab, teleporterPrefab, inverseTeleporterPrefab })
            Network.AddNetworkPrefab(prefab);
        foreach (var type in EnemyTypes.Values) Network.AddNetworkPrefab(type.enemyPrefab);
        Game = network.AddComponent<GameNetworkManager>();
        Game.currentSaveFileName = saveFile;
        Menu = new GameObject("MenuManager").AddComponent<MenuManager>();
        Frames(1);
    }

    // ---- round ----

    /// <summary>The round scene: systems, the moon's outside, the ship with its terminal and lever, the HUD and the crew.</summary>
    void BuildRound()
    {
        if (RoundBuilt) return;
        RoundBuilt = true;
        var systems = new GameObject("Systems");
        Round = systems.AddComponent<StartOfRound>();
        Round.levels = Levels;
        Round.allItemsList = AllItems;
        Round.unlockablesList = Unlockables;
        Round.playerRagdolls.Add(ragdollPrefab);
        Round.ragdollGrabbableObjectPrefab = grabbableBodyPrefab;
        Round.explosionPrefab = explosionPrefab;
        Round.localClientAnimatorController = new RuntimeAnimatorController { name = "LocalClientAnimator" };
        Round.propsContainer = new GameObject("PropsContainer").transform;
        Round.playersContainer = new GameObject("Players").transform;
        Round.currentLevel = Levels[0];

        RoundManager = Child(systems, "RoundManager", Vector3.zero).AddComponent<RoundManager>();
        RoundManager.dungeonFlowTypes = Flows;
        RoundManager.currentLevel = Levels[0];
        RoundManager.dungeonGenerator = Child(systems, "DungeonGenerator", Vector3.zero).AddComponent<RuntimeDungeon>();
        RoundManager.dungeonGenerator.GenerateOnStart = false;

        TimeOfDay = Child(systems, "TimeOfDay", Vector3.zero).AddComponent<TimeOfDay>();
        TimeOfDay.currentLevel = Levels[0];
        TimeOfDay.MeteorWeather = Child(TimeOfDay.gameObject, "MeteorShowers", Vector3.zero).AddComponent<MeteorShowers>();
        TimeOfDay.effects = new[] { LevelWeatherType.Rainy, LevelWeatherType.Stormy, LevelWeatherType.Foggy }.Select(weather => new WeatherEffect
        {
            name = weather.ToString(),
            effectObject = Child(TimeOfDay.gameObject, weather + "Effect", Vector3.zero),
            effectPermanentObject = Child(TimeOfDay.gameObject, weather + "Permanent", Vector3.zero),
        }).ToArray();
        TimeOfDay.DisableAllWeather(true);

        QuickMenu = Child(systems, "QuickMenu", Vector3.zero).AddComponent<QuickMenuManager>();
        QuickMenu.menuContainer = Child(QuickMenu.gameObject, "MenuContainer", Vector3.zero);
        QuickMenu.menuContainer.SetActive(false);

        BuildOutside();
        BuildShip();
        BuildHud();
        BuildPlayers();
    }

    /// <summary>The moon's outside (shared by every moon): the landing spot, outside nodes, the two outside doors, the drop ship, weeds and the desk.</summary>
    void BuildOutside()
    {
        var outside = new GameObject("Outside");
        Round.shipLandingPosition = Child(outside, "ShipLandingPosition", Vector3.zero).transform;
        MainEntrance = MakeDoor(outside, "Entrance Door", 0, true, new Vector3(0f, 0f, 40f), new Vector3(0f, 0f, -2f));
        FireExit = MakeDoor(outside, "Fire Exit", 1, true, new Vector3(30f, 0f, 60f), new Vector3(0f, 0f, -2f));
        int node = 0;
        foreach (var spot in new[] { new Vector3(40f, 0f, 0f), new Vector3(-40f, 0f, 0f), new Vector3(0f, 0f, -40f), new Vector3(40f, 0f, 40f), new Vector3(-40f, 0f, 40f), new Vector3(30f, 0f, -30f) })
            Child(outside, "OutsideAINode" + node++, spot).tag = "OutsideAINode";
        Dropship = Child(outside, "ItemShip", new Vector3(12f, 0f, -12f)).AddComponent<ItemDropship>();
        Dropship.itemSpawnPositions = new[] { Child(Dropship.gameObject, "ItemSpawn", Vector3.zero).transform };
        Mold = Child(outside, "MoldSpreadManager", Vector3.zero).AddComponent<MoldSpreadManager>();
        Mold.moldPrefab = moldPrefab;
        Mold.moldContainer = Child(Mold.gameObject, "MoldContainer", Vector3.zero).transform;
        Mold.grassInstancer = Mold.moldContainer.gameObject.AddComponent<GrassInstancer>();
        Desk = Child(outside, "DepositCounter", new Vector3(-20f, 0f, 10f)).AddComponent<DepositItemsDesk>();
    }

    /// <summary>The ship: floor, room bounds, spawn spots, a poster, the monitors, the map screen, the terminal and the lever.</summary>
    void BuildShip()
    {
        var ship = new GameObject("HangarShip");
        Round.elevatorTransform = ship.transform;
        Box(ship, "Floor", new Vector3(0f, -0.25f, 0f), new Vector3(12f, 0.5f, 8f), RoomLayer);
        Round.shipBounds = Box(ship, "ShipBounds", new Vector3(0f, 3f, 0f), new Vector3(14f, 8f, 10f), IgnoreRaycastLayer, true);
        Round.shipInnerRoomBounds = Box(ship, "ShipInnerRoomBounds", new Vector3(0f, 2.5f, 0f), new Vector3(10f, 5f, 6f), IgnoreRaycastLayer, true);
        Round.middleOfShipNode = Child(ship, "MiddleOfShip", Vector3.zero).transform;
        Round.playerSpawnPositions = Enumerable.Range(0, 4).Select(i => Child(ship, "SpawnPosition" + i, new Vector3(-3f + 2f * i, 0f, -2f)).transform).ToArray();
        Child(ship, "ShipPosterBoard", new Vector3(-4.5f, 2f, 2.5f));
        var monitors = Child(ship, "Monitors", new Vector3(4f, 2f, 2.5f));
        Round.profitQuotaMonitorText = Text(monitors, "ProfitQuotaText", "PROFIT QUOTA: 130", 10f);
        Round.deadlineMonitorText = Text(monitors, "DeadlineText", "DEADLINE: 3 DAYS", 10f);
        var map = Child(ship, "MapScreen", new Vector3(2f, 2f, 2.5f)).AddComponent<ManualCameraRenderer>();
        map.mapCamera = Child(map.gameObject, "MapCamera", new Vector3(0f, 30f, 0f)).AddComponent<Camera>();
        map.mapCamera.enabled = false;
        Round.mapScreen = map;
        Terminal = Child(ship, "Terminal", new Vector3(4.5f, 0f, 0f)).AddComponent<Terminal>();
        Terminal.buyableItemsList = new[] { Shovel };
        Terminal.terminalNodes = TerminalNodes;
        Terminal.cannotAffordNode = Asset<TerminalNode>("CannotAfford");
        Terminal.cannotAffordNode.displayText = "You could not afford these items!\n\n";
        Lever = Child(ship, "StartGameLever", new Vector3(3f, 1f, 2.5f)).AddComponent<StartMatchLever>();
    }

    TextMeshProUGUI Text(GameObject parent, string name, string text, float size)
    {
        var label = Child(parent, name, Vector3.zero).AddComponent<TextMeshProUGUI>();
        label.text = text;
        label.font = font;
        label.fontSize = size;
        return label;
    }

    /// <summary>The HUD canvas: control tips, chat (text with its "Image" frame), tips panel, clock, cursor tip, sprint meter and the spectator prompt.</summary>
    void BuildHud()
    {
        var canvasObject = new GameObject("Systems HUD");
        canvasObject.AddComponent<Canvas>();
        var canvas = (RectTransform)canvasObject.transform;
        canvas.sizeDelta = new Vector2(1920f, 1080f);
        var container = Child(canvasObject, "HUDContainer", Vector3.zero);
        container.AddComponent<RectTransform>();
        var hud = canvasObject.AddComponent<HUDManager>();
        hud.HUDContainer = container;
        hud.controlTipLines = Enumerable.Range(1, 3).Select(i => Text(container, "ControlTip" + i, "", 16f)).ToArray();
        var chat = Child(container, "Chat", Vector3.zero);
        chat.AddComponent<RectTransform>();
        hud.chatText = Text(chat, "ChatText", "", 14f);
        hud.chatText.rectTransform.sizeDelta = new Vector2(300f, 150f);
        var frame = Child(chat, "Image", Vector3.zero);
        frame.AddComponent<Image>();
        ((RectTransform)frame.transform).sizeDelta = new Vector2(310f, 160f);
        hud.tipsPanelHeader = Text(container, "TipsHeader", "", 20f);
        hud.tipsPanelBody = Text(container, "TipsBody", "", 16f);
        hud.Clock = Child(container, "Clock", Vector3.zero);
        hud.holdButtonToEndGameEarlyText = Text(container, "HoldEndGameText", "", 16f);
        hud.holdButtonToEndGameEarlyVotesText = Text(container, "HoldEndGameVotes", "", 14f);
        var meter = Child(container, "HoldEndGameMeter", Vector3.zero);
        hud.holdButtonToEndGameEarlyMeter = meter.AddComponent<Image>();
        meter.SetActive(false);
        Hud = hud;
    }

    /// <summary>
    /// Four player slots in the ship, each owned by the client of its id; this peer's own is the one of its client id.
    /// A slot is controlled while held: the host's own at first, and on a client its own and the host's.
    /// </summary>
    void BuildPlayers()
    {
        int local = Network.IsListening && Network.LocalClientId < 4 ? (int)Network.LocalClientId : 0;
        var cursorTip = Text(Hud.HUDContainer, "CursorTip", "", 16f);
        var sprint = Child(Hud.HUDContainer, "SprintMeter", Vector3.zero).AddComponent<Image>();
        Players = new PlayerControllerB[4];
        for (int i = 0; i < Players.Length; i++)
        {
            var body = new GameObject(i == 0 ? "Player" : "Player (" + i + ")") { layer = PlayerLayer };
            body.transform.SetParent(Round.playersContainer, false);
            body.transform.position = Round.playerSpawnPositions[i].position;
            body.AddComponent<NetworkObject>();
            var player = body.AddComponent<PlayerControllerB>();
            player.playerClientId = player.actualClientId = (ulong)i;
            player.playerUsername = "Player #" + i;
            player.gameplayCamera = Child(body, "PlayerCamera", new Vector3(0f, 1.6f, 0f)).AddComponent<Camera>();
            player.gameplayCamera.enabled = i == local;
            player.localItemHolder = Child(player.gameplayCamera.gameObject, "LocalItemHolder", new Vector3(0.3f, -0.3f, 0.5f)).transform;
            player.serverItemHolder = Child(body, "ServerItemHolder", new Vector3(0.3f, 1.2f, 0.4f)).transform;
            player.beamUpParticle = Child(body, "BeamUpParticle", Vector3.zero).AddComponent<ParticleSystem>();
            var voice = Child(body, "Voice", new Vector3(0f, 1.6f, 0f));
            voice.AddComponent<AudioSource>();
            voice.AddComponent<OccludeAudio>();
            player.currentVoiceChatIngameSettings = voice.AddComponent<PlayerVoiceIngameSettings>();
            player.currentVoiceChatIngameSettings.InitializeComponents();
            player.quickMenuManager = QuickMenu;
            if (i == local)
            {
                player.activeAudioListener = Child(player.gameplayCamera.gameObject, "AudioListener", Vector3.zero).AddComponent<AudioListener>();
                player.cursorTip = cursorTip;
                player.sprintMeterUI = sprint;
                Round.activeCamera = player.gameplayCamera;
            }
            Players[i] = player;
        }
        Round.allPlayerScripts = Players;
        Players[0].isPlayerControlled = Players[local].isPlayerControlled = true;
        Round.CountLivingPlayers();
        Game.localPlayerController = Players[local];
        for (int i = 0; i < Players.Length; i++)
        {
            var network = Players[i].GetComponent<NetworkObject>();
            // The host spawns its crew first, so the players hold ids 1 to 4 on every peer.
            if (!Network.IsServer) { Network.CustomMessagingManager.DeliverSpawn(network, (ulong)i + 1, (ulong)i); continue; }
            network.Spawn(false);
            network.ChangeOwnership((ulong)i);
        }
    }
}
