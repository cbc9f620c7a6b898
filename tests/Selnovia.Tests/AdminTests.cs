/*
 * Drives the admin panel end to end through the shared Host fixture. A second peer joins and the
 * local player takes a blunt hit. Button clicks then heal, freeze, kick and announce. Finally the
 * admin log is checked twice: as text shown on the panel and in a per-world file under the BepInEx
 * config folder.
 */
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace Selnovia.Tests
{
    public class AdminTests : IClassFixture<Host>
    {
        private readonly Host m_host;

        public AdminTests(Host host) { m_host = host; }

        /// <summary>
        /// Joins every UI Text under cb_admin_panel with newlines, so an assertion can match
        /// anything the panel shows. If the panel is not in the scene, GameObject.Find gives null
        /// and this throws.
        /// </summary>
        private static string Shown() => string.Join("\n",
            GameObject.Find("cb_admin_panel").GetComponentsInChildren<UnityEngine.UI.Text>().Select(t => t.text));

        [Fact]
        public void TheAdminTabHealsFreezesAndKicksPlayersAnnouncesAndKeepsALog()
        {
            Player p = m_host.Player;
            m_host.Join("Ann", 66);
            var hit = new HitData();
            hit.m_damage.m_blunt = 10f;
            p.Damage(hit);
            m_host.Press(KeyCode.Tab);
            m_host.Click("ADMIN");
            m_host.Click("Players");
            Assert.Contains("<b>Ann</b>", Shown());

            m_host.Click("Heal");
            Assert.Equal(p.GetMaxHealth(), p.GetHealth());
            // nth: 1 presses the second Freeze and Kick buttons. The log check below ("froze Ann",
            // "kicked Ann") shows these belong to Ann's row.
            m_host.Click("Freeze", nth: 1);
            m_host.Click("Kick", nth: 1);
            m_host.Click("Sure?");
            // Ann is the only peer that joined, so an empty peer list shows the kick went through.
            Assert.Empty(ZNet.instance.GetPeers());
            m_host.Click("World");
            m_host.Click("Announce");
            m_host.Answer("Raid at dawn");
            Assert.Equal("Raid at dawn", MessageHud.instance.m_lastMessage);

            m_host.Click("Protection");
            m_host.Click("Admin log");
            foreach (string done in new[] { "healed " + p.GetPlayerName(), "froze Ann", "kicked Ann", "announced \"Raid at dawn\"" })
                Assert.Contains(p.GetPlayerName() + ": " + done, Shown());
            // The file name carries the world's uid, so each world keeps its own admin log.
            string saved = File.ReadAllText(Path.Combine(Paths.ConfigPath, "selnovia_adminlog_" + ZNet.World.m_uid + ".txt"));
            Assert.Contains("froze Ann", saved);
        }
    }
}
