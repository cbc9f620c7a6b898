/*
 * Tests ships at sea. SeaSteps finds deep water by searching rings outward from a start distance,
 * puts a ship there with the player beside it, and simulates a left mouse click. Each test starts
 * its search at a different distance, so its ship lands apart from ships left by other tests. The
 * tests cover ballista ammo taken from the hold, monster targeting and bolt bursts, a wreck
 * spilling its cargo into crates and sinking, a capsized ship being set upright, and enemy patrol
 * ships with their crews.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Selnovia.Tests
{
    /// <summary>Open sea and ships on it, as the sea tests start.</summary>
    internal static class SeaSteps
    {
        /// <summary>The nearest open sea at least 20 m deep, going out from the given distance.</summary>
        public static Vector3 Sea(float from)
        {
            float water = ZoneSystem.instance.m_waterLevel;
            // Searches rings 40 m apart, out to 9000 m, at 24 headings 15° apart. It returns the
            // first point whose terrain lies 20 m or more below the water level, set at water
            // height, or Vector3.zero if no ring has one.
            for (float r = from; r < 9000f; r += 40f)
                for (int a = 0; a < 360; a += 15)
                {
                    // Turns the forward axis by a degrees about the vertical and scales it to
                    // radius r.
                    Vector3 p = Quaternion.Euler(0f, a, 0f) * Vector3.forward * r;
                    if (WorldGenerator.instance.GetHeight(p.x, p.z) < water - 20f) return new Vector3(p.x, water, p.z);
                }
            return Vector3.zero;
        }

        /// <summary>A ship put on the water (as the game loads or builds one), with the player beside it.</summary>
        public static Ship Launch(Host host, string prefab, Vector3 at, Quaternion rot)
        {
            // The player is placed 2 m above the spot before the ship spawns there, and three
            // frames let the ship settle.
            host.Player.TeleportTo(at + Vector3.up * 2f, Quaternion.identity, true);
            Ship ship = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, rot).GetComponent<Ship>();
            Frames.Run(3);
            return ship;
        }

        public static void Click()
        {
            // The button is held for one frame and released on the next, which reads as a single
            // click.
            Input.SetMouseButton(0, true);
            Frames.Step();
            Input.SetMouseButton(0, false);
            Frames.Step();
        }
    }

    public class SeaTests : IClassFixture<Host>
    {
        private readonly Host m_host;

        public SeaTests(Host host) { m_host = host; }

        /// <summary>
        /// Adds up stack sizes of items whose drop prefab has the given name. Items with no drop
        /// prefab are skipped.
        /// </summary>
        private static int Count(Container c, string prefab)
            => c.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        [Fact]
        public void AMannedBallistaFiresShipBoltsFromTheHoldAndNeedsThem()
        {
            Ship ship = SeaSteps.Launch(m_host, "Karve", SeaSteps.Sea(400f), Quaternion.identity);
            ShipGun[] guns = ship.GetComponentsInChildren<ShipGun>();
            // A Karve carries two ballistas.
            Assert.Equal(2, guns.Length);
            m_host.Player.TeleportTo(guns[0].transform.position, Quaternion.identity, true);
            Assert.Contains("Aim with the camera, attack to fire, E to leave",
                Host.Printed(() => m_host.Player.Interact(guns[0].GetComponentInChildren<ShipGunTouch>().gameObject, false, false)));

            // Firing with an empty hold only prints a warning.
            Assert.Contains("No Ship Bolts in the ship's storage", Host.Printed(SeaSteps.Click));
            Inventory hold = ship.GetComponentInChildren<Container>().GetInventory();
            hold.AddItem(ObjectDB.instance.GetItemPrefab("CB_ShipBolt"), 5);
            Frames.Run(60);
            SeaSteps.Click();
            // One bolt was fired, and the hold's 5 bolts drop to 4.
            Assert.Single(Object.FindObjectsByType<ShipBoltMark>(FindObjectsSortMode.None));
            Assert.Equal(4, hold.GetAllItems().Sum(i => i.m_stack));
        }

        [Fact]
        public void ABallistaSetToMonstersShootsOneInItsArcAndTheBoltBursts()
        {
            Ship ship = SeaSteps.Launch(m_host, "Karve", SeaSteps.Sea(1500f), Quaternion.identity);
            ship.GetComponentInChildren<Container>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("CB_ShipBolt"), 5);
            ShipGun gun = ship.GetComponentsInChildren<ShipGun>()[0];
            // Interacting with the alternate flag set switches the gun's target mode, here to
            // Monsters.
            Assert.Contains("Ballista targets: Monsters",
                Host.Printed(() => m_host.Player.Interact(gun.GetComponentInChildren<ShipGunTouch>().gameObject, false, true)));

            // The Greydwarf stands 25 m straight ahead of the gun, inside its arc.
            Vector3 at = gun.transform.position + gun.transform.forward * 25f;
            Character foe = Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), at, Quaternion.identity).GetComponent<Character>();
            float before = foe.GetHealth();
            bool burst = false;
            // Runs up to 600 frames and stops early once the foe has lost health. `burst` latches
            // if an impact object is ever seen, because it may not last until the end.
            for (int i = 0; i < 600 && foe.GetHealth() >= before; i++)
            {
                Frames.Step();
                burst |= GameObject.Find("cb_bolt_impact") != null;
            }
            Assert.True(foe.GetHealth() < before);
            Assert.True(burst);
        }

        [Fact]
        public void AWreckedShipSpillsItsHoldIntoCratesAndGoesDown()
        {
            Vector3 sea = SeaSteps.Sea(2500f);
            Ship ship = SeaSteps.Launch(m_host, "Karve", sea, Quaternion.identity);
            Inventory hold = ship.GetComponentInChildren<Container>().GetInventory();
            hold.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 20);
            hold.AddItem(ObjectDB.instance.GetItemPrefab("Resin"), 7);
            var hit = new HitData();
            // 10000 blunt damage wrecks the ship.
            hit.m_damage.m_blunt = 10000f;
            ship.GetComponent<WearNTear>().Damage(hit);
            Frames.Run(2);

            Assert.True(ship.m_nview.GetZDO().GetBool("cb_sinking"));
            Container[] crates = Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                .Where(c => c.name.StartsWith("CargoCrate") && Vector3.Distance(c.transform.position, sea) < 8f).ToArray();
            Assert.InRange(crates.Length, 2, 3);
            Assert.Equal(20, crates.Sum(c => Count(c, "Wood")));
            Assert.Equal(7, crates.Sum(c => Count(c, "Resin")));
            // After 450 more frames the sunken ship has been destroyed.
            Frames.Run(450);
            Assert.True(ship == null);
        }

        [Fact]
        public void AShipThatLoadsCapsizedIsSetUprightOnTheWater()
        {
            Vector3 sea = SeaSteps.Sea(3500f);
            // The ship starts 3 m under water, yawed 40° and rolled 170°, so it is upside down.
            Ship ship = SeaSteps.Launch(m_host, "Karve", sea + Vector3.down * 3f, Quaternion.Euler(0f, 40f, 170f));
            Frames.Run(30);
            // up.y above 0.99 means within about 8° of upright. The heading of 40° must be kept,
            // and the ship must sit at or above the water.
            Assert.True(ship.transform.up.y > 0.99f);
            Assert.Equal(40f, ship.transform.eulerAngles.y, 1);
            Assert.True(ship.transform.position.y >= ZoneSystem.instance.m_waterLevel);
        }

        [Fact]
        public void OutAtSeaPatrolShipsComeOutAndLoadInWithASkeletonCrewAndGhostLights()
        {
            // With a chance of 1, every spawn roll produces a patrol.
            Plugin.NavyPatrolChance.Value = 1f;
            Ship own = SeaSteps.Launch(m_host, "Karve", SeaSteps.Sea(4500f), Quaternion.identity);
            // The player takes the ship's controls before the 300 frames in which a patrol can
            // appear.
            m_host.Player.Interact(own.m_shipControlls.gameObject, false, false);
            Assert.True(m_host.Player.IsAttachedToShip());
            Frames.Run(300);

            // A patrol is a ZDO flagged as an enemy ship with a non-zero spawner cell.
            ZDO patrol = ZDOMan.instance.m_objectsByID.Values
                .FirstOrDefault(z => z.GetBool(EnemyShips.Flag) && z.GetLong(EnemyNavySpawner.ZCell) != 0L);
            Assert.NotNull(patrol);
            // Moving the player 30 m beside the patrol loads it in, so its ship object can be
            // examined.
            m_host.Player.TeleportTo(patrol.GetPosition() + new Vector3(30f, 2f, 0f), Quaternion.identity, true);
            Frames.Run(150);
            Ship enemy = Object.FindObjectsByType<Ship>(FindObjectsSortMode.None).First(s => s.m_nview.GetZDO() == patrol);
            Assert.NotNull(enemy.GetComponent<EnemyShip>());
            Assert.Equal(2, enemy.GetComponentsInChildren<Light>().Count(l => l.name == "cb_ghost_lantern"));
            // Crew members are the characters whose ZCrew value equals the enemy ship's key.
            int crew = Character.GetAllCharacters().Count(c => c.m_nview.GetZDO().GetInt(EnemyShips.ZCrew) == EnemyShips.Key(enemy));
            Assert.InRange(crew, 3, 4);
        }
    }
}
