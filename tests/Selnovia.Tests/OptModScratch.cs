using System.Linq;
using UnityEngine;
using Xunit;

namespace Selnovia.Tests
{
    public class OptModScratch : IClassFixture<Host>
    {
        private readonly Host m_host;
        public OptModScratch(Host host) { m_host = host; }

        [Fact]
        public void Scratch()
        {
            var w = new System.IO.StreamWriter("/tmp/om/log.txt"){AutoFlush=true}; var old = System.Console.Out; System.Console.SetOut(w);
            Frames.Run(50); System.Console.WriteLine("TYPE: " + m_host.Type("selnovia skyisland rebuild", 100)); System.Console.WriteLine("TYPE2: " + m_host.Type("selnovia skyisland 1", 300));
            System.Console.SetOut(old);
            var o = new System.IO.StreamWriter("/tmp/om/out.txt");
            o.WriteLine("player at " + m_host.Player.transform.position);
            foreach (var c in Object.FindObjectsByType<Container>(FindObjectsSortMode.None)) o.WriteLine("container " + c.name + " at " + c.transform.position + " items " + c.GetInventory().GetAllItems().Count);
            o.WriteLine("renderers " + Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None).Length);
            o.WriteLine(m_host.Type("selnovia skyisland list"));
            o.WriteLine("gui: " + (InventoryGui.instance != null) + " visible " + InventoryGui.IsVisible());
            o.Close();
        }
    }
}
