namespace ValreTro.Pooling
{
    /// <summary>
    /// An item a pool hands out to several users at once, ordered by how many use it.
    /// </summary>
    public interface IPoolable
    {
        /// <summary>Adds a user; returns the count before the change.</summary>
        int IncrementUseCount();

        /// <summary>Removes a user; returns the count before the change.</summary>
        int DecrementUseCount();

        int UseCount();
    }
}
