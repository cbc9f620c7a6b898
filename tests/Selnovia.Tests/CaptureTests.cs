/*
 * Checks soul-core capture: the recipes, throwing a core, binding a hit creature into a
 * CB_SoulSelnoVia item, the chance formula, refusals, and release and recall. The tests play
 * through chat commands typed on the shared Host, plus Play helpers that simulate input and return
 * printed output. Tests that turn on "selnovia always on" to force a catch turn it off again
 * straight after. This matters because the Host lives across all tests.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Selnovia.Tests
{
    public class CaptureTests : IClassFixture<Host>
    {
        private readonly Host m_host;

        public CaptureTests(Host host)
        {
            m_host = host;
            // xUnit builds a new instance for every test, so Fresh clears creatures, items and the
            // bag before each one.
            Play.Fresh(host);
        }

        private Player P => m_host.Player;

        [Fact]
        public void SoulCoresComeInEightCraftableTiersAndAMissedThrowDropsTheCore()
        {
            string[] tiers = { "CB_StoneCore", "CB_SoulCore", "CB_BogCore", "CB_FrostCore", "CB_SunCore", "CB_MistCore", "CB_MoltenCore", "CB_GlacialCore" };
            // The ?. turns a missing recipe into a null assertion failure instead of an exception.
            Assert.All(tiers, t => Assert.NotNull(ObjectDB.instance.GetRecipe(t)?.m_craftingStation));
            Recipe stone = ObjectDB.instance.GetRecipe("CB_StoneCore");
            Assert.Equal("piece_workbench", stone.m_craftingStation.name);
            // The resources are compared in order, as "prefab amount" strings.
            Assert.Equal(new[] { "Stone 4", "GreydwarfEye 2" }, stone.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount));

            // Judged by the reply, "give 1 1" yields a Stone Soul Core, while plain "give 1" in
            // the other tests yields a CB_SoulCore.
            Assert.Contains("Gave 1 Stone Soul Core", m_host.Type("selnovia give 1 1"));
            // Fresh left nothing to hit, so the throw misses. The core must leave the bag and lie
            // as an ItemDrop within 10 m.
            Play.Throw(P, Play.Item(P, "CB_StoneCore"), 20f);
            Assert.Null(Play.Item(P, "CB_StoneCore"));
            Assert.Contains(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None),
                d => d.m_itemData.m_dropPrefab?.name == "CB_StoneCore" && Vector3.Distance(d.transform.position, P.transform.position) < 10f);
        }

        [Fact]
        public void AThrownCoreBindsTheCreatureItHits()
        {
            m_host.Type("selnovia always on");
            Character boar = Play.Spawn(m_host, "Boar 1 Fire");
            m_host.Type("selnovia give 1");
            string said = Play.Throw(P, Play.Item(P, "CB_SoulCore"));
            m_host.Type("selnovia always off");

            Assert.Contains("Captured <color=#ff6a2a>Fire</color> Boar!", said);
            // Unity's bool conversion on an Object is false once it is destroyed, so this checks
            // that the captured boar left the world.
            Assert.False(boar);
            Assert.Null(Play.Item(P, "CB_SoulCore"));
            // The bound core records the prefab, the core used, the aspect as the enum's integer
            // text, and the creature's level under "cb.clvl".
            var data = Play.Item(P, "CB_SoulSelnoVia").m_customData;
            Assert.Equal("Boar", data[Capture.KPrefab]);
            Assert.Equal("CB_SoulCore", data[Capture.KCore]);
            Assert.Equal(((int)Aspect.Fire).ToString(), data[Capture.KAspect]);
            Assert.Equal("1", data["cb.clvl"]);
        }

        [Fact]
        public void ACoreTooWeakForTheCreatureBouncesOffWithWhatItNeeds()
        {
            m_host.Type("selnovia always on");
            Character hare = Play.Spawn(m_host, "Hare");
            m_host.Type("selnovia give 1 1");
            string said = Play.Throw(P, Play.Item(P, "CB_StoneCore"));
            m_host.Type("selnovia always off");

            // A hare needs the fifth tier. A Stone core bounces off, the hare stays (Unity bool
            // true), and no bound core appears.
            Assert.Contains("Hare needs a Sun Soul Core or better", said);
            Assert.True(hare);
            Assert.Null(Play.Item(P, "CB_SoulSelnoVia"));
        }

        [Fact]
        public void CaptureChanceFollowsHealthLevelTierAndAlpha()
        {
            Character boar = Play.Spawn(m_host, "Boar");
            // Takes P as the catcher and looks the core's tier up by its prefab name.
            float Chance(Character c, string core) => Capture.CaptureChance(c, P, CoreTiers.ByPrefab(core));

            // Full health: the base chance at the creature's own tier, more with each tier above it.
            Assert.Equal(0.25f, Chance(boar, "CB_StoneCore"), 3);
            Assert.Equal(0.5f, Chance(boar, "CB_SoulCore"), 3);
            Assert.Equal(0.7f, Chance(boar, "CB_BogCore"), 3);
            Assert.Equal(0.9f, Chance(boar, "CB_FrostCore"), 3);
            // Near death it rises towards ChanceNearDeath; higher levels divide it by the root of the level.
            boar.SetHealth(boar.GetMaxHealth() * 0.001f);
            // At 0.1% health a Stone core's chance reaches 0.9 to two decimals, against 0.25 at
            // full health.
            Assert.Equal(0.9f, Chance(boar, "CB_StoneCore"), 2);
            boar.SetLevel(4);
            boar.SetHealth(boar.GetMaxHealth());
            // Level 4 at full health gives 0.25 / √4 = 0.125.
            Assert.Equal(0.125f, Chance(boar, "CB_StoneCore"), 3);

            // An untamed alpha counts a tier higher and is much harder to catch.
            m_host.Type("selnovia alpha Boar");
            Character alpha = Character.GetAllCharacters().Last(c => Genes.IsAlpha(c));
            // A Stone core is now one tier under, so the chance is 0.25 base × 0.5 × 0.35 for the
            // alpha, about 0.044. A Soul core matches its tier and drops the 0.5.
            Assert.Equal(0.25f * 0.5f * 0.35f, Chance(alpha, "CB_StoneCore"), 3);
            Assert.Equal(0.25f * 0.35f, Chance(alpha, "CB_SoulCore"), 3);

            // Two tiers under the creature the core can't hold it; the debug switch always catches.
            Character hare = Play.Spawn(m_host, "Hare");
            // The hare needs the fifth tier (Sun). Bog is the third, so it is two tiers under and
            // the chance is exactly 0.
            Assert.Equal(0f, Chance(hare, "CB_BogCore"));
            m_host.Type("selnovia always on");
            Assert.Equal(1f, Chance(hare, "CB_BogCore"));
            m_host.Type("selnovia always off");
        }

        [Fact]
        public void NoCoreBindsAPlayerOrSomeoneElsesCompanion()
        {
            CoreTier soul = CoreTiers.ByPrefab("CB_SoulCore");
            // CannotCapture returns the refusal message as text. Here P aims at itself.
            Assert.Equal("You cannot bind a Viking.", Capture.CannotCapture(P, P, soul));

            Character boar = Play.Spawn(m_host, "Boar");
            boar.SetTamed(true);
            // Writes P's ID plus one as the owner, so the tamed boar belongs to another player ID.
            boar.m_nview.GetZDO().Set(Companions.ZOwner, P.GetPlayerID() + 1);
            Assert.Equal("That companion is bound to someone else.", Capture.CannotCapture(boar, P, soul));
        }

        [Fact]
        public void ABoundCoreReleasesItsCompanionAndRecallBringsItBack()
        {
            Play.Catch(m_host, "Boar");
            Character boar = Play.Release(m_host, Play.Item(P, "CB_SoulSelnoVia"));
            Assert.NotNull(boar);
            Assert.True(boar.IsTamed());
            Assert.Equal(P.GetPlayerID(), boar.m_nview.GetZDO().GetLong(Companions.ZOwner));
            string coreId = boar.m_nview.GetZDO().GetString(Companions.ZCoreId);
            // While a companion is out, the core's KOut entry holds the same ID as the companion's
            // ZCoreId. This links the item to the creature.
            Assert.Equal(coreId, Play.Item(P, "CB_SoulSelnoVia").m_customData[Capture.KOut]);

            Assert.Contains("Your Boar returned to its core.", Play.Press(KeyCode.R));
            Assert.False(boar);
            Assert.False(Play.Item(P, "CB_SoulSelnoVia").m_customData.ContainsKey(Capture.KOut));
            // A second R with nothing out gives a different message rather than a recall.
            Assert.Contains("You have no companion out.", Play.Press(KeyCode.R));

            // Its own core thrown at it calls it back as well.
            boar = Play.Release(m_host, Play.Item(P, "CB_SoulSelnoVia"));
            // Throwing the core at the companion (45° down) recalls it just as R does.
            Assert.Contains("Your Boar returned to its core.", Play.Throw(P, Play.Item(P, "CB_SoulSelnoVia"), 45f));
            Assert.False(boar);
        }

        [Fact]
        public void TheCoreTooltipShowsTierOrTheBoundCreature()
        {
            m_host.Type("selnovia give 1 3");
            string empty = Play.Item(P, "CB_BogCore").GetTooltip();
            // This is the tooltip of an empty tier-3 (Bog) core before any catch.
            Assert.Contains("<color=orange>Tier 3</color> (Swamp)  ·  Catch x1.5", empty);
            Assert.Contains("Holds creatures up to the Mountain", empty);

            Play.Catch(m_host, "Boar 1 Stone");
            string bound = Play.Item(P, "CB_SoulSelnoVia").GetTooltip();
            Assert.Contains("<color=orange>Bound:</color>", bound);
            Assert.Contains("Boar</color>", bound);
            Assert.Contains("Health: <color=#8fe08f>100% (rested)</color>", bound);
            // A fresh catch starts at friendship 5. CompanionTests checks that petting raises it
            // above 5.
            Assert.Contains("Level 1  ·  Friendship 5/100", bound);

            Play.Release(m_host, Play.Item(P, "CB_SoulSelnoVia"));
            // Once released, the tooltip switches from the bound creature to the recall hint.
            Assert.Contains("Out with you</color>: press R to recall", Play.Item(P, "CB_SoulSelnoVia").GetTooltip());
        }
    }
}
