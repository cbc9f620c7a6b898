/*
 * Tests that type the selnovia skyisland command through the Host fixture and check both the text
 * it prints and the island objects it leaves in the scene. Root looks up an island's root
 * GameObject from the name the command prints, so printed names can be checked against world
 * positions. The first test reads the list, checks where the first home island sits, travels there
 * and waits for its chests. The second places the Admin Island and removes it. For one check in
 * between it turns off the server and admin flags, and its finally block turns them back on.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Selnovia.Tests
{
    /// <summary>The sky islands a started world has, and the `selnovia skyisland` lines.</summary>
    public class ConsoleSkyIslandTests : IClassFixture<Host>
    {
        private readonly Host m_host;

        public ConsoleSkyIslandTests(Host host) { m_host = host; }

        /// <summary>
        /// The lookup for "Admin Island" is "CB_SkyIsland_Admin_Island". It returns null once the
        /// island is gone, and the remove test relies on that.
        /// </summary>
        private static GameObject Root(string name) => GameObject.Find("CB_SkyIsland_" + name.Replace(' ', '_'));

        [Fact]
        public void AStartedWorldHasItsHomeIslandsOverTheSpawnAndListTakesYouThere()
        {
            // Lets 100 frames pass so the started world has placed its islands before the list is
            // typed.
            Frames.Run(100);
            string list = m_host.Type("selnovia skyisland list");
            // Captures only the entries numbered 1 to 7. Group 2 holds the island name that Root
            // uses below.
            var homes = Regex.Matches(list, @"\n  ([1-7])\. ([^:]+): \w+, ground \w+, \d+ m across, \d+ m up, \d+ m away").ToList();
            Assert.Equal(7, homes.Count);
            Assert.Contains("8. Admin Island: ", list);
            Assert.Matches(@"\n  9\. [^:]+: \w+, ground \w+, \d+ m across, \d+ m up, \d+ m away", list); // an archipelago's
            Assert.Matches(@"^\d+ archipelagos in this world. Nearest: #\d+, \d+ m \w+, \d+ islands.", m_host.Type("selnovia skyisland near"));
            // No home island may have a name that begins with "Home".
            Assert.DoesNotContain(homes, m => m.Groups[2].Value.StartsWith("Home"));

            string name = homes[0].Groups[2].Value;
            GameObject island = Root(name);
            Vector3 spawn = m_host.Player.transform.position;
            // The first home island must sit 100 to 400 m above the spawn and within 150 m of it
            // horizontally.
            Assert.InRange(island.transform.position.y - spawn.y, 100f, 400f);
            Assert.InRange(new Vector2(island.transform.position.x - spawn.x, island.transform.position.z - spawn.z).magnitude, 0f, 150f);
            Assert.True(island.GetComponentsInChildren<Transform>().Length > 50); // trees, rocks and plants of its theme

            // Typing the number 1 travels to the first listed island. The checks below allow under
            // 1 m of horizontal offset and up to 40 m above the island's root.
            Assert.Contains("Up to '" + name + "'.", m_host.Type("selnovia skyisland 1"));
            Vector3 at = m_host.Player.transform.position;
            Assert.True(new Vector2(at.x - island.transform.position.x, at.z - island.transform.position.z).magnitude < 1f);
            Assert.InRange(at.y - island.transform.position.y, 0f, 40f);
            Frames.Run(130, 0.5f); // the island's chests and monsters come within a minute
            // Passes only if some container whose name begins with SkyIsland.ChestPrefab lies
            // within 70 m of the island root.
            Assert.Contains(Object.FindObjectsByType<Container>(FindObjectsSortMode.None),
                c => c.name.StartsWith(SkyIsland.ChestPrefab) && Vector3.Distance(c.transform.position, island.transform.position) < 70f);
            // A number outside the list gets the pick-range reply instead of a trip.
            Assert.Contains("Pick 1-", m_host.Type("selnovia skyisland 99"));
        }

        [Fact]
        public void AdminSetsUpTheAdminIslandAheadAndRemoveTakesItAway()
        {
            Player p = m_host.Player;
            string said = m_host.Type("selnovia skyisland admin", 10);
            Assert.StartsWith("Admin Island placed at ", said);
            GameObject island = Root("Admin Island");
            // The expected spot is 70 m along the player's facing. Only x and z are compared, so
            // the island's height does not matter here.
            Vector3 ahead = p.transform.position + p.transform.forward * 70f;
            Assert.True(Vector3.Distance(new Vector3(ahead.x, 0f, ahead.z), new Vector3(island.transform.position.x, 0f, island.transform.position.z)) < 1f);
            Assert.Matches(@"8\. Admin Island: \w+, ground \w+, 100 m across, 0 m up, \d+ m away", m_host.Type("selnovia skyisland"));
            ZNet.instance.m_isServer = AdminNet.IsAdmin = false; // a player on a client, without admin rights
            try { Assert.Equal("Only admins can go to the Admin Island this way; use a key.\n", m_host.Type("selnovia skyisland 8")); }
            finally { ZNet.instance.m_isServer = AdminNet.IsAdmin = true; }

            // Removal prints a notice, and the root lookup then returns null.
            Assert.Contains("The Admin Island will vanish", m_host.Type("selnovia skyisland admin remove", 10));
            Assert.Null(Root("Admin Island"));
        }
    }
}
