/*
 * Tests, run against a live game host, for respawning of mined and picked world objects, a
 * world-size scale, sky islands and their shrines, gates and keys, and a mythic sky look. Each
 * test class shares one host through an xunit class fixture, so a test that changes a plugin
 * setting sets it back before it ends. The helpers spawn a prefab, act on it, then advance frames
 * or in-game time, and the tests read the results back through console commands, printed messages,
 * scene objects and ZDO fields.
 */
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace Selnovia.Tests
{
    public class WorldRespawnTests : IClassFixture<Host>
    {
        private readonly Host m_host;

        public WorldRespawnTests(Host host) { m_host = host; }

        /// <summary>
        /// Length of one in-game day in seconds, so Pass can take its time in days.
        /// </summary>
        private static float Day => EnvMan.instance.m_dayLengthSec;

        /// <summary>Something of the world standing at a spot, as the world generator puts it there, for a few seconds.</summary>
        private static GameObject Wild(string prefab, Vector3 at)
        {
            // The caller removes or keeps the returned object; nothing here destroys it.
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            Frames.Run(200);
            return go;
        }

        private static void Mine(GameObject rock)
        {
            // Hits the rock at its own position with pickaxe damage only; the frames that follow
            // let the result reach the scene.
            var hit = new HitData { m_toolTier = 4, m_point = rock.transform.position };
            hit.m_damage.m_pickaxe = 1000f;
            rock.GetComponent<MineRock>().Damage(hit);
            Frames.Run(120);
        }

        /// <summary>
        /// Matches by name prefix because instantiated objects carry Unity's "(Clone)" suffix, and
        /// within 0.5 m so a nearby copy of the same prefab elsewhere does not count.
        /// </summary>
        private static bool StandsAt(string prefab, Vector3 at)
            => Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                .Any(v => v.name.StartsWith(prefab) && Vector3.Distance(v.transform.position, at) < 0.5f);

        private static void Pass(float days)
        {
            // For example, 2.9 days step 2.9 × Day seconds; the extra frames let any respawn due
            // in that span be spawned before the caller checks.
            Frames.Step(days * Day);
            Frames.Run(120);
        }

        [Fact]
        public void AMinedRockComesBackAfterRespawnDaysAndNotBefore()
        {
            Vector3 at = m_host.Player.transform.position + new Vector3(60f, 0f, 0f);
            Mine(Wild("rock4_forest", at));
            Assert.False(StandsAt("rock4_forest", at));
            // The listing rounds the spot to whole metres and shows the remaining wait; 3.0 days
            // matches the default RespawnDays that the flint test restores.
            Assert.Contains("rock4_forest at (" + at.x.ToString("0") + ", " + at.z.ToString("0") + "): gone, back in 3.0 days", m_host.Type("selnovia respawn"));
            // The wait is also kept in a text file under the config folder, one per world, named
            // by the world's uid.
            Assert.Contains("rock4_forest;60;", File.ReadAllText(Path.Combine(Paths.ConfigPath, "selnovia_respawn_" + ZNet.World.m_uid + ".txt")));

            // 2.9 days leave 0.1 of the 3.0 to go, so the rock must still be missing; another 0.2
            // days puts the total at 3.1, past the wait, and the queue must then be empty.
            Pass(2.9f);
            Assert.False(StandsAt("rock4_forest", at));
            Assert.Contains("back in 0.1 days", m_host.Type("selnovia respawn"));
            Pass(0.2f);
            Assert.True(StandsAt("rock4_forest", at));
            Assert.Contains("Nothing is waiting to come back.", m_host.Type("selnovia respawn"));
        }

        [Fact]
        public void APickedWildPickableComesBackAtOnceWithRespawnNowAndTheDaysSettingTimesIt()
        {
            // The wait is read from this setting when the pick happens, so the entry shows 0.5
            // days instead of 3.0.
            Plugin.RespawnDays.Value = 0.5f;
            Vector3 at = m_host.Player.transform.position + new Vector3(-60f, 0f, 10f);
            m_host.Player.Interact(Wild("Pickable_Flint", at), false, false);
            Frames.Run(120);
            Assert.Contains("Pickable_Flint at (", m_host.Type("selnovia respawn"));
            Assert.Contains("back in 0.5 days", m_host.Type("selnovia respawn"));

            // The "now" form skips the wait and reports how many entries it spawned, here the
            // single flint.
            Assert.Contains("1 brought back.", m_host.Type("selnovia respawn now"));
            Assert.True(StandsAt("Pickable_Flint", at));
            // Restored because the fixture's host is shared and the rock test expects a 3.0-day
            // wait.
            Plugin.RespawnDays.Value = 3f;
        }

        [Fact]
        public void NothingInsideABaseNorAPlantedCropEverComesBack()
        {
            Player p = m_host.Player;
            Vector3 home = p.transform.position + new Vector3(0f, 0f, 80f);
            // The rock is mined 8 m from this workbench, which counts as inside a base.
            p.PlacePiece(ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<Piece>(), home, Quaternion.identity);
            Vector3 rock = home + new Vector3(8f, 0f, 0f);
            Mine(Wild("rock4_forest", rock));

            Vector3 bed = p.transform.position + new Vector3(-80f, 0f, 0f); // away from the base, in the loaded area
            p.PlacePiece(ZNetScene.instance.GetPrefab("sapling_carrot").GetComponent<Piece>(), bed, Quaternion.identity);
            Frames.Run(200);
            // Time is stepped forward so the sapling grows into the Pickable looked up next.
            Frames.Step(5000f);
            Frames.Run(200);
            Pickable crop = Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None).Single(c => Vector3.Distance(c.transform.position, bed) < 0.5f);
            // A crop grown from a placed sapling carries the ZPlanted flag in its ZDO, which keeps
            // it out of the respawn queue.
            Assert.True(crop.m_nview.GetZDO().GetBool(WorldRespawn.ZPlanted));
            p.Interact(crop.gameObject, false, false);
            Frames.Run(120);

            Assert.Contains("Nothing is waiting to come back.", m_host.Type("selnovia respawn"));
            // Four days is past the 3-day wait, so if either were queued it would be standing
            // again.
            Pass(4f);
            Assert.False(StandsAt("rock4_forest", rock));
            Assert.False(StandsAt("Pickable_Carrot", bed));
        }
    }

    /// <summary>A new world made while World Size/WorldScale is 1.5.</summary>
    public class WideWorldHost : Host
    {
        public WideWorldHost() : base(true, () => Plugin.WorldScale.Value = 1.5f) { }
    }

    /// <summary>A world whose locations were placed before (an older world), loaded while WorldScale is 1.5.</summary>
    public class OlderWorldHost : Host
    {
        public OlderWorldHost() : base(true, () =>
        {
            Plugin.WorldScale.Value = 1.5f;
            // Locations are placed before the world is loaded at the new scale, so the world
            // counts as an older one and must keep scale 1.
            ZoneSystem.instance.GenerateLocationsIfNeeded();
        }) { }
    }

    internal static class WorldSizeSteps
    {
        /// <summary>The harder biomes (Mountain, Plains, Mistlands) found 3100-4400 m out: the game's layout has none within 3000 m.</summary>
        public static int HardBiomesNearby()
        {
            // Samples 14 radii (3100 to 4400 in steps of 100) at 72 bearings (every 5°), 1008
            // points in all, and counts those in a hard biome.
            int n = 0;
            for (float r = 3100f; r <= 4400f; r += 100f)
                for (int a = 0; a < 360; a += 5)
                {
                    Vector3 p = Quaternion.Euler(0f, a, 0f) * Vector3.forward * r;
                    Heightmap.Biome b = WorldGenerator.instance.GetBiome(p);
                    if (b == Heightmap.Biome.Mountain || b == Heightmap.Biome.Plains || b == Heightmap.Biome.Mistlands) n++;
                }
            return n;
        }

        public static int RingOfAGreydwarfAt(float distance)
        {
            // Spawned on the x axis, so the distance passed is its distance from the world centre.
            var c = Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), new Vector3(distance, 40f, 0f), Quaternion.identity).GetComponent<Character>();
            ZDO z = c.m_nview.GetZDO();
            Frames.Run(2); // out of the player's area: it is unloaded, its ZDO stays
            // The ring is read from the ZDO because the character may already be unloaded.
            return z.GetInt(Rings.ZRing);
        }
    }

    public class WorldSizeTests : IClassFixture<WideWorldHost>
    {
        private readonly WideWorldHost m_host;

        public WorldSizeTests(WideWorldHost host) { m_host = host; }

        [Fact]
        public void ANewWorldAtScaleOneAndAHalfKeepsItWithItsBiomesAndDangerRingsFurtherOut()
        {
            Assert.Contains("cb_worldscale 1.5", ZoneSystem.instance.GetGlobalKeys());
            Assert.Equal(1.5f, WorldScale.S);
            // At scale 1.5 the radius is 15000, and the ring 0 to 1 boundary falls between 1600 m
            // and 2000 m from the centre.
            Assert.Equal(15000f, WorldSize.Radius);
            Assert.Equal(0, WorldSizeSteps.HardBiomesNearby());
            Assert.Contains(ZoneSystem.instance.m_locationInstances.Values, l => l.m_location.m_biome == Heightmap.Biome.AshLands); // the land widens with its biomes
            Assert.Equal(0, WorldSizeSteps.RingOfAGreydwarfAt(1600f));
            Assert.Equal(1, WorldSizeSteps.RingOfAGreydwarfAt(2000f));
        }

        [Fact]
        public void TheWorldRadiusSettingSetsTheRingsWidth()
        {
            // With the radius set to 20000 the same boundary moves out to between 2400 m and 2600
            // m; setting it back to 0 hands the width back to the scale.
            Plugin.WorldRadius.Value = 20000f;
            Assert.Equal(0, WorldSizeSteps.RingOfAGreydwarfAt(2400f));
            Assert.Equal(1, WorldSizeSteps.RingOfAGreydwarfAt(2600f));
            Plugin.WorldRadius.Value = 0f;
        }
    }

    public class OlderWorldSizeTests : IClassFixture<OlderWorldHost>
    {
        private readonly OlderWorldHost m_host;

        public OlderWorldSizeTests(OlderWorldHost host) { m_host = host; }

        [Fact]
        public void AWorldMadeBeforeKeepsTheGamesSize()
        {
            Assert.Contains("cb_worldscale 1", ZoneSystem.instance.GetGlobalKeys());
            Assert.Equal(1f, WorldScale.S);
            Assert.True(WorldSizeSteps.HardBiomesNearby() > 0);
            // At scale 1 a Greydwarf at 1600 m is already in ring 1, where the widened world still
            // has ring 0.
            Assert.Equal(1, WorldSizeSteps.RingOfAGreydwarfAt(1600f));
        }
    }

    public class SkyIslandTests : IClassFixture<Host>
    {
        private readonly Host m_host;

        public SkyIslandTests(Host host)
        {
            m_host = host;
            host.Player.SetMaxHealth(1000f); // a player who outlasts the island monsters
            host.Player.SetHealth(1000f);
        }

        [Fact]
        public void TheSkyShrineLiftsThePlayerToAHomeIslandWithItsChestAndMonstersAndSetsHimDownAgain()
        {
            Frames.Run(150);
            Player p = m_host.Player;
            // Picks the shrine labelled "rise" whose Cluster is -1, the one that serves the home
            // island.
            SkyShrine shrine = Object.FindObjectsByType<SkyShrine>(FindObjectsSortMode.None).Single(s => s.Label == "rise" && s.Cluster == -1);
            Assert.Contains("The wisps lift you to ", Host.Printed(() => p.Interact(shrine.gameObject, false, false)));
            float ground = WorldGenerator.instance.GetHeight(p.transform.position.x, p.transform.position.z);
            // The player must end at least 60 m above the terrain height below.
            Assert.True(p.transform.position.y > ground + 60f);

            // The island's chest and monster timers carry over from earlier worlds: give them up to 70 s.
            Container chest = null;
            // Counts only non-player characters whose ZDO carries a positive cb_skyisland value
            // and which stand within 150 m of the player.
            bool IslandMonster(Character c) => !c.IsPlayer() && c.m_nview.GetZDO().GetInt("cb_skyisland") > 0
                && Vector3.Distance(c.transform.position, p.transform.position) < 150f;
            // Steps frames until a chest of the island prefab is within 150 m and an island
            // monster is present, for at most 3500 steps.
            for (int i = 0; i < 3500 && (chest == null || !Character.GetAllCharacters().Any(IslandMonster)); i++)
            {
                Frames.Step();
                chest = Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                    .FirstOrDefault(c => c.name.StartsWith(SkyIsland.ChestPrefab) && Vector3.Distance(c.transform.position, p.transform.position) < 150f);
            }
            Frames.Run(2);
            p.Interact(chest.gameObject, false, false);
            Assert.NotEmpty(chest.GetInventory().GetAllItems());
            Assert.Contains(Character.GetAllCharacters(), IslandMonster);

            // The nearest "island" shrine of cluster -1 must be the one beside the landing spot,
            // within 10 m.
            SkyShrine up = Object.FindObjectsByType<SkyShrine>(FindObjectsSortMode.None).Where(s => s.Cluster == -1 && s.Label == "island")
                .OrderBy(s => Vector3.Distance(s.transform.position, p.transform.position)).First();
            Assert.True(Vector3.Distance(up.transform.position, p.transform.position) < 10f);
            Assert.Contains("The wisps set you down", Host.Printed(() => p.Interact(up.gameObject, false, false)));
            // Coming down puts the player within 5 m of the shrine used to go up.
            Assert.True(Vector3.Distance(p.transform.position, shrine.transform.position) < 5f);
        }

        [Fact]
        public void AHomeIslandsSkyGateStepsOutToAnArchipelagoWithAGateBack()
        {
            Frames.Run(150);
            Player p = m_host.Player;
            SkyGate gate = Object.FindObjectsByType<SkyGate>(FindObjectsSortMode.None).First(g => g.Cluster == -1);
            Assert.Contains("You step out at ", Host.Printed(() => p.Interact(gate.gameObject, false, false)));
            // The archipelago lies more than 500 m from the world centre, measured on the ground
            // plane.
            Assert.True(new Vector2(p.transform.position.x, p.transform.position.z).magnitude > 500f);
            Frames.Run(10);
            // The arrival gate belongs to the cluster the home gate pointed at, and its Target of
            // -1 leads back.
            Assert.Contains(Object.FindObjectsByType<SkyGate>(FindObjectsSortMode.None),
                g => g.Cluster == gate.Target && g.Target == -1 && Vector3.Distance(g.transform.position, p.transform.position) < 10f);
        }

        [Fact]
        public void AnAdminIslandKeyTakesThePlayerThereAndBackAndAnExpiredOneCrumbles()
        {
            Player p = m_host.Player;
            m_host.Type("selnovia skyisland admin");
            Frames.Run(150);
            m_host.Type("selnovia skyisland key 0");
            // Moves one key into column 7 of the first row, the hotbar slot that the 8 key uses.
            p.GetInventory().MoveItemToThis(p.GetInventory(), p.GetInventory().GetAllItems().Single(SkyIsland.IsKey), 1, 7, 0);

            Assert.Contains("Welcome to the Admin Island", Host.Printed(() => m_host.Press(KeyCode.Alpha8)));
            Assert.Contains("The key takes you back to the land below", Host.Printed(() => m_host.Press(KeyCode.Alpha8)));

            p.GetInventory().RemoveItem(p.GetInventory().GetAllItems().Single(SkyIsland.IsKey));
            // The new key is made with 0.0001 so that it has lapsed after the 20 ms sleep; the
            // next 60 frames must remove it from the inventory and print the crumble message.
            m_host.Type("selnovia skyisland key 0.0001");
            System.Threading.Thread.Sleep(20);
            Assert.Contains("crumbles to dust", Host.Printed(() => Frames.Run(60)));
            Assert.DoesNotContain(p.GetInventory().GetAllItems(), SkyIsland.IsKey);
        }
    }

    public class MythicLookTests : IClassFixture<Host>
    {
        private readonly Host m_host;

        public MythicLookTests(Host host) { m_host = host; }

        /// <summary>
        /// Names of particle systems that are emitting at the moment of the call.
        /// </summary>
        private static string[] Lit() => Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None)
            .Where(ps => ps.isEmitting).Select(ps => ps.name).ToArray();

        [Fact]
        public void TheMythicLookTintsTheSkyGrowsYellowMushroomsAndFillsTheAirWithLights()
        {
            Frames.Run(500);
            Color tinted = RenderSettings.fogColor;
            Assert.Contains(ZoneSystem.instance.m_vegetation, v => v.m_prefab.name == "Pickable_Mushroom_yellow" && v.m_biome == Heightmap.Biome.Meadows);
            string[] lit = Lit();
            Assert.Contains("CB_MythicMotes", lit);
            Assert.Contains("CB_MythicWisps", lit);

            Plugin.MythicLook.Value = false;
            Frames.Run(2);
            Color plain = RenderSettings.fogColor;
            // Turned back on before the asserts, with no frame run in between, so Lit still shows
            // the state from while the look was off.
            Plugin.MythicLook.Value = true;
            // The mythic tint gives the fog more blue over green than the plain colour does.
            Assert.True(tinted.b - tinted.g > plain.b - plain.g);
            Assert.DoesNotContain("CB_MythicMotes", Lit());
        }
    }
}
