/*
 * Tests creature behaviour: aspect resistances and how aspects reshape damage, specials, alphas,
 * companion stages and boss forms, distance rings, boss credit, and ghost mode. Creatures are made
 * in three ways. Load writes a bare ZDO with aspect keys and lets the scene build it without
 * rolling genes. Release throws a bound core through simulated mouse input. Console spawns are the
 * third way. Hit deals a fixed 100 slash from full health and reports the loss. The constructor
 * sets the alpha chance to zero, feeds a weak player and heals them. Dispose runs after each test
 * and clears characters, drops, two boss keys and the inventory, then returns the player to
 * m_home.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Selnovia.Tests
{
    public class CreatureTests : IClassFixture<Host>, IDisposable
    {
        private readonly Host m_host;
        /// <summary>
        /// The constructor records this and Dispose restores it, since the ring tests move the
        /// player far away.
        /// </summary>
        private readonly Vector3 m_home;

        public CreatureTests(Host host)
        {
            m_host = host;
            m_home = host.Player.transform.position;
            Plugin.AlphaChance.Value = 0f; // no chance alphas (the alpha command still makes one)
            // Eats three cooked meats only when max health is under 100. Otherwise the array is
            // empty and nothing is eaten.
            foreach (string food in host.Player.GetMaxHealth() < 100f ? new[] { "CookedMeat", "CookedDeerMeat", "CookedWolfMeat" } : new string[0])
            {
                Inventory bag = host.Player.GetInventory();
                host.Player.ConsumeItem(bag, bag.AddItem(ObjectDB.instance.GetItemPrefab(food), 1)); // a fed player
            }
            host.Player.SetHealth(host.Player.GetMaxHealth());
        }

        /// <summary>Removes what a test left behind: creatures, cores, the player's walk.</summary>
        public void Dispose()
        {
            // Loops over a copied list, so destroying characters inside the loop does not change
            // the list being walked.
            foreach (Character c in Character.GetAllCharacters().ToList())
            {
                if (c != m_host.Player) ZNetScene.instance.Destroy(c.gameObject);
            }
            // These are the boss keys that the boss-form and boss-credit tests set.
            ZoneSystem.instance.RemoveGlobalKey("defeated_gdking");
            ZoneSystem.instance.RemoveGlobalKey("defeated_bonemass");
            foreach (ItemDrop d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                ZNetScene.instance.Destroy(d.gameObject);
            }
            m_host.Player.GetInventory().RemoveAll();
            m_host.Player.transform.position = m_home;
            m_host.Player.SetHealth(m_host.Player.GetMaxHealth());
            // One frame so the destructions take effect before the next test.
            Frames.Step();
        }

        /// <summary>Runs frames and returns what was printed meanwhile.</summary>
        private static string Run(int frames) => Host.Printed(() => Frames.Run(frames));

        /// <summary>The creature of that prefab that came into the world last.</summary>
        internal static Character Newest(string prefab) =>
            Character.GetAllCharacters().Last(c => Utils.GetPrefabName(c.gameObject) == prefab);

        /// <summary>A creature as the world loads it from its saved ZDO (no genes rolled).</summary>
        internal static Character Load(string prefab, Vector3 at, int aspect, bool shiny = false, int aspect2 = 0)
        {
            // Aspect numbers run from 1 (Fire) to 10 (Arcane), so 2 is Frost and 8 is Stone. The
            // two frames let the scene build the object from the ZDO.
            ZDO saved = ZDOMan.instance.CreateNewZDO(at, prefab.GetStableHashCode());
            saved.Set("cb_aspect", aspect);
            saved.Set("cb_shiny", shiny);
            if (aspect2 != 0) saved.Set("cb_aspect2", aspect2);
            Frames.Run(2);
            return ZNetScene.instance.FindInstance(saved).GetComponent<Character>();
        }

        /// <summary>The player throws a bound core at the ground before them: its companion comes out.</summary>
        internal static Character Release(Player p, string prefab, int level)
        {
            // A bound core records the prefab, the companion level and an hp of "1" in its custom
            // data.
            ItemDrop.ItemData core = p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("CB_SoulSelnoVia"), 1);
            core.m_customData["cb.prefab"] = prefab;
            core.m_customData["cb.clvl"] = level.ToString();
            core.m_customData["cb.hp"] = "1";
            p.EquipItem(core);
            p.AddStamina(p.GetMaxStamina());
            // Pitches the view down, holds the button for one frame to throw, pitches back up,
            // then waits 50 frames for the companion to come out.
            Input.SetAxis("Mouse Y", -60f);
            Input.SetMouseButton(0, true);
            Frames.Step();
            Input.SetMouseButton(0, false);
            Input.SetAxis("Mouse Y", 60f);
            Frames.Step();
            Input.SetAxis("Mouse Y", 0f);
            Frames.Run(50);
            return Character.GetAllCharacters().Last(Progression.IsCompanion);
        }

        /// <summary>A slash of 100 from the attacker at the target; returns the health it cost.</summary>
        private static float Hit(Character target, Character by)
        {
            // Healing first means the returned loss is exactly this hit after the target's
            // modifiers.
            target.SetHealth(target.GetMaxHealth());
            var hit = new HitData();
            hit.m_damage.m_slash = 100f;
            hit.SetAttacker(by);
            target.Damage(hit);
            return target.GetMaxHealth() - target.GetHealth();
        }

        private Vector3 Ahead(float metres) => m_host.Player.transform.position + m_host.Player.transform.forward * metres;

        [Fact]
        public void ASpawnedCreatureWearsItsAspect()
        {
            // Frost is aspect 2. It resists frost, is weak to fire, and adds an aura child and a
            // tinted material.
            Assert.Contains("Spawned Boar lvl 1 (Frost)", m_host.Type("selnovia spawn Boar 1 Frost", 40));
            Character boar = Newest("Boar");
            Assert.Equal(2, boar.m_nview.GetZDO().GetInt("cb_aspect"));
            Assert.Equal(HitData.DamageModifier.Resistant, boar.m_damageModifiers.m_frost);
            Assert.Equal(HitData.DamageModifier.Weak, boar.m_damageModifiers.m_fire);
            Assert.Contains("Frost", boar.GetHoverName());
            Assert.NotNull(boar.transform.Find("cb_aspect_aura"));
            Assert.Contains("_cb_Frost", boar.m_visual.GetComponentInChildren<Renderer>().sharedMaterial.name);
        }

        [Fact]
        public void SavedCreaturesReadTheirAspectNumbersBack()
        {
            string[] names = { "Fire", "Frost", "Water", "Electric", "Poison", "Dark", "Nature", "Stone", "Beast", "Arcane" };
            for (int n = 1; n <= 10; n++)
            {
                // Places the ten boars 2 m apart across the player's path, from x offset -9 m for
                // n=1 to +9 m for n=10.
                Character c = Load("Boar", Ahead(6f) + Vector3.right * (n * 2f - 11f), n);
                Assert.Contains(">" + names[n - 1] + "<", c.GetHoverName());
            }
            Assert.Contains("Boar: Stone  fire Normal frost Normal light Normal poison Normal spirit Normal blunt Weak slash Resistant pierce Resistant",
                m_host.Type("selnovia aspects"));
        }

        [Fact]
        public void AspectsReshapeTheBlowsOfTheirCreatures()
        {
            Character target = Load("Troll", Ahead(8f), 2); // Frost: weak to fire, resists frost
            Vector3 at = Ahead(5f);
            // With 100 slash each, Fire gives 100 × 1.5 = 150. A shiny gives 150 × 1.1 = 165. Fire
            // plus Stone gives (150 + 115) / 2 = 132.5.
            Assert.Equal(150f, Hit(target, Load("Boar", at, 1)), 1);                  // all of it fire, weak
            Assert.Equal(165f, Hit(target, Load("Boar", at, 1, shiny: true)), 1);     // a shiny a tenth harder
            Assert.Equal(115f, Hit(target, Load("Boar", at, 8)), 1);                  // Stone: all blunt, 1.15x
            Assert.Equal(132.5f, Hit(target, Load("Boar", at, 1, aspect2: 8)), 1);    // two aspects: the mean
            // Poison immunity lets only the half that is turned into blunt land: 50.
            target.m_damageModifiers.m_poison = HitData.DamageModifier.Immune;
            Assert.Equal(50f, Hit(target, Load("Boar", at, 5)), 1);                   // immune: half lands as blunt
            // 50 frost is halved to 25 by the Frost resistance, plus 50 blunt, which makes 75.
            Assert.Equal(75f, Hit(target, Load("Boar", at, 3)), 1);                   // Water: half frost, half blunt
            // The Water hit also leaves the troll wet.
            Assert.True(target.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet));
        }

        /// <summary>A game's clock has run a while before any fight (a special counts its fight time from it).</summary>
        private static void LateInTheDay()
        {
            if (Time.time < 11f) Frames.Step(11f - Time.time);
        }

        [Fact]
        public void ACreatureUsesItsSpecialOnATargetInRange()
        {
            LateInTheDay();
            m_host.Type("selnovia spawn Greydwarf 1 Fire", 10);
            float before = m_host.Player.GetHealth();
            m_host.Type("selnovia special", 3);
            Assert.Contains(UnityEngine.Object.FindObjectsByType<TimedDestruction>(FindObjectsSortMode.None),
                fx => fx.name.StartsWith("fx_lavasplash_small") && Vector3.Distance(fx.transform.position, m_host.Player.GetCenterPoint()) < 0.1f);
            Assert.True(m_host.Player.GetHealth() < before);
            Assert.True(m_host.Player.m_lastHit.m_damage.m_fire > 0f);
            Assert.Equal(Newest("Greydwarf"), m_host.Player.m_lastHit.GetAttacker());
        }

        [Fact]
        public void ANatureSpecialHealsItsCreature()
        {
            LateInTheDay();
            m_host.Type("selnovia spawn Greydwarf 1 Nature", 10);
            // Weaken drops the greydwarf to 20%. The Nature special must then bring it to at least
            // 49%.
            m_host.Type("selnovia weaken");
            Character dwarf = Newest("Greydwarf");
            Assert.Equal(0.2f, dwarf.GetHealthPercentage(), 2);
            m_host.Type("selnovia special", 3);
            Assert.True(dwarf.GetHealthPercentage() >= 0.49f);
        }

        [Fact]
        public void AnAlphaIsBiggerStrongerAndDropsTwice()
        {
            string said = m_host.Type("selnovia alpha Troll", 3);
            Character troll = Newest("Troll");
            Renderer body = troll.m_visual.GetComponentInChildren<Renderer>();
            // Swaps in a 2048 by 4 texture named troll_big so the test can see that the alpha's
            // repaint replaces it.
            var skin = new Material(body.sharedMaterial);
            skin.SetTexture("_MainTex", new Texture2D(2048, 4) { name = "troll_big" });
            body.sharedMaterial = skin;
            said += Run(40);
            Assert.Contains("is near!", said);
            Assert.Contains("Alpha", troll.GetHoverName());
            Assert.Equal(1.4f, troll.transform.localScale.x, 2);
            // Troll maximum health is 600 in the ring test below, so at least 1800 means three
            // times that or more.
            Assert.True(troll.GetMaxHealth() >= 1800f);
            var painted = (Texture2D)body.sharedMaterial.GetTexture("_MainTex");
            Assert.NotEqual("troll_big", painted.name);
            // The repainted texture is at most 1024 wide, and its pixels can be read.
            Assert.True(painted.width <= 1024 && painted.GetPixels().Length == painted.width * painted.height);

            var kill = new HitData();
            kill.m_damage.m_blunt = 1e6f;
            kill.SetAttacker(m_host.Player);
            Vector3 at = troll.transform.position;
            troll.Damage(kill);
            Frames.Step();
            // Adds up the stacks of troll hides dropped within 5 m of where the troll died.
            int hides = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => d.name.StartsWith("TrollHide") && Vector3.Distance(d.transform.position, at) < 5f)
                .Sum(d => d.m_itemData.m_stack);
            Assert.Equal(10, hides);
        }

        [Fact]
        public void ACompanionGrowsThroughItsStages()
        {
            Character boar = Release(m_host.Player, "Boar", 7);
            float size = boar.transform.localScale.x;
            Assert.Contains("Lv 7", boar.GetHoverName());
            // Going from level 7 to 8 reaches Seasoned. That multiplies scale by 1.08 and adds no
            // eyes.
            Assert.Contains("grew into the rank of Seasoned!", m_host.Type("selnovia level 8", 80));
            Assert.Contains("Seasoned", boar.GetHoverName());
            Assert.Equal(size * 1.08f, boar.transform.localScale.x, 2);
            Assert.DoesNotContain(boar.GetComponentsInChildren<Transform>(), t => t.name == "cb_eye");
            Material coat = boar.m_visual.transform.Find("body").GetComponent<Renderer>().sharedMaterial;
            Assert.Equal("boar_mat_cb_" + Aspects.Get(boar) + "_s2", coat.name); // tinted once, from the game's own coat
            Assert.Contains("grew into the rank of Elder!", m_host.Type("selnovia level 16", 80));
            // At level 16 the boar becomes Elder, which adds two cb_eye children.
            Assert.Equal(2, boar.GetComponentsInChildren<Transform>().Count(t => t.name == "cb_eye"));
        }

        [Fact]
        public void CrossingIntoADeeperRingIsAnnouncedAndDrawnOnTheMap()
        {
            Run(60);
            // Moves 2.5 ring widths out along x, which the announcement below reports as Ring 2.
            m_host.Player.transform.position = new Vector3(Rings.Width * 2.5f, m_home.y, 0f);
            string said = Run(60);
            Assert.Contains("Ring 2: The Wildlands", said);
            Assert.Contains("Creatures here grow stronger.", said);
            // The ring overlay is a cb_map_rings RawImage on the small map with a 1024-wide
            // texture.
            var rings = Minimap.instance.m_mapImageSmall.transform.Find("cb_map_rings").GetComponent<UnityEngine.UI.RawImage>();
            Assert.True(rings.enabled);
            Assert.Equal(1024, rings.texture.width);
        }

        [Fact]
        public void CreaturesOfADeeperRingAreStronger()
        {
            m_host.Player.transform.position = new Vector3(Rings.Width * 2.5f, m_home.y, 0f);
            Character troll = Load("Troll", Ahead(8f), 2);
            Assert.Equal(2, troll.GetLevel());
            // In ring 2 the loaded troll is level 2, so its health is 600 × 2 × 1.2 = 1440. The
            // Stone boar's hit is 115 × 1.14 = 131.1.
            Assert.Equal(600f * 2 * 1.2f, troll.GetMaxHealth(), 1);
            Assert.Equal(115f * 1.14f, Hit(troll, Load("Boar", Ahead(5f), 8)), 1);
            Character pet = Release(m_host.Player, "Boar", 1);
            Assert.Equal(1, pet.GetLevel());
            // A released companion keeps level 1 and a cb_ring of 0 even in ring 2.
            Assert.Equal(0, pet.m_nview.GetZDO().GetInt("cb_ring"));
        }

        [Fact]
        public void BossFormsAreRegisteredAtLoad()
        {
            // The four boss forms are not flagged as bosses and drop nothing.
            foreach (string name in new[] { "CB_ThunderStag", "CB_DragonQueen", "CB_GroveElder", "CB_AshWyrm" })
            {
                GameObject form = ZNetScene.instance.GetPrefab(name);
                Assert.False(form.GetComponent<Character>().m_boss);
                Assert.Empty(form.GetComponent<CharacterDrop>().m_drops);
            }
            Assert.Equal("Dragon Queen", ZNetScene.instance.GetPrefab("CB_DragonQueen").GetComponent<Character>().m_name);

            // Releasing a Deer gives the CB_ThunderStag prefab. Its hover name changes at level
            // 25.
            Character stag = Release(m_host.Player, "Deer", 1);
            Assert.Equal("CB_ThunderStag", Utils.GetPrefabName(stag.gameObject));
            m_host.Type("selnovia level 25", 80);
            Assert.Contains("Thunder Stag", stag.GetHoverName());
        }

        [Fact]
        public void ABossFormWaitsForItsBoss()
        {
            Character elite = Release(m_host.Player, "Greydwarf_Elite", 19);
            m_host.Type("selnovia level 20", 10);
            // Unity's bool test is true while the object still exists, so without the gdking key
            // the elite stays.
            Assert.True(elite);
            ZoneSystem.instance.SetGlobalKey("defeated_gdking");
            m_host.Type("selnovia level 20", 60);
            // With the key set, the elite is gone and replaced by a CB_GroveElder companion scaled
            // 0.5 × 1.16.
            Assert.False(elite);
            Character elder = Newest("CB_GroveElder");
            Assert.True(Progression.IsCompanion(elder));
            Assert.Equal("Grove Elder", elder.m_name);
            Assert.Equal(0.5f * 1.16f, elder.transform.localScale.x, 2);
        }

        [Fact]
        public void APlayerWhoBeatsABossGetsItOnTheirOwnRecord()
        {
            var haldor = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Haldor")).GetComponent<Trader>();
            ZoneSystem.instance.SetGlobalKey("defeated_bonemass"); // beaten by someone else
            m_host.Type("selnovia spawn gd_king", 3);
            Character king = Newest("gd_king");
            var bite = new HitData();
            bite.m_damage.m_blunt = 1f;
            // The king bites the player first, so the player has taken part in the fight before
            // landing the kill.
            bite.SetAttacker(king);
            m_host.Player.Damage(bite);
            var kill = new HitData();
            kill.m_damage.m_blunt = 1e6f;
            kill.SetAttacker(m_host.Player);
            string said = Host.Printed(() => { king.Damage(kill); Frames.Run(5); });
            Assert.Contains("defeated\n<size=20>Your world now follows your progress", said);
            var wares = haldor.GetAvailableItems().Select(i => i.m_prefab.name).ToList();
            UnityEngine.Object.Destroy(haldor.gameObject);
            // The trader offers YmirRemains, which follows from this kill, but not BarrelRings,
            // even though the bonemass key is set globally.
            Assert.Contains("YmirRemains", wares);
            Assert.DoesNotContain("BarrelRings", wares);
        }

        [Fact]
        public void GhostModeHidesThePlayerFromOthers()
        {
            m_host.Player.SetGhostMode(true);
            string said = Run(3);
            Assert.Contains("Ghost mode: you are invisible to other players.", said);
            // Ghost mode publishes cb_ghost on the player's ZDO and hides the reference position.
            Assert.True(m_host.Player.m_nview.GetZDO().GetBool("cb_ghost"));
            Assert.False(ZNet.instance.IsReferencePositionPublic());
            Player other = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Ahead(5f), Quaternion.identity).GetComponent<Player>();
            other.m_nview.GetZDO().Set("cb_ghost", true); // what the other player's own client publishes
            Frames.Run(3);
            Assert.NotEmpty(other.GetComponentsInChildren<Renderer>(true));
            // Another player flagged cb_ghost has every renderer disabled, and the enemy HUD will
            // not show them.
            Assert.All(other.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
            Assert.False(EnemyHud.instance.TestShow(other, true));
            m_host.Player.SetGhostMode(false);
            Assert.Contains("Ghost mode off", Run(3));
        }
    }
}
