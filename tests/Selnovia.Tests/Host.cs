using System;
using System.IO;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selnovia.Tests
{
    /// <summary>Starts the stand-in game with the plug-in once per test class, as the example does, behind the licence.</summary>
    public class Host : IDisposable
    {
        public readonly Player Player;
        public readonly string Root = Path.Combine(Path.GetTempPath(), "selnovia-tests", Guid.NewGuid().ToString("N"));

        public Host() : this(true) { }

        protected Host(bool licensed)
        {
            Environment.SetEnvironmentVariable("SELNOVIA_BEPINEX_ROOT", Root);
            License.s_assumeLicensedForTests = licensed;
            GameHost.Boot();
            Chainloader.LoadPlugin(typeof(Plugin));
            PrefabManager.RaiseVanillaPrefabsAvailable();
            Player = GameHost.StartWorld();
            Frames.Run(10);
        }

        /// <summary>Types a line into the game console, runs a few frames and returns what was printed.</summary>
        public string Type(string line, int frames = 2)
        {
            var old = System.Console.Out;
            var output = new StringWriter();
            System.Console.SetOut(output);
            try
            {
                global::Console.instance.TryRunCommand(line);
                Frames.Run(frames);
            }
            finally
            {
                System.Console.SetOut(old);
            }
            return output.ToString();
        }

        public void Dispose()
        {
            new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
            PrefabManager.ResetAll();
            Chainloader.Reset();
            GameHost.Reset();
            License.s_assumeLicensedForTests = false;
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>The game and the plug-in as a player without a licence has them.</summary>
    public class UnlicensedHost : Host
    {
        public UnlicensedHost() : base(false) { }
    }
}
