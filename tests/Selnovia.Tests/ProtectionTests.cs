/*
 * Tests ward protection. Each test moves the player to its own x position on z = 300, 1000 m from
 * the others, so that wards built in earlier tests stay out of range. It then builds pieces owned
 * by a stranger's id and checks what gets through. Covered are blocked use, building, digging and
 * damage together with the ward log, access through the permitted list and guild rank, no damage
 * while the ward's people are offline, no unattended fire, and the per-player ward cap.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Selnovia.Tests
{
    public class ProtectionTests : IClassFixture<Host>
    {
        private readonly Host m_host;

        public ProtectionTests(Host host) { m_host = host; }

        /// <summary>The player walks to a fresh spot (one per test) and finds what a stranger built there.</summary>
        private Vector3 GoTo(float x)
        {
            // Keeps the player's current height and sets x and z.
            Vector3 at = new Vector3(x, m_host.Player.transform.position.y, 300f);
            m_host.Player.transform.position = at;
            return at;
        }

        /// <summary>
        /// Spawns a piece and sets its creator id. Only wards carry a PrivateArea, so the two ?.
        /// calls name and enable a ward and skip every other piece.
        /// </summary>
        private static GameObject Built(string prefab, Vector3 at, long owner)
        {
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            go.GetComponent<Piece>().SetCreator(owner);
            go.GetComponent<PrivateArea>()?.Setup("Stranger");
            go.GetComponent<PrivateArea>()?.SetEnabled(true);
            return go;
        }

        private static HitData Hit(ZDOID by, float slash = 50f)
        {
            // The attacker is given as a ZDOID so that the protection code can tell whose hit this
            // is.
            var hit = new HitData { m_attacker = by, m_point = Vector3.zero };
            hit.m_damage.m_slash = slash;
            return hit;
        }

        [Fact]
        public void AStrangersWardKeepsYouFromUsingBuildingDiggingAndDamagingAndLogsIt()
        {
            Vector3 at = GoTo(1000f);
            // The ward sits 6 m east of the player. The bench at 3 m and the wall at (4, 0, 3) are
            // inside its area.
            Built("guard_stone", at + new Vector3(6f, 0f, 0f), 555);
            GameObject bench = Built("piece_workbench", at + new Vector3(3f, 0f, 0f), 555);
            WearNTear wall = Built("wood_wall", at + new Vector3(4f, 0f, 3f), 555).GetComponent<WearNTear>();

            // The inventory window is hidden first, so that the later IsVisible check shows that
            // using the bench opened nothing, rather than reflecting a window left open.
            InventoryGui.instance.Hide();
            m_host.Use(bench);
            Assert.False(InventoryGui.IsVisible());
            // The build point is 18 m from the ward, and it is still refused with a message naming
            // the ward's owner.
            Assert.Null(m_host.Build("wood_wall", at + new Vector3(-12f, 0f, 0f)));
            Assert.Contains("Too close to Stranger's ward", MessageHud.instance.m_lastMessage);
            // A TerrainOp placed at the player's spot counts as a dig. After one frame it has been
            // destroyed, which the Unity null check on the next lines confirms.
            var dig = new GameObject("digg");
            dig.transform.position = at;
            dig.AddComponent<TerrainOp>();
            Frames.Run(1);
            Assert.True(dig == null);
            wall.Damage(Hit(m_host.Player.GetZDOID()));
            // The player's hit did nothing, so health stays at 100 %.
            Assert.Equal(1f, wall.GetHealthPercentage());

            // Every refused action is logged with the player's name and, where there is one, the
            // piece's prefab name.
            string log = m_host.Type("selnovia wardlog");
            Assert.Contains(m_host.Player.GetPlayerName() + " tried to use piece_workbench", log);
            Assert.Contains(m_host.Player.GetPlayerName() + " tried to dig", log);
            Assert.Contains(m_host.Player.GetPlayerName() + " tried to damage wood_wall", log);
        }

        [Fact]
        public void TheClaimLetsInTheOwnersPermittedPlayersAndGuildMembersButNotRecruits()
        {
            Vector3 at = GoTo(2000f);
            PrivateArea ward = Built("guard_stone", at + new Vector3(6f, 0f, 0f), 556).GetComponent<PrivateArea>();
            WearNTear wall = Built("wood_wall", at + new Vector3(3f, 0f, 0f), 556).GetComponent<WearNTear>();
            // Holds the last seen health percentage, so Lands reports whether the latest 20-slash
            // hit lowered it.
            float health = 1f;
            bool Lands()
            {
                wall.Damage(Hit(m_host.Player.GetZDOID(), 20f));
                bool landed = wall.GetHealthPercentage() < health;
                health = wall.GetHealthPercentage();
                return landed;
            }
            Assert.False(Lands());
            // Being on the ward's permitted list lets hits through, and removing the entry blocks
            // them again.
            ward.AddPermitted(m_host.Player.GetPlayerID(), m_host.Player.GetPlayerName());
            Assert.True(Lands());
            ward.RemovePermitted(m_host.Player.GetPlayerID());
            Assert.False(Lands());

            Guilds.Guild g = GuildSteps.Found(m_host, "Wardens", "WRD");
            m_host.Click("Settings");
            m_host.Click("Joining");
            // A second client named Stranger with the ward owner's id 556 joins the player's guild
            // through the CB_GuildAct RPC.
            m_host.Send(m_host.Join("Stranger", 556), "CB_GuildAct", "join", g.Id.ToString(), "");
            Frames.Step(11f);   // who is online is looked up every ten seconds: the owner's ward is awake
            Assert.Equal(Guilds.Rank.Recruit, Guilds.MemberOf(556).Rank);
            // As a Recruit, the player's guild link with the owner grants no access yet.
            Assert.False(Lands());
            m_host.Click("Members");
            // Promoting the member from the Members page opens the ward to the player's hits.
            m_host.Click("▲");
            Assert.True(Lands());
        }

        [Fact]
        public void AWardWhosePeopleAreOfflineTakesNoDamageAndUnattendedFireNeverBurnsInsideOne()
        {
            Vector3 at = GoTo(3000f);
            Built("guard_stone", at + new Vector3(6f, 0f, 0f), 557);
            WearNTear wall = Built("wood_wall", at + new Vector3(3f, 0f, 0f), 557).GetComponent<WearNTear>();
            // A troll is spawned 400 m away, and only its ZDOID is used as the attacker.
            ZDOID troll = Object.Instantiate(ZNetScene.instance.GetPrefab("Troll"), at + new Vector3(0f, 0f, 400f),
                Quaternion.identity).GetComponent<ZNetView>().GetZDO().m_uid;

            wall.Damage(Hit(troll));
            // Nobody tied to the ward is online, so the troll's hit does nothing.
            Assert.Equal(1f, wall.GetHealthPercentage());
            // The owner comes online. The 11-second wait lets the periodic online check see them,
            // after which the same hit lands.
            m_host.Join("Owner", 557);
            Frames.Step(11f);
            wall.Damage(Hit(troll));
            float health = wall.GetHealthPercentage();
            Assert.True(health < 1f);
            // A fire hit with no attacker set counts as unattended fire and must leave health
            // unchanged.
            var fire = new HitData();
            fire.m_damage.m_fire = 50f;
            wall.Damage(fire);
            Assert.Equal(health, wall.GetHealthPercentage());
        }

        [Fact]
        public void NoOneBuildsMoreWardsThanTheCap()
        {
            Vector3 at = GoTo(4000f);
            // The cap is set to 1, and the finally block restores 8 so that later tests see the
            // usual cap.
            Plugin.MaxWards.Value = 1;
            try
            {
                Assert.NotNull(m_host.Build("guard_stone", at));
                Frames.Step(2.5f);
                Assert.Null(m_host.Build("guard_stone", at + new Vector3(0f, 0f, 80f)));
                // The refusal message reports the cap value.
                Assert.Equal("You already have 1 wards", MessageHud.instance.m_lastMessage);
            }
            finally { Plugin.MaxWards.Value = 8; }
        }
    }
}
