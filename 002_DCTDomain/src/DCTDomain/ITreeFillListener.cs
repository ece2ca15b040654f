namespace DCTDomain
{
    /// <summary>
    /// Interface of "ItemTree" -> component to get notified about the item group structure.
    /// </summary>
    public interface ITreeFillListener
    {
        /// <summary>
        /// Called with the parent group and the child being added to the tree.
        /// </summary>
        void AddItemGroup(ItemGroup parent, ItemGroup group);
        void AddItem(ItemGroup parent, Item item);
    }
}
