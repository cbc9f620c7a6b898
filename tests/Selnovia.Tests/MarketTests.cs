using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace Selnovia.Tests
{
    public class MarketTests : IClassFixture<Host>
    {
        private readonly Host m_host;

        public MarketTests(Host host) { m_host = host; }

        private static string Packed(string prefab)
        {
            // The prefab's item data is cloned so the ObjectDB template stays unchanged. The clone
            // is given the drop prefab so Pack has it.
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(prefab);
            return Market.Pack(item);
        }

        private int Count(string prefab) => m_host.Player.GetInventory().CountItems(
            ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

        private static string Shown() => string.Join("\n",
            GameObject.Find("cb_market").GetComponentsInChildren<UnityEngine.UI.Text>().Select(t => t.text));

        [Fact]
        public void AtAMarketStoneTheWindowBuysAListingPostsAndFillsWantedOrdersAndCloses()
        {
            Inventory bag = m_host.Player.GetInventory();
            // The bag is emptied, so coin and item counts start from known amounts.
            bag.RemoveAll();
            bag.AddItem("Coins", 200, 1, 0, 0, "");
            bag.AddItem("Wood", 10, 1, 0, 0, "");
            ZNetPeer sam = m_host.Join("Sam", 88);
            // The listing is priced at 50 coins.
            m_host.Send(sam, "cb_mkt_act", "list", Packed("SwordIron"), "50|");
            // A wanted order for Wood that pays 30.
            m_host.Send(sam, "cb_mkt_act", "order", "Wood|10|1", "30");
            GameObject stone = m_host.Build(MarketStoneSetup.Prefab, m_host.Player.transform.position + new Vector3(2f, 0f, 0f));

            m_host.Use(stone);
            Assert.True(MarketPanel.IsOpen);
            m_host.Click("Browse");
            Assert.Contains("Sam", Shown());
            m_host.Click("Buy");
            Assert.Equal(1, Count("SwordIron"));

            m_host.Click("Wanted");
            m_host.Click("Post a wanted order");
            // Prompts in order: item, amount, a third prompt left empty, pay.
            m_host.Answer("Flint");
            m_host.Answer("5");
            m_host.Answer("");
            m_host.Answer("20");
            Assert.Contains(Market.Orders, o => o.Prefab == "Flint" && o.Amount == 5 && o.Pay == 20 && o.BuyerName == m_host.Player.GetPlayerName());
            m_host.Click("Fill");
            Assert.Equal(0, Count("Wood"));
            // 5% of 30 is 1.5, and 1 is taken: 200 − 50 sword − 20 order + 30 − 1 = 159.
            Assert.Equal(200 - 50 - 20 + 30 - 1, Count("Coins"));   // the 5% fee comes off the 30 paid

            m_host.Click("Close");
            Assert.False(MarketPanel.IsOpen);
        }

        [Fact]
        public void ASaleThroughTheWindowPaysTheSellerLessTheFeeIntoTheCollectBox()
        {
            Inventory bag = m_host.Player.GetInventory();
            bag.RemoveAll();
            bag.AddItem("SwordBronze", 1, 1, 0, 0, "");
            ZNetPeer tom = m_host.Join("Tom", 99);
            GameObject stone = m_host.Build(MarketStoneSetup.Prefab, m_host.Player.transform.position + new Vector3(0f, 0f, 2f));
            m_host.Use(stone);
            m_host.Click("Sell");
            // The first "Sell" match is the tab, so the second is the sell button.
            m_host.Click("Sell", nth: 1);
            m_host.Answer("100");
            Market.Listing sold = Market.Listings.Single(l => l.Seller == m_host.Player.GetPlayerID());
            Assert.Equal(0, Count("SwordBronze"));

            // 60 coins is less than the price of 100, so the listing stays. The offer of 100 then
            // buys it.
            m_host.Send(tom, "cb_mkt_act", "buy", sold.Id.ToString(), "coins:60");
            Assert.Contains(sold.Id, Market.Listings.Select(l => l.Id));
            m_host.Send(tom, "cb_mkt_act", "buy", sold.Id.ToString(), "coins:100");
            Assert.DoesNotContain(sold.Id, Market.Listings.Select(l => l.Id));
            // 100 paid less the 5% fee: 100 − 5 = 95, held in the collect box until collected.
            Assert.Equal(95, Market.MyBoxCoins);
            m_host.Click("My Listings");
            m_host.Click("Collect");
            Assert.Equal(95, Count("Coins"));
            Assert.Equal(0, Market.MyBoxCoins);
            m_host.Click("Close");
        }
    }

    /// <summary>A world whose saved market holds a listing and an order posted eight days ago, and one posted now.</summary>
    public class OldMarketHost : Host
    {
        public OldMarketHost() : base(true, Save) { }

        private static void Save()
        {
            ItemDrop.ItemData sword = ObjectDB.instance.GetItemPrefab("SwordIron").GetComponent<ItemDrop>().m_itemData.Clone();
            sword.m_dropPrefab = ObjectDB.instance.GetItemPrefab("SwordIron");
            string item = Market.Pack(sword);
            long old = DateTime.UtcNow.AddDays(-8).Ticks, now = DateTime.UtcNow.Ticks;
            Directory.CreateDirectory(Paths.ConfigPath);
            // Written before the world starts, so the market loads it. It holds listings 1 and 2
            // and order 3; 1 and 3 are eight days old, 2 is new.
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "selnovia_market_" + ZNet.World.m_uid + ".txt"),
                $"N\t4\nL\t1\t88\tSam\t{item}\tSwordIron\t1\t1\t50\t\t{old}\n" +
                $"L\t2\t88\tSam\t{item}\tSwordIron\t1\t1\t70\t\t{now}\n" +
                $"O\t3\t88\tSam\tWood\t10\t1\t30\t{old}\n");
        }
    }

    public class MarketExpiryTests : IClassFixture<OldMarketHost>
    {
        private readonly OldMarketHost m_host;

        public MarketExpiryTests(OldMarketHost host) { m_host = host; }

        [Fact]
        public void ListingsAndOrdersOlderThanTheMarketDaysGoBackToTheirOwnersCollectBox()
        {
            Assert.Equal(3, Market.Listings.Count + Market.Orders.Count);
            GameObject stone = m_host.Build(MarketStoneSetup.Prefab, m_host.Player.transform.position + new Vector3(2f, 0f, 0f));
            Frames.Step(61f);   // the market looks for old posts at most once a minute
            m_host.Use(stone);
            // Only the listing posted now survives.
            Assert.Equal(new[] { 2 }, Market.Listings.Select(l => l.Id));
            Assert.Empty(Market.Orders);
            string saved = File.ReadAllText(Path.Combine(Paths.ConfigPath, "selnovia_market_" + ZNet.World.m_uid + ".txt"));
            // The expired order's pay of 30 is saved in a collect-box line for player 88.
            Assert.Matches("\nB\t88\t30\t[^,\n]+\n", saved);
            m_host.Click("Close");
        }
    }
}
