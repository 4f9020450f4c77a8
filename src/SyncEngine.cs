/*
 * Compares record headers from two stores, Src and Dest, works out which records to add, update or
 * delete on each side, and writes those changes through overridable hooks. Sync runs either on the
 * thread StartSync creates or on the caller's own thread. It reads SyncConfig.SyncMode, builds one
 * SyncTable from the headers that GetAllHeaders returns, and derives change sets for each
 * direction, gated by flags on AccountSyncConfig. In bidirectional and agent modes both directions
 * are computed, then AdjustChangeList settles conflicts and ExcludeChangeList drops entries named
 * by the exclusion lists, all before any commit. Most loops poll the shared IfStop flag and sleep
 * once enough time has passed since LastPause.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Logging;
using PELDEBEX.Library.CommonLibrary;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Module;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Sync
{
    /// <summary>
    /// Engine class to sync record between two databases.
    /// THeaderSrc: Header or Key class for entity (src).
    /// THeaderDest: Header or Key class for entity (dest).
    /// THeaderPair: Pair of header.
    /// TEntitySrc: Entity class (src).
    /// TEntityDest: Entity class (dest).
    /// TIdSrc: Type of Id (src).
    /// TIdDest: Type of Id (dest).
    /// TKey: Type of key for matching.
    /// </summary>
    /// <typeparam name="THeaderSrc">Header or Key class for entity (src).</typeparam>
    /// <typeparam name="THeaderDest">Header or Key class for entity (dest).</typeparam>
    /// <typeparam name="THeaderPair">Pair of header.</typeparam>
    /// <typeparam name="TExclusionSrc">Type of object with Id (src).</typeparam>
    /// <typeparam name="TExclusionDest">Type of object with Id (dest).</typeparam>
    /// <typeparam name="TEntitySrc">Type of entity (src).</typeparam>
    /// <typeparam name="TEntityDest">Type of entity (dest).</typeparam>
    /// <typeparam name="TIdSrc">Type of Id (src).</typeparam>
    /// <typeparam name="TIdDest">Type of Id (dest).</typeparam>
    /// <typeparam name="TKey">Type of key for matching.</typeparam>
    public class SyncEngine<THeaderSrc, THeaderDest, THeaderPair, TExclusionSrc, TExclusionDest, TEntitySrc,
        TEntityDest, TIdSrc, TIdDest, TKey> : ISyncEngine
        where THeaderSrc : class, ISyncHeader<TIdSrc>
        where THeaderDest : class, ISyncHeader<TIdDest>
        where THeaderPair : ISyncHeaderPair<THeaderSrc, THeaderDest>, new()
        where TExclusionSrc : class, ISyncExclusion<TIdSrc>
        where TExclusionDest : class, ISyncExclusion<TIdDest>
    {
        private readonly Microsoft.Extensions.Logging.ILogger _logger;

        /// <summary>
        /// Constructor.
        /// </summary>
        public SyncEngine()
        {
            // The logger category is the type that declares this constructor, so instances of
            // derived engines log under this engine class rather than under their own type.
            _logger = PELDEBEX.Utils.Common.AppLogger.CreateLogger(System.Reflection.MethodBase.GetCurrentMethod()
                ?.DeclaringType);

            // The lock object must exist before IfStop is first touched, because both StartSync
            // and Sync write IfStop as their first step.
            _ifStopLock = new object();
        }

        /// <summary>
        /// Sync Config.
        /// </summary>
        protected SyncConfig SyncConfig { get; set; }

        /// <summary>
        /// Get name of object in Src for logging.
        /// </summary>
        /// <returns></returns>
        protected virtual string GetSrcName()
        {
            // The Src and Dest names, like the entity names below, appear only in progress
            // messages and log text. Overriding them changes no sync decision.
            return "Src";
        }

        /// <summary>
        /// Get name of object in Dest for logging.
        /// </summary>
        /// <returns></returns>
        protected virtual string GetDestName()
        {
            return "Dest";
        }

        /// <summary>
        /// Get name of entity for logging.
        /// </summary>
        /// <returns></returns>
        protected virtual string GetEntityName()
        {
            // The singular name is used in per-item progress messages such as Adding Item "title"
            // to Dest. The plural is used in batch counts and in the start and done messages.
            return "Item";
        }

        /// <summary>
        /// Get plural name of entity for logging.
        /// </summary>
        /// <returns></returns>
        protected virtual string GetEntityNamePlural()
        {
            return "Items";
        }

        /// <summary>
        /// Get display title for TEntitySrc.
        /// </summary>
        /// <param name="entitySrc"></param>
        /// <returns></returns>
        protected virtual string GetSrcDisplayTitle(TEntitySrc entitySrc)
        {
            // A null title interpolates as empty text. With this default, per-item messages read
            // Deleting Item "" from Dest, for example. Titles are used for display and logging
            // only.
            return null;
        }

        /// <summary>
        /// Get display title for TEntityDest.
        /// </summary>
        /// <param name="entityDest"></param>
        /// <returns></returns>
        protected virtual string GetDestDisplayTitle(TEntityDest entityDest)
        {
            return null;
        }

        /// <summary>
        /// Get string representation of THeaderSrc for logging.
        /// </summary>
        /// <param name="header"></param>
        /// <returns></returns>
        protected virtual string GetHeaderSrcLog(THeaderSrc header)
        {
            // Null by default, so the {item} placeholder in the debug lines that record each
            // change-list decision logs no value. Only logging reads this.
            return null;
        }

        /// <summary>
        /// Get string representation of THeaderDest for logging.
        /// </summary>
        /// <param name="header"></param>
        /// <returns></returns>
        protected virtual string GetHeaderDestLog(THeaderDest header)
        {
            return null;
        }

        /// <summary>
        /// Get pause (milliseconds) for avoiding excessive CPU usage.
        /// </summary>
        /// <returns></returns>
        public virtual int GetPauseMilliseconds()
        {
            // This is the sleep length used by the throttled loops. Once GetPauseAfterMilliseconds
            // has passed since LastPause, a loop sleeps this long and then resets LastPause. With
            // the defaults of 10000 and 1000, a loop that has worked for 10 s sleeps 1 s, so about
            // one second in eleven is spent paused.
            return 1000;
        }

        /// <summary>
        /// Get pause-after (milliseconds) for avoiding excessive CPU usage.
        /// </summary>
        /// <returns></returns>
        public virtual int GetPauseAfterMilliseconds()
        {
            // This interval is measured against LastPause, which Sync sets at its start and every
            // pause resets. The check runs once per item, so a single slow load or write can run
            // past the interval before the next check sleeps.
            return 10000;
        }

        /// <summary>
        /// For determining size of dictionary.
        /// </summary>
        /// <returns></returns>
        protected virtual int GetAverageHeaderKeys()
        {
            // Passed unchanged as the last argument of the SyncTable constructor in GetDataTable.
            // Nothing else here reads it.
            return 2;
        }

        /// <summary>
        /// Retrieve all header lists.
        /// </summary>
        /// <param name="headerSrcList"></param>
        /// <param name="headerDestList"></param>
        protected virtual void GetAllHeaders(out IList<THeaderSrc> headerSrcList, out IList<THeaderDest> headerDestList)
        {
            // The default returns two empty lists, so an engine that does not override this finds
            // no changes and commits nothing. Overrides must not return null, because GetDataTable
            // reads Count on both lists and PreProcessHeaders copies them into hash sets.
            headerSrcList = new List<THeaderSrc>();
            headerDestList = new List<THeaderDest>();
        }

        /// <summary>
        /// Retrieve exclusion lists.
        /// </summary>
        /// <param name="exclusionSrcList"></param>
        /// <param name="exclusionDestList"></param>
        protected virtual void GetExclusionLists(out IList<TExclusionSrc> exclusionSrcList,
            out IList<TExclusionDest> exclusionDestList)
        {
            // Empty by default. Unlike the header lists, null is tolerated here, because
            // ExcludeChangeList skips a null list. Only the bidirectional path consults these
            // lists.
            exclusionSrcList = new List<TExclusionSrc>();
            exclusionDestList = new List<TExclusionDest>();
        }

        #region Implementation for ISyncEngine

        /// <summary>
        /// This event is raised when synchronization has started.
        /// </summary>
        public event SyncStartEventHandler SyncStart;

        /// <summary>
        /// Raise start event.
        /// </summary>
        /// <param name="message"></param>
        protected void OnSyncStart(string message)
        {
            // With no subscriber, the null-conditional invoke does nothing. Sync invokes SyncStart
            // directly rather than through this helper, and both reach the same subscribers.
            SyncStart?.Invoke(this, message);
        }

        /// <summary>
        /// This event is heartbeat for monitoring progress.
        /// </summary>
        public event SyncProgressEventHandler SyncProgress;

        /// <summary>
        /// The first argument is a total and the second is a position within it. Header retrieval
        /// and adjustment pass a fixed 10 and 0, while the commit loops pass real counts and
        /// sometimes invoke SyncProgress directly with the same arguments.
        /// </summary>
        private void OnSyncProgress(int total, int current, string message)
        {
            SyncProgress?.Invoke(this, total, current, message);
        }

        /// <summary>
        /// This event is raised when synchronization has completed.
        /// </summary>
        public event SyncDoneEventHandler SyncDone;

        /// <summary>
        /// Raise done event.
        /// </summary>
        /// <param name="message"></param>
        protected void OnSyncDone(string message)
        {
            // Sync raises SyncDone after its try/catch, so subscribers receive it even when a run
            // failed with an exception or was stopped early.
            SyncDone?.Invoke(this, message);
        }

        /// <summary>
        /// Raise when an exception is thrown.
        /// </summary>
        public event SyncExceptionEventHandler SyncException;

        /// <summary>
        /// Raise exception event.
        /// </summary>
        /// <param name="ex"></param>
        protected void OnSyncException(Exception ex)
        {
            // Per-item failures in the commit loops and exceptions that escape Sync's mode
            // dispatch are logged first and then reported here. After a per-item failure the
            // commit loop moves on to the next item.
            SyncException?.Invoke(this, ex);
        }

        /// <summary>
        /// This flag is shared between the thread that calls StopSync and the thread running Sync,
        /// which polls it. Every access goes through the IfStop property while holding this lock
        /// object.
        /// </summary>
        private readonly object _ifStopLock;
        private bool _ifStop;

        /// <summary>
        /// Indicate if synchronization should stop.
        /// </summary>
        public bool IfStop
        {
            get
            {
                // TimedLock.Lock is used in a using block, so the object it returns is disposed
                // when the block ends, including on the early return in the getter.
                using (TimedLock.Lock(_ifStopLock))
                {
                    return _ifStop;
                }
            }
            set
            {
                using (TimedLock.Lock(_ifStopLock))
                {
                    _ifStop = value;
                }
            }
        }

        /// <summary>
        /// Only StartSync assigns this, and only when it starts a thread. WaitForDone and KillSync
        /// act on it, and Sync compares the current thread with it to decide whether to clear the
        /// stop flag.
        /// </summary>
        private Thread _thread;

        /// <summary>
        /// Synchronize the records.
        /// </summary>
        public void StartSync(bool ifStartThread = true)
        {
            // Clearing the flag before the thread starts stops a StopSync call left over from an
            // earlier run from ending the new run at its first check.
            IfStop = false;
            if (ifStartThread)
            {
                // A background thread does not keep the process alive, so an unfinished sync ends
                // with the process. With ifStartThread false, only the flag is cleared and the
                // caller runs Sync itself.
                _thread = new Thread(Sync) { IsBackground = true, Name = "Thread_Sync" };
                _thread.Start();
            }
        }

        /// <summary>
        /// Flag to stop synchronization.
        /// </summary>
        public void StopSync()
        {
            // This only sets the flag. Loops see it at their next per-item check, so the load or
            // write already in progress for the current item still finishes, and Sync still raises
            // SyncDone afterwards.
            IfStop = true;
        }

        /// <summary>
        /// Wait for sync to complete.
        /// </summary>
        public void WaitForDone()
        {
            // Blocks until the thread started by StartSync ends. It waits on that thread only, not
            // on a Sync call running on some other thread.
            _thread.Join();
        }

        /// <summary>
        /// Wait for sync to complete or timeout.
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public bool WaitForDone(TimeSpan timeout)
        {
            // Returns true if the thread ended within the timeout and false if it is still running
            // when the timeout passes.
            return _thread.Join(timeout);
        }

        /// <summary>
        /// Kill sync thread.
        /// </summary>
        public void KillSync()
        {
            try
            {
                // Abort is attempted only while the thread is alive. Any exception raised inside
                // this block is logged and swallowed, so KillSync itself does not throw.
                if (_thread.IsAlive)
                {
                    _thread.Abort();
                    _thread.Join();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception caught while KillSync.");
            }
        }

        /// <summary>
        /// Get id for logging.
        /// </summary>
        /// <param name="id"></param>
        /// <returns>Id to be logged.</returns>
        protected virtual string GetIdLog(object id)
        {
            // Null becomes empty text. An id longer than 16 characters keeps only its last 16
            // characters behind "...". For example, "ABCDEFGHIJKLMNOPQRST" has 20 characters, so
            // Substring(4) gives "...EFGHIJKLMNOPQRST". Ids of 16 characters or fewer pass
            // unchanged.
            string idLog = id?.ToString() ?? "";
            if (!string.IsNullOrEmpty(idLog) && idLog.Length > 16)
            {
                idLog = "..." + idLog.Substring(idLog.Length - 16);
            }

            return idLog;
        }

        /// <summary>
        /// Returns a single count line ending in a newline, or empty text for a null or empty list.
        /// Individual headers are never written out here.
        /// </summary>
        private string GetHeaderSrcsLog(IList<THeaderSrc> headerSrcList)
        {
            if (headerSrcList == null || headerSrcList.Count == 0)
            {
                return "";
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"HeaderSrc count: {headerSrcList.Count}.");
            return sb.ToString();
        }

        /// <summary>
        /// This is the Dest counterpart of GetHeaderSrcsLog, with the same handling of null and
        /// empty lists.
        /// </summary>
        private string GetHeaderDestsLog(IList<THeaderDest> headerDestList)
        {
            if (headerDestList == null || headerDestList.Count == 0)
            {
                return "";
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"HeaderDest count: {headerDestList.Count}.");
            return sb.ToString();
        }

        /// <summary>
        /// Last time of pause.
        /// </summary>
        public DateTime LastPause { get; set; }

        /// <summary>
        /// Synchronize the records.
        /// </summary>
        public void Sync()
        {
            // Sync clears the stop flag on entry, except on the thread of StartSync, which has
            // cleared it already, so a StopSync call made before that thread gets here still holds.
            if (Thread.CurrentThread != _thread)
            {
                IfStop = false;
            }
            // Starting the throttle clock here means the first pause in any loop comes no sooner
            // than GetPauseAfterMilliseconds after Sync begins.
            LastPause = DateTime.UtcNow;
            SyncStart?.Invoke(this, $"Started synchronize {GetEntityNamePlural()}...");

            try
            {
                // SyncConfig must be set before Sync runs; if it is null, the
                // NullReferenceException is caught below and reported through SyncException.
                // AgentMode takes the bidirectional path. A mode with no case here syncs nothing,
                // yet SyncStart and SyncDone still fire.
                switch (this.SyncConfig.SyncMode)
                {
                    case SyncMode.FromSrcToDest:
                        SyncFromSrcToDest();
                        break;
                    case SyncMode.FromDestToSrc:
                        SyncFromDestToSrc();
                        break;
                    case SyncMode.Bidirectional:
                    case SyncMode.AgentMode:
                        SyncBidirectional();
                        break;
                }
            }
            catch (Exception ex)
            {
                // This catches failures outside the per-item commit loops, such as header
                // retrieval, change-list building or a failed AccountSyncConfig cast. The
                // remaining steps of that run are skipped, but SyncDone is still raised.
                _logger.LogError(ex, "Unexpected exception caught while synchronize {entity}", GetEntityNamePlural());
                SyncException?.Invoke(this, ex);
            }

            SyncDone?.Invoke(this, $"Synchronize {GetEntityNamePlural()} has completed.");
        }

        private void SyncFromSrcToDest()
        {
            _logger.LogDebug(0, "SyncFromSrcToDest start.");
            // Only the Src-to-Dest change sets are built. One-way mode runs neither
            // AdjustChangeList nor ExcludeChangeList, so each change is committed as it was found.
            SyncTable<THeaderSrc, THeaderDest, THeaderPair, TIdSrc, TIdDest, TKey> data = GetDataTable();

            ISet<THeaderSrc> addToDestList;
            ISet<THeaderPair> updateToDestList;
            ISet<THeaderPair> deleteFromDestList;
            FindChangeListFromSrcToDest(data, out addToDestList, out updateToDestList, out deleteFromDestList);

            CommitChangeListFromSrcToDest(addToDestList, updateToDestList, deleteFromDestList);

            _logger.LogDebug(0, "SyncFromSrcToDest end.");
        }

        private void SyncFromDestToSrc()
        {
            _logger.LogDebug(0, "SyncFromDestToSrc start.");
            // This mirrors SyncFromSrcToDest. Only the Dest-to-Src sets are built, and they are
            // committed without adjustment or exclusions.
            SyncTable<THeaderSrc, THeaderDest, THeaderPair, TIdSrc, TIdDest, TKey> data = GetDataTable();

            ISet<THeaderDest> addToSrcList;
            ISet<THeaderPair> updateToSrcList;
            ISet<THeaderPair> deleteFromSrcList;
            FindChangeListFromDestToSrc(data, out addToSrcList, out updateToSrcList, out deleteFromSrcList);

            CommitChangeListFromDestToSrc(addToSrcList, updateToSrcList, deleteFromSrcList);

            _logger.LogDebug(0, "SyncFromDestToSrc end.");
        }

        private void SyncBidirectional()
        {
            _logger.LogDebug(0, "SyncBidirectional start.");
            // Both directions read the same SyncTable. A matched pair can therefore land in
            // updateToDestList and updateToSrcList at once, and AdjustChangeList below keeps each
            // such update in a single direction.
            SyncTable<THeaderSrc, THeaderDest, THeaderPair, TIdSrc, TIdDest, TKey> data = GetDataTable();
            ISet<THeaderSrc> addToDestList;
            ISet<THeaderPair> updateToDestList;
            ISet<THeaderPair> deleteFromDestList;
            FindChangeListFromSrcToDest(data, out addToDestList, out updateToDestList, out deleteFromDestList);

            ISet<THeaderDest> addToSrcList;
            ISet<THeaderPair> updateToSrcList;
            ISet<THeaderPair> deleteFromSrcList;
            FindChangeListFromDestToSrc(data, out addToSrcList, out updateToSrcList, out deleteFromSrcList);

            // Order matters here. AdjustChangeList settles conflicts before ExcludeChangeList
            // applies the exclusion lists, and both change the six sets in place before anything
            // is written. All Src-to-Dest commits finish before Dest-to-Src commits begin.
            AdjustChangeList(addToDestList, updateToDestList, deleteFromDestList, addToSrcList, updateToSrcList,
                deleteFromSrcList);
            ExcludeChangeList(addToDestList, updateToDestList, deleteFromDestList, addToSrcList, updateToSrcList,
                deleteFromSrcList);

            CommitChangeListFromSrcToDest(addToDestList, updateToDestList, deleteFromDestList);
            CommitChangeListFromDestToSrc(addToSrcList, updateToSrcList, deleteFromSrcList);

            _logger.LogDebug(0, "SyncBidirectional end.");
        }

        private SyncTable<THeaderSrc, THeaderDest, THeaderPair, TIdSrc, TIdDest, TKey> GetDataTable()
        {
            // The total of 10 and current of 0 are fixed values for this phase and do not count
            // items.
            OnSyncProgress(10, 0, $"Retrieving headers of {GetEntityNamePlural()} from {GetSrcName()} and {GetDestName()}...");
            IList<THeaderSrc> headerSrcList;
            IList<THeaderDest> headerDestList;
            GetAllHeaders(out headerSrcList, out headerDestList);
            _logger.LogDebug("GetAllHeaders. {0}", GetHeaderSrcsLog(headerSrcList));
            _logger.LogDebug("GetAllHeaders. {0}", GetHeaderDestsLog(headerDestList));
            // The found-count message is skipped when both sides are empty. The lists are only
            // counted here, not changed, before PreProcessHeaders turns them into sets.
            if (headerSrcList.Count > 0 || headerDestList.Count > 0)
            {
                OnSyncProgress(10, 0, $"Found {headerSrcList.Count} {GetEntityNamePlural()} from {GetSrcName()}, and {headerDestList.Count} {GetEntityNamePlural()} from {GetDestName()}.");
            }

            (ISet<THeaderSrc> preprocessedHeaderSrcList, ISet<THeaderDest> preprocessedHeaderDestList) =
                PreProcessHeaders(headerSrcList, headerDestList);

            // The engine passes itself to SyncTable together with the preprocessed sets. The
            // matched and diff lists that the Find methods iterate are read from the table built
            // here.
            return new SyncTable<THeaderSrc, THeaderDest, THeaderPair, TIdSrc, TIdDest, TKey>(this, preprocessedHeaderSrcList,
                preprocessedHeaderDestList, GetAverageHeaderKeys());
        }

        /// <summary>
        /// Pre-process headerSrcList and headerDestList to transform id values.
        /// </summary>
        /// <param name="headerSrcList"></param>
        /// <param name="headerDestList"></param>
        /// <returns></returns>
        protected virtual (ISet<THeaderSrc>, ISet<THeaderDest>) PreProcessHeaders(IList<THeaderSrc> headerSrcList,
            IList<THeaderDest> headerDestList)
        {
            // Copying into a HashSet drops headers that compare equal under the header type's
            // Equals and GetHashCode, so duplicates returned by GetAllHeaders are processed once.
            // Overrides must return non-null sets, because SyncTable receives them directly.
            return (new HashSet<THeaderSrc>(headerSrcList), new HashSet<THeaderDest>(headerDestList));
        }

        /// <summary>
        /// Find change list from src to dest.
        /// </summary>
        /// <returns></returns>
        public ChangeList<THeaderSrc, THeaderDest, THeaderPair> FindChangeList()
        {
            // This runs the same computation as SyncBidirectional, minus ExcludeChangeList and
            // without committing, so the result shows what a bidirectional run would write before
            // exclusions. The stop flag and LastPause are not reset, so an earlier StopSync still
            // cuts the search short.
            SyncTable<THeaderSrc, THeaderDest, THeaderPair, TIdSrc, TIdDest, TKey> data = GetDataTable();
            // Forces a full garbage collection after the table is built and before it is scanned.
            // It has no effect on the returned lists.
            System.GC.Collect();

            ISet<THeaderSrc> addToDestList;
            ISet<THeaderPair> updateToDestList;
            ISet<THeaderPair> deleteFromDestList;
            FindChangeListFromSrcToDest(data, out addToDestList, out updateToDestList, out deleteFromDestList);

            ISet<THeaderDest> addToSrcList;
            ISet<THeaderPair> updateToSrcList;
            ISet<THeaderPair> deleteFromSrcList;
            FindChangeListFromDestToSrc(data, out addToSrcList, out updateToSrcList, out deleteFromSrcList);

            AdjustChangeList(addToDestList, updateToDestList, deleteFromDestList, addToSrcList, updateToSrcList,
                deleteFromSrcList);

            // Each set is handed out as the same instance the adjustment produced, so callers see
            // and can change exactly what AdjustChangeList left.
            return new ChangeList<THeaderSrc, THeaderDest, THeaderPair>()
            {
                AddToSrcList = addToSrcList,
                AddToDestList = addToDestList,
                UpdateToSrcList = updateToSrcList,
                UpdateToDestList = updateToDestList,
                DeleteFromSrcList = deleteFromSrcList,
                DeleteFromDestList = deleteFromDestList,
            };
        }

        private void FindChangeListFromSrcToDest(SyncTable<THeaderSrc, THeaderDest, THeaderPair, TIdSrc, TIdDest, TKey> data,
            out ISet<THeaderSrc> addToDestList,
            out ISet<THeaderPair> updateToDestList,
            out ISet<THeaderPair> deleteFromDestList)
        {
            // The sets start empty on each call, and each section below fills them only when its
            // AccountSyncConfig flag is on. SyncConfig must be an AccountSyncConfig, or the cast
            // throws InvalidCastException, which Sync's catch reports.
            addToDestList = new HashSet<THeaderSrc>();
            updateToDestList = new HashSet<THeaderPair>();
            deleteFromDestList = new HashSet<THeaderPair>();

            if (((AccountSyncConfig)this.SyncConfig).IsSyncUpdateFromExternal)
            {
                // Only pairs whose Src header is valid and for which IsSrcUpdated reports true are
                // queued. A stop request breaks this loop, and the later loops, except the re-add
                // loop over MatchedDeleteList, break at their first check.
                foreach (THeaderPair pair in data.MatchedUpdateList)
                {
                    if (IfStop)
                    {
                        break;
                    }

                    if (DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds())
                    {
                        Thread.Sleep(GetPauseMilliseconds());
                        LastPause = DateTime.UtcNow;
                    }

                    if (pair.HeaderSrc.IsValid)
                    {
                        if (pair.IsSrcUpdated())
                        {
                            //Find updated records in src.
                            updateToDestList.Add(pair);
                            _logger.LogDebug(0, "Update Src->Dest. {item}.",
                                GetHeaderSrcLog(pair.HeaderSrc));
                        }
                    }
                }
            }

            if (((AccountSyncConfig)this.SyncConfig).IsSyncAddFromExternal)
            {
                // A header from the Src diff list is queued for adding to Dest when it is neither
                // deleted nor invalid.
                foreach (THeaderSrc header in data.HeaderSrcDiffList)
                {
                    if (IfStop)
                    {
                        break;
                    }

                    if (DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds())
                    {
                        Thread.Sleep(GetPauseMilliseconds());
                        LastPause = DateTime.UtcNow;
                    }

                    if (!header.IsDeleted && header.IsValid)
                    {
                        //Find if the record in src is missing in dest.
                        addToDestList.Add(header);
                        _logger.LogDebug(0, "Add Src->Dest. {item}.",
                            GetHeaderSrcLog(header));
                    }
                }

                // A pair from MatchedDeleteList whose Src header exists, is not deleted and for
                // which IsSrcUpdated reports true is queued for adding to Dest as its Src header,
                // not as a pair. Because addToDestList is a set, a header already queued above is
                // not added twice.
                foreach (THeaderPair pair in data.MatchedDeleteList)
                {
                    if (pair.HeaderSrc?.IsDeleted == false && pair.IsSrcUpdated())
                    {
                        addToDestList.Add(pair.HeaderSrc);
                    }
                }
            }

            if (((AccountSyncConfig)this.SyncConfig).IsSyncDeleteFromExternal)
            {
                // Dest deletions come from two sources: matched pairs here, and Dest diff headers
                // in the next loop, which are wrapped in pairs that have no Src header.
                foreach (THeaderPair pair in data.MatchedDeleteList)
                {
                    if (IfStop)
                    {
                        break;
                    }

                    if (DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds())
                    {
                        Thread.Sleep(GetPauseMilliseconds());
                        LastPause = DateTime.UtcNow;
                    }

                    // HeaderDest is read without a null check, so pairs in MatchedDeleteList must
                    // carry a Dest header. A Dest change reported by IsDestUpdated keeps the pair
                    // out of the delete set, as does AllowDeleteDest returning false.
                    if (!pair.HeaderDest.IsDeleted && pair.HeaderDest.IsValid)
                    {
                        if (!pair.IsDestUpdated() &&
                            AllowDeleteDest(pair.HeaderDest))
                        {
                            //Find deleted records in src.
                            //Dest is not updated, we can delete record in dest.
                            deleteFromDestList.Add(pair);
                            _logger.LogDebug(0, "Delete Src->Dest. {item}.",
                                GetHeaderDestLog(pair.HeaderDest));
                        }
                    }
                }

                // Returning on a stop ends the method, which has the same effect as break because
                // this is its last loop.
                foreach (THeaderDest header in data.HeaderDestDiffList)
                {
                    if (IfStop)
                    {
                        return;
                    }

                    if (DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds())
                    {
                        Thread.Sleep(GetPauseMilliseconds());
                        LastPause = DateTime.UtcNow;
                    }

                    // Each surviving Dest diff header becomes a pair with HeaderSrc null, created
                    // through the new() constraint on THeaderPair. DeleteEntityFromDest overrides
                    // must therefore handle a pair without a Src header.
                    if (!header.IsDeleted && header.IsValid)
                    {
                        if (AllowDeleteDest(header))
                        {
                            //Find if record in dest does not appear in src, create a deleted pair.
                            deleteFromDestList.Add(new THeaderPair() { HeaderSrc = null, HeaderDest = header });
                            _logger.LogDebug(0, "Delete Src->Dest. {item}.",
                                GetHeaderDestLog(header));
                        }
                    }
                }
            }
        }

        private void FindChangeListFromDestToSrc(SyncTable<THeaderSrc, THeaderDest, THeaderPair, TIdSrc, TIdDest, TKey> data,
            out ISet<THeaderDest> addToSrcList,
            out ISet<THeaderPair> updateToSrcList,
            out ISet<THeaderPair> deleteFromSrcList)
        {
            addToSrcList = new HashSet<THeaderDest>();
            updateToSrcList = new HashSet<THeaderPair>();
            deleteFromSrcList = new HashSet<THeaderPair>();
            // The Dest-to-Src sections are gated by the InfoFlo flags, while the Src-to-Dest
            // sections use the External flags. Each of the six flags turns on one section
            // independently of the others.
            if (((AccountSyncConfig)this.SyncConfig).IsSyncUpdateFromInfoFlo)
            {
                foreach (THeaderPair pair in data.MatchedUpdateList)
                {
                    if (IfStop)
                    {
                        break;
                    }

                    if (DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds())
                    {
                        Thread.Sleep(GetPauseMilliseconds());
                        LastPause = DateTime.UtcNow;
                    }

                    // Only pairs with a valid Dest header for which IsDestUpdated reports true are
                    // queued for update to Src.
                    if (pair.HeaderDest.IsValid)
                    {
                        if (pair.IsDestUpdated())
                        {
                            //Find updated records in dest.
                            updateToSrcList.Add(pair);
                            _logger.LogDebug(0, "Update Dest->Src. {item}.",
                                GetHeaderDestLog(pair.HeaderDest));
                        }
                    }
                }
            }

            if (((AccountSyncConfig)this.SyncConfig).IsSyncAddFromInfoFlo)
            {
                // A header from the Dest diff list is queued for adding to Src when it is neither
                // deleted nor invalid.
                foreach (THeaderDest header in data.HeaderDestDiffList)
                {
                    if (IfStop)
                    {
                        break;
                    }

                    if (DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds())
                    {
                        Thread.Sleep(GetPauseMilliseconds());
                        LastPause = DateTime.UtcNow;
                    }

                    if (!header.IsDeleted && header.IsValid)
                    {
                        //Find if the record in dest is missing in src.
                        addToSrcList.Add(header);
                        _logger.LogDebug(0, "Add Dest->Src. {item}",
                            GetHeaderDestLog(header));
                    }
                }

                // The mirror of the loop in FindChangeListFromSrcToDest: a live Dest header from
                // MatchedDeleteList that changed since the last sync is re-added to Src.
                foreach (THeaderPair pair in data.MatchedDeleteList)
                {
                    if (pair.HeaderDest?.IsDeleted == false && pair.IsDestUpdated())
                    {
                        addToSrcList.Add(pair.HeaderDest);
                    }
                }
            }

            if (((AccountSyncConfig)this.SyncConfig).IsSyncDeleteFromInfoFlo)
            {
                foreach (THeaderPair pair in data.MatchedDeleteList)
                {
                    if (IfStop)
                    {
                        break;
                    }

                    if (DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds())
                    {
                        Thread.Sleep(GetPauseMilliseconds());
                        LastPause = DateTime.UtcNow;
                    }

                    // HeaderSrc is read without a null check, so these pairs must carry a Src
                    // header. Deletion from Src needs a live, valid Src header that IsSrcUpdated
                    // does not report as changed, plus approval from AllowDeleteSrc.
                    if (!pair.HeaderSrc.IsDeleted && pair.HeaderSrc.IsValid && !pair.IsSrcUpdated() && AllowDeleteSrc(pair.HeaderSrc))
                    {
                        //Find deleted records in dest.
                        deleteFromSrcList.Add(pair);
                        _logger.LogDebug(0, "Delete Dest->Src. {item}.",
                            GetHeaderSrcLog(pair.HeaderSrc));
                    }
                }

                // Src diff headers that pass become pairs with HeaderDest null, so
                // DeleteEntityFromSrc overrides must handle a pair without a Dest header. A stop
                // request returns from the method, just as at the end of the Src-to-Dest scan.
                foreach (THeaderSrc header in data.HeaderSrcDiffList)
                {
                    if (IfStop)
                    {
                        return;
                    }

                    if (DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds())
                    {
                        Thread.Sleep(GetPauseMilliseconds());
                        LastPause = DateTime.UtcNow;
                    }

                    if (!header.IsDeleted && header.IsValid && AllowDeleteSrc(header))
                    {
                        //Find if record in src does not appear in dest, create a deleted pair.
                        deleteFromSrcList.Add(new THeaderPair() { HeaderSrc = header, HeaderDest = null });
                        _logger.LogDebug(0, "Delete Dest->Src. {item}.",
                            GetHeaderSrcLog(header));
                    }
                }
            }
        }

        private void AdjustChangeList(
            ISet<THeaderSrc> addToDestList,
            ISet<THeaderPair> updateToDestList,
            ISet<THeaderPair> deleteFromDestList,
            ISet<THeaderDest> addToSrcList,
            ISet<THeaderPair> updateToSrcList,
            ISet<THeaderPair> deleteFromSrcList)
        {
            OnSyncProgress(10, 0,
                "Removing records from add/update/delete list if src or dest is excluded...");
            // Six scratch sets collect what to remove. The removals are applied only after all
            // three passes, so no change set is modified while another pass is enumerating it.
            HashSet<THeaderSrc> excludeAddToDestList = new HashSet<THeaderSrc>();
            HashSet<THeaderDest> excludeAddToSrcList = new HashSet<THeaderDest>();
            HashSet<THeaderPair> excludeUpdateToSrcList = new HashSet<THeaderPair>();
            HashSet<THeaderPair> excludeUpdateToDestList = new HashSet<THeaderPair>();
            HashSet<THeaderPair> excludeDeleteFromSrcList = new HashSet<THeaderPair>();
            HashSet<THeaderPair> excludeDeleteFromDestList = new HashSet<THeaderPair>();
            // A matched update whose source compares newer goes into the set later removed from
            // updateToSrcList. Any other pair goes into the set later removed from
            // updateToDestList. So each matched update survives in one direction only.
            ExcludeChangeListDest(updateToDestList, excludeUpdateToSrcList, excludeUpdateToDestList);
            // A Src delete is kept only when IsDestDeleted is true, and then its Src header is
            // taken out of addToDestList. Otherwise the delete is dropped and the record stays in
            // Src.
            ExcludeChangeListSrc(deleteFromSrcList, excludeAddToDestList, excludeDeleteFromSrcList);
            // A Dest delete is kept only when IsSrcDeleted is true and IsDestUpdated is false, and
            // then its Dest header is taken out of addToSrcList. Otherwise the delete is dropped.
            ExcludeChangeListDestForDelete(deleteFromDestList, excludeAddToSrcList, excludeDeleteFromDestList);

            // Remove has no effect on a header that is not in the set, so exclusions for items
            // that were never queued need no check.
            foreach (THeaderDest header in excludeAddToSrcList)
            {
                addToSrcList.Remove(header);
            }

            foreach (THeaderSrc header in excludeAddToDestList)
            {
                addToDestList.Remove(header);
            }

            // For example, a pair with both sides changed sits in updateToDestList and
            // updateToSrcList. If CompareSrcToDest returns 1, the pair is removed from
            // updateToSrcList here, and only the Src copy is written to Dest. If it returns 0 or
            // less, the pair is removed from updateToDestList below instead.
            foreach (THeaderPair pair in excludeUpdateToSrcList)
            {
                updateToSrcList.Remove(pair);
            }

            // A pair where only Src changed but CompareSrcToDest is not above zero leaves
            // updateToDestList here. Since it was never in updateToSrcList, it is written in
            // neither direction.
            foreach (THeaderPair pair in excludeUpdateToDestList)
            {
                updateToDestList.Remove(pair);
            }

            foreach (THeaderPair pair in excludeDeleteFromSrcList)
            {
                deleteFromSrcList.Remove(pair);
            }

            foreach (THeaderPair pair in excludeDeleteFromDestList)
            {
                deleteFromDestList.Remove(pair);
            }

            bool found = false;
            // The found flag only chooses between the count messages and "No change found". Delete
            // counts take part in this test but are not shown in the message text.
            if (addToDestList.Count > 0 || updateToDestList.Count > 0 || deleteFromDestList.Count > 0)
            {
                OnSyncProgress(10, 0,
                    $"Writing {addToDestList.Count} additions and {updateToDestList.Count} updates to {GetDestName()}.");
                found = true;
            }

            if (addToSrcList.Count > 0 || updateToSrcList.Count > 0 || deleteFromSrcList.Count > 0)
            {
                OnSyncProgress(10, 0,
                    $"Writing {addToSrcList.Count} additions and {updateToSrcList.Count} updates to {GetSrcName()}.");
                found = true;
            }

            if (!found)
            {
                OnSyncProgress(10, 0, "No change found.");
            }
        }

        /// <summary>
        /// Each pair goes into the set of updates to Src to drop when Src is newer, and into the
        /// set of updates to Dest to drop otherwise.
        /// </summary>
        private void ExcludeChangeListDest(
            IEnumerable<THeaderPair> updateToDestList,
            HashSet<THeaderPair> excludeUpdateToSrcList,
            HashSet<THeaderPair> excludeUpdateToDestList)
        {
            // An early return on stop leaves the remaining pairs unclassified, so they stay in
            // whichever update sets already held them.
            foreach (THeaderPair pair in updateToDestList)
            {
                if (IfStop)
                {
                    return;
                }

                if (DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds())
                {
                    Thread.Sleep(GetPauseMilliseconds());
                    LastPause = DateTime.UtcNow;
                }

                // A result of zero falls into the else branch, so on equal comparison Dest's copy
                // is the one kept for writing to Src.
                if (pair.CompareSrcToDest() > 0)
                {
                    //The copy in src is more updated, so we need to update dest.
                    excludeUpdateToSrcList.Add(pair);
                    _logger.LogDebug(0, "Update dest. {item}",
                        GetHeaderDestLog(pair.HeaderDest));
                }
                else
                {
                    excludeUpdateToDestList.Add(pair);
                    _logger.LogDebug(0, "Update src. {item}.",
                        GetHeaderSrcLog(pair.HeaderSrc));
                }
            }
        }

        private void ExcludeChangeListDestForDelete(
            IEnumerable<THeaderPair> deleteFromDestList,
            HashSet<THeaderDest> excludeAddToSrcList,
            HashSet<THeaderPair> excludeDeleteFromDestList)
        {
            foreach (THeaderPair pair in deleteFromDestList)
            {
                if (IfStop)
                {
                    return;
                }

                if (DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds())
                {
                    Thread.Sleep(GetPauseMilliseconds());
                    LastPause = DateTime.UtcNow;
                }

                // Keeping the delete and taking its Dest header out of addToSrcList stops the same
                // record from being deleted from Dest and added back to Src in one run.
                if (pair.IsSrcDeleted() &&
                    !pair.IsDestUpdated())
                {
                    //Remove record from dest if it has not been updated.
                    excludeAddToSrcList.Add(pair.HeaderDest);
                    _logger.LogDebug(0, "Delete dest. {item}.",
                        GetHeaderDestLog(pair.HeaderDest));
                }
                else
                {
                    //Restore record to src.
                    excludeDeleteFromDestList.Add(pair);
                    _logger.LogDebug(0, "Restore src from dest. {item}.",
                        GetHeaderDestLog(pair.HeaderDest));
                }
            }
        }

        private void ExcludeChangeListSrc(
            IEnumerable<THeaderPair> deleteFromSrcList,
            HashSet<THeaderSrc> excludeAddToDestList,
            HashSet<THeaderPair> excludeDeleteFromSrcList)
        {
            foreach (THeaderPair pair in deleteFromSrcList)
            {
                if (IfStop)
                {
                    return;
                }

                if (DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds())
                {
                    Thread.Sleep(GetPauseMilliseconds());
                    LastPause = DateTime.UtcNow;
                }

                // Keeping the delete and taking its Src header out of addToDestList stops a record
                // from being deleted from Src and re-added to Dest in one run.
                if (pair.IsDestDeleted())
                {
                    //Remove record from src, if it is deleted in dest.
                    excludeAddToDestList.Add(pair.HeaderSrc);
                    _logger.LogDebug(0, "Delete src. {item}.",
                        GetHeaderSrcLog(pair.HeaderSrc));
                }
                else
                {
                    //Restore record to dest.
                    excludeDeleteFromSrcList.Add(pair);
                    _logger.LogDebug(0, "Update src. {item}.", GetHeaderSrcLog(pair.HeaderSrc));
                }
            }
        }

        private void ExcludeChangeList(
            ISet<THeaderSrc> addToDestList, ISet<THeaderPair> updateToDestList, ISet<THeaderPair> deleteFromDestList,
            ISet<THeaderDest> addToSrcList, ISet<THeaderPair> updateToSrcList, ISet<THeaderPair> deleteFromSrcList
        )
        {
            OnSyncProgress(10, 0,
                "Removing records from add/update/delete list if src or dest is excluded...");
            IList<TExclusionSrc> exclusionSrcList;
            IList<TExclusionDest> exclusionDestList;
            // The exclusion lists are fetched fresh through GetExclusionLists on each call, and a
            // null list is skipped.
            GetExclusionLists(out exclusionSrcList, out exclusionDestList);
            if (exclusionDestList != null)
            {
                // Each Dest exclusion is matched by EntityId against Dest ids: the Dest headers
                // queued for adding to Src, and the HeaderDest of pairs queued to update or delete
                // in Dest. Each flag acts on its own, so one exclusion can block an add, an update
                // and a delete together.
                foreach (TExclusionDest exclusion in exclusionDestList)
                {
                    if (exclusion.ExcludeAdd)
                    {
                        // SingleOrDefault scans the whole set and throws InvalidOperationException
                        // when two entries share the id. That exception reaches Sync's catch and
                        // ends the run before any commit.
                        THeaderDest excludeAddHeader = addToSrcList.SingleOrDefault(e => e.Id.Equals(exclusion.EntityId));
                        if (excludeAddHeader != null)
                        {
                            addToSrcList.Remove(excludeAddHeader);
                        }
                    }
                    if (exclusion.ExcludeUpdate)
                    {
                        THeaderPair excludeUpdatePair = updateToDestList.SingleOrDefault(e => e.HeaderDest.Id.Equals(exclusion.EntityId));
                        if (excludeUpdatePair != null)
                        {
                            updateToDestList.Remove(excludeUpdatePair);
                        }
                    }
                    if (exclusion.ExcludeDelete)
                    {
                        THeaderPair excludeDeletePair = deleteFromDestList.SingleOrDefault(e => e.HeaderDest.Id.Equals(exclusion.EntityId));
                        if (excludeDeletePair != null)
                        {
                            deleteFromDestList.Remove(excludeDeletePair);
                        }
                    }
                }
            }
            if (exclusionSrcList != null)
            {
                // Src exclusions match against Src ids in the same way: headers in addToDestList,
                // and the HeaderSrc of pairs in updateToSrcList and deleteFromSrcList.
                foreach (TExclusionSrc exclusion in exclusionSrcList)
                {
                    if (exclusion.ExcludeAdd)
                    {
                        THeaderSrc excludeAddHeader = addToDestList.SingleOrDefault(e => e.Id.Equals(exclusion.EntityId));
                        if (excludeAddHeader != null)
                        {
                            addToDestList.Remove(excludeAddHeader);
                        }
                    }
                    if (exclusion.ExcludeUpdate)
                    {
                        THeaderPair excludeUpdatePair = updateToSrcList.SingleOrDefault(e => e.HeaderSrc.Id.Equals(exclusion.EntityId));
                        if (excludeUpdatePair != null)
                        {
                            updateToSrcList.Remove(excludeUpdatePair);
                        }
                    }
                    if (exclusion.ExcludeDelete)
                    {
                        THeaderPair excludeDeletePair = deleteFromSrcList.SingleOrDefault(e => e.HeaderSrc.Id.Equals(exclusion.EntityId));
                        if (excludeDeletePair != null)
                        {
                            deleteFromSrcList.Remove(excludeDeletePair);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This function should be called after synchronization is computed.
        /// The purpose is to keep dest up to date.
        /// </summary>
        /// <param name="addToDestList"></param>
        /// <param name="updateToDestList"></param>
        /// <param name="deleteFromDestList"></param>
        private void CommitChangeListFromSrcToDest(ISet<THeaderSrc> addToDestList, ISet<THeaderPair> updateToDestList, ISet<THeaderPair> deleteFromDestList)
        {
            // As a worked example, 3 adds, 2 updates and 1 delete give a total of 6. Since current
            // is passed by ref, progress reports 0 to 2 during adds, 3 to 4 during updates and 5
            // during the delete, so the position keeps rising across the three calls.
            int total = addToDestList.Count + updateToDestList.Count + deleteFromDestList.Count;
            int current = 0;

            // Adds run before updates, and updates before deletes. Each step is skipped when its
            // set is empty.
            if (addToDestList.Count > 0)
            {
                CommitDestListAdd(addToDestList, total, ref current);
            }

            if (updateToDestList.Count > 0)
            {
                CommitDestListUpdate(updateToDestList, total, ref current);
            }

            if (deleteFromDestList.Count > 0)
            {
                CommitDestListDelete(deleteFromDestList, total, ref current);
            }

            _logger.LogDebug(0, "CommitChangeListFromSrcToDest.");
            // The hook is called even after a stop request or per-item failures, and also when all
            // three sets were empty.
            OnCommitDestListsCompleted();
        }

        /// <summary>
        /// This function should be called after synchronization is computed.
        /// The purpose is to keep dest up to date.
        /// </summary>
        /// <param name="deleteFromDestList"></param>
        /// <param name="total"></param>
        /// <param name="current"></param>
        public virtual void CommitDestListDelete(ISet<THeaderPair> deleteFromDestList, int total, ref int current)
        {
            // This guards direct callers of this public method. The commit dispatcher already
            // checks Count before calling it.
            if (deleteFromDestList.Count == 0)
            {
                return;
            }

            _logger.LogDebug(0, "Delete {count} from dest samples.", deleteFromDestList.Count);
            SyncProgress?.Invoke(this, total, 0, $"Deleting {deleteFromDestList.Count} {GetDestName()} {GetEntityNamePlural()} to save. Unsaved changes may be lost. Please wait...");

            foreach (THeaderPair pair in deleteFromDestList)
            {
                if (IfStop)
                {
                    return;
                }

                if (DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds())
                {
                    Thread.Sleep(GetPauseMilliseconds());
                    LastPause = DateTime.UtcNow;
                }

                try
                {
                    _logger.LogDebug(0, "[{0}] Loading entity from db...", GetIdLog(pair.HeaderDest.Id));
                    // The Dest entity is loaded only for its display title. DeleteEntityFromDest
                    // receives the pair, whose HeaderSrc is null for deletes built from the Dest
                    // diff list.
                    TEntityDest item = LoadEntityFromDest(pair.HeaderDest);
                    _logger.LogDebug(0, "Load entity from db completed. {item}", GetDestDisplayTitle(item));
                    SyncProgress?.Invoke(this, total, current,
                        $"Deleting {GetEntityName()} \"{GetDestDisplayTitle(item)}\" from {GetDestName()}...");
                    _logger.LogDebug(0, "[{0}] Deleting entity from dest...", GetIdLog(pair.HeaderDest.Id));
                    DeleteEntityFromDest(pair);
                    _logger.LogDebug(0, "[{0}] Delete entity from dest completed.", GetIdLog(pair.HeaderDest.Id));
                }
                catch (Exception ex)
                {
                    // A failing item is logged, reported through SyncException and skipped. The
                    // finally block still advances current, so failed items count toward the
                    // progress position.
                    _logger.LogError(ex, "Exception caught while CommitDestListDelete");
                    SyncException?.Invoke(this, ex);
                    continue;
                }
                finally
                {
                    current++;
                }
            }
        }

        /// <summary>
        /// This function should be called after synchronization is computed.
        /// The purpose is to keep dest up to date.
        /// </summary>
        /// <param name="updateToDestList"></param>
        /// <param name="total"></param>
        /// <param name="current"></param>
        public virtual void CommitDestListUpdate(ISet<THeaderPair> updateToDestList, int total, ref int current)
        {
            if (updateToDestList.Count == 0)
            {
                return;
            }

            _logger.LogDebug(0, "Update {count} to dest samples.", updateToDestList.Count);
            SyncProgress?.Invoke(this, total, 0, $"Updating {updateToDestList.Count} {GetDestName()} {GetEntityNamePlural()} to save. Unsaved changes may be lost. Please wait...");

            foreach (THeaderPair pair in updateToDestList)
            {
                if (IfStop)
                {
                    return;
                }

                if (DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds())
                {
                    Thread.Sleep(GetPauseMilliseconds());
                    LastPause = DateTime.UtcNow;
                }

                try
                {
                    _logger.LogDebug(0, "[{0}] Loading entity from db...", GetIdLog(pair.HeaderSrc.Id));
                    // An update to Dest loads the Src entity through the pair's HeaderSrc and
                    // passes both to UpdateSrcEntityToDest. Unlike the add path, no IsDefault
                    // check is made before the write.
                    TEntitySrc item = LoadEntityFromSrc(pair.HeaderSrc);
                    _logger.LogDebug(0, "Load entity from db completed. {item}", GetSrcDisplayTitle(item));
                    SyncProgress?.Invoke(this, total, current,
                        $"Updating {GetEntityName()} \"{GetSrcDisplayTitle(item)}\" to {GetDestName()}...");
                    // The title is computed again for the log lines, so GetSrcDisplayTitle runs
                    // three times per item. Overrides should return the same value each time
                    // without side effects.
                    string title = GetSrcDisplayTitle(item);
                    _logger.LogDebug(0, "Updating {item} to dest...", title);
                    UpdateSrcEntityToDest(item, pair);
                    _logger.LogDebug(0, "Update {item} to dest completed.", title);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception caught while CommitDestListUpdate");
                    OnSyncException(ex);
                    continue;
                }
                finally
                {
                    current++;
                }
            }
        }

        /// <summary>
        /// This function should be called after synchronization is computed.
        /// The purpose is to keep dest up to date.
        /// </summary>
        /// <param name="addToDestList"></param>
        /// <param name="total"></param>
        /// <param name="current"></param>
        public virtual void CommitDestListAdd(ISet<THeaderSrc> addToDestList, int total, ref int current)
        {
            if (addToDestList.Count == 0)
            {
                return;
            }

            _logger.LogDebug(0, "Add {count} to dest samples.", addToDestList.Count);
            SyncProgress?.Invoke(this, total, 0, $"Adding {addToDestList.Count} {GetDestName()} {GetEntityNamePlural()} to save. Unsaved changes may be lost. Please wait...");

            foreach (THeaderSrc header in addToDestList)
            {
                if (IfStop)
                {
                    return;
                }

                if (DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds())
                {
                    Thread.Sleep(GetPauseMilliseconds());
                    LastPause = DateTime.UtcNow;
                }

                try
                {
                    _logger.LogDebug(0, "[{0}] Loading entity from db...", GetIdLog(header.Id));
                    TEntitySrc item = LoadEntityFromSrc(header);
                    // When IsDefault is true for the loaded entity, the item is skipped with a
                    // progress message. The base LoadEntityFromSrc returns default(TEntitySrc), so
                    // this branch is where every add ends up unless it is overridden. A skipped
                    // item still advances current, because continue inside try runs the finally
                    // block.
                    if (item.IsDefault())
                    {
                        _logger.LogDebug(0, "[{0}] Entity from db is default. Perhaps it is deleted. Skipping...", header.Id);
                        SyncProgress?.Invoke(this, total, current,
                                    $"{GetEntityName()} ID \"{header.Id}\" is not found. Skipped adding to {GetDestName()}...");
                        continue;
                    }

                    _logger.LogDebug(0, "Load entity from db completed. {item}", GetSrcDisplayTitle(item));
                    SyncProgress?.Invoke(this, total, current,
                        $"Adding {GetEntityName()} \"{GetSrcDisplayTitle(item)}\" to {GetDestName()}...");
                    string title = GetSrcDisplayTitle(item);
                    _logger.LogDebug(0, "Adding {item} to dest...", title);
                    // AddSrcEntityToDest receives the loaded entity together with its Src header,
                    // so the hook can read the Src id as well as the entity data.
                    AddSrcEntityToDest(item, header);
                    _logger.LogDebug(0, "Add {item} to dest completed.", title);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception caught while CommitDestListAdd");
                    SyncException?.Invoke(this, ex);
                    continue;
                }
                finally
                {
                    current++;
                }
            }
        }

        /// <summary>
        /// This function should be called after synchronization is computed.
        /// The purpose is to keep src up to date.
        /// </summary>
        /// <param name="addToSrcList"></param>
        /// <param name="updateToSrcList"></param>
        /// <param name="deleteFromSrcList"></param>
        private void CommitChangeListFromDestToSrc(ISet<THeaderDest> addToSrcList, ISet<THeaderPair> updateToSrcList, ISet<THeaderPair> deleteFromSrcList)
        {
            // This uses the same accounting as CommitChangeListFromSrcToDest, but with its own
            // total and a current that starts again at 0. Dest-to-Src progress therefore restarts
            // from zero.
            int total = addToSrcList.Count + updateToSrcList.Count + deleteFromSrcList.Count;
            int current = 0;

            if (addToSrcList.Count > 0)
            {
                CommitSrcListAdd(addToSrcList, total, ref current);
            }

            if (updateToSrcList.Count > 0)
            {
                CommitSrcListUpdate(updateToSrcList, total, ref current);
            }

            if (deleteFromSrcList.Count > 0)
            {
                CommitSrcListDelete(deleteFromSrcList, total, ref current);
            }

            _logger.LogDebug(0, "CommitChangeListFromDestToSrc.");
            // As on the Dest side, this hook runs after a stop, after failures, and with empty
            // sets.
            OnCommitSrcListsCompleted();
        }

        /// <summary>
        /// This function should be called after synchronization is computed.
        /// The purpose is to keep src up to date.
        /// </summary>
        /// <param name="deleteFromSrcList"></param>
        /// <param name="total"></param>
        /// <param name="current"></param>
        public virtual void CommitSrcListDelete(ISet<THeaderPair> deleteFromSrcList, int total, ref int current)
        {
            if (deleteFromSrcList.Count == 0)
            {
                return;
            }

            _logger.LogDebug(0, "Delete {count} from src samples.", deleteFromSrcList.Count);
            OnSyncProgress(total, 0,
                $"Deleting {deleteFromSrcList.Count} {GetSrcName()} {GetEntityNamePlural()} to save. Unsaved changes may be lost. Please wait...");

            foreach (THeaderPair pair in deleteFromSrcList)
            {
                if (IfStop)
                {
                    return;
                }

                if (DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds())
                {
                    Thread.Sleep(GetPauseMilliseconds());
                    LastPause = DateTime.UtcNow;
                }

                try
                {
                    _logger.LogDebug(0, "[{0}] Loading entity from db...", GetIdLog(pair.HeaderSrc.Id));
                    // The Src entity is loaded only for its title. DeleteEntityFromSrc receives
                    // the pair, whose HeaderDest is null for deletes built from the Src diff list.
                    TEntitySrc item = LoadEntityFromSrc(pair.HeaderSrc);
                    _logger.LogDebug(0, "Load entity from db completed. {item}", GetSrcDisplayTitle(item));
                    SyncProgress?.Invoke(this, total, current,
                        $"Deleting {GetEntityName()} \"{GetSrcDisplayTitle(item)}\" from {GetSrcName()}...");
                    _logger.LogDebug(0, "[{0}] Deleting entity from src...", GetIdLog(pair.HeaderSrc.Id));
                    DeleteEntityFromSrc(pair);
                    _logger.LogDebug(0, "[{0}] Delete entity from src completed.", GetIdLog(pair.HeaderSrc.Id));
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception caught while CommitSrcListDelete");
                    SyncException?.Invoke(this, ex);
                    continue;
                }
                finally
                {
                    current++;
                }
            }
        }

        /// <summary>
        /// This function should be called after synchronization is computed.
        /// The purpose is to keep src up to date.
        /// </summary>
        /// <param name="updateToSrcList"></param>
        /// <param name="total"></param>
        /// <param name="current"></param>
        public virtual void CommitSrcListUpdate(ISet<THeaderPair> updateToSrcList, int total, ref int current)
        {
            if (updateToSrcList.Count == 0)
            {
                return;
            }

            _logger.LogDebug(0, "Update {count} to src samples.", updateToSrcList.Count);
            SyncProgress?.Invoke(this, total, 0, $"Updating {updateToSrcList.Count} {GetSrcName()} {GetEntityNamePlural()} to save. Unsaved changes may be lost. Please wait...");

            foreach (THeaderPair pair in updateToSrcList)
            {
                if (IfStop)
                {
                    return;
                }

                if (DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds())
                {
                    Thread.Sleep(GetPauseMilliseconds());
                    LastPause = DateTime.UtcNow;
                }

                try
                {
                    _logger.LogDebug(0, "[{0}] Loading entity from db...", GetIdLog(pair.HeaderDest.Id));
                    // An update to Src loads the Dest entity through HeaderDest and passes it with
                    // the pair to UpdateDestEntityToSrc. No IsDefault check is made on this path.
                    TEntityDest item = LoadEntityFromDest(pair.HeaderDest);
                    _logger.LogDebug(0, "Load entity from db completed. {item}", GetDestDisplayTitle(item));
                    SyncProgress?.Invoke(this, total, current,
                        $"Updating {GetEntityName()} \"{GetDestDisplayTitle(item)}\" to {GetSrcName()}...");
                    string title = GetDestDisplayTitle(item);
                    _logger.LogDebug(0, "Updating {item} to src...", title);
                    UpdateDestEntityToSrc(item, pair);
                    _logger.LogDebug(0, "Update {item} to src completed.", title);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception caught while CommitSrcListUpdate");
                    OnSyncException(ex);
                    continue;
                }
                finally
                {
                    current++;
                }
            }
        }

        /// <summary>
        /// This function should be called after synchronization is computed.
        /// The purpose is to keep src up to date.
        /// </summary>
        /// <param name="addToSrcList"></param>
        /// <param name="total"></param>
        /// <param name="current"></param>
        public virtual void CommitSrcListAdd(ISet<THeaderDest> addToSrcList, int total, ref int current)
        {
            if (addToSrcList.Count == 0)
            {
                return;
            }

            _logger.LogDebug(0, "Add {count} to src samples.", addToSrcList.Count);
            OnSyncProgress(total, 0,
                $"Adding {addToSrcList.Count} {GetSrcName()} {GetEntityNamePlural()} to save. Unsaved changes may be lost. Please wait...");

            foreach (THeaderDest header in addToSrcList)
            {
                if (IfStop)
                {
                    return;
                }

                if (DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds())
                {
                    Thread.Sleep(GetPauseMilliseconds());
                    LastPause = DateTime.UtcNow;
                }

                try
                {
                    _logger.LogDebug(0, "[{0}] Loading entity from db...", GetIdLog(header.Id));
                    TEntityDest item = LoadEntityFromDest(header);
                    // This mirrors the add-to-Dest check. An entity for which IsDefault is true is
                    // skipped with a message but still counted in current.
                    if (item.IsDefault())
                    {
                        _logger.LogDebug(0, "[{0}] Entity from db is default. Perhaps it is deleted. Skipping...", header.Id);
                        SyncProgress?.Invoke(this, total, current,
                                    $"{GetEntityName()} ID \"{header.Id}\" is not found. Skipped adding to {GetSrcName()}...");
                        continue;
                    }
                    _logger.LogDebug(0, "Load entity from db completed. {item}", GetDestDisplayTitle(item));
                    SyncProgress?.Invoke(this, total, current,
                        $"Adding {GetEntityName()} \"{GetDestDisplayTitle(item)}\" to {GetSrcName()}...");
                    string title = GetDestDisplayTitle(item);
                    _logger.LogDebug(0, "Adding {item} to src...", title);
                    AddDestEntityToSrc(item, header);
                    _logger.LogDebug(0, "Add {item} to src completed.", title);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception caught while CommitSrcListAdd");
                    SyncException?.Invoke(this, ex);
                    continue;
                }
                finally
                {
                    current++;
                }
            }
        }
        #endregion

        /// <summary>
        /// Retrieve TEntitySrc from THeaderSrc.
        /// </summary>
        /// <param name="headerSrc"></param>
        /// <returns></returns>
        protected virtual TEntitySrc LoadEntityFromSrc(THeaderSrc headerSrc)
        {
            // Returns default(TEntitySrc) unless overridden. With this default, every add to Dest
            // is skipped, and updates to Dest pass a default entity to UpdateSrcEntityToDest and
            // to GetSrcDisplayTitle.
            return default(TEntitySrc);
        }

        /// <summary>
        /// Retrieve TEntityDest from THeaderDest.
        /// </summary>
        /// <param name="headerDest"></param>
        /// <returns></returns>
        protected virtual TEntityDest LoadEntityFromDest(THeaderDest headerDest)
        {
            // Returns default(TEntityDest) unless overridden. With this default, every add to Src
            // is skipped, and updates to Src pass a default entity to UpdateDestEntityToSrc.
            return default(TEntityDest);
        }

        /// <summary>
        /// Add entity from dest to db src.
        /// </summary>
        /// <param name="entityDest"></param>
        /// <param name="headerDest"></param>
        protected virtual void AddDestEntityToSrc(TEntityDest entityDest, THeaderDest headerDest)
        {
        }

        /// <summary>
        /// Add entity from src to db dest.
        /// </summary>
        /// <param name="entitySrc"></param>
        /// <param name="headerSrc"></param>
        protected virtual void AddSrcEntityToDest(TEntitySrc entitySrc, THeaderSrc headerSrc)
        {
        }

        /// <summary>
        /// Update entity from dest to db src.
        /// </summary>
        /// <param name="entityDest"></param>
        /// <param name="pair"></param>
        protected virtual void UpdateDestEntityToSrc(TEntityDest entityDest, THeaderPair pair)
        {
        }

        /// <summary>
        /// Update entity from src to db dest.
        /// </summary>
        /// <param name="entitySrc"></param>
        /// <param name="pair"></param>
        protected virtual void UpdateSrcEntityToDest(TEntitySrc entitySrc, THeaderPair pair)
        {
        }

        /// <summary>
        /// Delete entity from Src db.
        /// </summary>
        /// <param name="pair"></param>
        protected virtual void DeleteEntityFromSrc(THeaderPair pair)
        {
        }

        /// <summary>
        /// Delete entity from Dest db.
        /// </summary>
        /// <param name="pair"></param>
        protected virtual void DeleteEntityFromDest(THeaderPair pair)
        {
        }

        /// <summary>
        /// Last check before deleting a record in src.
        /// Return true if okay to delete.
        /// </summary>
        /// <param name="entitySrc"></param>
        /// <returns></returns>
        protected virtual bool AllowDeleteSrc(THeaderSrc entitySrc)
        {
            // This is consulted only while the delete sets are built, once per candidate header,
            // and not again at commit time. Returning false keeps the header out of
            // deleteFromSrcList for that run.
            return true;
        }

        /// <summary>
        /// Last check before deleting a record in dest.
        /// Return true if okay to delete.
        /// </summary>
        /// <param name="entityDest"></param>
        /// <returns></returns>
        protected virtual bool AllowDeleteDest(THeaderDest entityDest)
        {
            // This is consulted only while deleteFromDestList is built, for matched pairs and Dest
            // diff headers alike. Returning false keeps that record in Dest for the run.
            return true;
        }

        /// <summary>
        /// To further consolidate Src after the src lists are committed.
        /// </summary>
        protected virtual void OnCommitSrcListsCompleted()
        {
        }

        /// <summary>
        /// To further consolidate Dest after the dest lists are committed.
        /// </summary>
        protected virtual void OnCommitDestListsCompleted()
        {
        }
    }
}
