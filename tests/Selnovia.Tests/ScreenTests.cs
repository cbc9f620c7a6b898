/*
 * Tests the plugin's screens on the shared host: the raven HUD that replaces the game's health bar
 * and hotbar, the minimap ring and clock, and the tabbed chat window. Each test changes game
 * state, runs frames so the UI can update, and then reads Text components by object name.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Selnovia.Tests
{
    public class ScreenTests : IClassFixture<Host>
    {
        private readonly Host m_host;

        public ScreenTests(Host host) { m_host = host; }

        /// <summary>
        /// Includes inactive children. First throws if no Text has that name.
        /// </summary>
        private static string TextOf(GameObject root, string name)
            => root.GetComponentsInChildren<Text>(true).First(t => t.name == name).text;

        [Fact]
        public void TheRavenHudShowsHealthAndTheHotbarAndGivesTheGamesBarsBackWhenOff()
        {
            Player p = m_host.Player;
            var hit = new HitData();
            hit.m_damage.m_blunt = 12f;
            // The 12-blunt hit lowers health, so the shown number is a real reading rather than
            // full health.
            p.Damage(hit);
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("ArrowWood"), 37);
            Frames.Run(2);
            GameObject hud = GameObject.Find("CB_RavenHud");
            Assert.Equal(Mathf.CeilToInt(p.GetHealth()).ToString(), TextOf(hud, "HealthText"));
            // Finds which hotbar column holds the 37 arrows, so the matching SlotAmt text can be
            // checked.
            int slot = p.GetInventory().GetAllItems().Single(i => i.m_stack == 37).m_gridPos.x;
            Assert.Equal("37", TextOf(hud, "SlotAmt" + slot));
            // While the raven HUD is on, the game's own health panel is faded out with alpha 0.
            Assert.Equal(0f, Hud.instance.m_healthPanel.GetComponent<CanvasGroup>().alpha);

            Plugin.RavenHud.Value = false;
            Frames.Run(2);
            Assert.Equal(1f, Hud.instance.m_healthPanel.GetComponent<CanvasGroup>().alpha);
            Assert.False(hud.transform.GetChild(0).gameObject.activeSelf);
            // Turns the setting back on for later tests.
            Plugin.RavenHud.Value = true;
        }

        [Fact]
        public void TheRoundMinimapShowsTheDayAndTime()
        {
            // Worked example: 3.5 day lengths of net time is shown as Day 3 at 12:00, half way
            // through a day.
            ZNet.instance.SetNetTime(EnvMan.instance.m_dayLengthSec * 3.5);
            Frames.Run(2);
            GameObject map = Minimap.instance.gameObject;
            Assert.Contains(map.GetComponentsInChildren<Image>(true), i => i.name == "CB_MinimapRing");
            Assert.Equal("Day 3  12:00", TextOf(map, "CB_MinimapClock"));
        }

        /// <summary>
        /// Joins every Text under the chat window with newlines, so that tab labels sit on lines of
        /// their own for the regexes below.
        /// </summary>
        private static string Window() => string.Join("\n",
            GameObject.Find("cb_chat").GetComponentsInChildren<Text>().Select(t => t.text));

        [Fact]
        public void TheChatWindowSortsLinesUnderTabsCountsUnreadAndSendsOnTheGuildTab()
        {
            GuildSteps.Found(m_host, "Ravens", "RAV");
            m_host.Press(KeyCode.Tab);
            m_host.Type("g hail the guild");
            m_host.Press(KeyCode.Return);
            Chat.instance.m_input.text = "/echo the tide turns";
            m_host.Press(KeyCode.Return);
            // Both tabs show an unread count in coloured brackets, and the guild line is not in
            // the current tab's view.
            Assert.Matches(@"\nGuild <color=#ffcc66>\(\d+\)</color>\n", Window());
            Assert.Matches(@"\nSystem <color=#ffcc66>\(\d+\)</color>\n", Window());
            Assert.DoesNotContain("hail the guild", Window());

            // Opening the Guild tab clears its unread count and shows the guild message, while
            // System keeps its count.
            m_host.Click("Guild");
            Assert.DoesNotContain("Guild <color=#ffcc66>(", Window());
            Assert.Matches(@"\nSystem <color=#ffcc66>\(\d+\)</color>\n", Window());
            Assert.Contains("</b></color> > hail the guild", Window());
            m_host.Press(KeyCode.Return);
            Chat.instance.m_input.text = "to the ships";
            m_host.Press(KeyCode.Return);
            // Plain text sent while the Guild tab is open goes to the guild and shows there
            // without raising a count.
            Assert.Contains("</b></color> > to the ships", Window());
            Assert.DoesNotContain("Guild <color=#ffcc66>(", Window());
        }
    }
}
