using System;
using System.IO;
using System.Linq;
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
        /// <summary>
        /// A fresh folder for each host, so files from one test class never reach another. It is
        /// deleted on Dispose.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "selnovia-tests", Guid.NewGuid().ToString("N"));

        public Host() : this(true) { }

        /// <summary>beforeWorld runs once the plug-in is loaded, before the world starts (a setting a new world reads);
        /// mods are other plug-ins the player has installed, loaded after this one.</summary>
        protected Host(bool licensed, Action beforeWorld = null, params Type[] mods)
        {
            // Set before the plug-in loads, so whatever it reads from this variable at load points
            // into Root.
            Environment.SetEnvironmentVariable("SELNOVIA_BEPINEX_ROOT", Root);
            UnityEngine.Random.InitState(20261210); // the same rolls each run
            // Must be set before LoadPlugin. UnlicensedHost passes false here.
            License.s_assumeLicensedForTests = licensed;
            Chainloader.LoadPlugin(typeof(Plugin));
            // Other mods load after this plug-in, in the order given.
            foreach (Type mod in mods) Chainloader.LoadPlugin(mod);
            GameHost.Boot();
            // Raised before beforeWorld, so a setup step such as OldMarketHost.Save can already
            // read item prefabs from ObjectDB.
            PrefabManager.RaiseVanillaPrefabsAvailable();
            beforeWorld?.Invoke();
            Player = GameHost.StartWorld();
            Frames.Run(10);
        }

        /// <summary>Types a line into the game console, runs a few frames and returns what was printed.</summary>
        public string Type(string line, int frames = 2)
        {
            // Console output is captured. The finally restores the old writer even if the command
            // throws.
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

        /// <summary>Clicks the (nth) shown button whose label has the text (a button of one of the mod's panels), then runs a few frames.</summary>
        public void Click(string label, int frames = 2, int nth = 0)
        {
            // Only buttons active in the hierarchy count, so buttons of hidden panels or tabs are
            // never clicked.
            var shown = UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Button>(FindObjectsSortMode.None)
                .Where(b => b.gameObject.activeInHierarchy).ToList();
            // The label joins legacy Text and TextMeshPro text. Matching is by substring, so
            // "Sell" also matches a longer label; nth picks among the matches.
            string Label(UnityEngine.UI.Button b) => string.Concat(b.GetComponentsInChildren<UnityEngine.UI.Text>().Select(t => t.text))
                + string.Concat(b.GetComponentsInChildren<TMPro.TMP_Text>().Select(t => t.text));
            // The failure message lists every shown label, so a renamed button is easy to spot.
            var button = shown.Where(b => Label(b).Contains(label)).Skip(nth).FirstOrDefault()
                ?? throw new InvalidOperationException($"No button \"{label}\" among: " + string.Join(" | ", shown.Select(Label)));
            button.onClick.Invoke();
            Frames.Run(frames);
        }

        /// <summary>Types an answer into the game's open text box and presses Enter.</summary>
        public void Answer(string text)
        {
            TextInput.instance.m_inputField.text = text;
            // Return is held for exactly one frame, so the text box sees a single press.
            Input.SetKey(KeyCode.Return, true);
            Frames.Step();
            Input.SetKey(KeyCode.Return, false);
            Frames.Run(2);
        }

        /// <summary>Runs a step of a test and returns what it printed (messages to the player, log lines).</summary>
        public static string Printed(Action step)
        {
            var old = System.Console.Out;
            var output = new StringWriter();
            System.Console.SetOut(output);
            try { step(); }
            finally { System.Console.SetOut(old); }
            return output.ToString();
        }

        /// <summary>Presses a key for one frame.</summary>
        public void Press(KeyCode key)
        {
            Input.SetKey(key, true);
            Frames.Step();
            Input.SetKey(key, false);
            Frames.Run(2);
        }

        /// <summary>The player uses (E) an object, then a few frames run.</summary>
        public void Use(GameObject go)
        {
            Player.Interact(go, false, false);
            Frames.Run(2);
        }

        /// <summary>The player builds a piece at a spot (the game's TryPlacePiece at the placement ghost); returns what was built.</summary>
        public GameObject Build(string prefab, Vector3 at)
        {
            var ghost = new GameObject("ghost");
            ghost.transform.position = at;
            Player.m_placementGhost = ghost;
            // No placement cost, so building needs no materials in the inventory.
            Player.m_noPlacementCost = true;
            // Pieces present before placing are remembered. The built piece is the new one with
            // this prefab name, or null if placement failed.
            var before = UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).ToHashSet();
            Player.TryPlacePiece(ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>());
            Player.m_placementGhost = null;
            UnityEngine.Object.Destroy(ghost);
            Piece built = UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)
                .FirstOrDefault(p => !before.Contains(p) && Utils.GetPrefabName(p.gameObject) == prefab);
            Frames.Run(2);
            return built != null ? built.gameObject : null;
        }

        /// <summary>Another player joins over the network: a peer with a character. Returns the peer.</summary>
        public ZNetPeer Join(string name, long playerId)
        {
            // A character ZDO carrying the player ID, linked from the peer below, so the peer's
            // player ID is found through its character.
            ZDO character = ZDOMan.instance.CreateNewZDO(Player.transform.position, "Player".GetStableHashCode());
            character.Set(ZDOVars.s_playerID, playerId);
            // The peer uid is 1000 + playerId (77 gives 1077), so it never equals the player ID
            // itself.
            var peer = new ZNetPeer(new Socket { Host = name }, false)
                { m_uid = 1000 + playerId, m_playerName = name, m_characterID = character.m_uid };
            ZNet.instance.m_peers.Add(peer);
            return peer;
        }

        /// <summary>A routed call that arrives from a peer (what that player's client sends).</summary>
        public void Send(ZNetPeer from, string method, params object[] args)
        {
            // The call is routed as coming from the peer's uid with no target object, as a
            // client's call would be.
            ZRoutedRpc.instance.HandleRoutedRPC(from.m_uid, ZDOID.None, method, args);
            Frames.Run(2);
        }

        private class Socket : ISocket
        {
            public string Host;
            public string GetHostName() => Host;
            public bool IsConnected() => true;
            public string GetEndPointString() => Host;
        }

        public void Dispose()
        {
            Plugin.StackSize.Value = 0; // the game's own stack sizes again: the vanilla prefabs outlive the host
            // Removes only the patches owned by this plug-in's id.
            new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
            PrefabManager.ResetAll();
            Chainloader.Reset();
            GameHost.Reset();
            License.s_assumeLicensedForTests = false;
            // A locked file is ignored, so cleanup never fails the test run.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>The game and the plug-in as a player without a licence has them.</summary>
    public class UnlicensedHost : Host
    {
        public UnlicensedHost() : base(false) { }
    }
}
