using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace Selnovia.Tests
{
    /// <summary>Founding a guild on the GUILD tab of the crafting screen, as every guild test starts.</summary>
    internal static class GuildSteps
    {
        /// <summary>
        /// Opens the crafting screen with Tab, goes to the GUILD tab and starts a guild. The first
        /// two prompts are answered in order: name, then tag. Returns the guild the host player now
        /// belongs to.
        /// </summary>
        public static Guilds.Guild Found(Host host, string name, string tag)
        {
            host.Press(KeyCode.Tab);
            host.Click("GUILD");
            host.Click("Create a guild");
            host.Answer(name);
            host.Answer(tag);
            return Guilds.Of(host.Player.GetPlayerID());
        }
    }

    public class GuildTests : IClassFixture<Host>
    {
        private readonly Host m_host;

        public GuildTests(Host host) { m_host = host; }

        [Fact]
        public void TheGuildTabFoundsAGuildThatChatsShowsItsTagAndIsSaved()
        {
            Guilds.Guild g = GuildSteps.Found(m_host, "Wolves of Selnovia", "wolf");
            // The tag is stored in upper case, so "wolf" typed here becomes "WOLF".
            Assert.Equal("WOLF", g.Tag);
            Assert.Equal(Guilds.Rank.Leader, g.Of(m_host.Player.GetPlayerID()).Rank);

            m_host.Click("Overview");
            m_host.Click("Edit message");
            m_host.Answer("Meet at the longhouse");
            Assert.Equal("Meet at the longhouse", Guilds.Find(g.Id).Motd);
            m_host.Type("g hello all");
            // The "g" console command posts to the guild channel. The line ends with the coloured
            // tag, the bold player name and the message.
            Assert.EndsWith("[WOLF]</color> <color=#e0c88f><b>" + m_host.Player.GetPlayerName() + "</b></color> > hello all",
                ChatLog.Lines(Chan.Guild).Last());
            Assert.StartsWith("<color=#ffcc66>[WOLF]</color> ", m_host.Player.GetHoverName());

            // Runs 61 seconds of game time first, so the guild file exists by the time it is read.
            Frames.Step(61f);
            string saved = File.ReadAllText(Path.Combine(Paths.ConfigPath, "selnovia_guilds_" + ZNet.World.m_uid + ".txt"));
            // One '|'-separated record: name, upper-case tag, tag colour, a numeric field, then
            // the message of the day.
            Assert.Contains("|Wolves of Selnovia|WOLF|#ffcc66|1|Meet at the longhouse|", saved);
        }
    }

    public class GuildRankTests : IClassFixture<Host>
    {
        private readonly Host m_host;

        public GuildRankTests(Host host) { m_host = host; }

        [Fact]
        public void OfficersApproveAndPromoteOnlyBelowThemAndOnlyTheLeaderHandsOverOrDisbands()
        {
            long me = m_host.Player.GetPlayerID();
            Guilds.Guild g = GuildSteps.Found(m_host, "Ravens", "RVN");
            ZNetPeer ann = m_host.Join("Ann", 77);
            // Player 77 asks to join. The request waits on the Requests tab until it is approved
            // there.
            m_host.Send(ann, "CB_GuildAct", "join", g.Id.ToString(), "");
            m_host.Click("Requests");
            m_host.Click("Approve");
            Assert.Equal(Guilds.Rank.Member, Guilds.MemberOf(77).Rank);

            m_host.Click("Members");
            // The only other member is listed, so the single ▲ promotes player 77 from Member to
            // Officer.
            m_host.Click("▲");
            Assert.Equal(Guilds.Rank.Officer, Guilds.MemberOf(77).Rank);
            // As an officer, player 77 tries to kick the leader, promote itself and disband. The
            // asserts below show all three are refused.
            m_host.Send(ann, "CB_GuildAct", "kick", me.ToString(), "");
            m_host.Send(ann, "CB_GuildAct", "promote", "77", "");
            m_host.Send(ann, "CB_GuildAct", "disband", "", "");
            Assert.Equal(Guilds.Rank.Officer, Guilds.MemberOf(77).Rank);
            Assert.Equal(Guilds.Rank.Leader, Guilds.MemberOf(me).Rank);
            Assert.NotNull(Guilds.Find(g.Id));

            // Handing over leadership makes player 77 leader and drops the old leader to Officer.
            m_host.Click("Lead");
            Assert.Equal(Guilds.Rank.Leader, Guilds.MemberOf(77).Rank);
            Assert.Equal(Guilds.Rank.Officer, Guilds.MemberOf(me).Rank);
            // Now the leader, player 77 may kick the former leader. Disbanding then removes the
            // only guild, so All is empty.
            m_host.Send(ann, "CB_GuildAct", "kick", me.ToString(), "");
            Assert.Null(Guilds.Of(me));
            m_host.Send(ann, "CB_GuildAct", "disband", "", "");
            Assert.Empty(Guilds.All);
        }
    }

    public class GuildBannerTests : IClassFixture<Host>
    {
        private readonly Host m_host;

        public GuildBannerTests(Host host) { m_host = host; }

        [Fact]
        public void TheSavedBannerFliesOnTheGuildBannerAndOnTheSailsAndHullOfAMembersShip()
        {
            GuildSteps.Found(m_host, "Sea Wolves", "SEA");
            // Each ▶ steps one banner setting. nth: 3 picks the fourth matching ▶ on the Ship
            // page, so spec[0], spec[8] and spec[11] each end at 1.
            m_host.Click("Banner");
            m_host.Click("▶");
            m_host.Click("Ship");
            m_host.Click("▶");
            m_host.Click("▶", nth: 3);
            m_host.Click("Save banner");
            int[] spec = GuildBanner.Parse(Guilds.Of(m_host.Player.GetPlayerID()).Banner);
            Assert.Equal((1, 1, 1), (spec[0], spec[8], spec[11]));

            Vector3 here = m_host.Player.transform.position;
            GameObject flag = m_host.Build(GuildBanner.Prefab, here + new Vector3(3f, 0f, 0f));
            GameObject ship = m_host.Build("Karve", here + new Vector3(0f, 0f, 12f));
            // Five one-second frames, so the new flag and ship pick up the saved banner.
            Frames.Run(5, 1f);

            Renderer face = flag.GetComponentsInChildren<Renderer>(true).First(r => r.name == "cb_banner_face");
            Assert.Equal("cb_guild_banner_cloth", face.sharedMaterial.name);
            Renderer sail = ship.GetComponentsInChildren<Renderer>(true).First(r => r.name == "sail_full");
            Assert.EndsWith("_guild", sail.sharedMaterial.mainTexture.name);
            Color cloth = ((Texture2D)sail.sharedMaterial.mainTexture).GetPixel(2, 2);
            // The sail cloth pixel must lie within 0.1 of banner colour 0, measured as RGBA
            // distance.
            Assert.True(((Vector4)cloth - (Vector4)GuildBanner.Colour(0)).magnitude < 0.1f);
            Renderer hull = ship.GetComponentsInChildren<Renderer>(true).First(r => r.name == "hull");
            Assert.Contains(hull.sharedMaterials, m => m.name == "karve_hull_guild");
        }
    }
}
