using System;

namespace PELDEBEX.ServerCluster.Sync
{
    public delegate void SyncStartEventHandler(object sender, string message);

    public delegate void SyncDoneEventHandler(object sender, string message);

    /// <summary>
    /// Unlike the other handlers here, this one passes the Exception object itself instead of a
    /// message string.
    /// </summary>
    public delegate void SyncExceptionEventHandler(object sender, Exception ex);

    /// <summary>
    /// Current and total are plain ints, so the signature does not keep current between zero and
    /// total.
    /// </summary>
    public delegate void SyncProgressEventHandler(object sender, int total, int current, string message);
}
