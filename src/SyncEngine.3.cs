/*
 * Runs a header-driven synchronization between a source store and a destination store, one way or
 * both ways, with virtual hooks that subclasses override to read headers, load entities and apply
 * adds, updates and deletes. A run goes from Sync through BuildSyncTable, which fetches all
 * headers and pairs them in a SyncTable. FindDestLists and FindSrcLists then sort those headers
 * into add, update and delete lists according to SyncConfig, ResolveConflicts prunes them in
 * two-way mode, and the Commit methods load each entity and call the matching hook. Every loop
 * polls the IfStop flag and shares LastPause for throttling sleeps. Results are reported through
 * four events.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Text;
using log4net;
using PELDEBEX.Library.CommonLibrary;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.ServerCluster.Sync
{
    //********************************************************
    //********    Type Definitions
    //********************************************************
    public class SyncEngine<THeaderSrc, THeaderDest, THeaderPair, TEntitySrc, TEntityDest, TIdSrc, TIdDest> : ISyncEngine
        where THeaderSrc : class, ISyncHeader<TIdSrc>
        where THeaderDest : class, ISyncHeader<TIdDest>
        where THeaderPair : ISyncHeaderPair<THeaderSrc, THeaderDest>, new()
    {
        /// <summary>
        /// Logger for every phase. Failures caught per item in the commit methods are written here
        /// at Error level and also raised through SyncException.
        /// </summary>
        private readonly ILog m_logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Guards only m_ifStop. It is private and readonly, so no outside code can take the same
        /// lock and no reassignment can split readers and writers across two lock objects.
        /// </summary>
        private readonly object m_ifStopLock = new object();
        /// <summary>
        /// Supplies the mode that Sync switches on and the six per-operation flags the find methods
        /// test. It must be assigned before a run. Inside Sync, a missing config throws within the
        /// try, so it is reported through SyncException and SyncDone still fires.
        /// </summary>
        public SyncConfig SyncConfig { get; set; }

        //********************************************************
        //********    Virtual Functions
        //********************************************************
        protected virtual String GetSrcName()
        {
            // Default label for the source store in every progress message; GetDestName plays the
            // same role for the destination. Override both to show real store names.
            return "Src";
        }
        protected virtual String GetDestName()
        {
            return "Dest";
        }
        protected virtual String GetEntityName()
        {
            // The singular label fills the per-item messages and the plural fills the phase and
            // run messages. For example, the defaults give "Adding entity '...' to Dest..." and
            // "Started syncing entities...".
            return "entity";
        }
        protected virtual String GetEntityNamePlural()
        {
            return "entities";
        }
        protected virtual String GetSrcDisplayTitle(TEntitySrc entitySrc)
        {
            // Null by default, and String.Format renders a null argument as an empty string.
            // Per-item messages therefore read "Adding entity '' to Dest..." unless this hook and
            // its destination twin are overridden.
            return null;
        }
        protected virtual String GetDestDisplayTitle(TEntityDest entityDest)
        {
            return null;
        }
        protected virtual String GetHeaderSrcLog(THeaderSrc header)
        {
            // Text for the Debug lines written as headers are queued in the find methods. With the
            // null default, those lines show an empty value after the colon.
            return null;
        }
        protected virtual String GetHeaderDestLog(THeaderDest header)
        {
            return null;
        }
        public virtual int GetPauseMilliseconds()
        {
            // Length of each throttling sleep. Every loop in the find, resolve and commit phases
            // sleeps this long once GetPauseAfterMilliseconds have passed since LastPause. With
            // the defaults, that is about 1 s of sleep after each 10 s of work.
            return 1000;
        }
        public virtual int GetPauseAfterMilliseconds()
        {
            // Interval between throttling sleeps, measured from LastPause. LastPause is shared by
            // all phases, so the interval carries over from one loop to the next instead of
            // restarting in each.
            return 10000;
        }

        protected virtual int GetAverageHeaderKeys()
        {
            // Passed unchanged to the SyncTable constructor in BuildSyncTable; nothing else in
            // this class reads it.
            return 2;
        }
        protected virtual void GetAllHeaders(out IList<THeaderSrc> headerSrcList, out IList<THeaderDest> headerDestList)
        {
            // With this default, both lists are empty, so an engine that does not override it
            // finds nothing and every phase ends without work. Overrides must assign non-null
            // lists, because BuildSyncTable reads Count on both right after this call.
            headerSrcList = new List<THeaderSrc>();
            headerDestList = new List<THeaderDest>();
        }
        protected virtual TEntitySrc LoadEntityFromSrc(THeaderSrc headerSrc)
        {
            // The load hooks return default(T) unless overridden. The commit methods pass whatever
            // they return straight to the display-title hook and the apply hook.
            return default(TEntitySrc);
        }
        protected virtual TEntityDest LoadEntityFromDest(THeaderDest headerDest)
        {
            return default(TEntityDest);
        }
        /// <summary>
        /// The apply hooks do nothing by default. Each is called inside a per-item try in the
        /// commit methods. An exception from an override is logged, raised through SyncException
        /// and counted as an error, and the loop moves on to the next item.
        /// </summary>
        protected virtual void AddDestEntityToSrc(TEntityDest entityDest, THeaderDest headerDest)
        {
        }
        protected virtual void AddSrcEntityToDest(TEntitySrc entitySrc, THeaderSrc headerSrc)
        {
        }
        protected virtual void UpdateDestEntityToSrc(TEntityDest entityDest, THeaderPair pair)
        {
        }
        protected virtual void UpdateSrcEntityToDest(TEntitySrc entitySrc, THeaderPair pair)
        {
        }
        /// <summary>
        /// The delete hooks receive the whole pair. Pairs built from DiffList headers in
        /// FindDestLists or FindSrcLists carry null on the other side, so an override must not rely
        /// on that side being set.
        /// </summary>
        protected virtual void DeleteEntityFromSrc(THeaderPair pair)
        {
        }
        protected virtual void DeleteEntityFromDest(THeaderPair pair)
        {
        }
        /// <summary>
        /// The veto hooks are consulted in the delete sections of FindSrcLists and FindDestLists,
        /// for matched pairs and DiffList headers alike. Returning false keeps that item out of the
        /// delete list; by default every delete is allowed.
        /// </summary>
        protected virtual bool AllowDeleteSrc(THeaderSrc entitySrc)
        {
            return true;
        }
        protected virtual bool AllowDeleteDest(THeaderDest entityDest)
        {
            return true;
        }
        /// <summary>
        /// Called at the end of CommitSrcLists, and its twin at the end of CommitDestLists. Each
        /// runs after all three phases, whether those phases succeeded, failed or stopped early.
        /// </summary>
        protected virtual void OnCommitSrcListsCompleted()
        {
        }
        protected virtual void OnCommitDestListsCompleted()
        {
        }

        //********************************************************
        //********    Functions (Events)
        //********************************************************
        private SyncStartEventHandler _SyncStart;
        /// <summary>
        /// The add and remove accessors of all four events update the backing delegate without a
        /// lock. Each reads the field, builds the combined or reduced delegate, and swaps it in
        /// with Interlocked.CompareExchange only if the field still holds what was read. If another
        /// thread changed it in between, the returned snapshot differs and the loop retries from
        /// that snapshot, so no concurrent subscription is lost.
        /// </summary>
        public event SyncStartEventHandler SyncStart
        {
            add
            {
                SyncStartEventHandler handlerOld;
                SyncStartEventHandler handlerSnapshot = this._SyncStart;
                do
                {
                    handlerOld = handlerSnapshot;
                    SyncStartEventHandler handlerNew = (SyncStartEventHandler)Delegate.Combine(handlerOld, value);
                    handlerSnapshot = Interlocked.CompareExchange(ref this._SyncStart, handlerNew, handlerOld);
                }
                while (handlerSnapshot != handlerOld);
            }
            remove
            {
                SyncStartEventHandler handlerOld;
                SyncStartEventHandler handlerSnapshot = this._SyncStart;
                do
                {
                    handlerOld = handlerSnapshot;
                    // Delegate.Remove returns the list without the last occurrence of value, or
                    // the unchanged list when value is absent. In the second case the swap still
                    // succeeds and the loop ends after one pass.
                    SyncStartEventHandler handlerNew = (SyncStartEventHandler)Delegate.Remove(handlerOld, value);
                    handlerSnapshot = Interlocked.CompareExchange(ref this._SyncStart, handlerNew, handlerOld);
                }
                while (handlerSnapshot != handlerOld);
            }
        }
        /// <summary>
        /// Raises SyncStart only when a handler is attached. Sync itself checks and invokes the
        /// backing field inline, which has the same effect.
        /// </summary>
        protected void OnSyncStart(string message)
        {
            if (this._SyncStart != null)
                this._SyncStart(this, message);
        }

        private SyncProgressEventHandler _SyncProgress;
        public event SyncProgressEventHandler SyncProgress
        {
            add
            {
                SyncProgressEventHandler handlerOld;
                SyncProgressEventHandler handlerSnapshot = this._SyncProgress;
                do
                {
                    handlerOld = handlerSnapshot;
                    SyncProgressEventHandler handlerNew = (SyncProgressEventHandler)Delegate.Combine(handlerOld, value);
                    handlerSnapshot = Interlocked.CompareExchange(ref this._SyncProgress, handlerNew, handlerOld);
                }
                while (handlerSnapshot != handlerOld);
            }
            remove
            {
                SyncProgressEventHandler handlerOld;
                SyncProgressEventHandler handlerSnapshot = this._SyncProgress;
                do
                {
                    handlerOld = handlerSnapshot;
                    SyncProgressEventHandler handlerNew = (SyncProgressEventHandler)Delegate.Remove(handlerOld, value);
                    handlerSnapshot = Interlocked.CompareExchange(ref this._SyncProgress, handlerNew, handlerOld);
                }
                while (handlerSnapshot != handlerOld);
            }
        }
        /// <summary>
        /// Handlers get total and current exactly as the caller passes them. BuildSyncTable and the
        /// find methods pass 10 and 0. The commit methods raise the event inline with the real item
        /// total, sending 0 for current in each phase-start message and the running index for each
        /// item.
        /// </summary>
        protected void OnSyncProgress(int total, int current, String message)
        {
            if (this._SyncProgress != null)
                this._SyncProgress(this, total, current, message);
        }

        private SyncDoneEventHandler _SyncDone;
        public event SyncDoneEventHandler SyncDone
        {
            add
            {
                SyncDoneEventHandler handlerOld;
                SyncDoneEventHandler handlerSnapshot = this._SyncDone;
                do
                {
                    handlerOld = handlerSnapshot;
                    SyncDoneEventHandler handlerNew = (SyncDoneEventHandler)Delegate.Combine(handlerOld, value);
                    handlerSnapshot = Interlocked.CompareExchange(ref this._SyncDone, handlerNew, handlerOld);
                }
                while (handlerSnapshot != handlerOld);
            }
            remove
            {
                SyncDoneEventHandler handlerOld;
                SyncDoneEventHandler handlerSnapshot = this._SyncDone;
                do
                {
                    handlerOld = handlerSnapshot;
                    SyncDoneEventHandler handlerNew = (SyncDoneEventHandler)Delegate.Remove(handlerOld, value);
                    handlerSnapshot = Interlocked.CompareExchange(ref this._SyncDone, handlerNew, handlerOld);
                }
                while (handlerSnapshot != handlerOld);
            }
        }
        protected void OnSyncDone(String message)
        {
            if (this._SyncDone != null)
                this._SyncDone(this, message);
        }

        private SyncExceptionEventHandler _SyncException;
        public event SyncExceptionEventHandler SyncException
        {
            add
            {
                SyncExceptionEventHandler handlerOld;
                SyncExceptionEventHandler handlerSnapshot = this._SyncException;
                do
                {
                    handlerOld = handlerSnapshot;
                    SyncExceptionEventHandler handlerNew = (SyncExceptionEventHandler)Delegate.Combine(handlerOld, value);
                    handlerSnapshot = Interlocked.CompareExchange(ref this._SyncException, handlerNew, handlerOld);
                }
                while (handlerSnapshot != handlerOld);
            }
            remove
            {
                SyncExceptionEventHandler handlerOld;
                SyncExceptionEventHandler handlerSnapshot = this._SyncException;
                do
                {
                    handlerOld = handlerSnapshot;
                    SyncExceptionEventHandler handlerNew = (SyncExceptionEventHandler)Delegate.Remove(handlerOld, value);
                    handlerSnapshot = Interlocked.CompareExchange(ref this._SyncException, handlerNew, handlerOld);
                }
                while (handlerSnapshot != handlerOld);
            }
        }
        /// <summary>
        /// Used by CommitDestListAdd. The other commit methods and Sync raise the same event inline
        /// after their own null check.
        /// </summary>
        protected void OnSyncException(Exception ex)
        {
            if (this._SyncException != null)
                this._SyncException(this, ex);
        }

        //********************************************************
        //********    Variables
        //********************************************************
        private bool m_ifStop;
        /// <summary>
        /// Stop flag shared between the sync thread and any thread that calls StopSync, with every
        /// get and set held inside a TimedLock on m_ifStopLock. Loops poll it once per item. In the
        /// find and resolve loops a stop breaks out of the current loop only, while the commit
        /// loops return false at once.
        /// </summary>
        public bool IfStop
        {
            get
            {
                using (TimedLock.Lock(m_ifStopLock))
                {
                    return m_ifStop;
                }
            }
            set
            {
                using (TimedLock.Lock(m_ifStopLock))
                {
                    m_ifStop = value;
                }
            }
        }
        /// <summary>
        /// Set only by StartSync(true). WaitForDone and KillSync act on it, so they need a threaded
        /// start first. After StartSync(false) they still refer to the thread of the last threaded
        /// run, if there was one.
        /// </summary>
        private Thread m_threadSync;
        //********************************************************
        //********    Functions
        //********************************************************
        #region Public Functions

        public void StartSync(bool ifStartThread = true)
        {
            // Reset here, and in Sync when it runs on another thread, so a stop left over from the
            // previous run does not end the new one at once.
            IfStop = false;
            // With ifStartThread false, no work starts here; the caller then runs Sync on its own
            // thread.
            if (ifStartThread)
            {
                // A background thread does not keep the process alive, so the run is cut off if
                // the process exits first. Call WaitForDone to block until Sync returns.
                m_threadSync = new Thread(Sync) { IsBackground = true, Name = "SyncThread" };
                m_threadSync.Start();
            }
        }
        public void StopSync()
        {
            // Only sets the flag. The run ends at the next poll, after the item in progress and
            // any sleep already under way have finished. Use WaitForDone to learn when the thread
            // has actually ended.
            IfStop = true;
        }
        public void WaitForDone()
        {
            // Blocks without limit until the sync thread ends. Sync raises SyncDone on that thread
            // before returning, so its handlers have run by the time this returns.
            m_threadSync.Join();
        }
        public bool WaitForDone(TimeSpan timeout)
        {
            // Returns false if the thread is still alive when the timeout elapses, and true once
            // it has ended.
            return m_threadSync.Join(timeout);
        }
        public void KillSync()
        {
            try
            {
                // Aborts only while the thread is alive. Any exception from the check or the
                // abort, including one from an unset thread, lands in the catch and is logged, not
                // rethrown.
                if (m_threadSync.IsAlive)
                    m_threadSync.Abort();
            }
            catch (Exception ex)
            {
                m_logger.Error("Error on stop outlook sync thread", ex);
            }
        }
        #endregion

        #region Shared Functions
        protected virtual string GetIdLog(object id)
        {
            // A null id becomes an empty string, and ids of up to 16 characters are kept whole.
            // Longer ids keep only their last 16 characters: "ABCDEFGHIJKLMNOPQRST" (20
            // characters) becomes "...EFGHIJKLMNOPQRST".
            String idLog = (id == null) ? "" : id.ToString();
            if (!String.IsNullOrEmpty(idLog) && idLog.Length > 16)
                idLog = "..." + idLog.Substring(idLog.Length - 16);
            return idLog;
        }
        #endregion

        #region Logging Functions
        protected virtual string GetHeaderSrcListLog(IList<THeaderSrc> headerSrcList)
        {
            // Returns an empty string for a null or empty list. Otherwise it returns one line with
            // the record count, not the individual headers; the destination twin below works the
            // same way.
            if (headerSrcList == null || headerSrcList.Count == 0)
                return "";
            StringBuilder headerSrcListLog = new StringBuilder();
            headerSrcListLog.AppendLine(String.Format("GetHeaderSrcList: {0} records", headerSrcList.Count));
            return headerSrcListLog.ToString();
        }
        protected virtual string GetHeaderDestListLog(IList<THeaderDest> headerDestList)
        {
            if (headerDestList == null || headerDestList.Count == 0)
                return "";
            StringBuilder headerDestListLog = new StringBuilder();
            headerDestListLog.AppendLine(String.Format("GetHeaderDestList: {0} records", headerDestList.Count));
            return headerDestListLog.ToString();
        }
        #endregion

        /// <summary>
        /// Time of the last throttling sleep, reset when Sync starts and after each sleep. Nothing
        /// else resets it, so a public phase called directly on a fresh engine, such as
        /// FindChangeList, starts from default(DateTime). Its first loop iteration then sees a huge
        /// elapsed time and sleeps once.
        /// </summary>
        public DateTime LastPause { get; set; }
        public void Sync()
        {
            // StartSync has reset the flag for its own thread, so a stop asked before that thread
            // gets here still holds.
            if (Thread.CurrentThread != m_threadSync)
                IfStop = false;
            // Starting the clock here means the first sleep comes only after
            // GetPauseAfterMilliseconds of work in this run, not at the first item.
            LastPause = DateTime.UtcNow;
            if (this._SyncStart != null)
                this._SyncStart(this, String.Format("Started syncing {0}...", GetEntityNamePlural()));
            try
            {
                // TwoWayForceSrc and TwoWayForceDest both run SyncTwoWay. A mode value that
                // matches no case does nothing, but start and done are still raised.
                switch (SyncConfig.SyncMode)
                {
                    case SyncMode.SrcToDest:
                        SyncSrcToDest();
                        break;
                    case SyncMode.DestToSrc:
                        SyncDestToSrc();
                        break;
                    case SyncMode.TwoWayForceSrc:
                    case SyncMode.TwoWayForceDest:
                        SyncTwoWay();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Per-item commit failures are already caught lower down. What reaches here
                // includes failures while fetching headers, building the table, finding or
                // resolving, and anything thrown outside the per-item try blocks. Each is logged
                // and raised once through SyncException.
                m_logger.Error("Failed syncing '{0}'", ex);
                if (this._SyncException != null)
                    this._SyncException(this, ex);
            }
            // Raised after success and after a caught failure alike, so this call alone does not
            // say whether the run failed. SyncException, when raised, always comes first.
            if (this._SyncDone != null)
                this._SyncDone(this, String.Format("Done syncing {0}.", GetEntityNamePlural()));
        }
        public void SyncSrcToDest()
        {
            m_logger.Debug("SyncSrcToDest begin");
            // One-way flow: only the destination lists are found and committed. Nothing is written
            // to the source and no conflict resolution runs.
            SyncTable<THeaderSrc, THeaderDest, THeaderPair, TIdSrc, TIdDest> syncTable = BuildSyncTable();
            List<THeaderSrc> addToDestList;
            List<THeaderPair> updateToDestList, deleteFromDestList;
            FindDestLists(syncTable, out addToDestList, out updateToDestList, out deleteFromDestList);
            CommitDestLists(addToDestList, updateToDestList, deleteFromDestList);
            m_logger.Debug("SyncSrcToDest end");
        }

        public void SyncDestToSrc()
        {
            m_logger.Debug("SyncDestToSrc begin");
            // One-way flow in the other direction: only the source lists are found and committed,
            // without conflict resolution.
            SyncTable<THeaderSrc, THeaderDest, THeaderPair, TIdSrc, TIdDest> syncTable = BuildSyncTable();
            List<THeaderDest> addToSrcList;
            List<THeaderPair> updateToSrcList, deleteFromSrcList;
            FindSrcLists(syncTable, out addToSrcList, out updateToSrcList, out deleteFromSrcList);
            CommitSrcLists(addToSrcList, updateToSrcList, deleteFromSrcList);
            m_logger.Debug("SyncDestToSrc end");
        }
        public void SyncTwoWay()
        {
            m_logger.Debug("SyncTwoWay begin");
            // Both sets of lists come from the same table, so one pair can sit in lists for both
            // sides. ResolveConflicts prunes them in place before either side is written. The
            // destination is then committed before the source, each with its own progress counter.
            SyncTable<THeaderSrc, THeaderDest, THeaderPair, TIdSrc, TIdDest> syncTable = BuildSyncTable();
            List<THeaderSrc> addToDestList;
            List<THeaderPair> updateToDestList, deleteFromDestList;
            FindDestLists(syncTable, out addToDestList, out updateToDestList, out deleteFromDestList);
            List<THeaderDest> addToSrcList;
            List<THeaderPair> updateToSrcList, deleteFromSrcList;
            FindSrcLists(syncTable, out addToSrcList, out updateToSrcList, out deleteFromSrcList);
            ResolveConflicts(addToDestList, updateToDestList, deleteFromDestList,
                addToSrcList, updateToSrcList, deleteFromSrcList);
            CommitDestLists(addToDestList, updateToDestList, deleteFromDestList);
            CommitSrcLists(addToSrcList, updateToSrcList, deleteFromSrcList);
            m_logger.Debug("SyncTwoWay end");
        }

        //********************************************************
        //********    Functions (Building)
        //********************************************************
        public SyncTable<THeaderSrc, THeaderDest, THeaderPair, TIdSrc, TIdDest> BuildSyncTable()
        {
            // Progress here and in the find methods uses a fixed total of 10 and current 0; only
            // the commit methods report real item counts.
            OnSyncProgress(10, 0,
                    String.Format("Finding {0} from {1} and {2}...", GetEntityNamePlural(), GetSrcName(), GetDestName()));
            IList<THeaderSrc> headerSrcList;
            IList<THeaderDest> headerDestList;
            GetAllHeaders(out headerSrcList, out headerDestList);
            m_logger.DebugFormat("HeaderSrcList: {0}", GetHeaderSrcListLog(headerSrcList));
            m_logger.DebugFormat("HeaderDestList: {0}", GetHeaderDestListLog(headerDestList));

            // The count message is skipped when both stores are empty, but the table is still
            // built and the find methods still run over it.
            if (headerSrcList.Count != 0 || headerDestList.Count != 0)
                OnSyncProgress(10, 0,
                    String.Format("{0} has {1} {2} and {3} has {4} {5}.", GetSrcName(), headerSrcList.Count, GetEntityNamePlural(),
                    GetDestName(), headerDestList.Count, GetEntityNamePlural()));
            // The find methods read four collections from this table: MatchedUpdateList,
            // MatchedDeleteList, HeaderSrcDiffList and HeaderDestDiffList.
            SyncTable<THeaderSrc, THeaderDest, THeaderPair, TIdSrc, TIdDest> syncTable = new SyncTable<THeaderSrc, THeaderDest, THeaderPair, TIdSrc, TIdDest>(this, headerSrcList, headerDestList, GetAverageHeaderKeys());
            return syncTable;
        }
        public ChangeList<THeaderSrc, THeaderDest, THeaderPair> FindChangeList()
        {
            List<THeaderSrc> addToDestList;
            List<THeaderPair> updateToDestList, deleteFromDestList;
            List<THeaderDest> addToSrcList;
            List<THeaderPair> updateToSrcList, deleteFromSrcList;

            // Runs the same find and resolve steps as SyncTwoWay regardless of SyncMode, but
            // commits nothing and hands back the pruned lists. It resets neither IfStop nor
            // LastPause. A stop left set by an earlier run breaks every loop at its first item, so
            // all six lists come back empty.
            SyncTable<THeaderSrc, THeaderDest, THeaderPair, TIdSrc, TIdDest> syncTable = BuildSyncTable();
            FindDestLists(syncTable, out addToDestList, out updateToDestList, out deleteFromDestList);
            FindSrcLists(syncTable, out addToSrcList, out updateToSrcList, out deleteFromSrcList);
            ResolveConflicts(addToDestList, updateToDestList, deleteFromDestList,
                addToSrcList, updateToSrcList, deleteFromSrcList);

            ChangeList<THeaderSrc, THeaderDest, THeaderPair> changeList = new ChangeList<THeaderSrc, THeaderDest, THeaderPair>();

            changeList.AddToSrcList = addToSrcList;
            changeList.AddToDestList = addToDestList;
            changeList.UpdateToSrcList = updateToSrcList;
            changeList.UpdateToDestList = updateToDestList;
            changeList.DeleteFromSrcList = deleteFromSrcList;
            changeList.DeleteFromDestList = deleteFromDestList;
            return changeList;
        }

        public void FindDestLists(SyncTable<THeaderSrc, THeaderDest, THeaderPair, TIdSrc, TIdDest> syncTable,
            out List<THeaderSrc> addToDestList, out List<THeaderPair> updateToDestList, out List<THeaderPair> deleteFromDestList)
        {
            // Fresh lists on each call. The three sections below run in order, each only when its
            // SyncConfig flag is set. With all flags off, the lists come back empty and no
            // progress message is raised.
            addToDestList = new List<THeaderSrc>();
            updateToDestList = new List<THeaderPair>();
            deleteFromDestList = new List<THeaderPair>();

            if (SyncConfig.IsSyncUpdateFromSrc)
            {
                // Update candidates are matched pairs whose source side reports a change through
                // IsSrcUpdated. Pairs whose source header is not IsValid are skipped.
                foreach (THeaderPair pair in syncTable.MatchedUpdateList)
                {
                    // A stop ends this loop only. The later sections still start but break at
                    // their first item, so the lists keep whatever was gathered before the stop.
                    if (IfStop)
                        break;
					// Throttle check, repeated in every loop of this class. If LastPause was 10.2
					// s ago, the elapsed 10200 ms reaches the default 10000 ms, so the thread
					// sleeps 1000 ms and restarts the clock. At 9.9 s it carries on without
					// sleeping.
					if(DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds()) 
					{
						Thread.Sleep(GetPauseMilliseconds());
						LastPause = DateTime.UtcNow;
					}
					
                    THeaderSrc headerSrc = pair.HeaderSrc;
                    if (!headerSrc.IsValid)
                        continue;
                    if (pair.IsSrcUpdated())
                    {
                        updateToDestList.Add(pair);
                        m_logger.DebugFormat("Added headerSrc to updateToDestList: {0}", GetHeaderSrcLog(pair.HeaderSrc));
                    }
                }
            }
            if (SyncConfig.IsSyncAddFromSrc)
            {
                // Add candidates come from the source DiffList. Headers flagged IsDeleted or not
                // IsValid are left out.
                foreach (THeaderSrc headerSrc in syncTable.HeaderSrcDiffList)
                {
                    if (IfStop)
                        break;
					if(DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds()) 
					{
						Thread.Sleep(GetPauseMilliseconds());
						LastPause = DateTime.UtcNow;
					}
					
                    if (headerSrc.IsDeleted)
                        continue;
                    if (!headerSrc.IsValid)
                        continue;
                    addToDestList.Add(headerSrc);
                    m_logger.DebugFormat("Added headerSrc to addToDestList: {0}", GetHeaderSrcLog(headerSrc));
                }
            }
            if (SyncConfig.IsSyncDeleteFromSrc)
            {
                // Delete, part one: a matched pair is queued for deletion on the destination when
                // its destination header is neither flagged IsDeleted nor invalid and
                // AllowDeleteDest agrees.
                foreach (THeaderPair pair in syncTable.MatchedDeleteList)
                {
                    if (IfStop)
                        break;
					if(DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds()) 
					{
						Thread.Sleep(GetPauseMilliseconds());
						LastPause = DateTime.UtcNow;
					}
					
                    THeaderDest headerDest = pair.HeaderDest;
                    if (headerDest.IsDeleted)
                        continue;
                    if (!headerDest.IsValid)
                        continue;
                    if (AllowDeleteDest(pair.HeaderDest))
                    {
                        deleteFromDestList.Add(pair);
                        m_logger.DebugFormat("Added headerDest to deleteFromDestList: {0}", GetHeaderDestLog(pair.HeaderDest));
                    }
                }
                // Delete, part two: headers in the destination DiffList are wrapped in a new pair
                // with a null source side and queued as well. A one-way run with this flag
                // therefore removes them from the destination. In two-way runs,
                // ResolveAddToSrcConflicts drops every such pair again because its source side is
                // null.
                foreach (THeaderDest headerDest in syncTable.HeaderDestDiffList)
                {
                    if (IfStop)
                        break;
					if(DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds()) 
					{
						Thread.Sleep(GetPauseMilliseconds());
						LastPause = DateTime.UtcNow;
					}
					
                    if (headerDest.IsDeleted)
                        continue;
                    if (!headerDest.IsValid)
                        continue;
                    if (AllowDeleteDest(headerDest))
                    {
                        // The new() constraint on THeaderPair allows this construction. THeaderSrc
                        // is a class, so default(THeaderSrc) is null, which is what the conflict
                        // resolver tests for.
                        THeaderPair pair = new THeaderPair();
                        pair.HeaderSrc = default(THeaderSrc);
                        pair.HeaderDest = headerDest;
                        deleteFromDestList.Add(pair);
                        m_logger.DebugFormat("Added headerDest to deleteFromDestList: {0}", GetHeaderDestLog(headerDest));
                    }
                }
            }

            // Raised only when something was queued. The counts reflect any stop that cut the
            // sections short.
            if (addToDestList.Count != 0
                || updateToDestList.Count != 0
                || deleteFromDestList.Count != 0)
            {
                OnSyncProgress(10, 0,
                    String.Format("Found {0} adds, {1} updates, {2} deletes to commit to {3}.",
                    addToDestList.Count, updateToDestList.Count, deleteFromDestList.Count, GetDestName()));
            }
        }
        public void FindSrcLists(SyncTable<THeaderSrc, THeaderDest, THeaderPair, TIdSrc, TIdDest> syncTable,
            out List<THeaderDest> addToSrcList, out List<THeaderPair> updateToSrcList, out List<THeaderPair> deleteFromSrcList)
        {
            // Works like FindDestLists with the sides swapped. Updates use IsDestUpdated, and adds
            // come from the destination DiffList. Deletes take matched pairs whose source header
            // is live and allowed, plus source DiffList headers wrapped with a null destination
            // side.
            addToSrcList = new List<THeaderDest>();
            updateToSrcList = new List<THeaderPair>();
            deleteFromSrcList = new List<THeaderPair>();

            if (SyncConfig.IsSyncUpdateFromDest)
            {
                foreach (THeaderPair pair in syncTable.MatchedUpdateList)
                {
                    if (IfStop)
                        break;
					if(DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds()) 
					{
						Thread.Sleep(GetPauseMilliseconds());
						LastPause = DateTime.UtcNow;
					}
					
                    THeaderDest headerDest = pair.HeaderDest;
                    if (!headerDest.IsValid)
                        continue;
                    // Same matched pair list as FindDestLists, so in two-way mode a pair changed
                    // on both sides lands in both update lists until ResolveUpdateUpdateConflicts
                    // picks one.
                    if (pair.IsDestUpdated())
                    {
                        updateToSrcList.Add(pair);
                        m_logger.DebugFormat("Added headerDest to updateToSrcList: {0}", GetHeaderDestLog(pair.HeaderDest));
                    }
                }
            }
            if (SyncConfig.IsSyncAddFromDest)
            {
                foreach (THeaderDest headerDest in syncTable.HeaderDestDiffList)
                {
                    if (IfStop)
                        break;
					if(DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds()) 
					{
						Thread.Sleep(GetPauseMilliseconds());
						LastPause = DateTime.UtcNow;
					}
					
                    if (headerDest.IsDeleted)
                        continue;
                    if (!headerDest.IsValid)
                        continue;
                    addToSrcList.Add(headerDest);
                    m_logger.DebugFormat("Added headerDest to addToSrcList: {0}", GetHeaderDestLog(headerDest));
                }
            }
            if (SyncConfig.IsSyncDeleteFromDest)
            {
                // MatchedDeleteList also feeds FindDestLists, so in two-way mode one pair can be
                // queued for deletion on both sides. Here its source header is checked instead of
                // its destination header.
                foreach (THeaderPair pair in syncTable.MatchedDeleteList)
                {
                    if (IfStop)
                        break;
					if(DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds()) 
					{
						Thread.Sleep(GetPauseMilliseconds());
						LastPause = DateTime.UtcNow;
					}
					
                    THeaderSrc headerSrc = pair.HeaderSrc;
                    if (headerSrc.IsDeleted)
                        continue;
                    if (!headerSrc.IsValid)
                        continue;
                    if (AllowDeleteSrc(pair.HeaderSrc))
                    {
                        deleteFromSrcList.Add(pair);
                        m_logger.DebugFormat("Added headerSrc to deleteFromSrcList: {0}", GetHeaderSrcLog(pair.HeaderSrc));
                    }
                }
                foreach (THeaderSrc headerSrc in syncTable.HeaderSrcDiffList)
                {
                    if (IfStop)
                        break;
					if(DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds()) 
					{
						Thread.Sleep(GetPauseMilliseconds());
						LastPause = DateTime.UtcNow;
					}
					
                    if (headerSrc.IsDeleted)
                        continue;
                    if (!headerSrc.IsValid)
                        continue;
                    if (AllowDeleteSrc(headerSrc))
                    {
                        // Pairs with a null destination side are dropped again by
                        // ResolveAddToDestConflicts in two-way runs, so only one-way runs delete
                        // these source items.
                        THeaderPair pair = new THeaderPair();
                        pair.HeaderSrc = headerSrc;
                        pair.HeaderDest = default(THeaderDest);
                        deleteFromSrcList.Add(pair);
                        m_logger.DebugFormat("Added headerSrc to deleteFromSrcList: {0}", GetHeaderSrcLog(headerSrc));
                    }
                }
            }

            if (addToSrcList.Count != 0
                || updateToSrcList.Count != 0
                || deleteFromSrcList.Count != 0)
            {
                OnSyncProgress(10, 0,
                    String.Format("Found {0} adds, {1} updates, {2} deletes to commit to {3}.",
                    addToSrcList.Count, updateToSrcList.Count, deleteFromSrcList.Count, GetSrcName()));
            }
        }
        public void ResolveConflicts(
            List<THeaderSrc> addToDestList, List<THeaderPair> updateToDestList, List<THeaderPair> deleteFromDestList,
            List<THeaderDest> addToSrcList, List<THeaderPair> updateToSrcList, List<THeaderPair> deleteFromSrcList)
        {
            // Conflicts are gathered into separate lists first and removed afterwards. The
            // resolver loops enumerate updateToDestList, deleteFromSrcList and deleteFromDestList,
            // and removing from a List<T> while it is being enumerated throws
            // InvalidOperationException.
            List<THeaderSrc> addToDestListConflict = new List<THeaderSrc>();
            List<THeaderDest> addToSrcListConflict = new List<THeaderDest>();
            List<THeaderPair> updateToSrcListConflict = new List<THeaderPair>();
            List<THeaderPair> updateToDestListConflict = new List<THeaderPair>();
            List<THeaderPair> deleteFromSrcListConflict = new List<THeaderPair>();
            List<THeaderPair> deleteFromDestListConflict = new List<THeaderPair>();

            // Update conflicts are found by walking updateToDestList only, so a pair present only
            // in updateToSrcList is never compared. The add lists are pruned only through entries
            // found in the delete lists; they are not scanned themselves.
            ResolveUpdateUpdateConflicts(updateToDestList, updateToSrcListConflict, updateToDestListConflict);
            ResolveAddToDestConflicts(deleteFromSrcList, addToDestListConflict, deleteFromSrcListConflict);
            ResolveAddToSrcConflicts(deleteFromDestList, addToSrcListConflict, deleteFromDestListConflict);

            // List.Remove deletes the first equal element and does nothing when there is none. A
            // conflict entry that is absent from its target list, such as a header that was never
            // queued for adding, therefore has no effect.
            foreach (THeaderDest conflictAddToSrcList in addToSrcListConflict)
                addToSrcList.Remove(conflictAddToSrcList);
            foreach (THeaderSrc conflictAddToDestList in addToDestListConflict)
                addToDestList.Remove(conflictAddToDestList);
            foreach (THeaderPair conflictUpdateToSrcList in updateToSrcListConflict)
                updateToSrcList.Remove(conflictUpdateToSrcList);
            foreach (THeaderPair conflictUpdateToDestList in updateToDestListConflict)
                updateToDestList.Remove(conflictUpdateToDestList);
            foreach (THeaderPair conflictDeleteFromSrcList in deleteFromSrcListConflict)
                deleteFromSrcList.Remove(conflictDeleteFromSrcList);
            foreach (THeaderPair conflictDeleteFromDestList in deleteFromDestListConflict)
                deleteFromDestList.Remove(conflictDeleteFromDestList);
        }
        /// <summary>
        /// For each pair queued for update toward the destination, CompareSrcToDest picks a side.
        /// On 1 the pair is dropped from updateToSrcList, so only the source-to-destination update
        /// is committed. On -1 it is dropped from updateToDestList instead. Any other value, such
        /// as 0, leaves the pair in both lists, and both updates are committed.
        /// </summary>
        private void ResolveUpdateUpdateConflicts(IEnumerable<THeaderPair> updateToDestList,
            List<THeaderPair> updateToSrcListConflict, List<THeaderPair> updateToDestListConflict)
        {
            foreach (THeaderPair headerPair in updateToDestList)
            {
                // A stop breaks out and leaves the remaining pairs unresolved. The commit phase
                // that follows then returns at its first item, because the flag is still set.
                if (IfStop)
                    break;
					if(DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds()) 
					{
						Thread.Sleep(GetPauseMilliseconds());
						LastPause = DateTime.UtcNow;
					}
					
                int compareValue = headerPair.CompareSrcToDest();
                if (compareValue == 1)
                {
                    updateToSrcListConflict.Add(headerPair);
                    m_logger.DebugFormat("Conflict: headerSrc.LastModified > headerDest.LastModified: removed headerDest from updateToSrcList: {0}", GetHeaderDestLog(headerPair.HeaderDest));
                }
                else if (compareValue == -1)
                {
                    updateToDestListConflict.Add(headerPair);
                    m_logger.DebugFormat("Conflict: headerSrc.LastModified <= headerDest.LastModified: removed headerSrc from updateToDestList: {0}", GetHeaderSrcLog(headerPair.HeaderSrc));
                }
            }
        }
        /// <summary>
        /// Walks the pairs queued for deletion on the destination. A pair with no source side,
        /// which comes from the destination DiffList, is always dropped, so two-way runs never
        /// delete destination-only items. For a matched pair with an unchanged destination side
        /// (IsDestUpdated false), the delete stands and its header is pulled from addToSrcList. If
        /// the destination side has changed, the delete is dropped.
        /// </summary>
        private void ResolveAddToSrcConflicts(IEnumerable<THeaderPair> deleteFromDestList,
            List<THeaderDest> addToSrcListConflict, List<THeaderPair> deleteFromDestListConflict)
        {
            foreach (THeaderPair deletePair in deleteFromDestList)
            {
                if (IfStop)
                    break;
					if(DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds()) 
					{
						Thread.Sleep(GetPauseMilliseconds());
						LastPause = DateTime.UtcNow;
					}
					
                if (deletePair.HeaderSrc == null)
                {
                    deleteFromDestListConflict.Add(deletePair);
                    m_logger.DebugFormat("Conflict: addHeaderDest.LastModified != addHeaderDest.LastSync: removed deleteHeaderDest from deleteFromDestList: {0}", GetHeaderDestLog(deletePair.HeaderDest));
                    continue;
                }
                if (!deletePair.IsDestUpdated())
                {
                    addToSrcListConflict.Add(deletePair.HeaderDest);
                    m_logger.DebugFormat("Conflict: addHeaderDest.LastModified == addHeaderDest.LastSync: removed addHeaderDest from addToSrcList: {0}", GetHeaderDestLog(deletePair.HeaderDest));
                    continue;
                }
                deleteFromDestListConflict.Add(deletePair);
                m_logger.DebugFormat("Conflict: addHeaderDest.LastModified != addHeaderDest.LastSync: removed deleteHeaderDest from deleteFromDestList: {0}", GetHeaderDestLog(deletePair.HeaderDest));
            }
        }
        /// <summary>
        /// Walks the pairs queued for deletion on the source, mirroring ResolveAddToSrcConflicts.
        /// Pairs without a destination side are always dropped. For a matched pair with an
        /// unchanged source side, the delete stands and its header is pulled from addToDestList. A
        /// changed source side cancels the delete.
        /// </summary>
        private void ResolveAddToDestConflicts(IEnumerable<THeaderPair> deleteFromSrcList,
            List<THeaderSrc> addToDestListConflict, List<THeaderPair> deleteFromSrcListConflict)
        {
            foreach (THeaderPair deletePair in deleteFromSrcList)
            {
                if (IfStop)
                    break;
					if(DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds()) 
					{
						Thread.Sleep(GetPauseMilliseconds());
						LastPause = DateTime.UtcNow;
					}
					
                if (deletePair.HeaderDest == null)
                {
                    deleteFromSrcListConflict.Add(deletePair);
                    m_logger.DebugFormat("Conflict: addHeaderSrc.LastModified != addHeaderSrc.LastSync: removed deleteHeaderSrc from deleteFromSrcList: {0}", GetHeaderSrcLog(deletePair.HeaderSrc));
                    continue;
                }
                if (!deletePair.IsSrcUpdated())
                {
                    addToDestListConflict.Add(deletePair.HeaderSrc);
                    m_logger.DebugFormat("Conflict: deleteHeaderSrc.IsDeleted || addHeaderSrc.LastModified == addHeaderSrc.LastSync: removed addHeaderSrc from addToDestList: {0}", GetHeaderSrcLog(deletePair.HeaderSrc));
                    continue;
                }
                deleteFromSrcListConflict.Add(deletePair);
                m_logger.DebugFormat("Conflict: addHeaderSrc.LastModified != addHeaderSrc.LastSync: removed deleteHeaderSrc from deleteFromSrcList: {0}", GetHeaderSrcLog(deletePair.HeaderSrc));
            }
        }
        //********************************************************
        //********    Functions (Commit)
        //********************************************************
        public bool CommitDestLists(IList<THeaderSrc> addToDestList,
            IList<THeaderPair> updateToDestList,
            IList<THeaderPair> deleteFromDestList)
        {
            // Runs add, update and delete in that order with one shared progress counter. A failed
            // or stopped phase does not stop the later phases from starting, and the result is
            // false if any phase returned false. For example, 3 adds, 2 updates and 1 delete give
            // a total of 6, and current reaches 3, 5 and then 6.
            bool isErrors = false;
            int total = addToDestList.Count + updateToDestList.Count + deleteFromDestList.Count;
            int current = 0;
            bool isSuccess = CommitDestListAdd(addToDestList, total, ref current);
            if (!isSuccess)
                isErrors = true;
            isSuccess = CommitDestListUpdate(updateToDestList, total, ref current);
            if (!isSuccess)
                isErrors = true;
            isSuccess = CommitDestListDelete(deleteFromDestList, total, ref current);
            if (!isSuccess)
                isErrors = true;
            m_logger.Debug("Committed to Dest");
            OnCommitDestListsCompleted();
            return !isErrors;
        }
        //********************************************************
        //********    Virtual Functions (Commit DestList)
        //********************************************************
        public virtual bool CommitDestListDelete(IList<THeaderPair> deleteFromDestList, int total, ref int current)
        {
            // An empty list returns true without any message. The phase-start message reports
            // current 0 rather than the running counter; the per-item messages then resume from
            // current.
            if (deleteFromDestList.Count == 0)
                return true;

            m_logger.DebugFormat("Committing {0} deletes from Dest...", deleteFromDestList.Count);
            if (this._SyncProgress != null)
                this._SyncProgress(this, total, 0,
                    String.Format("Commiting {0} deletes from {1} {2}...", deleteFromDestList.Count, GetDestName(), GetEntityNamePlural()));
            bool isErrors = false;
            foreach (THeaderPair pair in deleteFromDestList)
            {
                // A stop returns false at once, leaving the rest of the list neither processed nor
                // counted. Any later phase that has items does the same at its first item.
                if (IfStop)
                    return false;
                if(DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds()) 
				{
					Thread.Sleep(GetPauseMilliseconds());
					LastPause = DateTime.UtcNow;
				}
				
                try
                {
                    TEntityDest entityDest;
                    m_logger.DebugFormat("Loading Dest entity from Id='{0}'...", GetIdLog(pair.HeaderDest.Id));
                    // The entity is loaded only to get a display title for the progress message
                    // and the log; the delete hook itself gets the pair. The source side, which is
                    // null for destination DiffList pairs, is never read on this path.
                    entityDest = LoadEntityFromDest(pair.HeaderDest);
                    m_logger.DebugFormat("Loaded Dest entity: '{0}'", GetDestDisplayTitle(entityDest));
                    if (this._SyncProgress != null)
                        this._SyncProgress(this, total, current,
                            String.Format("Deleting {0} '{1}' from {2}...", GetEntityName(), GetDestDisplayTitle(entityDest), GetDestName()));
                    m_logger.DebugFormat("Deleting Dest entity: Id='{0}'...", GetIdLog(pair.HeaderDest.Id));
                    DeleteEntityFromDest(pair);
                    m_logger.DebugFormat("Deleted Dest entity: Id='{0}'", GetIdLog(pair.HeaderDest.Id));
                }
                catch (Exception exDelete)
                {
                    // A failing item is logged, raised through SyncException and recorded in
                    // isErrors, and the loop goes on with the next item. The finally block still
                    // counts it, so current stays in step with total.
                    isErrors = true;
                    m_logger.Error("Failed to commit src list delete!", exDelete);
                    if (this._SyncException != null)
                    {
                        this._SyncException(this, exDelete);
                    }
                }
                finally
                {
                    current++;
                }
            }
            // True only if every item ran without an exception. An empty list returns true
            // earlier, at the top.
            return !isErrors;
        }

        public virtual bool CommitDestListUpdate(IList<THeaderPair> updateToDestList, int total, ref int current)
        {
            if (updateToDestList.Count == 0)
                return true;

            m_logger.DebugFormat("Committing {0} updates to Dest...", updateToDestList.Count);
            if (this._SyncProgress != null)
                this._SyncProgress(this, total, 0,
                    String.Format("Commiting {0} updates to {1} {2}...", updateToDestList.Count, GetDestName(), GetEntityNamePlural()));
            bool isErrors = false;
            foreach (THeaderPair pair in updateToDestList)
            {
                if (IfStop)
                    return false;
                if(DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds()) 
				{
					Thread.Sleep(GetPauseMilliseconds());
					LastPause = DateTime.UtcNow;
				}
				
                try
                {
                    TEntitySrc entitySrc;
                    m_logger.DebugFormat("Loading Src entity from Id='{0}'...", GetIdLog(pair.HeaderSrc.Id));
                    // The source entity is loaded and then passed to UpdateSrcEntityToDest
                    // together with the pair, so the hook gets the source data and both headers.
                    entitySrc = LoadEntityFromSrc(pair.HeaderSrc);
                    m_logger.DebugFormat("Loaded Src entity: '{0}'", GetSrcDisplayTitle(entitySrc));
                    if (this._SyncProgress != null)
                        this._SyncProgress(this, total, current,
                            String.Format("Updating {0} '{1}' to {2}...", GetEntityName(), GetSrcDisplayTitle(entitySrc), GetDestName()));
                    m_logger.DebugFormat("Updating Src entity to Dest: '{0}'...", GetSrcDisplayTitle(entitySrc));
                    UpdateSrcEntityToDest(entitySrc, pair);
                    m_logger.DebugFormat("Updated Src entity to Dest: '{0}'", GetSrcDisplayTitle(entitySrc));
                }
                catch (Exception exUpdate)
                {
                    // Same per-item error handling as the delete phase: log, raise, mark the phase
                    // failed, and still advance current in finally.
                    isErrors = true;
                    m_logger.Error("Failed to commit src list update!", exUpdate);
                    if (this._SyncException != null)
                    {
                        this._SyncException(this, exUpdate);
                    }
                }
                finally
                {
                    current++;
                }
            }
            return !isErrors;
        }

        /// <summary>
        /// Adds source-only items to the destination. A stop here returns false.
        /// </summary>
        public virtual bool CommitDestListAdd(IList<THeaderSrc> addToDestList, int total, ref int current)
        {
            if (addToDestList.Count == 0)
                return true;

            m_logger.DebugFormat("Committing {0} adds to Dest...", addToDestList.Count);
            if (this._SyncProgress != null)
                this._SyncProgress(this, total, 0,
                    String.Format("Commiting {0} adds to {1} {2}...", addToDestList.Count, GetDestName(), GetEntityNamePlural()));
            bool isErrors = false;
            foreach (THeaderSrc headerSrc in addToDestList)
            {
                if (IfStop)
                    return false;
                if(DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds()) 
				{
					Thread.Sleep(GetPauseMilliseconds());
					LastPause = DateTime.UtcNow;
				}
				
                try
                {
                    m_logger.DebugFormat("Loading Src entity from Id='{0}'...", GetIdLog(headerSrc.Id));
                    // Items here have only a source header and no pair, so the hook gets the
                    // loaded entity and that header.
                    TEntitySrc entitySrc = LoadEntityFromSrc(headerSrc);
                    m_logger.DebugFormat("Loaded Src entity: '{0}'", GetSrcDisplayTitle(entitySrc));
                    if (this._SyncProgress != null)
                        this._SyncProgress(this, total, current,
                            String.Format("Adding {0} '{1}' to {2}...", GetEntityName(), GetSrcDisplayTitle(entitySrc), GetDestName()));
                    m_logger.DebugFormat("Adding Src entity to Dest: '{0}'...", GetSrcDisplayTitle(entitySrc));
                    AddSrcEntityToDest(entitySrc, headerSrc);
                    m_logger.DebugFormat("Added Src entity to Dest: '{0}'", GetSrcDisplayTitle(entitySrc));
                }
                catch (Exception exAdd)
                {
                    isErrors = true;
                    m_logger.Error("Failed to commit src list add!", exAdd);
                    // Same effect as the inline checks in the other commit methods: the event is
                    // raised only when a handler is attached.
                    OnSyncException(exAdd);
                }
                finally
                {
                    current++;
                }
            }
            return !isErrors;
        }

        //********************************************************
        //********    Functions (Commit)
        //********************************************************
        public bool CommitSrcLists(IList<THeaderDest> addToSrcList,
            IList<THeaderPair> updateToSrcList,
            IList<THeaderPair> deleteFromSrcList)
        {
            // Works like CommitDestLists, toward the source, with its own counter starting at 0.
            // In a two-way run, progress therefore restarts with a new total after the destination
            // commit.
            bool isErrors = false;
            int total = addToSrcList.Count + updateToSrcList.Count + deleteFromSrcList.Count;
            int current = 0;
            bool isSuccess = CommitSrcListAdd(addToSrcList, total, ref current);
            if (!isSuccess)
                isErrors = true;
            isSuccess = CommitSrcListUpdate(updateToSrcList, total, ref current);
            if (!isSuccess)
                isErrors = true;
            isSuccess = CommitSrcListDelete(deleteFromSrcList, total, ref current);
            if (!isSuccess)
                isErrors = true;
            m_logger.Debug("Committed to Src");
            OnCommitSrcListsCompleted();
            return !isErrors;
        }
        //********************************************************
        //********    Functions (Commit SrcList)
        //********************************************************
        public virtual bool CommitSrcListDelete(IList<THeaderPair> deleteFromSrcList, int total, ref int current)
        {
            if (deleteFromSrcList.Count == 0)
                return true;

            m_logger.DebugFormat("Committing {0} deletes from Src...", deleteFromSrcList.Count);
            if (this._SyncProgress != null)
                this._SyncProgress(this, total, 0,
                    String.Format("Commiting {0} deletes from {1} {2}...", deleteFromSrcList.Count, GetSrcName(), GetEntityNamePlural()));
            bool isErrors = false;
            foreach (THeaderPair pair in deleteFromSrcList)
            {
                if (IfStop)
                    return false;
                if(DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds()) 
				{
					Thread.Sleep(GetPauseMilliseconds());
					LastPause = DateTime.UtcNow;
				}
			
                try
                {
                    TEntitySrc entitySrc;
                    m_logger.DebugFormat("Loading Src entity from Id='{0}'...", GetIdLog(pair.HeaderSrc.Id));
                    // Reads the source side of the pair. deleteFromSrcList is built only from
                    // matched pairs and source DiffList headers, so that side is always set here.
                    entitySrc = LoadEntityFromSrc(pair.HeaderSrc);
                    m_logger.DebugFormat("Loaded Src entity: '{0}'", GetSrcDisplayTitle(entitySrc));
                    if (this._SyncProgress != null)
                        this._SyncProgress(this, total, current,
                            String.Format("Deleting {0} '{1}' from {2}...", GetEntityName(), GetSrcDisplayTitle(entitySrc), GetSrcName()));
                    m_logger.DebugFormat("Deleting Src entity: Id='{0}'...", GetIdLog(pair.HeaderSrc.Id));
                    DeleteEntityFromSrc(pair);
                    m_logger.DebugFormat("Deleted Src entity: Id='{0}'", GetIdLog(pair.HeaderSrc.Id));
                }
                catch (Exception exDelete)
                {
                    // A failing item is logged and raised like in the destination phases. The loop
                    // continues, and the finally block still advances current.
                    isErrors = true;
                    m_logger.Error("Failed to commit src list delete!", exDelete);
                    if (this._SyncException != null)
                    {
                        this._SyncException(this, exDelete);
                    }
                }
                finally
                {
                    current++;
                }
            }
            return !isErrors;
        }

        public virtual bool CommitSrcListUpdate(IList<THeaderPair> updateToSrcList, int total, ref int current)
        {
            if (updateToSrcList.Count == 0)
                return true;

            m_logger.DebugFormat("Committing {0} updates to Src...", updateToSrcList.Count);
            if (this._SyncProgress != null)
                this._SyncProgress(this, total, 0,
                    String.Format("Commiting {0} updates to {1} {2}...", updateToSrcList.Count, GetSrcName(), GetEntityNamePlural()));
            bool isErrors = false;
            foreach (THeaderPair pair in updateToSrcList)
            {
                if (IfStop)
                    return false;
                if(DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds()) 
				{
					Thread.Sleep(GetPauseMilliseconds());
					LastPause = DateTime.UtcNow;
				}
			
                try
                {
                    TEntityDest entityDest;
                    m_logger.DebugFormat("Loading Dest entity from Id='{0}'...", GetIdLog(pair.HeaderDest.Id));
                    // Loads the destination entity and hands it to UpdateDestEntityToSrc together
                    // with the pair, the reverse of CommitDestListUpdate.
                    entityDest = LoadEntityFromDest(pair.HeaderDest);
                    m_logger.DebugFormat("Loaded Dest entity: '{0}'", GetDestDisplayTitle(entityDest));
                    if (this._SyncProgress != null)
                        this._SyncProgress(this, total, current,
                            String.Format("Updating {0} '{1}' to {2}...", GetEntityName(), GetDestDisplayTitle(entityDest), GetSrcName()));
                    m_logger.DebugFormat("Updating Dest entity to Src: '{0}'...", GetDestDisplayTitle(entityDest));
                    UpdateDestEntityToSrc(entityDest, pair);
                    m_logger.DebugFormat("Updated Dest entity to Src: '{0}'", GetDestDisplayTitle(entityDest));
                }
                catch (Exception exUpdate)
                {
                    isErrors = true;
                    m_logger.Error("Failed to commit src list update!", exUpdate);
                    if (this._SyncException != null)
                    {
                        this._SyncException(this, exUpdate);
                    }
                }
                finally
                {
                    current++;
                }
            }
            return !isErrors;
        }

        public virtual bool CommitSrcListAdd(IList<THeaderDest> addToSrcList, int total, ref int current)
        {
            if (addToSrcList.Count == 0)
                return true;

            m_logger.DebugFormat("Committing {0} adds to Src...", addToSrcList.Count);
            if (this._SyncProgress != null)
                this._SyncProgress(this, total, 0,
                    String.Format("Commiting {0} adds to {1} {2}...", addToSrcList.Count, GetSrcName(), GetEntityNamePlural()));
            bool isErrors = false;
            foreach (THeaderDest headerDest in addToSrcList)
            {
                // A stop returns false before this item, leaving it and the rest uncommitted and
                // uncounted. CommitSrcLists still runs the update and delete phases, which stop at
                // their first item.
                if (IfStop)
                    return false;
                if(DateTime.UtcNow.Subtract(LastPause).TotalMilliseconds >= GetPauseAfterMilliseconds()) 
				{
					Thread.Sleep(GetPauseMilliseconds());
					LastPause = DateTime.UtcNow;
				}
			
                try
                {
                    m_logger.DebugFormat("Loading Dest entity from Id='{0}'...", GetIdLog(headerDest.Id));
                    // Items here are destination headers with no pair, so AddDestEntityToSrc gets
                    // the loaded entity and the destination header only.
                    TEntityDest entityDest = LoadEntityFromDest(headerDest);
                    m_logger.DebugFormat("Loaded Dest entity: '{0}'", GetDestDisplayTitle(entityDest));
                    if (this._SyncProgress != null)
                        this._SyncProgress(this, total, current,
                            String.Format("Adding {0} '{1}' to {2}...", GetEntityName(), GetDestDisplayTitle(entityDest), GetSrcName()));
                    m_logger.DebugFormat("Adding Dest entity to Src: '{0}'...", GetDestDisplayTitle(entityDest));
                    AddDestEntityToSrc(entityDest, headerDest);
                    m_logger.DebugFormat("Added Dest entity to Src: '{0}'", GetDestDisplayTitle(entityDest));
                }
                catch (Exception exAdd)
                {
                    isErrors = true;
                    m_logger.Error("Failed to commit src list add!", exAdd);
                    if (this._SyncException != null)
                    {
                        this._SyncException(this, exAdd);
                    }
                }
                finally
                {
                    current++;
                }
            }
            // True only when every item ran without an exception; the caller combines this with
            // the other two phases into one result.
            return !isErrors;
        }
    }//class SyncEngine
}
