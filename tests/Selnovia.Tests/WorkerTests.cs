/*
 * Tests town workers and shrines. The constructor fixes the settings each test relies on, and
 * Dispose hides the window, pulls down pieces the player built, removes every other character and
 * empties the bag, so each test starts from a clear world on the shared host. Core writes a bound
 * soul core's custom data into the bag. Town builds a Town Shrine 8 m ahead, drops the cores into
 * cells 0, 1 and so on, and runs frames until workers appear. The tests cover cooking, herb
 * gathering, eating, duties, expeditions, shrine upgrades and breeding.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Selnovia.Tests
{
    public class WorkerTests : IClassFixture<Host>, IDisposable
    {
        private readonly Host m_host;

        public WorkerTests(Host host)
        {
            m_host = host;
            // With the alpha chance at 0 and output at 1, worker results are predictable.
            Plugin.AlphaChance.Value = 0f;
            Plugin.WorkerOutput.Value = 1f;
            Plugin.BreedMinutes.Value = 10f; // shorter than the world's age (the breed command sets the start back by it)
        }

        /// <summary>The player closes the window, pulls down what a test built and clears the creatures and the bag.</summary>
        public void Dispose()
        {
            InventoryGui.instance.Hide();
            foreach (WearNTear piece in UnityEngine.Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None))
            {
                // Only pieces whose creator is the player are destroyed, so pieces owned by anyone
                // else stay.
                if (piece.GetComponent<Piece>()?.GetCreator() == m_host.Player.GetPlayerID()) piece.Destroy(null, true);
            }
            // Iterates a copy, because destroying characters can remove them from the live list.
            foreach (Character c in Character.GetAllCharacters().ToList())
            {
                if (c != m_host.Player) ZNetScene.instance.Destroy(c.gameObject);
            }
            m_host.Player.GetInventory().RemoveAll();
            Frames.Run(2);
        }

        private Player P => m_host.Player;

        /// <summary>
        /// A point ahead of the player, shifted sideways; a negative `right` shifts it left.
        /// </summary>
        private Vector3 Ahead(float metres, float right = 0f) => P.transform.position + P.transform.forward * metres + P.transform.right * right;

        private static void Put(Inventory into, string prefab, int amount) => into.AddItem(ObjectDB.instance.GetItemPrefab(prefab), amount);

        private static int Count(Inventory inv, string prefab) =>
            inv.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        /// <summary>
        /// Builds a wood chest 8 m ahead, shifted sideways, and returns its inventory.
        /// </summary>
        private Inventory Chest(float right) => m_host.Build("piece_chest_wood", Ahead(8f, right)).GetComponent<Container>().GetInventory();

        /// <summary>A bound core of that creature and aspect in the player's bag.</summary>
        private ItemDrop.ItemData Core(string prefab, Aspect aspect)
        {
            // A core is bound through its custom data: prefab name, aspect as its int value in
            // text, hp "1", and the creature's display name taken from the prefab.
            ItemDrop.ItemData core = P.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("CB_SoulSelnoVia"), 1);
            core.m_customData["cb.prefab"] = prefab;
            core.m_customData["cb.aspect"] = ((int)aspect).ToString();
            core.m_customData["cb.hp"] = "1";
            core.m_customData["cb.name"] = ZNetScene.instance.GetPrefab(prefab).GetComponent<Character>().m_name;
            return core;
        }

        /// <summary>The player opens a container (E on it).</summary>
        private void Open(Component box)
        {
            P.Interact(box.gameObject, false, false);
            Frames.Run(2);
        }

        /// <summary>Drags an item from the bag onto a cell of the open container; returns what was said.</summary>
        private static string Drop(ItemDrop.ItemData item, int x) => Host.Printed(() =>
            InventoryGui.instance.m_containerGrid.DropItem(InventoryGui.instance.m_playerGrid, item, item.m_stack, new Vector2i(x, 0)));

        /// <summary>Right-clicks the core of that aspect in the open container.</summary>
        private static void RightClick(Aspect aspect)
        {
            // Single requires exactly one core of that aspect in the open container.
            ItemDrop.ItemData item = InventoryGui.instance.m_currentContainer.GetInventory().GetAllItems()
                .Single(i => i.m_customData["cb.aspect"] == ((int)aspect).ToString());
            InventoryGui.instance.OnRightClickItem(InventoryGui.instance.m_containerGrid, item, item.m_gridPos);
            Frames.Run(2);
        }

        /// <summary>The player builds a Town Shrine, opens it and puts the cores in; returns it once its workers came.</summary>
        private Container Town(params ItemDrop.ItemData[] cores)
        {
            Container shrine = m_host.Build("CB_TownShrine", Ahead(8f)).GetComponent<Container>();
            Open(shrine);
            for (int i = 0; i < cores.Length; i++) Drop(cores[i], i);
            // 35 steps of 0.1 give the shrine time to bring its workers out.
            Frames.Run(35, 0.1f);
            return shrine;
        }

        /// <summary>
        /// Workers are every character that TownShrine.IsTownWorker accepts.
        /// </summary>
        private static Character[] Workers() => Character.GetAllCharacters().Where(TownShrine.IsTownWorker).ToArray();

        [Fact]
        public void AFireCookTurnsChestIngredientsIntoAMealAndLeavesTheReserve()
        {
            Town(Core("Boar", Aspect.Fire));
            m_host.Build("piece_cauldron", Ahead(8f, 3f));
            Inventory box = Chest(-3f);
            Put(box, "Entrails", 12);
            Put(box, "RawMeat", 6);
            Put(box, "Thistle", 12);
            Frames.Run(15, 1f);
            // Worked numbers: the meal used 4 entrails, 1 raw meat and 4 thistle, leaving 8, 5 and
            // 8 in the chest.
            Assert.Equal(8, Count(box, "Entrails"));
            Assert.Equal(5, Count(box, "RawMeat"));
            Assert.Equal(8, Count(box, "Thistle"));
            Assert.InRange(Count(box, "Sausages"), 3, 4); // the cook may have eaten one
        }

        [Fact]
        public void AnArcaneWorkerPicksHerbsAndStoresThem()
        {
            Town(Core("Boar", Aspect.Arcane));
            Inventory box = Chest(-3f);
            Put(box, "CookedMeat", 1); // its meal, so the herbs stay in the chest
            Plugin.WorkerOutput.Value = 2f;    // every gathered herb is kept
            // A mushroom 14 m ahead and 6 m to the right, for the worker to find.
            var herb = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Pickable_Mushroom"), Ahead(14f, 6f), Quaternion.identity)
                .GetComponent<Pickable>();
            Frames.Run(80, 0.5f);
            // The mushroom has been picked, and at least one reached the chest.
            Assert.False(herb.CanBePicked());
            Assert.True(Count(box, "Mushroom") >= 1);
            m_host.Click("Job board");
            // Joins all on-screen texts so the job board's worker title and tally can be searched.
            string board = string.Concat(UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Text>(FindObjectsSortMode.None).Select(t => t.text));
            Assert.Contains("(Novice Herbalist)", board);
            Assert.Contains(" Mushroom", board);
        }

        [Fact]
        public void AHungryWorkerEatsFromTheChestsAndItsThreadSteadies()
        {
            Container shrine = Town(Core("Boar", Aspect.Fire));
            Inventory box = Chest(-3f);
            // Uses the enabled thread line of the shrine.
            LineRenderer thread = shrine.GetComponentsInChildren<LineRenderer>().Single(l => l.name == "cb_town_thread" && l.enabled);
            // Reads the alpha of the gradient's second key.
            float Alpha() => thread.colorGradient.alphaKeys[1].alpha;
            Assert.InRange(Alpha(), 0.15f, 0.34f); // a hungry worker's thread flickers dim
            Put(box, "CookedMeat", 3);
            Frames.Run(6, 1f);
            // The hungry worker ate one of the three cooked meats.
            Assert.Equal(2, Count(box, "CookedMeat"));
            Assert.True(Alpha() >= 0.55f); // steady (a new tally may still flare it)
        }

        [Fact]
        public void AWorkersDutiesAndExpeditionsAreSetOnItsPage()
        {
            Town(Core("Boar", Aspect.Fire), Core("Boar", Aspect.Arcane));
            m_host.Build("piece_cauldron", Ahead(8f, 3f));
            // Opens the Fire worker's page, where Cook food switches its cooking duty off.
            RightClick(Aspect.Fire);
            m_host.Click("Cook food");
            Inventory box = Chest(-3f);
            Put(box, "Entrails", 12);
            Put(box, "RawMeat", 6);
            Put(box, "Thistle", 12);
            RightClick(Aspect.Arcane);
            // After these three clicks the Arcane worker's destination is stored as 1.
            m_host.Click("Expeditions go to: <color=#ffcc66>Auto");
            m_host.Click("Expeditions go to: <color=#ffcc66>the Meadows"); // biomes not yet visited are passed over
            m_host.Click("Expeditions go to: <color=#ffcc66>Auto");
            Frames.Run(12, 1f);
            // With cooking off, none of the ingredients are used and no sausages appear.
            Assert.Equal(12, Count(box, "Entrails"));
            Assert.Equal(0, Count(box, "Sausages"));
            Assert.Equal((int)Duties.Duty.Cook, Workers().Single(w => Aspects.Get(w) == Aspect.Fire).m_nview.GetZDO().GetInt("cb_duty_off"));
            Assert.Equal(1, Workers().Single(w => Aspects.Get(w) == Aspect.Arcane).m_nview.GetZDO().GetInt("cb_dest"));
        }

        [Fact]
        public void AnIdleWorkerSetsOffOnAnExpedition()
        {
            Town(Core("Boar", Aspect.Poison));
            // The ZDO is kept because the character itself unloads once it leaves.
            ZDO worker = Workers().Single().m_nview.GetZDO();
            Frames.Run(140, 0.5f);
            Assert.True(worker.GetBool("cb_outbound"));
            Assert.Empty(Workers()); // set down far out, off the loaded world
            // The chest is built only now, so any items in it after 680 seconds can only be the
            // returned haul.
            Inventory box = Chest(-3f);
            Frames.Run(680, 1f);
            Assert.NotEmpty(box.GetAllItems()); // back with its haul
        }

        [Fact]
        public void TheTownShrineSettlesTheCoresInItsChestAsWorkers()
        {
            Container shrine = Town();
            // A second Town Shrine in the same biome is refused.
            Assert.Contains("You already have a Town Shrine in the Meadows", Host.Printed(() => Assert.Null(m_host.Build("CB_TownShrine", Ahead(16f)))));
            Put(P.GetInventory(), "Wood", 5);
            // Anything but a bound Soul Core is turned away.
            Assert.Contains("Only bound Soul Cores", Drop(P.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "Wood"), 0));
            P.GetInventory().RemoveAll();

            ItemDrop.ItemData core = Core("Boar", Aspect.Stone);
            Drop(core, 0);
            Frames.Run(35, 0.1f);
            Character worker = Workers().Single();
            // A settled worker is tamed and in Work mode.
            Assert.Equal(CompanionCommands.Work, CompanionCommands.ModeOf(worker));
            Assert.True(worker.IsTamed());
            Assert.Contains("1 worker living here", shrine.GetHoverText());

            m_host.Click("Shrine");
            // Without materials the raise fails, and the tier stays 1. The key defaults to 1 when
            // it is absent.
            m_host.Click("Raise the shrine to Bronze");
            Assert.Equal(1, shrine.m_nview.GetZDO().GetInt("cb_shrine_tier", 1));
            Put(P.GetInventory(), "Bronze", 10);
            Put(P.GetInventory(), "Stone", 20);
            Put(P.GetInventory(), "Resin", 10);
            m_host.Click("Raise the shrine to Bronze");
            // With 10 bronze, 20 stone and 10 resin the shrine reaches tier 2, and all the bronze
            // is spent.
            Assert.Equal(2, shrine.m_nview.GetZDO().GetInt("cb_shrine_tier", 1));
            Assert.Equal(0, Count(P.GetInventory(), "Bronze"));

            // Taking out the only core sends its worker away.
            shrine.GetInventory().RemoveItem(shrine.GetInventory().GetAllItems().Single());
            Frames.Run(35, 0.1f);
            Assert.Empty(Workers());
        }

        [Fact]
        public void TwoCoresInASoulShrineFormAnOffspringOfTheirBaseForm()
        {
            Container shrine = m_host.Build("CB_SoulShrine", Ahead(6f)).GetComponent<Container>();
            Open(shrine);
            Drop(Core("Greydwarf_Elite", Aspect.Stone), 0);
            Drop(Core("Greydwarf", Aspect.Nature), 1);
            Frames.Run(35, 0.1f);
            // The hover shows pairing progress at 0 or 1 % with 10 minutes left, matching the
            // BreedMinutes setting.
            Assert.Matches("Greydwarf Elite \\+ Greydwarf: [01]%</color> \\(10 min left\\)", shrine.GetHoverText());
            // The breed command brings the pending shrine to within 3 seconds of finishing.
            Assert.Contains("1 shrine(s) will finish within 3 s.", m_host.Type("selnovia breed"));
            string said = Host.Printed(() => Frames.Run(35, 0.1f));
            Assert.Contains("A new soul formed at the Soul Shrine", said);
            // The offspring core appears in OutputSlot as a Greyling, the base form of the pair.
            ItemDrop.ItemData child = shrine.GetInventory().GetItemAt(SoulShrine.OutputSlot, 0);
            Assert.Equal("Greyling", child.m_customData["cb.prefab"]);
        }
    }
}
