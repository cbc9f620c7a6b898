/*
 * Tests wisps through console commands. A bonded wisp's worn soul gives a named perk status and
 * turns one killing blow into a revive, and a guide wisp leads the player to the nearest runestone
 * and then leaves.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Selnovia.Tests
{
    public class WispTests : IClassFixture<Host>
    {
        private readonly Host m_host;

        public WispTests(Host host) { m_host = host; }

        /// <summary>
        /// A 10000-blunt hit would kill the player outright. Two frames let the outcome register.
        /// </summary>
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
            // The perk status is looked up by the stable hash of its name, and its name lists the
            // soul's perks.
            StatusEffect perks = p.GetSEMan().GetStatusEffect("SE_CB_WispSoul".GetStableHashCode());
            Assert.Equal("Wisp Soul: " + string.Join(", ", WispPowers.Perks(soul)), perks.m_name);

            Blow();
            // The first lethal blow is caught, and the player is not dead.
            Assert.False(p.IsDead());
            Assert.Equal("You fall... your wisp rushes to you", MessageHud.instance.m_lastMessage);
            Frames.Run(20, 1f);
            Assert.Equal("Your wisp pulled you back!", MessageHud.instance.m_lastMessage);
            // The revive restores more than 30 % of max health.
            Assert.True(p.GetHealth() > p.GetMaxHealth() * 0.3f);
            Assert.Contains("revive:resting", m_host.Type("selnovia wisp status"));
            // While the revive is resting, a second blow kills.
            Blow();
            Assert.True(p.IsDead());
        }
    }

    public class WispGuideTests : IClassFixture<Host>
    {
        private readonly Host m_host;

        public WispGuideTests(Host host) { m_host = host; }

        [Fact]
        public void AGuideWispLeadsYouToARunestoneCelebratesAndThenLeaves()
        {
            Player p = m_host.Player;
            m_host.Type("selnovia wisp spawn");
            m_host.Type("selnovia wisp guide");
            // Picks the runestone location nearest to the player.
            Vector3 stone = Location.s_allLocations.Where(l => l.name.StartsWith("Runestone"))
                .OrderBy(l => Vector3.Distance(l.transform.position, p.transform.position)).First().transform.position;
            string log = Host.Printed(() =>
            {
                for (int i = 0; i < 120; i++) // a minute's walk behind the guide, at 4 m/s
                {
                    // Flattens the direction, moves the player at most 2 m toward the stone, and
                    // snaps them to ground height.
                    Vector3 to = stone - p.transform.position; to.y = 0f;
                    Vector3 next = p.transform.position + to.normalized * Mathf.Min(2f, to.magnitude);
                    next.y = WorldGenerator.instance.GetHeight(next.x, next.z);
                    p.transform.position = next;
                    Frames.Run(25);
                }
            });
            Assert.Contains("guide arrived with you, celebrating", log);
            // After arriving, the guide no longer appears in the wisp status.
            Assert.DoesNotContain(", guide", m_host.Type("selnovia wisp status"));
        }
    }
}
