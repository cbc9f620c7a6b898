using System.Linq;
using UnityEngine;
using Xunit;

namespace Selnovia.Tests
{
    public class WispTests : IClassFixture<Host>
    {
        private readonly Host m_host;

        public WispTests(Host host) { m_host = host; }

        private void Blow()
        {
            var hit = new HitData();
            hit.m_damage.m_blunt = 10000f;
            m_host.Player.Damage(hit);
            Frames.Run(2);
        }

        [Fact]
        public void ABondedWispsSoulGivesItsPerksAndPullsYouBackFromAKillingBlow()
        {
            Player p = m_host.Player;
            m_host.Type("selnovia wisp spawn");
            m_host.Type("selnovia wisp bond", 30);
            ItemDrop.ItemData soul = WispSoul.Worn(p);
            StatusEffect perks = p.GetSEMan().GetStatusEffect("SE_CB_WispSoul".GetStableHashCode());
            Assert.Equal("Wisp Soul: " + string.Join(", ", WispPowers.Perks(soul)), perks.m_name);

            Blow();
            Assert.False(p.IsDead());
            Assert.Equal("You fall... your wisp rushes to you", MessageHud.instance.m_lastMessage);
            Frames.Run(20, 1f);
            Assert.Equal("Your wisp pulled you back!", MessageHud.instance.m_lastMessage);
            Assert.True(p.GetHealth() > p.GetMaxHealth() * 0.3f);
            Assert.Contains("revive:resting", m_host.Type("selnovia wisp status"));
            Blow();
            Assert.True(p.IsDead());
        }
    }
}
