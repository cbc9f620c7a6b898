// Small working replacement of AdventureBackpacks (an optional mod), written from Selnovia's reflective calls.
namespace AdventureBackpacks.Extensions
{
    public static partial class ItemDataExtensions
    {
        /// <summary>Whether the item is one of this mod's backpacks.</summary>
        public static bool IsBackpack(this ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return false;
            }
            string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
            return AdventureBackpacksPlugin.Names.Contains(name);
        }
    }
}
