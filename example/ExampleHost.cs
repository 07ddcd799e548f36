// The example host: does the game's and BepInEx's part on the stand-in (world, plug-ins, round, enemies, loop, session end).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Dawn;
using DunGen;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ObnoTec.Example
{
    /// <summary>Where the host puts its files and how fast its clock runs.</summary>
    public sealed class ExampleHostOptions
    {
        /// <summary>Folder the Chainloader loads plug-in DLLs from (default: the host's own output folder).</summary>
        public string PluginsDirectory = AppContext.BaseDirectory;

        /// <summary>The BepInEx/config folder (default: BepInEx/config under the output folder).</summary>
        public string ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");

        /// <summary>Deletes the .cfg files first so every plug-in starts from its defaults.</summary>
        public bool FreshConfig;

        /// <summary>Game seconds per loop frame.</summary>
        public float FrameTime = 0.02f;

        /// <summary>Writes the host's own progress lines (null: silent).</summary>
        public TextWriter Log = Console.Out;
    }

    /// <summary>One enemy the moon offers inside, as Dawn weighed it.</summary>
    public sealed class InsideEnemyWeight
    {
        /// <summary>
        /// Stores the three values as given, with no checks: the key is whatever text Dawn's key
        /// turned into, and the type may be null.
        /// </summary>
        public InsideEnemyWeight(string key, EnemyType type, int weight)
        {
            Key = key;
            Type = type;
            Weight = weight;
        }

        public string Key { get; }
        public EnemyType Type { get; }
        public int Weight { get; }

        /// <summary>
        /// Gives "key (enemy name): weight", or "no type" in place of the name when Type is null;
        /// QueryInsideWeights writes this into its log lines.
        /// </summary>
        public override string ToString() => $"{Key} ({(Type != null ? Type.enemyName : "no type")}): {Weight}";
    }

    /// <summary>
    /// The host's part in order: <see cref="BuildWorld"/>, <see cref="LoadPlugins"/>, <see cref="StartRound"/>,
    /// <see cref="QueryInsideWeights"/> + <see cref="SpawnEnemies"/>, <see cref="Run"/>, <see cref="EndSession"/>.
    /// <see cref="StartAll"/> does everything up to the loop; the example program and the tests' fixture both use it.
    /// </summary>
    public sealed class ExampleHost : IDisposable
    {
        // The game's layers the world is built on.
        public const int DefaultLayer = 0;
        /// <summary>
        /// The player roots in BuildPlayers are put on this layer; the objects Child makes beneath
        /// them take their direct parent's layer instead.
        /// </summary>
        public const int PlayerLayer = 3;
        /// <summary>
        /// Ground, room floors, ceilings and every wall segment go on this layer.
        /// </summary>
        public const int RoomLayer = 8;
        /// <summary>
        /// Both main entrance doors and the lockable steel door go on this layer and carry the
        /// "InteractTrigger" tag.
        /// </summary>
        public const int InteractableObjectLayer = 9;
        public const int CollidersLayer = 11;
        /// <summary>
        /// Every box built with isTrigger set goes on this layer: ship bounds, ship inner room,
        /// start room bounds and the door trigger.
        /// </summary>
        public const int TriggersLayer = 13;
        public const int EnemiesLayer = 19;

        /// <summary>The interior lies this far below the surface, as the game's does (below -80 m counts as inside).</summary>
        public const float InteriorDepth = -200f;
        /// <summary>
        /// Floors have their top at local y 0 and ceilings their underside at RoomHeight, so each
        /// room is 5 m of free height; tile bounds are centred at half this height.
        /// </summary>
        public const float RoomHeight = 5f;
        /// <summary>
        /// The gap cut into a wall for each doorway, and the width of the door's trigger box; a
        /// doorway at 0 removes the wall from -1 to 1.
        /// </summary>
        public const float DoorWidth = 2f;
        /// <summary>
        /// Tile bounds shrink by this on every horizontal side, so the 12 x 12 start room gets
        /// bounds of 11.5 x 5 x 11.5.
        /// </summary>
        public const float WallInset = 0.25f;

        /// <summary>
        /// Used as the moon's PlanetName and in every log line that names the moon.
        /// </summary>
        public const string MoonPlanetName = "41 Experimentation";

        /// <summary>
        /// Never null once the constructor has run, so Say and the other steps can read it without
        /// a check.
        /// </summary>
        private readonly ExampleHostOptions _options;
        /// <summary>
        /// Set by the first EndSession so a later call, such as Dispose after an explicit
        /// EndSession, does nothing.
        /// </summary>
        private bool _sessionEnded;

        /// <summary>
        /// Only stores the options; nothing is built until BuildWorld or StartAll runs.
        /// </summary>
        public ExampleHost(ExampleHostOptions options = null)
        {
            _options = options ?? new ExampleHostOptions();
        }

        public ExampleHostOptions Options => _options;

        /// <summary>
        /// These are null until BuildWorld has run; the later steps read them without checks, so
        /// BuildWorld must come first.
        /// </summary>
        public NetworkManager Network { get; private set; }
        public StartOfRound Round { get; private set; }
        public RoundManager Manager { get; private set; }
        public HUDManager Hud { get; private set; }
        public SoundManager Sound { get; private set; }
        public GameNetworkManager Session { get; private set; }
        public TimeOfDay Clock { get; private set; }
        public SelectableLevel Moon { get; private set; }
        public Dungeon Dungeon { get; private set; }
        public RuntimeDungeon DungeonGenerator { get; private set; }
        public List<Tile> Tiles { get; } = new List<Tile>();
        public EntranceTeleport MainEntranceOutside { get; private set; }
        public EntranceTeleport MainEntranceInside { get; private set; }
        public EnemyVent Vent { get; private set; }
        public DoorLock Door { get; private set; }
        /// <summary>
        /// An empty array until BuildPlayers fills it, which makes LocalPlayer null before then.
        /// </summary>
        public PlayerControllerB[] Players { get; private set; } = new PlayerControllerB[0];
        public PlayerControllerB LocalPlayer => Players.Length > 0 ? Players[0] : null;
        /// <summary>
        /// QueryInsideWeights clears and refills this list; SpawnEnemies reads it.
        /// </summary>
        public List<InsideEnemyWeight> InsideWeights { get; } = new List<InsideEnemyWeight>();
        /// <summary>Where the spawn is weighed, as Dawn sees it: moon Experimentation, interior facility.</summary>
        public SpawnWeightContext SpawnContext { get; private set; }
        /// <summary>
        /// SpawnEnemies adds to this list and never clears it, so a second call adds its enemies
        /// after those from the first.
        /// </summary>
        public List<EnemyAI> SpawnedEnemies { get; } = new List<EnemyAI>();
        /// <summary>
        /// Counts only the seconds passed to Run with a positive value; the single steps in
        /// StartRound and EndSession are not added.
        /// </summary>
        public float GameSecondsRun { get; private set; }

        /// <summary>Builds the world, loads the plug-ins, starts the round and spawns every enemy the moon weighs above 0.</summary>
        public static ExampleHost StartAll(ExampleHostOptions options = null)
        {
            // Each step reads what an earlier one set: StartRound and the queries use the
            // singletons and moon from BuildWorld, the weights are asked for after the plug-ins
            // are loaded, and SpawnEnemies works from the InsideWeights and Moon.Enemies that
            // QueryInsideWeights fills.
            var host = new ExampleHost(options);
            host.BuildWorld();
            host.LoadPlugins();
            host.StartRound();
            host.QueryInsideWeights();
            host.SpawnEnemies();
            return host;
        }

        /// <summary>
        /// A null Log makes this a no-op through the null-conditional call, so the host runs
        /// silently.
        /// </summary>
        private void Say(string line) => _options.Log?.WriteLine("[Example host] " + line);

        // ------------------------------------------------------------------ 1. the world

        /// <summary>NetworkManager as host, the session's singletons, four players (slot 0 local), the ship, the moon and a small dungeon.</summary>
        public void BuildWorld()
        {
            // Set before anything else so that every later loop step, including the first one in
            // StartRound, uses the configured frame time.
            StandInLoop.FrameTime = _options.FrameTime;

            // The NetworkManager is started as host before any object is spawned, because the
            // Spawn calls in NetworkedSingleton, Entrance, BuildPlayers and BuildDungeon need a
            // running server.
            Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            Network.StartHost();

            // The parent of the networked singletons, the UI and the rendering volumes.
            var systems = new GameObject("Systems");
            Session = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();

            // The moon exists only in memory; its maxEnemyPowerCount of 4 is copied into
            // Manager.currentMaxInsidePower below.
            Moon = ScriptableObject.CreateInstance<SelectableLevel>();
            Moon.name = "ExperimentationLevel";
            Moon.PlanetName = MoonPlanetName;
            Moon.sceneName = "Level1Experimentation";
            Moon.levelID = 0;
            Moon.riskLevel = "B";
            Moon.maxEnemyPowerCount = 4;

            // The parent of the surface and the ship; the interior is not placed under it.
            GameObject environment = new GameObject("Environment");
            // Runs before BuildDungeon because it fills _outsideNodes, which BuildDungeon hands to
            // the RoundManager.
            BuildSurface(environment.transform);

            // Created before BuildShip, which writes the ship bounds, map screen and spawn
            // positions into it; its randomMapSeed later becomes the dungeon generator's seed.
            Round = NetworkedSingleton<StartOfRound>("StartOfRound", systems.transform);
            Round.currentLevel = Moon;
            Round.levels = new[] { Moon };
            Round.randomMapSeed = 12345;
            BuildShip(environment.transform);

            Clock = NetworkedSingleton<TimeOfDay>("TimeAndWeather", systems.transform);
            Clock.currentLevel = Moon;

            // Made after Round and Clock because it is wired to both.
            Manager = NetworkedSingleton<RoundManager>("RoundManager", systems.transform);
            Manager.playersManager = Round;
            Manager.timeScript = Clock;
            Manager.currentLevel = Moon;
            Manager.currentMaxInsidePower = Moon.maxEnemyPowerCount;

            // The mixer gets two groups, Master and SFX.
            Sound = NetworkedSingleton<SoundManager>("SoundManager", systems.transform);
            Sound.diageticMixer = new AudioMixer { name = "Diagetic" };
            Sound.diageticMixer.AddGroup("Master");
            Sound.diageticMixer.AddGroup("SFX");

            // Must exist before BuildHud, which writes the screen image and the filter volumes
            // into it.
            Hud = NetworkedSingleton<HUDManager>("HUDManager", systems.transform);
            BuildHud(systems.transform);

            // BuildPlayers writes into Round and Session; BuildDungeon needs Round's seed and the
            // RoundManager, so both run last.
            BuildPlayers();
            BuildDungeon();
            Say($"world built: {Players.Length} players, moon '{Moon.PlanetName}', dungeon of {Tiles.Count} tiles.");
        }

        /// <summary>
        /// The NetworkObject is added before the NetworkBehaviour, and Spawn runs only after T is
        /// attached, so the component is part of the spawned object; Spawn(false) keeps it from
        /// being tied to scene unloading.
        /// </summary>
        private static T NetworkedSingleton<T>(string name, Transform parent) where T : NetworkBehaviour
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<NetworkObject>();
            T component = go.AddComponent<T>();
            go.GetComponent<NetworkObject>().Spawn(false);
            return component;
        }

        /// <summary>
        /// The box's centre is a local position under the parent, and the collider's size is its
        /// full extent; callers that need the collider take it from the returned object.
        /// </summary>
        private static GameObject Box(string name, Transform parent, Vector3 localCentre, Vector3 size, int layer, bool trigger = false)
        {
            var go = new GameObject(name);
            go.layer = layer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localCentre;
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = size;
            box.isTrigger = trigger;
            return go;
        }

        private void BuildSurface(Transform environment)
        {
            // The ground is 300 x 300 m and 0.2 m thick, centred 0.1 m down, so its top lies at y
            // 0.
            Box("Ground", environment, new Vector3(0f, -0.1f, 0f), new Vector3(300f, 0.2f, 300f), RoomLayer);
            // Four surface nodes tagged "OutsideAINode" are grouped under one parent; their
            // positions are written in world space.
            Transform outside = new GameObject("OutsideAINodes").transform;
            outside.SetParent(environment, false);
            var nodes = new List<GameObject>();
            foreach (Vector3 p in new[] { new Vector3(30f, 0f, 20f), new Vector3(-30f, 0f, 20f), new Vector3(0f, 0f, 80f), new Vector3(40f, 0f, 60f) })
            {
                var node = new GameObject("OutsideAINode");
                node.tag = "OutsideAINode";
                node.transform.SetParent(outside, false);
                node.transform.position = p;
                nodes.Add(node);
            }
            // Kept until BuildDungeon passes them to the RoundManager as outsideAINodes.
            _outsideNodes = nodes.ToArray();

            // The main entrance on the surface, 50 m in front of the ship.
            MainEntranceOutside = Entrance("EntranceTeleportA", environment, new Vector3(0f, 0f, 50f),
                Quaternion.Euler(0f, 180f, 0f), true, "Enter: [LMB]");
        }

        /// <summary>One door of the main entrance (id 0), with its trigger and the point it puts players at.</summary>
        private EntranceTeleport Entrance(string name, Transform parent, Vector3 localPosition, Quaternion localRotation,
            bool toBuilding, string hoverTip)
        {
            // A door is built up in order: layer and tag, then the NetworkObject, the
            // InteractTrigger, the EntranceTeleport and its point, and it is spawned only once all
            // of these are in place.
            var door = new GameObject(name);
            door.layer = InteractableObjectLayer;
            door.tag = "InteractTrigger";
            door.transform.SetParent(parent, false);
            door.transform.localPosition = localPosition;
            door.transform.localRotation = localRotation;
            door.AddComponent<NetworkObject>();
            InteractTrigger trigger = door.AddComponent<InteractTrigger>();
            trigger.hoverIcon = HandIcon();
            trigger.hoverTip = hoverTip;
            EntranceTeleport entrance = door.AddComponent<EntranceTeleport>();
            entrance.isEntranceToBuilding = toBuilding;
            // Both doors of the main entrance get id 0 and differ only in isEntranceToBuilding:
            // true outside, false inside.
            entrance.entranceId = 0;
            entrance.triggerScript = trigger;
            var point = new GameObject("EntrancePoint");
            point.transform.SetParent(door.transform, false);
            // The point lies 1.5 m along the door's local z: the surface door at z 50, turned
            // 180°, puts it at world z 48.5, facing the ship; the inside door at local z -5.5 in
            // the start room puts it at world z -4.
            point.transform.localPosition = new Vector3(0f, 0f, 1.5f);
            entrance.entrancePoint = point.transform;
            // Spawned last, so every component is present when the object goes onto the network.
            door.GetComponent<NetworkObject>().Spawn(false);
            return entrance;
        }

        /// <summary>
        /// Empty until BuildSurface fills it.
        /// </summary>
        private GameObject[] _outsideNodes = new GameObject[0];

        // The game's hand icon shown over anything usable.
        private Sprite _handIcon;

        /// <summary>
        /// Makes the 64 x 64 sprite on first use and returns that same sprite for both entrances
        /// and the steel door.
        /// </summary>
        private Sprite HandIcon()
        {
            if (_handIcon == null)
            {
                var texture = new Texture2D(64, 64) { name = "HandIcon" };
                _handIcon = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
            }
            return _handIcon;
        }

        private void BuildShip(Transform environment)
        {
            // The ship sits at the origin of the environment, and Round uses its transform as
            // elevatorTransform.
            var ship = new GameObject("HangarShip");
            ship.transform.SetParent(environment, false);
            Round.elevatorTransform = ship.transform;
            // The ship bounds, 18 x 7 x 9 m centred 3 m up, span x -9..9 and z -4.5..4.5; the
            // inner room, 11 x 5 x 7 m at x -2, spans x -7.5..3.5 and z -3.5..3.5, which holds the
            // ship starts of slots 1-3 (x -6, -4, -2; z ±1).
            Round.shipBounds = Box("ShipBounds", ship.transform, new Vector3(0f, 3f, 0f), new Vector3(18f, 7f, 9f), TriggersLayer, true).GetComponent<BoxCollider>();
            Round.shipInnerRoomBounds = Box("ShipInnerRoomBounds", ship.transform, new Vector3(-2f, 2.5f, 0f), new Vector3(11f, 5f, 7f), TriggersLayer, true).GetComponent<BoxCollider>();

            // The map monitor: one mesh with three parts, the map picture on part 1 and the side on part 2 (8 vertices each).
            var monitors = new GameObject("MonitorWall");
            monitors.transform.SetParent(ship.transform, false);
            monitors.transform.localPosition = new Vector3(-6f, 1.8f, -2.5f);
            var mesh = new Mesh { name = "MonitorWallMesh" };
            // For vertex i, part = i / 8 shifts x by 1.2 m, and the three low bits of the corner
            // add 1 m in x, 0.8 m in y and 0.05 m in z; i = 13 is part 1, corner 5 (bits 101), at
            // (2.2, 0, 0.05).
            var vertices = new Vector3[24];
            for (int i = 0; i < vertices.Length; i++)
            {
                int part = i / 8;
                int corner = i % 8;
                vertices[i] = new Vector3(part * 1.2f + (corner & 1) * 1f, ((corner >> 1) & 1) * 0.8f, ((corner >> 2) & 1) * 0.05f);
            }
            mesh.vertices = vertices;
            mesh.subMeshCount = 3;
            for (int part = 0; part < 3; part++)
            {
                int b = part * 8;
                // Each submesh is a front quad (corners 0-3 at z 0) and a back quad (corners 4-7
                // at z 0.05) with opposite winding, so the two faces point opposite ways.
                mesh.SetTriangles(new[] { b, b + 2, b + 1, b + 1, b + 2, b + 3, b + 4, b + 5, b + 6, b + 5, b + 7, b + 6 }, part);
            }
            // Bounds are recalculated after all vertices and triangles are set.
            mesh.RecalculateBounds();
            monitors.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = monitors.AddComponent<MeshRenderer>();
            // One material per submesh, in order; the Unlit one at index 1 is the map picture
            // part.
            renderer.sharedMaterials = new[] { new Material(Shader.Find("HDRP/Lit")), new Material(Shader.Find("HDRP/Unlit")), new Material(Shader.Find("HDRP/Lit")) };
            var mapCamera = new GameObject("MapCamera");
            mapCamera.transform.SetParent(ship.transform, false);
            var map = new GameObject("MapScreen");
            map.transform.SetParent(ship.transform, false);
            map.AddComponent<NetworkObject>();
            // The renderer is given the monitor mesh and material index 1, the same part that
            // carries the Unlit material, and the camera from the MapCamera object.
            ManualCameraRenderer screen = map.AddComponent<ManualCameraRenderer>();
            screen.mesh = renderer;
            screen.materialIndex = 1;
            screen.cam = mapCamera.AddComponent<Camera>();
            map.GetComponent<NetworkObject>().Spawn(false);
            Round.mapScreen = screen;

            var spawns = new List<Transform>();
            // Four spawn positions in the ship, 1.5 m apart along x from -4 to 0.5.
            for (int i = 0; i < 4; i++)
            {
                var spawn = new GameObject("PlayerSpawnPosition" + i);
                spawn.transform.SetParent(ship.transform, false);
                spawn.transform.localPosition = new Vector3(-4f + i * 1.5f, 0f, 0f);
                spawns.Add(spawn.transform);
            }
            Round.playerSpawnPositions = spawns.ToArray();
        }

        private void BuildHud(Transform systems)
        {
            // The HUD chain Canvas > Panel > PlayerScreen sits on layer 5, Unity's built-in UI
            // layer, and each object is created with a RectTransform; the RawImage at its end
            // becomes the HUD's player screen.
            var ui = new GameObject("UI");
            ui.transform.SetParent(systems, false);
            var canvasObject = new GameObject("Canvas", typeof(RectTransform));
            canvasObject.transform.SetParent(ui.transform, false);
            canvasObject.layer = 5;
            canvasObject.AddComponent<Canvas>();
            var panel = new GameObject("Panel", typeof(RectTransform));
            panel.layer = 5;
            panel.transform.SetParent(canvasObject.transform, false);
            var screen = new GameObject("PlayerScreen", typeof(RectTransform));
            screen.layer = 5;
            screen.transform.SetParent(panel.transform, false);
            Hud.playerScreenTexture = screen.AddComponent<RawImage>();

            var rendering = new GameObject("Rendering");
            rendering.transform.SetParent(systems, false);
            // Every volume starts at weight 0, so each filter is off until something raises it;
            // priority decides which of the overlapping volumes wins.
            Volume MakeVolume(string name, float priority)
            {
                var go = new GameObject(name);
                go.transform.SetParent(rendering.transform, false);
                Volume volume = go.AddComponent<Volume>();
                volume.priority = priority;
                volume.weight = 0f;
                return volume;
            }
            // Only the main graphics volume is raised to full weight.
            Hud.playerGraphicsVolume = MakeVolume("VolumeMain", 1f);
            Hud.playerGraphicsVolume.weight = 1f;
            Hud.drunknessFilter = MakeVolume("DrunknessFilter", 2f);
            Hud.poisonFilter = MakeVolume("PoisonFilter", 2f);
            Hud.insanityScreenFilter = MakeVolume("InsanityScreenFilter", 3f);
            Hud.flashbangScreenFilter = MakeVolume("FlashbangFilter", 4f);
            Hud.CadaverBloomFilter = MakeVolume("CadaverBloomFilter", 3f);
            Hud.underwaterScreenFilter = MakeVolume("UnderwaterFilter", 5f);
        }

        // Slot 0 is the host's own player; slots 1-3 are owned by clients 1-3, as in a full lobby.
        private void BuildPlayers()
        {
            // PlayerStarts has one entry per slot, so its four entries match the four players
            // built here.
            var positions = PlayerStarts;
            var players = new PlayerControllerB[4];
            var objects = new GameObject[4];
            for (int slot = 0; slot < 4; slot++)
            {
                var root = new GameObject(slot == 0 ? "Player" : $"Player ({slot})");
                root.layer = PlayerLayer;
                root.tag = "Player";
                // The NetworkObject is added before the player component, and the object is
                // spawned only at the end of the loop body.
                NetworkObject networkObject = root.AddComponent<NetworkObject>();
                CapsuleCollider body = root.AddComponent<CapsuleCollider>();
                // A 2.2 m capsule centred 1.1 m up has its bottom at the root, so the root
                // position is the feet.
                body.center = new Vector3(0f, 1.1f, 0f);
                body.radius = 0.4f;
                body.height = 2.2f;

                var model = new GameObject("ScavengerModel");
                model.transform.SetParent(root.transform, false);
                var rig = new GameObject("metarig");
                rig.transform.SetParent(model.transform, false);
                // The spine chain stands at 0.9, 1.1, 1.25, 1.4 and 1.6 m above the root; spine
                // becomes lowerSpine and spine.003 upperSpine, and the camera container is at 1.55
                // m.
                Transform spine = Child("spine", rig.transform, new Vector3(0f, 0.9f, 0f));
                Transform spine1 = Child("spine.001", spine, new Vector3(0f, 0.2f, 0f));
                Transform spine2 = Child("spine.002", spine1, new Vector3(0f, 0.15f, 0f));
                Transform spine3 = Child("spine.003", spine2, new Vector3(0f, 0.15f, 0f));
                Transform head = Child("spine.004", spine3, new Vector3(0f, 0.2f, 0f));
                Transform cameraContainer = Child("CameraContainer", rig.transform, new Vector3(0f, 1.55f, 0f));
                Transform cameraTransform = Child("MainCamera", cameraContainer, Vector3.zero);
                Transform eye = Child("PlayerEye", cameraTransform, Vector3.zero);
                Transform lightTransform = Child("HelmetLight", cameraTransform, new Vector3(0f, 0.1f, 0.1f));

                PlayerControllerB player = root.AddComponent<PlayerControllerB>();
                player.playersManager = Round;
                // Both ids equal the slot, matching the owner given to SpawnWithOwnership and the
                // ClientPlayerList entry below.
                player.playerClientId = (ulong)slot;
                player.actualClientId = (ulong)slot;
                player.playerUsername = slot == 0 ? "Host" : "Player #" + slot;
                player.isHostPlayerObject = slot == 0;
                player.isPlayerControlled = true;
                player.health = 100;
                player.thisPlayerBody = root.transform;
                player.lowerSpine = spine;
                player.upperSpine = spine3;
                player.cameraContainerTransform = cameraContainer;
                player.gameplayCamera = cameraTransform.gameObject.AddComponent<Camera>();
                // Only slot 0's camera is enabled, since that is the local player whose view is
                // used.
                player.gameplayCamera.enabled = slot == 0;
                player.playerEye = eye;
                player.helmetLight = lightTransform.gameObject.AddComponent<Light>();
                // The helmet light starts switched off and is the only entry in allHelmetLights.
                player.helmetLight.enabled = false;
                player.allHelmetLights = new[] { player.helmetLight };
                player.thisPlayerModel = Child("LOD1", model.transform, Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
                player.thisPlayerModelLOD1 = Child("LOD2", model.transform, Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
                player.thisPlayerModelLOD2 = Child("LOD3", model.transform, Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
                player.thisPlayerModelArms = Child("ScavengerModelArms", cameraTransform, Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();

                (Vector3 at, bool inside, bool inShip) = positions[slot];
                root.transform.position = at;
                root.transform.rotation = Quaternion.Euler(0f, 0f, 0f);
                player.isInsideFactory = inside;
                player.isInHangarShipRoom = inShip;
                player.isInElevator = inShip;

                // Each player is owned by the client whose id equals its slot.
                networkObject.SpawnWithOwnership((ulong)slot, false);
                players[slot] = player;
                objects[slot] = root;
                // Maps each client id to its slot index, here the same number.
                Round.ClientPlayerList[(ulong)slot] = slot;
            }
            // The arrays and the local-player references are handed out only after all four
            // players exist, with slot 0 as the local player everywhere.
            Players = players;
            Round.allPlayerScripts = players;
            Round.allPlayerObjects = objects;
            Round.localPlayerController = players[0];
            Round.activeCamera = players[0].gameplayCamera;
            Session.localPlayerController = players[0];
        }

        /// <summary>
        /// Where each slot stands at the start (position, inside the facility, in the ship room): slot 0 alone inside, at
        /// the start-room end of the hallway (the room with the lockable door), off the doorways' line so the rooms
        /// further in stay out of its sight; slots 1, 2 and 3 in the ship. Alone in a lockable room, the Boiled One's
        /// victim goes through the whole escalation to a kill attempt within the 100 s countdown.
        /// </summary>
        public static readonly (Vector3 Position, bool Inside, bool InShip)[] PlayerStarts =
        {
            (new Vector3(2f, InteriorDepth, 7f), true, false),
            (new Vector3(-6f, 0f, -1f), false, true),
            (new Vector3(-4f, 0f, 1f), false, true),
            (new Vector3(-2f, 0f, -1f), false, true),
        };

        /// <summary>Puts every player back where it stood at the start, with its inside/ship flags.</summary>
        public void PlacePlayersAtStart()
        {
            // Bounded by both arrays, so extra players or extra starts are ignored, and a null
            // slot is skipped.
            for (int slot = 0; slot < Players.Length && slot < PlayerStarts.Length; slot++)
            {
                PlayerControllerB player = Players[slot];
                if (player == null)
                {
                    continue;
                }
                // Only position, rotation and the three flags are reset; health and death are left
                // as they are.
                player.transform.position = PlayerStarts[slot].Position;
                player.transform.rotation = Quaternion.identity;
                player.isInsideFactory = PlayerStarts[slot].Inside;
                player.isInHangarShipRoom = PlayerStarts[slot].InShip;
                player.isInElevator = PlayerStarts[slot].InShip;
            }
        }

        /// <summary>
        /// The new child takes its direct parent's layer and is placed at a local position.
        /// </summary>
        private static Transform Child(string name, Transform parent, Vector3 localPosition)
        {
            var go = new GameObject(name);
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go.transform;
        }

        // ------------------------------------------------------------------ the dungeon

        private sealed class RoomPlan
        {
            /// <summary>
            /// Tile stays null until BuildDungeon creates the room's tile; later steps index rooms
            /// by their place in the array.
            /// </summary>
            public string Name;
            public float X, Z, Width, Depth;
            public Tile Tile;
        }

        // Five rooms on one floor, joined by doorways: start room (with the main entrance), hallway, large hall,
        // side room and back room (with a vent). x/z are the room centres; width runs along x, depth along z.
        private void BuildDungeon()
        {
            // The root sits at InteriorDepth, and each tile below is placed at that same world
            // height.
            var root = new GameObject("LevelGenerationRoot");
            root.transform.position = new Vector3(0f, InteriorDepth, 0f);
            DungeonGenerator = root.AddComponent<RuntimeDungeon>();
            var dungeonObject = new GameObject("Dungeon");
            dungeonObject.transform.SetParent(root.transform, false);
            Dungeon = dungeonObject.AddComponent<Dungeon>();
            // The generator gets its root, dungeon, the round's seed and a Complete status
            // directly; the rooms are then built by hand and added to the Dungeon.
            DungeonGenerator.Root = root;
            DungeonGenerator.Generator.Root = root;
            DungeonGenerator.Generator.CurrentDungeon = Dungeon;
            DungeonGenerator.Generator.Seed = Round.randomMapSeed;
            DungeonGenerator.Generator.Status = GenerationStatus.Complete;
            Manager.dungeonGenerator = DungeonGenerator;

            var rooms = new[]
            {
                new RoomPlan { Name = "StartRoom", X = 0f, Z = 0f, Width = 12f, Depth = 12f },
                new RoomPlan { Name = "Hallway", X = 0f, Z = 15f, Width = 6f, Depth = 18f },
                new RoomPlan { Name = "LargeHall", X = 0f, Z = 36f, Width = 24f, Depth = 24f },
                new RoomPlan { Name = "SideRoom", X = 22f, Z = 36f, Width = 20f, Depth = 16f },
                new RoomPlan { Name = "BackRoom", X = 0f, Z = 58f, Width = 16f, Depth = 20f },
            };
            // Doorways: the two rooms and the point on their shared wall (world x/z).
            var links = new[]
            {
                (0, 1, new Vector3(0f, 0f, 6f)),
                (1, 2, new Vector3(0f, 0f, 24f)),
                (2, 3, new Vector3(12f, 0f, 36f)),
                (2, 4, new Vector3(0f, 0f, 48f)),
            };

            // Collects the inside nodes of every room, handed to the RoundManager after the loop.
            var aiNodes = new List<GameObject>();
            foreach (RoomPlan room in rooms)
            {
                var tileObject = new GameObject(room.Name + "Tile");
                tileObject.transform.SetParent(dungeonObject.transform, false);
                // Room centres are given in world x/z at InteriorDepth; floors, walls and nodes
                // are then placed relative to the tile.
                tileObject.transform.position = new Vector3(room.X, InteriorDepth, room.Z);
                room.Tile = tileObject.AddComponent<Tile>();
                // The tile's box is the free room inside its walls (walls stand on the room's edge, 0.2 m thick).
                room.Tile.LocalBounds = new Bounds(new Vector3(0f, RoomHeight * 0.5f, 0f),
                    new Vector3(room.Width - 2f * WallInset, RoomHeight, room.Depth - 2f * WallInset));
                Box("Floor", tileObject.transform, new Vector3(0f, -0.1f, 0f), new Vector3(room.Width, 0.2f, room.Depth), RoomLayer);
                Box("Ceiling", tileObject.transform, new Vector3(0f, RoomHeight + 0.1f, 0f), new Vector3(room.Width, 0.2f, room.Depth), RoomLayer);
                // Only the doorway points of links that touch this room reach BuildWalls: the
                // hallway gets z 6 and z 24, the large hall z 24, x 12 and z 48.
                BuildWalls(room, links.Where(l => rooms[l.Item1] == room || rooms[l.Item2] == room).Select(l => l.Item3).ToList());

                // AI nodes at the room's centre and, in rooms of some size, at its four quarters.
                var points = new List<Vector3> { Vector3.zero };
                // Rooms at least 10 m on both axes get four extra nodes, so the 6 m hallway has
                // one node and the other four rooms five each, 21 in all.
                if (room.Width >= 10f && room.Depth >= 10f)
                {
                    // Quarter points sit at ±width/4 and ±depth/4; in the 12 m start room that is
                    // ±3 m.
                    points.Add(new Vector3(-room.Width / 4f, 0f, -room.Depth / 4f));
                    points.Add(new Vector3(room.Width / 4f, 0f, -room.Depth / 4f));
                    points.Add(new Vector3(-room.Width / 4f, 0f, room.Depth / 4f));
                    points.Add(new Vector3(room.Width / 4f, 0f, room.Depth / 4f));
                }
                foreach (Vector3 local in points)
                {
                    var node = new GameObject("AINode");
                    node.tag = "AINode";
                    node.transform.SetParent(tileObject.transform, false);
                    node.transform.localPosition = local;
                    aiNodes.Add(node);
                }
                // Tiles is filled in the same order as rooms, so Tiles[i] is rooms[i]; SpawnPoint
                // relies on that order.
                Dungeon.AddTile(room.Tile);
                Tiles.Add(room.Tile);
            }

            // Each link makes one doorway in each of its two rooms, at the same world point, and
            // connects the pair.
            foreach ((int a, int b, Vector3 at) in links)
            {
                Doorway da = MakeDoorway(rooms[a], at);
                Doorway db = MakeDoorway(rooms[b], at);
                Dungeon.Connect(da, db);
            }

            // The inside nodes from this method and the outside nodes from BuildSurface are handed
            // over together.
            Manager.insideAINodes = aiNodes.ToArray();
            Manager.outsideAINodes = _outsideNodes;
            // The start room bounds cover the full room size, 12 x 5 x 12, unlike the tile bounds,
            // which are inset from the walls.
            Manager.startRoomSpecialBounds = Box("StartRoomBounds", rooms[0].Tile.transform, new Vector3(0f, RoomHeight * 0.5f, 0f),
                new Vector3(rooms[0].Width, RoomHeight, rooms[0].Depth), TriggersLayer, true).GetComponent<BoxCollider>();

            // The main entrance's inside door, at the back wall of the start room, facing into it.
            MainEntranceInside = Entrance("EntranceTeleportA(Inside)", rooms[0].Tile.transform, new Vector3(0f, 0f, -5.5f),
                Quaternion.identity, false, "Exit: [LMB]");

            // A vent in the back room.
            var ventObject = new GameObject("VentEntrance");
            // At local (6, 0, 8) in the back room centred at (0, 58), the vent stands at world (6,
            // -200, 66).
            ventObject.transform.SetParent(rooms[4].Tile.transform, false);
            ventObject.transform.localPosition = new Vector3(6f, 0f, 8f);
            ventObject.AddComponent<NetworkObject>();
            Vent = ventObject.AddComponent<EnemyVent>();
            // The floor node lies 1 m toward local -z from the vent and is turned 180° in world
            // space.
            Transform floorNode = Child("floorNode", ventObject.transform, new Vector3(0f, 0f, -1f));
            floorNode.rotation = Quaternion.Euler(0f, 180f, 0f);
            Vent.floorNode = floorNode;
            ventObject.GetComponent<NetworkObject>().Spawn(false);
            // This vent is the only one the RoundManager gets.
            Manager.allEnemyVents = new[] { Vent };

            // A lockable door in the doorway between the hallway and the large hall.
            var doorObject = new GameObject("SteelDoorMapSpawn");
            // The door is parented to the hallway tile, but its position is set in world space, at
            // the hallway-large hall doorway point (0, -200, 24).
            doorObject.layer = InteractableObjectLayer;
            doorObject.tag = "InteractTrigger";
            doorObject.transform.SetParent(rooms[1].Tile.transform, false);
            doorObject.transform.position = new Vector3(0f, InteriorDepth, 24f);
            doorObject.AddComponent<NetworkObject>();
            // The trigger shares the hand icon; the AnimatedObjectTrigger gets its own Animator
            // and the "OpenDoor" animation string.
            InteractTrigger doorTrigger = doorObject.AddComponent<InteractTrigger>();
            doorTrigger.hoverIcon = HandIcon();
            doorTrigger.hoverTip = "Use door : [LMB]";
            AnimatedObjectTrigger animatedTrigger = doorObject.AddComponent<AnimatedObjectTrigger>();
            animatedTrigger.triggerAnimator = doorObject.AddComponent<Animator>();
            animatedTrigger.animationString = "OpenDoor";
            Door = doorObject.AddComponent<DoorLock>();
            Door.doorTrigger = doorTrigger;
            Door.canBeLocked = true;
            // Using the trigger calls OpenOrCloseDoor with the interacting player.
            doorTrigger.onInteract.AddListener(player => Door.OpenOrCloseDoor(player));
            // The trigger box is DoorWidth wide, 3 m high and 1 m deep, with its bottom at the
            // floor.
            Box("DoorTrigger", doorObject.transform, new Vector3(0f, 1.5f, 0f), new Vector3(DoorWidth, 3f, 1f), TriggersLayer, true);
            // Spawned last, after every component and the trigger box are in place.
            doorObject.GetComponent<NetworkObject>().Spawn(false);
        }

        /// <summary>
        /// The outward direction snaps to the larger axis of the offset from the room centre: the
        /// hallway at z 15 with the point at z 24 faces +z, the large hall at z 36 faces -z, and
        /// the side room at x 22 with the point at x 12 faces -x.
        /// </summary>
        private Doorway MakeDoorway(RoomPlan room, Vector3 worldAt)
        {
            var go = new GameObject("Doorway");
            go.transform.SetParent(room.Tile.transform, false);
            go.transform.position = new Vector3(worldAt.x, InteriorDepth, worldAt.z);
            // A doorway faces out of its room.
            Vector3 outward = new Vector3(worldAt.x - room.X, 0f, worldAt.z - room.Z);
            // A tie between the axes picks x; Mathf.Sign returns 1 for 0, so a point at the room
            // centre would face +x.
            if (Mathf.Abs(outward.x) >= Mathf.Abs(outward.z))
            {
                outward = new Vector3(Mathf.Sign(outward.x), 0f, 0f);
            }
            else
            {
                outward = new Vector3(0f, 0f, Mathf.Sign(outward.z));
            }
            go.transform.rotation = Quaternion.LookRotation(outward, Vector3.up);
            Doorway doorway = go.AddComponent<Doorway>();
            // A new doorway goes into both the tile's full list and its unused list before
            // Dungeon.Connect is called on it.
            room.Tile.AllDoorways.Add(doorway);
            room.Tile.UnusedDoorways.Add(doorway);
            return doorway;
        }

        // Four walls around the room, each broken by a door-wide gap wherever a doorway lies on it.
        private static void BuildWalls(RoomPlan room, List<Vector3> doorways)
        {
            // Walls are 0.2 m thick and centred on the room's edge line.
            const float thickness = 0.2f;
            // Half sizes give each wall's fixed coordinate and the half length it runs along.
            float hw = room.Width * 0.5f;
            float hd = room.Depth * 0.5f;
            // Each side: its fixed coordinate (local), whether it runs along x, and its half length.
            var sides = new[]
            {
                ("WallNorth", hd, true, hw),
                ("WallSouth", -hd, true, hw),
                ("WallEast", hw, false, hd),
                ("WallWest", -hw, false, hd),
            };
            // Each side is handled on its own: find its gaps, split it into segments and build one
            // box per segment.
            foreach ((string name, float fixedAt, bool alongX, float half) in sides)
            {
                var gaps = new List<float>();
                foreach (Vector3 d in doorways)
                {
                    // Doorway points are turned into room-local coordinates and matched to a side
                    // within 0.01 m; a point matching no side makes no gap.
                    float lx = d.x - room.X;
                    float lz = d.z - room.Z;
                    // In the start room (half depth 6), the doorway at z 6 lies on the north wall,
                    // which gets a gap at x 0.
                    if (alongX && Mathf.Abs(lz - fixedAt) < 0.01f)
                    {
                        gaps.Add(lx);
                    }
                    else if (!alongX && Mathf.Abs(lx - fixedAt) < 0.01f)
                    {
                        gaps.Add(lz);
                    }
                }
                // Sorted so that segments are built from one end of the wall to the other.
                gaps.Sort();
                float start = -half;
                var segments = new List<(float, float)>();
                foreach (float gap in gaps)
                {
                    // Each gap closes the current segment 1 m before it and opens the next one 1 m
                    // after it: the start room's north wall becomes -6..-1 and 1..6.
                    segments.Add((start, gap - DoorWidth * 0.5f));
                    start = gap + DoorWidth * 0.5f;
                }
                segments.Add((start, half));
                int index = 0;
                foreach ((float from, float to) in segments)
                {
                    float length = to - from;
                    // Segments of 0.01 m or less, from a gap at a wall's end or from overlapping
                    // gaps, get no box.
                    if (length <= 0.01f)
                    {
                        continue;
                    }
                    float mid = (from + to) * 0.5f;
                    Vector3 centre = alongX ? new Vector3(mid, RoomHeight * 0.5f, fixedAt) : new Vector3(fixedAt, RoomHeight * 0.5f, mid);
                    Vector3 size = alongX ? new Vector3(length, RoomHeight, thickness) : new Vector3(thickness, RoomHeight, length);
                    // The first segment keeps the plain name and later ones get a suffix:
                    // WallNorth, WallNorth.2, WallNorth.3.
                    Box(name + (index++ == 0 ? string.Empty : "." + index), room.Tile.transform, centre, size, RoomLayer);
                }
            }
        }

        // ------------------------------------------------------------------ 2. BepInEx's part

        /// <summary>Points BepInEx at the config folder and lets the Chainloader load every plug-in DLL found in the folder.</summary>
        public void LoadPlugins(string pluginsDirectory = null)
        {
            // A directory passed here takes the place of the one in the options.
            string folder = pluginsDirectory ?? _options.PluginsDirectory;
            // The folder is created when missing; an existing folder is left as it is.
            Directory.CreateDirectory(_options.ConfigPath);
            if (_options.FreshConfig)
            {
                // With FreshConfig, only the .cfg files at the top of the folder are deleted.
                foreach (string file in Directory.GetFiles(_options.ConfigPath, "*.cfg"))
                {
                    File.Delete(file);
                }
            }
            // Set before the Chainloader runs, so plug-ins that build their config from BepInEx's
            // paths use this folder.
            Paths.ConfigPath = _options.ConfigPath;
            Say($"loading plug-ins from {folder} (config in {_options.ConfigPath})");
            Chainloader.LoadPlugins(folder);
            // Lists the keys of the loaded plug-ins, the GUIDs BepInEx indexes them by.
            Say($"plug-ins loaded: {string.Join(", ", Chainloader.PluginInfos.Keys)}");
        }

        // ------------------------------------------------------------------ 3. the game's part

        /// <summary>
        /// Starts the session (the first loop frame runs StartOfRound.Start and every other Start) and lands the ship
        /// on the moon: the day clock runs, the dungeon is ready for all players.
        /// </summary>
        public void StartRound()
        {
            // The flags are written after this first step, so they hold the values set here
            // whatever the first frame's Start methods did to them.
            StandInLoop.Step();
            Round.inShipPhase = false;
            Round.shipHasLanded = true;
            Round.hangarDoorsClosed = false;
            Round.currentLevel = Moon;
            Manager.currentLevel = Moon;
            Manager.dungeonCompletedGenerating = true;
            Manager.dungeonFinishedGeneratingForAllPlayers = true;
            Manager.firstTimeSpawningEnemies = true;
            Clock.currentDayTimeStarted = true;
            Say($"session started; ship landed on {Moon.PlanetName}.");
        }

        /// <summary>Asks Dawn for every registered enemy's inside weight on this moon and dungeon, and lists the moon's inside enemies (as Dawn does for the game).</summary>
        public IReadOnlyList<InsideEnemyWeight> QueryInsideWeights()
        {
            // Cleared so a repeated query does not list entries twice; Moon.Enemies is not
            // cleared, and the check below keeps it free of duplicates.
            InsideWeights.Clear();
            // The context pairs the moon and the facility interior from DawnQuery and is kept in
            // SpawnContext.
            SpawnContext = new SpawnWeightContext(DawnQuery.Moon(Moon), DawnQuery.Dungeon());
            foreach (InsideEnemyWeight entry in DawnQuery.InsideWeights(SpawnContext))
            {
                InsideWeights.Add(entry);
                Say($"inside weight on {Moon.PlanetName}: {entry}");
                // A type is added to the moon only when it has a type, a weight above 0 and is not
                // already listed; its rarity is the weight Dawn gave.
                if (entry.Type != null && entry.Weight > 0 && !Moon.Enemies.Any(e => e.enemyType == entry.Type))
                {
                    Moon.Enemies.Add(new SpawnableEnemyWithRarity(entry.Type, entry.Weight));
                }
            }
            // An empty answer gives one log line and an empty list, and SpawnEnemies then spawns
            // nothing.
            if (InsideWeights.Count == 0)
            {
                Say("no enemy is registered with Dawn.");
            }
            return InsideWeights;
        }

        /// <summary>The dungeon points enemies are spawned at, one after another: the large hall, back room, side room, hallway.</summary>
        public Vector3 SpawnPoint(int index)
        {
            // These are indices into Tiles: large hall, back room, side room, hallway; the start
            // room (index 0) is never used. Index must not be negative and Tiles must already be
            // filled.
            int[] order = { 2, 4, 3, 1 };
            Tile tile = Tiles[order[index % order.Length]];
            Vector3 centre = tile.transform.position;
            // Every four indices the point moves 2 m further along z by integer division: index 5
            // is the back room centre plus 2 m, at (0, -200, 60).
            return centre + new Vector3(0f, 0f, index / order.Length * 2f);
        }

        /// <summary>Spawns each enemy weighed above 0 through RoundManager.SpawnEnemyGameObject at a dungeon point.</summary>
        public List<EnemyAI> SpawnEnemies()
        {
            // Counts only the entries that are spawned, so skipped ones take no spawn point.
            int index = 0;
            foreach (InsideEnemyWeight entry in InsideWeights)
            {
                if (entry.Type == null || entry.Weight <= 0)
                {
                    continue;
                }
                // QueryInsideWeights lists each type that passes the check above in Moon.Enemies,
                // so this index points at its entry there.
                int enemyNumber = Moon.Enemies.FindIndex(e => e.enemyType == entry.Type);
                Vector3 at = SpawnPoint(index++);
                // Each enemy is spawned facing yaw 0 at its spawn point.
                NetworkObjectReference spawned = Manager.SpawnEnemyGameObject(at, 0f, enemyNumber, entry.Type);
                // The enemy is null when the reference does not resolve to a NetworkObject or that
                // object has no EnemyAI.
                EnemyAI enemy = spawned.TryGet(out NetworkObject networkObject) ? networkObject.GetComponent<EnemyAI>() : null;
                if (enemy != null)
                {
                    SpawnedEnemies.Add(enemy);
                    Say($"spawned {entry.Type.enemyName} at {at} ({enemy.GetType().Name}).");
                }
                else
                {
                    Say($"spawning {entry.Type.enemyName} gave no enemy.");
                }
            }
            return SpawnedEnemies;
        }

        /// <summary>Runs the player loop for this many game seconds at the fixed frame time.</summary>
        public void Run(float seconds)
        {
            // Zero or negative time runs nothing and is not added to GameSecondsRun.
            if (seconds <= 0f)
            {
                return;
            }
            StandInLoop.Run(seconds);
            GameSecondsRun += seconds;
        }

        /// <summary>Runs the loop in slices, writing a short status line after each.</summary>
        public void RunWithStatus(float seconds, float statusEvery = 20f)
        {
            // With 50 s and a slice of 20 s the loop runs 20, 20 and 10 s and writes three status
            // lines.
            float left = seconds;
            while (left > 0f)
            {
                float slice = Mathf.Min(left, statusEvery);
                Run(slice);
                left -= slice;
                // The line starts with Unity's Time.time, the time at the end of the slice.
                Say($"t={Time.time:0.0}s " + Status());
            }
        }

        /// <summary>One line: each player's health and state, each spawned enemy's state and place.</summary>
        public string Status()
        {
            // Null slots show "-"; others show as "Host 100hp" or "Player #1 dead".
            string players = string.Join(", ", Players.Select(p => p == null ? "-"
                : $"{p.playerUsername} {(p.isPlayerDead ? "dead" : p.health + "hp")}"));
            // Unity's null check on a destroyed enemy is true, so an enemy destroyed since
            // spawning shows "(gone)".
            string enemies = string.Join(", ", SpawnedEnemies.Select(e => e == null ? "(gone)"
                : $"{e.GetType().Name}[state {e.currentBehaviourStateIndex}{(e.isEnemyDead ? ", dead" : string.Empty)}] at {e.transform.position}"));
            // No spawned enemies give "none" in place of an empty list.
            return $"players: {players}; enemies: {(enemies.Length == 0 ? "none" : enemies)}";
        }

        /// <summary>Ends the session: StartOfRound is destroyed (its OnDestroy runs), then the network shuts down.</summary>
        public void EndSession()
        {
            // The guard keeps a second call, through Dispose for instance, from destroying or
            // shutting down again.
            if (_sessionEnded)
            {
                return;
            }
            _sessionEnded = true;
            if (Round != null)
            {
                // Unity destroys objects at the end of a frame, so one loop step follows to let
                // StartOfRound's OnDestroy run before the network shuts down.
                Object.Destroy(Round.gameObject);
                StandInLoop.Step();
            }
            // The network is shut down only when it is still listening.
            if (Network != null && Network.IsListening)
            {
                Network.Shutdown();
            }
            Say($"session ended after {GameSecondsRun:0.0} game seconds.");
        }

        /// <summary>
        /// Disposing ends the session, so a using block closes it even if EndSession was never
        /// called.
        /// </summary>
        public void Dispose() => EndSession();
    }
}
