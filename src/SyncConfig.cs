namespace PELDEBEX.ServerCluster.Common
{
    /// <summary>
    /// Direction of a sync. Each engine runs the modes it has a case for and writes nothing for
    /// the others.
    /// </summary>
    public enum SyncMode
    {
        FromSrcToDest,
        FromDestToSrc,
        Bidirectional,
        AgentMode,
        SrcToDest,
        DestToSrc,
        TwoWay,
        TwoWaySrcPriority,
        TwoWayForceSrc,
        TwoWayForceDest
    }

    /// <summary>
    /// The mode of a sync and the kinds of change it may write to each side.
    /// </summary>
    public class SyncConfig
    {
        /// <summary>
        /// Direction of the sync.
        /// </summary>
        public SyncMode SyncMode { get; set; }

        /// <summary>
        /// Src records missing in Dest are added to Dest.
        /// </summary>
        public bool IsSyncAddFromSrc { get; set; }

        /// <summary>
        /// Src records changed since the last sync update Dest.
        /// </summary>
        public bool IsSyncUpdateFromSrc { get; set; }

        /// <summary>
        /// Dest records whose Src record is gone are deleted.
        /// </summary>
        public bool IsSyncDeleteFromSrc { get; set; }

        /// <summary>
        /// Dest records missing in Src are added to Src.
        /// </summary>
        public bool IsSyncAddFromDest { get; set; }

        /// <summary>
        /// Dest records changed since the last sync update Src.
        /// </summary>
        public bool IsSyncUpdateFromDest { get; set; }

        /// <summary>
        /// Src records whose Dest record is gone are deleted.
        /// </summary>
        public bool IsSyncDeleteFromDest { get; set; }
    }
}
