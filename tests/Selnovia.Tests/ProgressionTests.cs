/*
 * Tests companion progression on a live game host. Each test releases a companion from a caught
 * core, then feeds it experience through kills, console commands or key presses, and checks its
 * level, rank, stats, hover text, evolution and food. The constructor calls Play.Fresh on the
 * shared Host before every test, because xUnit builds a new class instance per test while one Host
 * serves the whole class.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Selnovia.Tests
{
    public class ProgressionTests : IClassFixture<Host>
    {
        private readonly Host m_host;

        public ProgressionTests(Host host)
        {
            m_host = host;
            Play.Fresh(host);
        }

        private Player P => m_host.Player;

        /// <summary>
        /// Catches the named creature and releases it, returning the live companion. The default is
        /// Boar. Names such as "Deer 3" or "Boar 1 Fire" are passed through unchanged.
        /// </summary>
        private Character Out(string creature = "Boar") => Play.Release(m_host, Play.Catch(m_host, creature));

        private static void Kill(Character victim, Character by)
        {
            var hit = new HitData();
            // 100000 blunt damage is enough for a one-hit kill. SetAttacker credits the kill to
            // `by`, and that credit is what decides who earns the experience.
            hit.m_damage.m_blunt = 100000f;
            hit.SetAttacker(by);
            victim.Damage(hit);
        }

        [Fact]
        public void KillsGiveXpByTheVictimsStrengthAndPlayerKillsAreShared()
        {
            Character boar = Out();
            Kill(Play.Spawn(m_host, "Deer"), boar);
            float one = Progression.Xp(boar);
            Assert.True(one > 0f);
            // A kill raises friendship as well as experience, here above 5.
            Assert.True(Progression.Friend(boar) > 5f);

            // A three-star victim is worth three times as much; a kill by the player gives 40 % to companions near it.
            Kill(Play.Spawn(m_host, "Deer 3"), boar);
            float four = Progression.Xp(boar);
            // Worked numbers: the first Deer gave `one`. The three-star Deer adds 3 × one, so the
            // total must be 4 × one, compared to three decimals.
            Assert.Equal(4f * one, four, 3);
            Kill(Play.Spawn(m_host, "Deer"), P);
            // The player is credited with this kill, so the nearby boar gets only 0.4 × one on top
            // of `four`.
            Assert.Equal(four + 0.4f * one, Progression.Xp(boar), 3);
        }

        [Fact]
        public void LevelsRaiseHealthAndPassingAStageGrowsAndAnnouncesIt()
        {
            Character boar = Out();
            float health = boar.GetMaxHealth();
            float size = boar.transform.localScale.x;
            // Measures the boar's damage as the health the player loses from a fixed 2-blunt hit
            // credited to the boar. Calling it again after levelling shows the damage scaling.
            float Bite()
            {
                float hp = P.GetHealth();
                var hit = new HitData();
                hit.m_damage.m_blunt = 2f;
                hit.SetAttacker(boar);
                P.Damage(hit);
                return hp - P.GetHealth();
            }
            float bite = Bite();
            Assert.True(bite > 0f);
            Assert.StartsWith("<color=#cfcfcf>Lv 1</color> ", boar.GetHoverName());
            // Level 1 shows 0 of the 20 XP needed for level 2.
            Assert.Contains("Level 1  ·  XP 0/20", boar.GetHoverText());
            Assert.Contains("[<color=yellow><b>E</b></color>] Pet  [<color=yellow><b>G</b></color>] Feed  [<color=yellow><b>N</b></color>] Name", boar.GetHoverText());

            // Stage 2 starts at level 8: 1446 XP; 2000 stays short of the next stage whatever its traits.
            string said = m_host.Type("selnovia xp 2000", 150);
            int level = Progression.Level(boar);
            Assert.InRange(level, 8, 15);
            Assert.Contains($"Your Boar reached level {level}!", said);
            Assert.Contains("Your Boar grew into the rank of Seasoned!", said);
            Assert.Contains($"Lv {level}</color> <color=#ffe08a>Seasoned</color>", boar.GetHoverName());
            // Health scales by 8 % per level above 1, times 1.15 for the rank. At level 8 that is
            // 1.56 × 1.15 = 1.794 times the starting health.
            Assert.Equal(health * (1f + 0.08f * (level - 1)) * 1.15f, boar.GetMaxHealth(), 2);
            // Reaching Seasoned enlarges the model by 8 %.
            Assert.Equal(size * 1.08f, boar.transform.localScale.x, 3);
            // Damage scales by 6 % per level, times 1.15. At level 8 that is 1.42 × 1.15 = 1.633
            // times the first bite.
            Assert.Equal(bite * (1f + 0.06f * (level - 1)) * 1.15f, Bite(), 3);
        }

        [Fact]
        public void ACompanionTakesItsNextFormAtItsLevel()
        {
            Character greyling = Out("Greyling");
            // The core id is read before evolving, so the new body can be shown to belong to the
            // same core.
            string coreId = greyling.m_nview.GetZDO().GetString(Companions.ZCoreId);
            string said = m_host.Type("selnovia level 5");
            Assert.Contains("Your Greyling evolved into Greydwarf!", said);
            // A destroyed Unity object compares as false, so this asserts the Greyling body was
            // removed.
            Assert.False(greyling);
            // Single also checks that exactly one of the player's companions exists after
            // evolving.
            Character next = Character.GetAllCharacters().Single(Progression.IsMine);
            Assert.Equal("Greydwarf", Utils.GetPrefabName(next.gameObject));
            Assert.Equal(5, Progression.Level(next));
            Assert.Equal(coreId, next.m_nview.GetZDO().GetString(Companions.ZCoreId));
        }

        [Fact]
        public void AtTheLastLevelXpStops()
        {
            Character boar = Out();
            // The companion is jumped to level 30 first. The large XP grant afterwards must then
            // add nothing.
            m_host.Type("selnovia level 30");
            m_host.Type("selnovia xp 100000");
            Assert.Equal(Progression.MaxLevel, Progression.Level(boar));
            // The hover text reads Level 30, so MaxLevel is expected to equal 30, with stored XP
            // held at 0.
            Assert.Equal(0f, Progression.Xp(boar));
            Assert.Contains("Level 30  ·  XP MAX", boar.GetHoverText());
        }

        [Fact]
        public void GFeedsTheFavouriteFoodAndNNamesTheCompanion()
        {
            // A Fire-aspected level 1 boar, whose favourite food the next lines show to be cooked
            // meat.
            Character boar = Out("Boar 1 Fire");
            P.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("CookedMeat"), 2);
            Play.Look(P, 20f);
            Assert.Contains("Your Boar loves Cooked meat! Friendship", Play.Press(KeyCode.G));
            Assert.True(Progression.Friend(boar) >= 17f);
            // One of the two cooked meats was eaten.
            Assert.Equal(1, P.GetInventory().CountItems("$item_cookedmeat"));
            // A second feed straight away is refused.
            Assert.Contains("Your Boar isn't hungry yet.", Play.Press(KeyCode.G));

            Play.Press(KeyCode.N);
            Assert.True(TextInput.IsVisible());
            // The name is written into the input field directly, and Return then confirms it.
            TextInput.instance.m_inputField.text = "Ember";
            Assert.Contains("Your companion is now called Ember", Play.Press(KeyCode.Return));
            Assert.StartsWith("<color=orange>Ember</color>", boar.GetHoverName());
        }
    }
}
