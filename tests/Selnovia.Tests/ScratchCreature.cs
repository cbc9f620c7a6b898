using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
namespace Selnovia.Tests
{
    public class ScratchCreatureTests : IClassFixture<Host>
    {
        private readonly Host m_host;
        public ScratchCreatureTests(Host host) { m_host = host; }
        static string F(object o, string n) => o.GetType().GetField(n, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o)?.ToString();
        [Fact]
        public void Dbg()
        {
            Character boar = CreatureTests.Release(m_host.Player, "Boar", 7);
            var ah = boar.GetComponent<AspectHolder>();
            System.Console.WriteLine($"DBG asp {Aspects.Get(boar)} stage {Evolution.StageOf(boar)} applied {F(ah,"m_applied")} m_stage {F(ah,"m_stage")} tintAt {F(ah,"m_tintAt")} time {Time.time} enabled {ah.enabled}");
            System.Console.WriteLine("DBG " + m_host.Type("selnovia level 8", 80));
            System.Console.WriteLine($"DBG asp {Aspects.Get(boar)} stage {Evolution.StageOf(boar)} applied {F(ah,"m_applied")} m_stage {F(ah,"m_stage")} tintAt {F(ah,"m_tintAt")} next {F(ah,"m_nextStageCheck")} time {Time.time} scale {boar.transform.localScale}");
        }
    }
}
