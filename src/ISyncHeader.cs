using System.Collections.Generic;

namespace PELDEBEX.ServerCluster.Sync
{
    /// <summary>
    /// The header of one record in Src or Dest: its id, its state and the keys it is matched by.
    /// </summary>
    /// <typeparam name="TId">Type of Id.</typeparam>
    public interface ISyncHeader<TId>
    {
        /// <summary>
        /// Id of the record in its own store.
        /// </summary>
        TId Id { get; }

        /// <summary>
        /// True when the record has been deleted in its store.
        /// </summary>
        bool IsDeleted { get; }

        /// <summary>
        /// True when the record may be synchronized.
        /// </summary>
        bool IsValid { get; }

        /// <summary>
        /// Keys that pair this header with one on the other side (string keys).
        /// </summary>
        IList<string> GetUniqueKeys();

        /// <summary>
        /// Keys that pair this header with one on the other side, tried first.
        /// </summary>
        IList<TKey> GetUniqueKeys<TKey>();

        /// <summary>
        /// Further keys, tried after the unique keys.
        /// </summary>
        IList<TKey> GetAdditionalKeys<TKey>();
    }
}
