using System.Linq;
using UnityEngine;
using Xunit;

namespace Selnovia.Tests
{
    public class GraveTests : IClassFixture<Host>
    {
        private readonly Host m_host;

        public GraveTests(Host host) { m_host = host; }

        /// <summary>The player falls in their gear and comes back: their grave lies where they fell.</summary>
        private TombStone Fall()
        {
            Player p = m_host.Player;
            p.GetInventory().AddItem("SwordIron", 1, 1, 0, 0, "");
            p.EquipItem(p.GetInventory().AddItem("ArmorBronzeChest", 1, 1, 0, 0, ""));
            var blow = new HitData();
            blow.m_damage.m_blunt = 10000f;
            p.Damage(blow);
            Frames.Run(2);
            Assert.True(p.IsDead());
            p.Revive();
            return Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).Last();
        }

        private static Character Ghost() => Character.GetAllCharacters().SingleOrDefault(GraveGuard.IsGhost);

        [Fact]
        public void AStrangersGraveStaysSealedAndItsGhostRisesAgainstWhoeverKeepsDisturbingIt()
        {
            TombStone grave = Fall();
            Assert.Contains("you now count as a stranger", m_host.Type("selnovia grave"));
            m_host.Use(grave.gameObject);
            Assert.Contains("These are the remains of", MessageHud.instance.m_lastMessage);
            m_host.Use(grave.gameObject);
            Assert.Null(Ghost());
            m_host.Use(grave.gameObject);

            ZDO ghost = Ghost().m_nview.GetZDO();
            Assert.Equal(m_host.Player.GetZDOID(), ghost.GetZDOID(GraveGuard.ZTarget));
            Assert.Equal("ArmorBronzeChest||||SwordIron|", ghost.GetString(GraveGuard.ZGear));
            Assert.Equal(2, grave.GetComponent<Container>().GetInventory().NrOfItems());
            Assert.NotNull(m_host.Player.GetSEMan().GetStatusEffect(GraveHaunt.HauntedSE.GetStableHashCode()));

            Assert.Contains("back to normal", m_host.Type("selnovia grave"));
            m_host.Use(grave.gameObject);
            Assert.Equal(2, m_host.Player.GetInventory().NrOfItems());
        }

        [Fact]
        public void WarningsStartOverOnAColdGraveAndTheGhostStrikesForAShareOfHealthWithoutBleeding()
        {
            TombStone grave = Fall();
            m_host.Type("selnovia grave");
            m_host.Use(grave.gameObject);
            m_host.Use(grave.gameObject);
            Frames.Step(91f);
            m_host.Use(grave.gameObject);
            Assert.Contains("These are the remains of", MessageHud.instance.m_lastMessage);
            m_host.Use(grave.gameObject);
            m_host.Use(grave.gameObject);
            m_host.Type("selnovia grave");
            Character ghost = GraveGuard.GhostOf(grave.GetComponent<ZNetView>().GetZDO().m_uid);

            Player p = m_host.Player;
            var swing = new HitData { m_attacker = ghost.GetZDOID() };
            swing.m_damage.m_slash = 1f;
            p.Damage(swing);
            Assert.Equal(p.GetMaxHealth() * 0.85f, p.GetHealth(), 3);
            var blow = new HitData { m_attacker = p.GetZDOID() };
            blow.m_damage.m_slash = 1000f;
            ghost.Damage(blow);
            Assert.Equal(ghost.GetMaxHealth(), ghost.GetHealth());
        }
    }
}
