namespace Common.Parallel
{
    /// <summary>
    /// An item of a distributed sort: it is told which key to sort by, and adds up the counts of an equal item.
    /// </summary>
    public interface IDryadSort
    {
        /// <summary>Sorts by the key, a value of the item's own key enum.</summary>
        void SetSortingKey(object sKeyEnum);

        /// <summary>Adds the counts of other, an equal item, to this one.</summary>
        void AggregateMe(object other);
    }
}
