using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.ServerCluster.Module
{
    /// <summary>
    /// The config of the ten-parameter SyncEngine: External is the Src side, InfoFlo the Dest side.
    /// </summary>
    public class AccountSyncConfig : SyncConfig
    {
        /// <summary>
        /// Src records missing in Dest are added to Dest.
        /// </summary>
        public bool IsSyncAddFromExternal { get; set; }

        /// <summary>
        /// Src records changed since the last sync update Dest.
        /// </summary>
        public bool IsSyncUpdateFromExternal { get; set; }

        /// <summary>
        /// Dest records whose Src record is gone are deleted.
        /// </summary>
        public bool IsSyncDeleteFromExternal { get; set; }

        /// <summary>
        /// Dest records missing in Src are added to Src.
        /// </summary>
        public bool IsSyncAddFromInfoFlo { get; set; }

        /// <summary>
        /// Dest records changed since the last sync update Src.
        /// </summary>
        public bool IsSyncUpdateFromInfoFlo { get; set; }

        /// <summary>
        /// Src records whose Dest record is gone are deleted.
        /// </summary>
        public bool IsSyncDeleteFromInfoFlo { get; set; }
    }
}
