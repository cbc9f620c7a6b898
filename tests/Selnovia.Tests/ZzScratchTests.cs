using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace Selnovia.Tests
{
    public class ZzScratchTests : IClassFixture<Host>
    {
        private readonly Host m_host; private readonly ITestOutputHelper o;
        public ZzScratchTests(Host host, ITestOutputHelper o) { m_host = host; this.o = o; Play.Fresh(host); }

        [Fact]
        public void Scratch()
        {
            var P = m_host.Player;
            var wolf = Play.Spawn(m_host, "Wolf");
            o.WriteLine(Play.Run(null, 300));
            o.WriteLine($"player {P.GetHealth()} dead {P.IsDead()} {P.transform.position} wolf {wolf.transform.position}");
        }
    }
}
