/*
 * Checks that StackSize changes stack limits at once. Items above the setting in the game's sizes
 * (Coins at 999) and non-stacking items keep their size, and 0 restores the game's sizes and is
 * written to the config file.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Selnovia.Tests
{
    public class StackSizeTests : IClassFixture<Host>
    {
        private readonly Host m_host;

        public StackSizeTests(Host host) { m_host = host; }

        private static int Size(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;

        [Fact]
        public void EveryStackingItemHoldsAtLeastTheSettingAndZeroGivesTheGamesSizesBack()
        {
            Assert.Equal(500, Size("Wood"));
            Plugin.StackSize.Value = 100;
            Assert.Equal(100, Size("Wood"));
            Assert.Equal(999, Size("Coins"));
            Assert.Equal(1, Size("SwordBronze"));
            Inventory bag = m_host.Player.GetInventory();
            bag.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 150);
            // With a limit of 100, 150 wood splits into stacks of 100 and 50.
            Assert.Equal(new[] { 100, 50 }, bag.GetAllItems().Where(i => i.m_dropPrefab.name == "Wood").Select(i => i.m_stack).OrderDescending());

            Plugin.StackSize.Value = 0;
            // At 0, Wood goes back to the game's 50.
            Assert.Equal(50, Size("Wood"));
            Assert.Equal(999, Size("Coins"));
            Assert.Contains("StackSize = 0", File.ReadAllText(Plugin.Instance.Config.ConfigFilePath));
            // Restores the 500 checked at startup and empties the bag.
            Plugin.StackSize.Value = 500;
            bag.RemoveAll();
        }
    }
}
