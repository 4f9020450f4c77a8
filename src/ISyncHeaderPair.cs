namespace PELDEBEX.ServerCluster.Sync
{
    /// <summary>
    /// A Src header and the Dest header it is matched with. Either side may be missing.
    /// </summary>
    /// <typeparam name="THeaderSrc">Header class for entity (src).</typeparam>
    /// <typeparam name="THeaderDest">Header class for entity (dest).</typeparam>
    public interface ISyncHeaderPair<THeaderSrc, THeaderDest>
    {
        /// <summary>
        /// The Src header.
        /// </summary>
        THeaderSrc HeaderSrc { get; set; }

        /// <summary>
        /// The Dest header.
        /// </summary>
        THeaderDest HeaderDest { get; set; }

        /// <summary>
        /// True when the Src record changed since the last sync.
        /// </summary>
        bool IsSrcUpdated();

        /// <summary>
        /// True when the Dest record changed since the last sync.
        /// </summary>
        bool IsDestUpdated();

        /// <summary>
        /// True when the Src record has been deleted.
        /// </summary>
        bool IsSrcDeleted();

        /// <summary>
        /// True when the Dest record has been deleted.
        /// </summary>
        bool IsDestDeleted();

        /// <summary>
        /// 1 when the Src record is newer, -1 when the Dest record is newer, otherwise 0.
        /// </summary>
        int CompareSrcToDest();
    }
}
