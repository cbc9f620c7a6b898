/*
 * Tests what a companion does once it is out of its core, and holds the Play helpers that capture
 * and companion tests share. Play drives the game as a player would. It sets keys, mouse buttons
 * and axes, steps frames, and returns everything written to the console meanwhile. The tests match
 * that text, so a changed message breaks them. Tests that shorten a Plugin timer put it back in a
 * finally block because the Host lives across all tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Selnovia.Tests
{
    public class CompanionTests : IClassFixture<Host>
    {
        private readonly Host m_host;

        public CompanionTests(Host host)
        {
            m_host = host;
            // Runs before each test, like the capture tests' constructor.
            Play.Fresh(host);
        }

        private Player P => m_host.Player;

        /// <summary>
        /// Catches a fresh creature and throws its new core at once, returning the creature that
        /// came out.
        /// </summary>
        private Character Out(string creature = "Boar") => Play.Release(m_host, Play.Catch(m_host, creature));

        /// <summary>
        /// A hit with only blunt damage. The attacker may be null for a blow from nobody.
        /// </summary>
        private static HitData Blow(float blunt, Character attacker = null)
        {
            var hit = new HitData();
            hit.m_damage.m_blunt = blunt;
            hit.SetAttacker(attacker);
            return hit;
        }

        [Fact]
        public void CoresInTheBagHealAndOnlyMaxActiveCompanionsStayOut()
        {
            Character boar = Out();
            // Deals 60% of max health, then R recalls the boar, so the core keeps its health below
            // 0.9.
            boar.Damage(Blow(boar.GetMaxHealth() * 0.6f));
            Play.Press(KeyCode.R);
            ItemDrop.ItemData core = Play.Item(P, "CB_SoulSelnoVia");
            Assert.True(Capture.CurrentHealth(core) < 0.9f);
            // With a full heal over 10 s, 24 frames of 0.5 s (12 s) are enough. The finally block
            // sets it back to 60 even when an assertion fails.
            Plugin.SecondsToFullHeal.Value = 10f;
            try
            {
                Assert.Contains("Your Boar is fully rested", Play.Run(null, 24, 0.5f));
                Assert.Equal(1f, Capture.CurrentHealth(core));
            }
            finally
            {
                Plugin.SecondsToFullHeal.Value = 60f;
            }

            ItemDrop.ItemData other = Play.Catch(m_host, "Boar");
            Character first = Play.Release(m_host, core);
            // Releasing a second core while the first companion is out sends the first back. Only
            // one companion is then counted as P's and only one core carries KOut.
            string said = Play.Throw(P, other, 60f) + Play.Run(null, 3, 1f);
            Assert.Contains("Your Boar returned to its core. Only one companion can be out at a time.", said);
            Assert.False(first);
            Assert.Single(Character.GetAllCharacters(), Progression.IsMine);
            Assert.Single(Play.Cores(P), c => c.m_customData.ContainsKey(Capture.KOut));

            // A follower that lost sight of its owner picks the owner up again.
            var ai = (MonsterAI)Character.GetAllCharacters().Single(Progression.IsMine).GetBaseAI();
            // Clearing the follow target and running three 1-second frames must give P back as the
            // target.
            ai.SetFollowTarget(null);
            Play.Run(null, 3, 1f);
            Assert.Equal(P.gameObject, ai.GetFollowTarget());
        }

        [Fact]
        public void ALethalHitKnocksTheCompanionOutIntoItsCoreUntilItRecovers()
        {
            Character boar = Out();
            // 10000 blunt is lethal. Instead of dying, the boar leaves the world and its core is
            // marked knocked out at 0%.
            string said = Play.Run(() => boar.Damage(Blow(10000f)), 3);
            Assert.Contains("Your Boar was knocked out and is recovering in its core.", said);
            Assert.False(boar);
            ItemDrop.ItemData core = Play.Item(P, "CB_SoulSelnoVia");
            Assert.True(Knockout.IsKnockedOut(core));
            Assert.Contains("KNOCKED OUT</color>: recovering 0%", core.GetTooltip());

            // A knocked-out core stays shut when thrown.
            Assert.DoesNotContain("Go, Boar!", Play.Throw(P, core, 60f));
            // No companion of any owner appeared from the shut core.
            Assert.Empty(Character.GetAllCharacters().Where(Progression.IsCompanion));

            // 10 s of recovery against 12 s simulated. The finally block sets it back to 120.
            Plugin.KnockoutRecoverySeconds.Value = 10f;
            try
            {
                Assert.Contains("Your Boar has recovered and is ready to fight!", Play.Run(null, 24, 0.5f));
            }
            finally
            {
                Plugin.KnockoutRecoverySeconds.Value = 120f;
            }
            core = Play.Item(P, "CB_SoulSelnoVia");
            Assert.False(Knockout.IsKnockedOut(core));
            Assert.Contains("Go, Boar!", Play.Throw(P, core, 60f));
        }

        [Fact]
        public void ACompanionLeftOutByAnEarlierSessionGoesBackIntoItsCore()
        {
            Character boar = Out();
            // A session mark that differs from the running one makes the companion count as left
            // by an earlier run. Within three frames it is returned to its core.
            boar.m_nview.GetZDO().Set(Lifecycle.ZSession, "an-earlier-run");
            Assert.Contains("Your Boar came back into its core.", Play.Run(null, 3, 1f));
            Assert.False(boar);
            Assert.False(Play.Item(P, "CB_SoulSelnoVia").m_customData.ContainsKey(Capture.KOut));

            // A companion that vanished from the world gives its core back too.
            boar = Play.Release(m_host, Play.Item(P, "CB_SoulSelnoVia"));
            Play.Run(null, 3, 1f);
            // Destroying the companion outside the mod's own recall must still clear the core's
            // KOut within three frames.
            ZNetScene.instance.Destroy(boar.gameObject);
            Assert.Contains("Your Boar is back in its core.", Play.Run(null, 3, 1f));
            Assert.False(Play.Item(P, "CB_SoulSelnoVia").m_customData.ContainsKey(Capture.KOut));
        }

        [Fact]
        public void ACompanionNearbyGivesItsAspectsBond()
        {
            Out("Boar 1 Fire");
            Play.Run(null, 3, 1f);
            // The bond effect is named CB_Bond_ plus the aspect and looked up by its stable hash.
            Assert.True(P.GetSEMan().HaveStatusEffect("CB_Bond_Fire".GetStableHashCode()));
        }

        [Fact]
        public void TheCommandWheelOrdersTheCompanion()
        {
            Character boar = Out();
            // Angles are clockwise from up: 72° gives Stay, 216° gives passive, 0° gives Follow
            // again.
            Assert.Contains("Your Boar stays here.", Play.Wheel(72f));
            Assert.Equal(CompanionCommands.Stay, CompanionCommands.ModeOf(boar));
            Assert.Contains("Your Boar won't start fights.", Play.Wheel(216f));
            Assert.True(CompanionCommands.IsPassive(boar));
            Assert.Contains("Your Boar follows you.", Play.Wheel(0f));
            Assert.Equal(CompanionCommands.Follow, CompanionCommands.ModeOf(boar));
        }

        [Fact]
        public void FMountsAndDismountsALargeCompanion()
        {
            Character boar = Out();
            // Looking 20° down points at the boar, which is the target for F, and for E in the
            // petting test.
            Play.Look(P, 20f);
            Assert.Contains("Riding Your Boar.", Play.Press(KeyCode.F));
            Assert.IsType<CoreMount>(P.GetDoodadController());
            Assert.True(P.IsAttached());
            Assert.Equal(P.GetPlayerID(), boar.m_nview.GetZDO().GetLong(CoreMount.ZRider));

            Vector3 from = boar.transform.position;
            // W held for 50 frames of 0.02 s, one simulated second, must move the boar more than 1
            // m.
            Play.Run(() => Input.SetKey(KeyCode.W, true), 50);
            Input.SetKey(KeyCode.W, false);
            Assert.True(Vector3.Distance(from, boar.transform.position) > 1f);

            Character foe = Play.Spawn(m_host, "Greydwarf");
            // The foe stands 2 m ahead of the boar. A one-frame left click while riding must hurt
            // it.
            foe.transform.position = boar.transform.position + boar.transform.forward * 2f;
            Play.Run(() => Input.SetMouseButton(0, true), 1);
            Play.Run(() => Input.SetMouseButton(0, false), 10);
            Assert.True(foe.GetHealth() < foe.GetMaxHealth()); // the ridden boar's attack

            Play.Press(KeyCode.F);
            Assert.Null(P.GetDoodadController());
            Assert.False(P.IsAttached());
        }

        [Fact]
        public void UsingYourCompanionPetsIt()
        {
            Character boar = Out();
            // Half health leaves room for petting to show a heal.
            boar.SetHealth(boar.GetMaxHealth() * 0.5f);
            Play.Look(P, 20f);
            string said = Play.Press(KeyCode.E);
            Assert.Contains("<color=#ff8fb1>♥", said);
            Assert.True(Progression.Friend(boar) > 5f);
            Assert.True(boar.GetHealth() > boar.GetMaxHealth() * 0.5f);
        }

        [Fact]
        public void CombatRulesCombineElementsAndSpareBuildings()
        {
            // Lightning on a wet creature conducts: twice the damage.
            Character deer = Play.Spawn(m_host, "Deer 1 Stone");
            // A hit of 1 lightning, used once dry and once wet to compare the damage taken.
            HitData Zap() { var h = new HitData(); h.m_damage.m_lightning = 1f; return h; }
            float hp = deer.GetHealth();
            deer.Damage(Zap());
            float dry = hp - deer.GetHealth();
            deer.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet);
            hp = deer.GetHealth();
            string said = Play.Run(() => deer.Damage(Zap()), 1);
            // Wet doubles it: if the dry hit took d health, the wet one must take 2d, to three
            // decimals.
            Assert.Equal(2f * dry, hp - deer.GetHealth(), 3);
            Assert.Contains("combo Conduct!", said);

            // A companion's blow leaves a player's building standing; the player's own does not.
            Character boar = Out();
            GameObject wall = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("wood_wall"), P.transform.position + Vector3.right * 3f, Quaternion.identity);
            WearNTear wnt = wall.GetComponent<WearNTear>();
            // Setting P as creator makes the wall a player's building. The boar's 50 blunt leaves
            // it whole, while P's own blow damages it.
            wall.GetComponent<Piece>().SetCreator(P.GetPlayerID());
            float full = wnt.GetHealth();
            wnt.Damage(Blow(50f, boar));
            Assert.Equal(full, wnt.GetHealth());
            wnt.Damage(Blow(50f, P));
            Assert.True(wnt.GetHealth() < full);
        }

        [Fact]
        public void APassiveCompanionLetsGoOfItsTargetAndACompanionLeavesItsPack()
        {
            Character boar = Out();
            var ai = (MonsterAI)boar.GetBaseAI();
            Character deer = Play.Spawn(m_host, "Deer");
            Play.Wheel(216f);
            int aimed = 0;
            for (int i = 0; i < 100; i++)
            {
                // The target is set again every frame. A passive companion must drop it during the
                // step in nearly all 100 frames.
                ai.m_targetCreature = deer;
                Frames.Step();
                if (ai.m_targetCreature != null) aimed++;
            }
            Assert.True(aimed < 5, aimed + " frames with a target");

            Character wild = Play.Spawn(m_host, "Boar");
            // The same group normally makes creatures allies. The test requires the companion to
            // be an enemy of the wild boar while two wild boars stay friends.
            boar.m_group = wild.m_group = "boars";
            Assert.True(BaseAI.IsEnemy(boar, wild));
            Character other = Play.Spawn(m_host, "Boar");
            other.m_group = "boars";
            Assert.False(BaseAI.IsEnemy(other, wild));
        }
    }

    /// <summary>What a player does with cores and companions, for the capture, companion and progression tests.</summary>
    internal static class Play
    {
        /// <summary>Runs an action, then some frames; returns what was printed.</summary>
        public static string Run(Action act, int frames = 2, float dt = 0.02f)
        {
            // Swaps the console writer for a StringWriter and restores it in finally, so a
            // throwing action can't leave output redirected.
            var old = System.Console.Out;
            var output = new StringWriter();
            System.Console.SetOut(output);
            try
            {
                act?.Invoke();
                Frames.Run(frames, dt);
            }
            finally
            {
                System.Console.SetOut(old);
            }
            return output.ToString();
        }

        /// <summary>Presses a key for one frame.</summary>
        public static string Press(KeyCode key, int frames = 3)
        {
            // Holds the key for one frame, then releases it for the given frames. The output of
            // both runs is joined.
            return Run(() => Input.SetKey(key, true), 1) + Run(() => Input.SetKey(key, false), frames);
        }

        /// <summary>Holds V, moves the mouse towards the option at that angle (0 up, clockwise) and lets go.</summary>
        public static string Wheel(float angle)
        {
            float a = angle * Mathf.Deg2Rad;
            // Sine drives X and cosine drives Y, so 0° gives (0, 100) up and 90° gives (100, 0)
            // right. For 216° this gives about (−59, −81), lower left.
            return Run(() => Input.SetKey(KeyCode.V, true), 1)
                + Run(() => { Input.SetAxis("Mouse X", Mathf.Sin(a) * 100f); Input.SetAxis("Mouse Y", Mathf.Cos(a) * 100f); }, 1)
                + Run(() => { Input.SetAxis("Mouse X", 0f); Input.SetAxis("Mouse Y", 0f); Input.SetKey(KeyCode.V, false); }, 2);
        }

        /// <summary>Turns the view to look down by pitch degrees (up when negative).</summary>
        public static void Look(Player p, float pitch) => p.SetMouseLook(new Vector2(0f, p.m_lookPitch - pitch));

        /// <summary>Equips a core and throws it with a left click, looking down by pitch degrees.</summary>
        public static string Throw(Player p, ItemDrop.ItemData core, float pitch = 0f)
        {
            p.EquipItem(core);
            Look(p, pitch);
            try
            {
                // Clicks for one frame, then runs 300 frames (6 s at the default dt) so the flight
                // and its result can finish.
                return Run(() => Input.SetMouseButton(0, true), 1) + Run(() => Input.SetMouseButton(0, false), 300);
            }
            finally
            {
                Look(p, 0f);
            }
        }

        /// <summary>A creature from "selnovia spawn &lt;args&gt;", 6 m in front of the player.</summary>
        public static Character Spawn(Host h, string args)
        {
            // Takes a snapshot of the existing characters and returns the first one not in it.
            // First throws if the command spawned nothing.
            var before = new HashSet<Character>(Character.GetAllCharacters());
            h.Type("selnovia spawn " + args);
            return Character.GetAllCharacters().First(c => !before.Contains(c));
        }

        public static ItemDrop.ItemData Item(Player p, string prefab)
        {
            // Gives the last matching item in inventory order, or null when none matches.
            return p.GetInventory().GetAllItems().LastOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
        }

        /// <summary>
        /// Bound cores are the items whose custom data holds the captured prefab.
        /// </summary>
        public static List<ItemDrop.ItemData> Cores(Player p) => p.GetInventory().GetAllItems().FindAll(i => i.m_customData.ContainsKey(Capture.KPrefab));

        /// <summary>Catches a spawned creature with a Soul Core (AlwaysCapture on); returns the new bound core.</summary>
        public static ItemDrop.ItemData Catch(Host h, string spawnArgs)
        {
            var before = Cores(h.Player);
            h.Type("selnovia always on");
            Spawn(h, spawnArgs);
            h.Type("selnovia give 1");
            Throw(h.Player, Item(h.Player, "CB_SoulCore"));
            h.Type("selnovia always off");
            // Compares against the bound cores held before, so an earlier catch is not returned.
            // First throws if the catch failed.
            return Cores(h.Player).First(c => !before.Contains(c));
        }

        /// <summary>Throws a bound core at the ground before the player; returns the companion that came out.</summary>
        public static Character Release(Host h, ItemDrop.ItemData core)
        {
            var before = new HashSet<Character>(Character.GetAllCharacters());
            Throw(h.Player, core, 60f);
            // Throws the core 60° down at the ground ahead. Gives null when no companion appeared,
            // for example from a knocked-out core.
            return Character.GetAllCharacters().FirstOrDefault(c => !before.Contains(c) && Progression.IsCompanion(c));
        }

        /// <summary>No creatures or items about, an empty bag, no chance alphas.</summary>
        public static void Fresh(Host h)
        {
            // A zero alpha chance keeps spawned creatures from turning alpha at random and
            // changing capture odds.
            Plugin.AlphaChance.Value = 0f;
            h.Player.SetHealth(h.Player.GetMaxHealth());
            Look(h.Player, 0f);
            h.Player.UnequipAllItems();
            h.Player.GetInventory().RemoveAll();
            // Loops over a copy, so destroying characters can't disturb the loop. Players are
            // kept.
            foreach (Character c in Character.GetAllCharacters().ToList())
            {
                if (!c.IsPlayer()) ZNetScene.instance.Destroy(c.gameObject);
            }
            foreach (ItemDrop d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                ZNetScene.instance.Destroy(d.gameObject);
            }
            // Two frames let the destroyed objects go before the test starts.
            Frames.Run(2);
        }
    }
}
