namespace PELDEBEX.ServerCluster.Sync
{
    /// <summary>
    /// Keeps the record with EntityId out of the two-way changes its flags name.
    /// </summary>
    /// <typeparam name="TId">Type of Id.</typeparam>
    public interface ISyncExclusion<TId>
    {
        /// <summary>
        /// Id of the excluded record.
        /// </summary>
        TId EntityId { get; }

        /// <summary>
        /// The record is not added to the other side.
        /// </summary>
        bool ExcludeAdd { get; }

        /// <summary>
        /// The record is not updated.
        /// </summary>
        bool ExcludeUpdate { get; }

        /// <summary>
        /// The record is not deleted.
        /// </summary>
        bool ExcludeDelete { get; }
    }
}
