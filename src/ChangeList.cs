using System.Collections.Generic;

namespace PELDEBEX.ServerCluster.Sync
{
    /// <summary>
    /// The changes a sync would write to each side.
    /// </summary>
    /// <typeparam name="THeaderSrc">Header class for entity (src).</typeparam>
    /// <typeparam name="THeaderDest">Header class for entity (dest).</typeparam>
    /// <typeparam name="THeaderPair">Pair of header.</typeparam>
    public class ChangeList<THeaderSrc, THeaderDest, THeaderPair>
    {
        /// <summary>
        /// Dest headers to add to Src.
        /// </summary>
        public ICollection<THeaderDest> AddToSrcList { get; set; }

        /// <summary>
        /// Src headers to add to Dest.
        /// </summary>
        public ICollection<THeaderSrc> AddToDestList { get; set; }

        /// <summary>
        /// Pairs whose Dest record updates Src.
        /// </summary>
        public ICollection<THeaderPair> UpdateToSrcList { get; set; }

        /// <summary>
        /// Pairs whose Src record updates Dest.
        /// </summary>
        public ICollection<THeaderPair> UpdateToDestList { get; set; }

        /// <summary>
        /// Pairs whose Src record is deleted.
        /// </summary>
        public ICollection<THeaderPair> DeleteFromSrcList { get; set; }

        /// <summary>
        /// Pairs whose Dest record is deleted.
        /// </summary>
        public ICollection<THeaderPair> DeleteFromDestList { get; set; }
    }
}
