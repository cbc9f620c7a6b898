using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Selnovia.Tests
{
    public class TwScratchTests : IClassFixture<Host>
    {
        private readonly Host m_host;
        public TwScratchTests(Host host) { m_host = host; }

        [Fact]
        public void Probe()
        {
            var o = new StringWriter();
            Frames.Run(150);
            foreach (var s in Object.FindObjectsByType<SkyShrine>(FindObjectsSortMode.None)) o.WriteLine("shrine " + s.Label + " " + s.Cluster + " " + s.transform.position + " active " + s.gameObject.activeInHierarchy);
            foreach (var g in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.name == "CB_SkyShrine")) o.WriteLine("go " + g.position + " " + g.gameObject.activeInHierarchy + " comps " + string.Join(",", g.GetComponentsInChildren<Component>(true).Select(c => c.GetType().Name)));
            o.WriteLine("player " + m_host.Player.transform.position);
            o.WriteLine("fog " + RenderSettings.fogColor + " clutter " + string.Join(",", ClutterSystem.instance.m_clutter.Select(c => c.m_name + ":" + c.m_biome + ":" + (c.m_prefab ? c.m_prefab.name : "-"))));
            o.WriteLine("particles " + string.Join(",", Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None).Select(p => p.name + ":" + p.isPlaying)));
            File.WriteAllText("/tmp/tw/probe.txt", o.ToString());
        }
    }
}
