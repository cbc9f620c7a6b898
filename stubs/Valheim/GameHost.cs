// Plain stand-in of Valheim's own classes (stand-in only: the host that boots the game and starts a world for the example and tests).
using System;
using UnityEngine;

/// <summary>Boots the stand-in game and starts a world, as the game's start and main scenes do.
/// Order the game has: load the plug-in, Boot(), raise the vanilla-prefabs event, StartWorld().</summary>
public static partial class GameHost
{
    /// <summary>The object that carries the game's singletons.</summary>
    public static GameObject Main;
    /// <summary>The object that carries the HUD and console singletons.</summary>
    public static GameObject Gui;

    public static bool IsBooted => Main != null && ZNet.instance != null;

    /// <summary>Creates the game's singletons: ZNet (server, single player) with ZDOMan and ZRoutedRpc,
    /// ZNetScene and ObjectDB with the vanilla prefabs, ZoneSystem, EnvMan, RandEventSystem, AudioMan,
    /// the Game object (not started yet), the camera and the HUD/console singletons. With a living
    /// world, new zones get vegetation and creature spawners. Calling it again does nothing.</summary>
    public static void Boot(bool livingWorld = false)
    {
        if (IsBooted) return;
        VanillaPrefabs.EnsureBuilt();
        VanillaPrefabs.FillWords(Localization.instance);
        if (ZNet.m_world == null) ZNet.m_world = World.GetDevWorld();
        WorldGenerator.Initialize(ZNet.m_world);

        Main = new GameObject("_GameMain");
        Main.AddComponent<ZNet>();
        Main.AddComponent<ZNetScene>();
        Main.AddComponent<ObjectDB>();
        Main.AddComponent<ZoneSystem>().m_livingWorld = livingWorld;
        Main.AddComponent<EnvMan>();
        Main.AddComponent<RandEventSystem>();
        Main.AddComponent<AudioMan>();
        Main.AddComponent<StoreGui>();
        Main.AddComponent<Game>();

        var cam = new GameObject("Main Camera");
        cam.tag = "MainCamera";
        cam.AddComponent<Camera>();
        cam.AddComponent<GameCamera>();

        Gui = new GameObject("_GameGui");
        Gui.AddComponent<MessageHud>();
        Gui.AddComponent<Hud>();
        Gui.AddComponent<KeyHints>();
        Gui.AddComponent<EnemyHud>();
        Gui.AddComponent<DamageText>();
        Gui.AddComponent<Minimap>();
        Gui.AddComponent<Menu>();
        Gui.AddComponent<InventoryGui>();
        new GameObject("_Console").AddComponent<Console>();
        new GameObject("_Chat").AddComponent<Chat>();
        new GameObject("_TextInput").AddComponent<TextInput>();
    }

    /// <summary>Starts the world: one frame runs the pending Start calls (Game.Start and
    /// ZoneSystem.Start, both patched), the grass system wakes, then Game.SpawnPlayer puts the local
    /// player at the start temple. Returns the player.</summary>
    public static Player StartWorld()
    {
        if (!IsBooted) Boot();
        if (ClutterSystem.instance == null) Main.AddComponent<ClutterSystem>();
        Frames.Step();
        if (!Game.instance.m_started) Game.instance.Start();
        Game game = Game.instance;
        return game.SpawnPlayer(game.FindSpawnPoint());
    }

    /// <summary>For tests: destroys every object (Frames.Reset) and clears the game's statics, so the
    /// next Boot starts a new world; the vanilla prefabs stay, as the game's do over a world change.</summary>
    public static void Reset()
    {
        Frames.Reset();
        ZDOMan.instance?.ShutDown();
        ZRoutedRpc.instance?.ShutDown();
        ZNet.m_world = null;
        WorldGenerator.Deitialize();
        Localization.ResetInstance();
        ZNetView.m_forceDisableInit = false;
        ZNetView.m_useInitZDO = false;
        ZNetView.m_initZDO = null;
        Location.s_allLocations.Clear();
        Heightmap.s_heightmaps.Clear();
        TerrainComp.s_instances.Clear();
        EffectArea.s_allAreas.Clear();
        SpawnSystem.m_instances.Clear();
        SpawnSystem.m_tempNearPlayers.Clear();
        Ship.s_currentShips.Clear();
        Demister.m_instances.Clear();
        Game.m_worldLevel = 0;
        ResetCharacters();
        Main = null;
        Gui = null;
    }
}
