/*
 * Tests the selnovia console commands by typing each one through Host.Type and judging both the
 * returned text and the world state it leaves. Covered are seat offsets and their save file, grave
 * sealing, enemy ships, wisps, probes and object counts, guilds, the zoo, giving and spawning,
 * companion progression, specials, breeding and spawners. xUnit builds a new instance for each
 * test, so the constructor resets the world with Play.Fresh and revives the player before every
 * test. Many tests also undo their own changes: toggles are typed twice, objects are destroyed,
 * config values are reset and the player is moved back.
 */
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace Selnovia.Tests
{
    /// <summary>The `selnovia` console lines, each typed as a player would, with what comes out.</summary>
    public class ConsoleTests : IClassFixture<Host>
    {
        private readonly Host m_host;

        public ConsoleTests(Host host)
        {
            m_host = host;
            // Runs before every test, so no test depends on what an earlier one left in the world.
            Play.Fresh(host);
            if (P.IsDead()) P.Revive();
        }

        private Player P => m_host.Player;

        /// <summary>
        /// Every character other than a player. Several tests count these and expect the fresh
        /// world to hold none, so the zoo expects exactly 10.
        /// </summary>
        private static Character[] Creatures() => Character.GetAllCharacters().Where(c => !c.IsPlayer()).ToArray();

        [Fact]
        public void SeatNudgesTheRiddenSpeciesSeatAndSavesIt()
        {
            // Without a mount, the seat command refuses.
            Assert.Contains("Get on a companion first", m_host.Type("selnovia seat up"));
            Character boar = Play.Release(m_host, Play.Catch(m_host, "Boar"));
            Play.Press(KeyCode.F);
            // The rider's height over the boar before any nudge. It is the baseline for the 0.3 m
            // check below.
            float lift = P.transform.position.y - boar.transform.position.y;

            // "up 0.3" sets the up offset to 0.30. "left" with no amount moves 0.10 m, which shows
            // the default step.
            Assert.Contains("Boar seat: right 0.00, up 0.30, forward 0.00 m (saved)", m_host.Type("selnovia seat up 0.3"));
            Assert.Contains("Boar seat: right -0.10, up 0.30, forward 0.00 m (saved)", m_host.Type("selnovia seat left"));
            // The rider rises by exactly the up offset, compared to two decimal places.
            Assert.Equal(lift + 0.3f, P.transform.position.y - boar.transform.position.y, 2);
            string file = Path.Combine(Paths.ConfigPath, "selnovia_seats.txt");
            // Each saved line has the form Species|right|up|forward.
            Assert.Contains("Boar|-0.1|0.3|0", File.ReadAllLines(file));

            // Reset zeroes all three offsets and deletes the species' line from the file.
            Assert.Contains("Boar seat: right 0.00, up 0.00, forward 0.00 m (saved)", m_host.Type("selnovia seat reset"));
            Assert.DoesNotContain(File.ReadAllLines(file), l => l.StartsWith("Boar|"));
            Play.Press(KeyCode.F);
        }

        [Fact]
        public void GraveMakesTheAdminAStrangerAtTheirOwnGrave()
        {
            m_host.Type("selnovia give 1");
            P.CreateTombStone();
            TombStone grave = Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).Single();
            // By default the admin's own grave is not shown as sealed to them.
            Assert.DoesNotContain("Sealed", grave.GetHoverText());

            // The grave command toggles: the first use makes the admin a stranger, so their own
            // grave shows as sealed to its owner, and the second use reverts it.
            Assert.Contains("Graves: you now count as a stranger", m_host.Type("selnovia grave"));
            Assert.Contains("Sealed: only " + P.GetPlayerName() + " may open it", grave.GetHoverText());
            Assert.Contains("Graves: back to normal.", m_host.Type("selnovia grave"));
            Assert.DoesNotContain("Sealed", grave.GetHoverText());
            ZNetScene.instance.Destroy(grave.gameObject);
        }

        [Fact]
        public void NavySendsAnEnemyShipWithACrewAtSeaAndClearRemovesIt()
        {
            // On dry land the command refuses until the player faces open water.
            Assert.Contains("Face open water", m_host.Type("selnovia navy karve"));
            Vector3 home = P.transform.position, sea = SeaSteps.Sea(3000f);
            // The player is lifted 1 m above the sea point and faces away from the world origin
            // along that point's direction.
            P.TeleportTo(sea + Vector3.up, Quaternion.LookRotation(new Vector3(sea.x, 0f, sea.z)), true);
            Frames.Run(3);

            Assert.Contains("An enemy Karve with a skeleton crew is coming for you.", m_host.Type("selnovia navy karve", 120));
            // Single requires exactly one enemy ship after the command.
            Ship ship = Object.FindObjectsByType<Ship>(FindObjectsSortMode.None).Single(EnemyShips.IsEnemy);
            Assert.Equal("Karve", Utils.GetPrefabName(ship.gameObject));
            // Crew members are recognised by a nonzero EnemyShips.ZCrew int on their ZDO.
            Assert.Contains(Creatures(), c => c.m_nview.GetZDO().GetInt(EnemyShips.ZCrew, 0) != 0);

            // Clear removes the ship and its crew alike, as the two checks after it show.
            Assert.Contains("Removed 1 enemy ship(s).", m_host.Type("selnovia navy clear"));
            Assert.DoesNotContain(Object.FindObjectsByType<Ship>(FindObjectsSortMode.None), EnemyShips.IsEnemy);
            Assert.DoesNotContain(Creatures(), c => c.m_nview.GetZDO().GetInt(EnemyShips.ZCrew, 0) != 0);
            P.TeleportTo(home, Quaternion.identity, true);
            Frames.Run(3);
        }

        [Fact]
        public void WispSpawnAddsWispsThatStatusCounts()
        {
            // Counts by the name CB_Wisp before and after, so wisps already in the world do not
            // upset the +2 check.
            int before = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.name == "CB_Wisp");
            Assert.Contains("Spawned 2 wisp(s).", m_host.Type("selnovia wisp spawn 2", 0));
            int now = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.name == "CB_Wisp");
            Assert.Equal(before + 2, now);
            // The status reply starts with the live wisp count.
            Assert.StartsWith(now + " wisps (on True", m_host.Type("selnovia wisp status"));
            Assert.Contains("Wisp labels on", m_host.Type("selnovia wisp labels", 5));
            // A label is a TextMesh whose text starts with "#" and whose renderer uses the font's
            // own material.
            Assert.Contains(Object.FindObjectsByType<TextMesh>(FindObjectsSortMode.None), l => l.text.StartsWith("#") && l.GetComponent<MeshRenderer>().sharedMaterial == l.font.material);
            m_host.Type("selnovia wisp labels");

            // The log command flips Plugin.LogWisps. It is typed a second time to restore the
            // value.
            bool log = Plugin.LogWisps.Value;
            m_host.Type("selnovia wisp log");
            Assert.Equal(!log, Plugin.LogWisps.Value);
            m_host.Type("selnovia wisp log");
        }

        [Fact]
        public void MythicProbesObjectsCountsAndWardlogAsksTheServer()
        {
            m_host.Press(KeyCode.F5);
            string probe = m_host.Type("selnovia mythic");
            m_host.Press(KeyCode.F5);
            Assert.Contains("mythic probe at ", probe);
            // The probe reports the biome, Meadows at this position.
            Assert.Contains("in Meadows", probe);
            Assert.Contains("Mythic probe written to the log.", probe);

            Play.Spawn(m_host, "Boar");
            Play.Spawn(m_host, "Boar");
            // Counts objects within the given radius, grouped by prefab, so the two spawned boars
            // appear as "2 x Boar".
            string objects = m_host.Type("selnovia objects 30");
            Assert.Contains(" objects within 30 m", objects);
            Assert.Contains("  2 x Boar", objects);

            string log = m_host.Type("selnovia wardlog");
            // The request and the server's empty reply both show up in the same captured output.
            Assert.Contains("Asking the server for the ward log...", log);
            Assert.Contains("Ward log: nothing yet.", log);
        }

        [Fact]
        public void GuildsListsTheGuildsAndAnAdminDisbandsOne()
        {
            Assert.Contains("No guilds.", m_host.Type("selnovia guilds"));
            // Ann joins as peer 77 and creates the guild Ravens through the CB_GuildAct RPC. The
            // tag is sent as "rvn" and listed as "[RVN]".
            ZNetPeer ann = m_host.Join("Ann", 77);
            m_host.Send(ann, "CB_GuildAct", "create", "Ravens", "rvn");
            Assert.Contains("[RVN] Ravens: 1 members, led by Ann", m_host.Type("selnovia guilds"));

            // The bare guild command prints its usage.
            Assert.Contains("selnovia guild disband <tag>", m_host.Type("selnovia guild"));
            // Disband takes the tag in lower case and empties Guilds.All.
            Assert.Contains("Disbanding [RVN]...", m_host.Type("selnovia guild disband rvn"));
            Assert.Empty(Guilds.All);
            Assert.Contains("No guilds.", m_host.Type("selnovia guilds"));
            // Takes away Ann's peer and character so later tests see no second player.
            ZNet.instance.m_peers.Remove(ann);
            ZNetScene.instance.Destroy(ZNetScene.instance.FindInstance(ann.m_characterID));
        }

        [Fact]
        public void ZooRingsOneStillCreatureOfEachAspectAndClearCountsThemAway()
        {
            // Ten boars, one for each aspect, stand 8 to 10.5 m around the player.
            Assert.Contains("Spawned one of each aspect in a ring", m_host.Type("selnovia zoo", 10));
            Character[] zoo = Creatures();
            Assert.Equal(10, zoo.Length);
            Assert.Equal(10, zoo.Select(c => Aspects.Get(c)).Distinct().Count());
            Assert.All(zoo, c => Assert.Equal("Boar", Utils.GetPrefabName(c.gameObject)));
            Assert.All(zoo, c => Assert.InRange(Vector3.Distance(c.transform.position, P.transform.position), 8f, 10.5f));

            Assert.Contains("Removed 10 zoo creatures.", m_host.Type("selnovia zoo clear"));
            Assert.Empty(Creatures());
        }

        [Fact]
        public void AlwaysGiveSpawnTestAndWeakenArmATesterAndSetUpCreatures()
        {
            // "always on" sets the value and writes it to the config file in lower case. "always"
            // with no argument toggles it back off.
            Assert.Contains("AlwaysCapture = True", m_host.Type("selnovia always on"));
            Assert.Contains("AlwaysCapture = true", File.ReadAllText(Plugin.Instance.Config.ConfigFilePath));
            Assert.Contains("AlwaysCapture = False", m_host.Type("selnovia always"));

            // "give 3 1" means three of tier 1, the Stone Soul Core (CB_StoneCore).
            Assert.Contains("Gave 3 Stone Soul Core", m_host.Type("selnovia give 3 1"));
            Assert.Equal(3, Play.Item(P, "CB_StoneCore").m_stack);
            m_host.Type("selnovia give 1 all");
            // "give 1 all" adds one of each tier. The count of distinct drop prefabs then equals
            // CoreTiers.All.Count.
            Assert.Equal(CoreTiers.All.Count, P.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name).Distinct().Count());

            // The arguments are prefab, level, aspect and shiny. The aspect is matched regardless
            // of case, so "frost" gives Frost.
            Assert.Contains("Spawned Boar lvl 3 (Frost)", m_host.Type("selnovia spawn Boar 3 frost shiny"));
            Character boar = Creatures().Single();
            Assert.Equal(3, boar.GetLevel());
            Assert.Equal(Aspect.Frost, Aspects.Get(boar, out bool shiny));
            Assert.True(shiny);
            // An unknown aspect such as Wood gets the list of aspects, beginning with Fire.
            Assert.Contains("Aspects: Fire, ", m_host.Type("selnovia spawn Boar 1 Wood"));
            Assert.Contains("No prefab Nope", m_host.Type("selnovia spawn Nope"));

            Assert.Contains("Test: 5 Soul Cores, a weakened Boar and Greydwarf", m_host.Type("selnovia test"));
            // Five Soul Cores from the test command plus the one already given by "give 1 all"
            // make a stack of 6.
            Assert.Equal(6, Play.Item(P, "CB_SoulCore").m_stack);
            Assert.All(Creatures().Where(c => c != boar), c => Assert.InRange(c.GetHealthPercentage(), 0.19f, 0.25f));
            // Three creatures are in range: the Frost boar plus the boar and greydwarf from test.
            Assert.Contains("Weakened 3 creatures within 20 m to 20% health", m_host.Type("selnovia weaken"));
            Assert.InRange(boar.GetHealthPercentage(), 0.19f, 0.25f);
        }

        [Fact]
        public void XpLevelAndFriendChangeYourCompanionsNearby()
        {
            Character boar = Play.Release(m_host, Play.Catch(m_host, "Boar"));
            ZDO z = boar.m_nview.GetZDO();
            // Sets the level of every companion the player owns within 30 m. Here that is the
            // single released boar.
            Assert.Contains("Updated 1 of your companions within 30 m", m_host.Type("selnovia level 4"));
            Assert.Equal(4, z.GetInt(Progression.ZLevel));
            Plugin.XpMultiplier.Value = 3f;
            m_host.Type("selnovia xp 10");
            // Restored right after the command so the multiplier does not carry into other tests.
            Plugin.XpMultiplier.Value = 1f;
            Assert.Equal(10f * Genes.XpMult(boar), z.GetFloat(Progression.ZXp), 1); // the XP multiplier is cancelled, traits count
            Assert.Contains("Friendship set", m_host.Type("selnovia friend 120"));
            // An amount of 120 is stored as 100.
            Assert.Equal(100f, z.GetFloat(Progression.ZFriend));
            // A non-numeric amount prints the usage for xp and level.
            Assert.Contains("selnovia xp <amount> | selnovia level <n>", m_host.Type("selnovia xp lots"));
        }

        [Fact]
        public void AlphaAspectsSpecialAndPartsWorkOnTheCreaturesNearby()
        {
            Frames.Step(10f); // a world that has run a while
            P.SetMaxHealth(1000f); // a player who outlasts the specials
            P.SetHealth(1000f);
            Assert.Contains("Spawned Greydwarf lvl 1", m_host.Type("selnovia alpha Greydwarf"));
            Character alpha = Creatures().Single();
            Assert.True(Genes.IsAlpha(alpha));
            // An alpha carries exactly two traits.
            Assert.Equal(2, Genes.Traits(alpha).Count);

            Assert.Contains("No prefab Nope", m_host.Type("selnovia alpha Nope"));
            // The spawn argument string "Greydwarf 1 Beast" gives a plain level 1 Beast, not an
            // alpha.
            Play.Spawn(m_host, "Greydwarf 1 Beast");
            Character beast = Creatures().Single(c => c != alpha);
            Assert.False(Genes.IsAlpha(beast));
            Assert.Contains("Greydwarf: Beast  fire Normal", m_host.Type("selnovia aspects"));

            float speed = beast.m_speed;
            Assert.Contains("2 creatures will use their special", m_host.Type("selnovia special", 30));
            // Two creatures use their special, and the Beast's speed is multiplied by 1.35.
            Assert.Equal(speed * 1.35f, beast.m_speed, 2);
            Assert.Contains("parts Greydwarf now", m_host.Type("selnovia parts"));
            // Restores the player's base maximum health for later tests.
            P.SetMaxHealth(P.m_baseHP);
        }

        [Fact]
        public void BreedFinishesTheBreedingAtASoulShrineNearby()
        {
            // The search reaches only 15 m, and no shrine is placed yet.
            Assert.Contains("No breeding Soul Shrine within 15 m", m_host.Type("selnovia breed"));
            Frames.Step(SoulShrine.BreedSeconds); // a world older than one breeding
            // Two caught boars go into slots 0 and 1 of a shrine placed 3 m behind the player.
            ItemDrop.ItemData a = Play.Catch(m_host, "Boar"), b = Play.Catch(m_host, "Boar");
            Container shrine = Object.Instantiate(ZNetScene.instance.GetPrefab("CB_SoulShrine"),
                P.transform.position - P.transform.forward * 3f, Quaternion.identity).GetComponent<Container>();
            shrine.GetInventory().MoveItemToThis(P.GetInventory(), a, 1, 0, 0);
            shrine.GetInventory().MoveItemToThis(P.GetInventory(), b, 1, 1, 0);
            Frames.Run(200);
            // 200 frames are not enough for breeding on its own, so the output slot is still
            // empty.
            Assert.Null(shrine.GetInventory().GetItemAt(SoulShrine.OutputSlot, 0));

            // The command makes the shrine finish within 3 s. The output core's KPrefab names the
            // bred species, Boar.
            Assert.Contains("1 shrine(s) will finish within 3 s.", m_host.Type("selnovia breed", 200));
            Assert.Equal("Boar", shrine.GetInventory().GetItemAt(SoulShrine.OutputSlot, 0).m_customData[Capture.KPrefab]);
            ZNetScene.instance.Destroy(shrine.gameObject);
        }

        [Fact]
        public void SpawnersDescribesANestAndThatItWillComeBackOnceDestroyed()
        {
            // The search radius is 80 m.
            Assert.Contains("No monster spawners within 80 m.", m_host.Type("selnovia spawners"));
            GameObject nest = Object.Instantiate(ZNetScene.instance.GetPrefab("Spawner_GreydwarfNest"),
                P.transform.position + new Vector3(20f, 0f, 0f), Quaternion.identity);
            Frames.Run(120);
            // The nest stands 20 m east. The line gives its state and the prefabs it spawns.
            Assert.Contains("Spawner_GreydwarfNest, 20 m: standing, spawns Greydwarf, Greydwarf_Elite", m_host.Type("selnovia spawners"));

            var hit = new HitData { m_point = nest.transform.position };
            hit.m_damage.m_blunt = 10000f;
            // 10000 blunt destroys the nest, which the command then reports as coming back in 3.0
            // days.
            nest.GetComponent<Destructible>().Damage(hit);
            Frames.Run(120);
            Assert.Contains("Spawner_GreydwarfNest, 20 m: destroyed, back in 3.0 days", m_host.Type("selnovia spawners"));
        }
    }
}
