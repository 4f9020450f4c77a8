using System;

namespace PELDEBEX.ServerCluster.Sync
{
    /// <summary>
    /// What a sync table needs of the engine that builds it: the stop flag and the throttling
    /// window shared by every loop of one run.
    /// </summary>
    public interface ISyncEngine
    {
        /// <summary>
        /// True once the run has been asked to stop.
        /// </summary>
        bool IfStop { get; }

        /// <summary>
        /// Start of the current work window.
        /// </summary>
        DateTime LastPause { get; set; }

        /// <summary>
        /// Length of one pause, in milliseconds.
        /// </summary>
        int GetPauseMilliseconds();

        /// <summary>
        /// Work time between pauses, in milliseconds.
        /// </summary>
        int GetPauseAfterMilliseconds();
    }
}
