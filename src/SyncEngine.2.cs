/*
 * Synchronises one kind of entity between a source and a destination: it reads header lists from
 * both sides, builds a SyncTable from them, works out what to add, update and delete on each side,
 * and applies those changes through virtual hooks that a subclass overrides. Sync chooses the
 * direction from SyncConfig.SyncMode. A one-way run calls FindDestLists or FindSrcLists and then
 * the matching Commit method. A two-way run finds both sides' lists from one table, resolves
 * conflicts, filters exclusions, and commits the destination before the source. Every per-item
 * loop checks the shared IfStop flag, which is guarded by stopLock, and the shared LastPause time
 * used for periodic sleeps. Start, progress, errors and completion reach listeners through four
 * events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using log4net;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.Library.CommonLibrary;

namespace PELDEBEX.ServerCluster.Sync
{
    public partial class SyncEngine<THeaderSrc, THeaderDest, THeaderPair, TExclusionSrc, TExclusionDest,
                            TEntitySrc, TEntityDest, TIdSrc, TIdDest> : ISyncEngine
        where THeaderSrc : class, ISyncHeader<TIdSrc>
        where THeaderDest : class, ISyncHeader<TIdDest>
        where THeaderPair : ISyncHeaderPair<THeaderSrc, THeaderDest>, new()
        where TExclusionSrc : class, ISyncExclusion<TIdSrc>
        where TExclusionDest : class, ISyncExclusion<TIdDest>
    {
        /// <summary>
        /// Logger for the debug trace of each phase and for errors caught in Sync and in the
        /// per-item commit loops. It is created once in the constructor and never replaced.
        /// </summary>
        private readonly ILog log;

        /// <summary>
        /// Run settings. SyncMode picks the direction, and the IsSync flags turn each add, update
        /// and delete phase of the Find methods on or off. Assign it before a run; a null value
        /// throws on first use inside Sync's try block and is reported through SyncException.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private SyncConfig syncConfig;

        /// <summary>
        /// Shared by the IfStop getter and setter, so the flag can be written from a controlling
        /// thread while the sync thread reads it before every item.
        /// </summary>
        private readonly object stopLock;

        /// <summary>
        /// Stop request read before each item in the Find, conflict and Commit loops. Read and
        /// write it only through IfStop so the lock is used.
        /// </summary>
        private bool ifStop;

        /// <summary>
        /// Set only by StartSync(true) and null until then. WaitForDone needs it. Sync compares the
        /// current thread with it to decide whether to clear the stop flag.
        /// </summary>
        private Thread syncThread;

        /// <summary>
        /// UTC time of the last throttling sleep, or of the start of Sync. Every loop measures the
        /// time since it to decide when to sleep again, so the sleep rhythm carries across phases
        /// rather than restarting in each loop.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private DateTime lastPause;

        /// <summary>
        /// Leaves SyncConfig null and syncThread unset, so a caller must assign SyncConfig before
        /// any run.
        /// </summary>
        public SyncEngine()
        {
            log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
            stopLock = new object();
        }

        /// <summary>
        /// Plain accessor with no locking. Assign it before StartSync or Sync, because the sync
        /// thread reads it throughout the run.
        /// </summary>
        public SyncConfig SyncConfig
        {
            get
            {
                return syncConfig;
            }
            set
            {
                syncConfig = value;
            }
        }

        /// <summary>
        /// Source name, for displaying progress messages to user
        /// </summary>
        protected virtual string GetSrcName()
        {
            // Fixed default display name, used only inside progress message texts. Subclasses
            // override it for their own data.
            return "Ares";
        }

        /// <summary>
        /// Destination name, for displaying progress messages to user
        /// </summary>
        protected virtual string GetDestName()
        {
            return "CMM";
        }

        /// <summary>
        /// Singular form of entity name, for displaying progress messages to user
        /// </summary>
        protected virtual string GetEntityName()
        {
            // Singular name used in the per-item progress messages. The plural form is used in the
            // phase banners and in the start and done messages.
            return "security clearance";
        }

        /// <summary>
        /// Plural form of entity name, for displaying progress messages to user
        /// </summary>
        protected virtual string GetEntityNamePlural()
        {
            return "security clearances";
        }

        /// <summary>
        /// Returns a title for each source entity to display in progress messages.
        /// Implementation is optional.
        /// </summary>
        protected virtual string GetSrcDisplayTitle(TEntitySrc entitySrc)
        {
            // Null by default. String.Format shows a null argument as empty, so the per-item
            // progress messages have an empty title until this is overridden.
            return null;
        }

        /// <summary>
        /// Returns a title for each destination entity to display in progress messages.
        /// Implementation is optional.
        /// </summary>
        protected virtual string GetDestDisplayTitle(TEntityDest entityDest)
        {
            return null;
        }

        /// <summary>
        /// Build a text from SrcHeader item properties for logging.
        /// </summary>
        protected virtual string GetHeaderSrcLog(THeaderSrc header)
        {
            // Null by default, so the per-item debug lines in the Find and conflict methods carry
            // only their fixed text.
            return null;
        }

        /// <summary>
        /// Build a text from DestHeader item properties for logging.
        /// </summary>
        protected virtual string GetHeaderDestLog(THeaderDest header)
        {
            return null;
        }

        /// <summary>
        /// Milliseconds to wait when pausing to give other applications a chance.
        /// Default implementation returns 1000 (1 second)
        /// </summary>
        public virtual int GetPauseMilliseconds()
        {
            // How long each throttling check sleeps once GetPauseAfterMilliseconds has passed
            // since LastPause. The sleep blocks the sync thread, and a stop request is seen only
            // after it.
            return 1000;
        }

        /// <summary>
        /// Milliseconds between pauses to give other applications a chance.
        /// Default implementation returns 10000 (10 seconds)
        /// </summary>
        public virtual int GetPauseAfterMilliseconds()
        {
            // Threshold compared with the absolute time since LastPause. With both defaults, a
            // long run sleeps 1 s after each 10 s of work, so about one second in eleven is spent
            // paused.
            return 10000;
        }
        
        /// <summary>
        /// Average number of keys for each header data item, for allocating memory.
        /// Default implementation returns 2.
        /// </summary>
        protected virtual int GetAverageHeaderKeys()
        {
            // Passed only to the SyncTable constructor in BuildSyncTable, as a sizing hint for its
            // per-header keys.
            return 2;
        }

        /// <summary>
        /// Returns all items from source and destination.
        /// </summary>
        protected virtual void GetAllHeaders(out IList<THeaderSrc> headerSrcList, out IList<THeaderDest> headerDestList)
        {
            // The default gives two empty lists. Overrides must return non-null lists, because
            // BuildSyncTable reads their Count directly after logging them.
            headerSrcList = new List<THeaderSrc>();
            headerDestList = new List<THeaderDest>();
        }

        /// <summary>
        /// Returns all exclusions from source and destination.
        /// </summary>
        protected virtual void GetExclusionLists(out IList<TExclusionSrc> exclusionSrcList, out IList<TExclusionDest> exclusionDestList)
        {
            // The default gives two empty exclusion lists, so nothing is excluded unless this is
            // overridden.
            exclusionSrcList = new List<TExclusionSrc>();
            exclusionDestList = new List<TExclusionDest>();
        }

        /// <summary>
        /// Load a source entity from a header item.
        /// </summary>
        protected virtual TEntitySrc LoadEntityFromSrc(THeaderSrc headerSrc)
        {
            // Returns default(TEntitySrc) unless overridden. The commit loops pass whatever comes
            // back straight to the display-title and write hooks, without checking it.
            return default(TEntitySrc);
        }

        /// <summary>
        /// Load a destination entity from a header item.
        /// </summary>
        protected virtual TEntityDest LoadEntityFromDest(THeaderDest headerDest)
        {
            // Returns default(TEntityDest) unless overridden. The result goes unchecked to the
            // display-title, add and update hooks in the commit loops.
            return default(TEntityDest);
        }

        /// <summary>
        /// Confirm from user before adding items to Src.
        /// </summary>
        protected virtual bool ConfirmAddToSrc(IList<THeaderDest> addToSrcList)
        {
            // Called by CommitSrcLists only when the add list is non-empty. Returning false skips
            // the whole add phase and makes CommitSrcLists return false, while the update and
            // delete phases still run.
            return true;
        }

        /// <summary>
        /// Confirm from user before updating items to Src.
        /// </summary>
        protected virtual bool ConfirmUpdateToSrc(IList<THeaderPair> updateToSrcList)
        {
            // Returning false skips every update to the source and marks the commit result false.
            // The add and delete phases are not affected.
            return true;
        }

        /// <summary>
        /// Confirm from user before deleting items from Src.
        /// </summary>
        protected virtual bool ConfirmDeleteFromSrc(IList<THeaderPair> deleteFromSrcList)
        {
            // Returning false skips all source deletions and makes CommitSrcLists return false.
            // Single deletions are vetoed earlier, through AllowDeleteSrc.
            return true;
        }

        /// <summary>
        /// Confirm from user before adding items to Dest.
        /// </summary>
        protected virtual bool ConfirmAddToDest(IList<THeaderSrc> addToDestList)
        {
            // Called by CommitDestLists only for a non-empty add list. False skips the add phase
            // and fails the result, but the updates and deletes still run.
            return true;
        }

        /// <summary>
        /// Confirm from user before updating items to Dest.
        /// </summary>
        protected virtual bool ConfirmUpdateToDest(IList<THeaderPair> updateToDestList)
        {
            // Returning false skips every destination update and marks CommitDestLists as failed,
            // without stopping its delete phase.
            return true;
        }

        /// <summary>
        /// Confirm from user before deleting items from Dest.
        /// </summary>
        protected virtual bool ConfirmDeleteFromDest(IList<THeaderPair> deleteFromDestList)
        {
            // Returning false skips all destination deletions and fails CommitDestLists. Per-item
            // vetoes come from AllowDeleteDest during FindDestLists.
            return true;
        }

        /// <summary>
        /// Add an entity to Src from Dest
        /// </summary>
        protected virtual void AddDestEntityToSrc(TEntityDest entityDest, THeaderDest headerDest)
        {
        }

        /// <summary>
        /// Add an entity to Dest from Src
        /// </summary>
        protected virtual void AddSrcEntityToDest(TEntitySrc entitySrc, THeaderSrc headerSrc)
        {
        }

        /// <summary>
        /// Update an entity in Src from Dest
        /// </summary>
        protected virtual void UpdateDestEntityToSrc(TEntityDest entityDest, THeaderPair pair)
        {
        }

        /// <summary>
        /// Update an entity in Dest from Src
        /// </summary>
        protected virtual void UpdateSrcEntityToDest(TEntitySrc entitySrc, THeaderPair pair)
        {
        }

        /// <summary>
        /// Delete an entity from Src
        /// </summary>
        protected virtual void DeleteEntityFromSrc(THeaderPair pair)
        {
        }

        /// <summary>
        /// Delete an entity from Dest
        /// </summary>
        protected virtual void DeleteEntityFromDest(THeaderPair pair)
        {
        }

        /// <summary>
        /// Confirm before deleting a source item
        /// </summary>
        protected virtual bool AllowDeleteSrc(THeaderSrc entitySrc)
        {
            // Checked by FindSrcLists for each deletion candidate, both matched pairs and
            // unmatched source items. False keeps that one item out of deleteFromSrcList.
            return true;
        }

        /// <summary>
        /// Confirm before deleting a destination item
        /// </summary>
        protected virtual bool AllowDeleteDest(THeaderDest entityDest)
        {
            // Checked by FindDestLists for each matched pair and each unmatched destination item
            // it would delete. False leaves that item out of deleteFromDestList.
            return true;
        }

        /// <summary>
        /// Called after all source list changes are committed
        /// </summary>
        protected virtual void OnCommitSrcListsCompleted()
        {
        }

        /// <summary>
        /// Called after all destination list changes are committed
        /// </summary>
        protected virtual void OnCommitDestListsCompleted()
        {
        }
        
        /// <summary>
        /// Event raised when sync begins
        /// </summary>
        public event SyncStartEventHandler SyncStart;

        /// <summary>
        /// raiser for SyncStart event
        /// </summary>
        protected void OnSyncStart(string message)
        {
            // Copies the delegate to a local first, so a handler removed on another thread between
            // the null check and the call cannot turn the call into a null dereference.
            SyncStartEventHandler handler = SyncStart;
            if (handler != null) handler(this, message);
        }

        /// <summary>
        /// Event raised when sync progress occurs
        /// </summary>
        public event SyncProgressEventHandler SyncProgress;

        /// <summary>
        /// raiser for SyncProgress event
        /// </summary>
        protected void OnSyncProgress(Int32 total, Int32 current, string message)
        {
            // Passes total and current through unchanged, so each caller sets the scale of its own
            // progress report.
            SyncProgressEventHandler handler = SyncProgress;
            if (handler != null) handler(this, total, current, message);
        }

        /// <summary>
        /// Event raised when sync is done
        /// </summary>
        public event SyncDoneEventHandler SyncDone;

        /// <summary>
        /// raiser for SyncDone event
        /// </summary>
        protected void OnSyncDone(string message)
        {
            SyncDoneEventHandler handler = SyncDone;
            if (handler != null) handler(this, message);
        }

        /// <summary>
        /// Event raised if sync exception occurs
        /// </summary>
        public event SyncExceptionEventHandler SyncException;

        /// <summary>
        /// raiser for SyncException event
        /// </summary>
        protected void OnSyncException(Exception ex)
        {
            SyncExceptionEventHandler handler = SyncException;
            if (handler != null) handler(this, ex);
        }

        /// <summary>
        /// Set to stop the sync process gracefully
        /// </summary>
        public bool IfStop
        {
            get 
            {
                // The lock is held only for the read. The using block disposes what TimedLock.Lock
                // returns, which releases stopLock.
                using (TimedLock.Lock(stopLock))
                {
                    return ifStop;
                }
            }
            set
            {
                using (TimedLock.Lock(stopLock))
                {
                    ifStop = value;
                }
            }
        }

        /// <summary>
        /// Start the Sync process on another thread.
        /// Optional functionality if client wishes to start thread only after registering event handlers.
        /// </summary>
        public void StartSync(bool ifStartThread = true)
        {
            // Cleared before the thread exists, so the new thread starts with no stop request.
            // With ifStartThread false, this reset is all that happens: the caller must call Sync
            // itself, for example after attaching event handlers, and syncThread keeps any earlier
            // value.
            IfStop = false;
            if (ifStartThread)
            {
                syncThread = new Thread(Sync);
                // A background thread, so it does not keep the process alive once all foreground
                // threads have ended.
                syncThread.IsBackground = true;
                syncThread.Name = "SyncEngine";
                syncThread.Start();
            }
        }

        /// <summary>
        /// Terminate the Sync process gracefully.
        /// </summary>
        public void StopSync()
        {
            // Only sets the flag. The running hook finishes its current item first; the Find and
            // conflict loops then break with partial lists, and the Commit loops return false.
            IfStop = true;
        }

        /// <summary>
        /// Wait for the sync thread to complete
        /// </summary>
        public void WaitForDone()
        {
            // Throws if StartSync(true) has never run, because syncThread is still null.
            syncThread.Join();
        }

        /// <summary>
        /// Wait for the sync thread to complete
        /// </summary>
        public bool WaitForDone(TimeSpan timeout)
        {
            // Returns false when the thread is still running after the timeout.
            return syncThread.Join(timeout);
        }

        /// <summary>
        /// Abort the sync thread
        /// </summary>
        public void KillSync()
        {
            try
            {
                // Calling this before StartSync(true) makes IsAlive throw inside the try, and that
                // error is only logged.
                if (syncThread.IsAlive)
                {
                    // Join after Abort makes KillSync return only once the thread has ended.
                    // StopSync, by contrast, returns at once and lets the current item finish.
                    syncThread.Abort();
                    syncThread.Join();
                }
            }
            catch (Exception ex)
            {
                log.Error("KillSync", ex);
            }
        }

        /// <summary>
        /// Build a text from any id for logging.
        /// </summary>
        protected virtual string GetIdLog(object id)
        {
            // A null id gives an empty string. Longer texts keep only their last 16 characters: a
            // 20-character id "ABCDEFGHIJKLMNOPQRST" becomes "...EFGHIJKLMNOPQRST".
            string text = id == null ? "" : id.ToString();
            if (!String.IsNullOrEmpty(text) && text.Length > 16)
                text = "..." + text.Substring(text.Length - 16);
            return text;
        }

        /// <summary>
        /// Build a text from SrcHeader item list for logging.
        /// </summary>
        protected virtual string GetHeaderSrcListLog(IList<THeaderSrc> headerSrcList)
        {
            if (headerSrcList == null || headerSrcList.Count == 0)
                return "";

            // One line holding the item count and a trailing newline. The items themselves are not
            // listed. Null and empty lists both give an empty string.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(String.Format("SrcHeaderList = {0} item(s)", headerSrcList.Count));
            return sb.ToString();
        }

        /// <summary>
        /// Build a text from DestHeader item list for logging.
        /// </summary>
        protected virtual string GetHeaderDestListLog(IList<THeaderDest> headerDestList)
        {
            if (headerDestList == null || headerDestList.Count == 0)
                return "";

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(String.Format("DestHeaderList = {0} item(s)", headerDestList.Count));
            return sb.ToString();
        }
        
        /// <summary>
        /// Public, so outside code can move the throttling clock. Sync sets it at the start of each
        /// run, and every pause resets it.
        /// </summary>
        public DateTime LastPause
        {
            get
            {
                return lastPause;
            }
            set
            {
                lastPause = value;
            }
        }

        /// <summary>
        /// The public Sync function that runs on either client thread or separate thread
        /// </summary>
        public void Sync()
        {
            // This resets the stop flag, except on the thread of StartSync, which has reset it
            // already, so a StopSync call made before that thread starts Sync still holds.
            if (Thread.CurrentThread != syncThread)
                IfStop = false;
            // Starting the clock here makes the first sleep come GetPauseAfterMilliseconds into
            // the run, rather than at the first item.
            LastPause = DateTime.UtcNow;

            // Raised outside the try, so an exception thrown by a SyncStart handler leaves Sync
            // before SyncDone is raised.
            if (SyncStart != null)
                SyncStart(this, string.Format("Sync {0} was started", GetEntityNamePlural()));

            try
            {
                // TwoWay and TwoWaySrcPriority run the same method here. Any other mode does no
                // work, yet SyncDone is still raised.
                switch (SyncConfig.SyncMode)
                {
                    case SyncMode.SrcToDest:
                        SyncSrcToDest();
                        break;

                    case SyncMode.DestToSrc:
                        SyncDestToSrc();
                        break;

                    case SyncMode.TwoWay:
                    case SyncMode.TwoWaySrcPriority:
                        SyncTwoWay();
                        break;
                }
            }
            catch (Exception ex)
            {
                // An exception that escapes any phase ends the run here, is logged and raised
                // once, and is followed by SyncDone. Per-item commit failures never reach this
                // point, because the commit loops catch them.
                log.Error("OnSyncException", ex);
                if (SyncException != null)
                    SyncException(this, ex);
            }

            if (SyncDone != null)
                SyncDone(this, string.Format("Sync {0} is done", GetEntityNamePlural()));
        }

        /// <summary>
        /// One-way run: no conflict resolution or exclusion filtering, so every candidate
        /// FindDestLists returns is committed, subject only to the Confirm hooks.
        /// </summary>
        public void SyncSrcToDest()
        {
            log.Debug("Start SrcToDest");

            SyncTable<THeaderSrc, THeaderDest, THeaderPair, TIdSrc, TIdDest> syncTable = BuildSyncTable();

            List<THeaderSrc> addToDestList;
            List<THeaderPair> updateToDestList;
            List<THeaderPair> deleteFromDestList;
            FindDestLists(syncTable, out addToDestList, out updateToDestList, out deleteFromDestList);

            CommitDestLists(addToDestList, updateToDestList, deleteFromDestList);

            log.Debug("End SrcToDest");
        }

        /// <summary>
        /// Mirror of SyncSrcToDest for the other direction. Only FindSrcLists runs, so the
        /// source-side flags in SyncConfig alone decide what changes.
        /// </summary>
        public void SyncDestToSrc()
        {
            log.Debug("Start DestToSrc");

            SyncTable<THeaderSrc, THeaderDest, THeaderPair, TIdSrc, TIdDest> syncTable = BuildSyncTable();

            List<THeaderDest> addToSrcList;
            List<THeaderPair> updateToSrcList;
            List<THeaderPair> deleteFromSrcList;
            FindSrcLists(syncTable, out addToSrcList, out updateToSrcList, out deleteFromSrcList);

            CommitSrcLists(addToSrcList, updateToSrcList, deleteFromSrcList);

            log.Debug("End DestToSrc");
        }

        /// <summary>
        /// Both sides' lists come from one table read before any write, so neither commit can
        /// affect what the other found. The destination is then committed before the source.
        /// </summary>
        public void SyncTwoWay()
        {
            log.Debug("Start SyncTwoWay");

            SyncTable<THeaderSrc, THeaderDest, THeaderPair, TIdSrc, TIdDest> syncTable = BuildSyncTable();

            //
            // Find the update lists for the two destinations
            //

            List<THeaderSrc> addToDestList;
            List<THeaderPair> updateToDestList;
            List<THeaderPair> deleteFromDestList;
            FindDestLists(syncTable, out addToDestList, out updateToDestList, out deleteFromDestList);

            List<THeaderDest> addToSrcList;
            List<THeaderPair> updateToSrcList;
            List<THeaderPair> deleteFromSrcList;
            FindSrcLists(syncTable, out addToSrcList, out updateToSrcList, out deleteFromSrcList);

            //
            // Resolve conflicts and filter out exclusions before sync begins
            //
            ResolveConflicts(addToDestList, updateToDestList, deleteFromDestList, addToSrcList, updateToSrcList, deleteFromSrcList);
            // Runs on the lists ResolveConflicts has already trimmed in place, so exclusions are
            // applied only to changes that survived conflict resolution.
            FilterExclusions(addToDestList, updateToDestList, deleteFromDestList, addToSrcList, updateToSrcList, deleteFromSrcList);

            // Both commit results are ignored here. Failures show only through SyncException, the
            // log, and the OnCommit hooks running anyway.
            CommitDestLists(addToDestList, updateToDestList, deleteFromDestList);
            CommitSrcLists(addToSrcList, updateToSrcList, deleteFromSrcList);

            log.Debug("End SyncTwoWay");
        }

        /// <summary>
        /// Reads every header from both sides in one GetAllHeaders call and passes them, together
        /// with this engine, to a new SyncTable. Each call reads the data afresh, so every sync
        /// method that calls this sees current data.
        /// </summary>
        public SyncTable<THeaderSrc, THeaderDest, THeaderPair, TIdSrc, TIdDest> BuildSyncTable()
        {
            OnSyncProgress(10, 0, string.Format("Reading {0} from {1} and {2}", GetEntityNamePlural(), GetSrcName(), GetDestName()));

            IList<THeaderSrc> headerSrcList;
            IList<THeaderDest> headerDestList;
            // Both lists must come back non-null: the log helpers below accept null, but the Count
            // checks after them do not.
            GetAllHeaders(out headerSrcList, out headerDestList);

            log.DebugFormat("Read {0}", GetHeaderSrcListLog(headerSrcList));
            log.DebugFormat("Read {0}", GetHeaderDestListLog(headerDestList));

            // The message is only raised when either list has items.
            if (headerSrcList.Count > 0 || headerDestList.Count > 0)
                OnSyncProgress(10, 0, String.Format("Found {0} {1} in {2} and {3} {4} in {5}",
                                                    headerSrcList.Count, GetEntityNamePlural(), GetSrcName(), headerDestList.Count, GetEntityNamePlural(), GetDestName()));
            
            SyncTable<THeaderSrc, THeaderDest, THeaderPair, TIdSrc, TIdDest> syncTable = 
                new SyncTable<THeaderSrc, THeaderDest, THeaderPair, TIdSrc, TIdDest>
                (this, headerSrcList, headerDestList, GetAverageHeaderKeys());

            return syncTable;
        }

        /// <summary>
        /// Computes the same lists as SyncTwoWay, with conflicts resolved, but does no exclusion
        /// filtering and no commit, and returns the six lists in a ChangeList. Which lists get
        /// filled depends only on the SyncConfig flags, not on SyncMode.
        /// </summary>
        public ChangeList<THeaderSrc, THeaderDest, THeaderPair> FindChangeList()
        {
            //
            // Find the update lists for the two destinations
            //
            List<THeaderDest> addToSrcList;
            List<THeaderPair> updateToSrcList;
            List<THeaderPair> deleteFromSrcList;
            List<THeaderSrc> addToDestList;
            List<THeaderPair> updateToDestList;
            List<THeaderPair> deleteFromDestList;

            SyncTable<THeaderSrc, THeaderDest, THeaderPair, TIdSrc, TIdDest> syncTable = BuildSyncTable();

            FindDestLists(syncTable, out addToDestList, out updateToDestList, out deleteFromDestList);
            FindSrcLists(syncTable, out addToSrcList, out updateToSrcList, out deleteFromSrcList);
            // Trims the six local lists in place before they are stored, so the ChangeList holds
            // the resolved lists, not the raw ones.
            ResolveConflicts(addToDestList, updateToDestList, deleteFromDestList, addToSrcList, updateToSrcList, deleteFromSrcList);

            ChangeList<THeaderSrc, THeaderDest, THeaderPair> changeList = new ChangeList<THeaderSrc, THeaderDest, THeaderPair>();
            changeList.AddToSrcList = addToSrcList;
            changeList.AddToDestList = addToDestList;
            changeList.UpdateToSrcList = updateToSrcList;
            changeList.UpdateToDestList = updateToDestList;
            changeList.DeleteFromSrcList = deleteFromSrcList;
            changeList.DeleteFromDestList = deleteFromDestList;
            return changeList;
        }

        /// <summary>
        /// Builds the destination's change lists from the table in three phases, each gated by a
        /// SyncConfig flag. Changed matched pairs become updates, unmatched source items become
        /// adds, and matched delete pairs plus unmatched destination items become deletes. A
        /// disabled phase leaves its list empty, never null.
        /// </summary>
        public void FindDestLists(SyncTable<THeaderSrc, THeaderDest, THeaderPair, TIdSrc, TIdDest> syncTable,
                                  out List<THeaderSrc> addToDestList, out List<THeaderPair> updateToDestList, out List<THeaderPair> deleteFromDestList)
        {
            addToDestList = new List<THeaderSrc>();
            updateToDestList = new List<THeaderPair>();
            deleteFromDestList = new List<THeaderPair>();

            //
            // Matched items, check for updates
            //

            if (SyncConfig.IsSyncUpdateFromSrc)
            {
                // A stop request breaks out and leaves updateToDestList partial. The later phases
                // still start, but each breaks at its first item.
                foreach (THeaderPair pair in syncTable.MatchedUpdateList)
                {
                    if (IfStop)
                    {
                        break;
                    }

                    // LastPause minus now is negative, so Math.Abs turns it into elapsed time.
                    // Example with the defaults: 10.5 s after the last pause, 10500 >= 10000, so
                    // the loop sleeps 1000 ms and restarts the clock.
                    var sleepDiff = LastPause.Subtract(DateTime.UtcNow);
                    if (Math.Abs(sleepDiff.TotalMilliseconds) >= GetPauseAfterMilliseconds())
                    {
                        Thread.Sleep(GetPauseMilliseconds());
                        LastPause = DateTime.UtcNow;
                    }
                    
                    // Only the source header's validity is checked, because the source side is
                    // what gets copied.
                    if (!pair.HeaderSrc.IsValid)
                    {
                        continue;
                    }

                    if (pair.IsSrcUpdated())
                    {
                        updateToDestList.Add(pair);
                        log.DebugFormat("Source item is updated.\r\n{0}", GetHeaderSrcLog(pair.HeaderSrc));
                    }
                }
            }

            //
            // Source items not in Dest
            //

            if (SyncConfig.IsSyncAddFromSrc)
            {
                foreach (THeaderSrc item in syncTable.HeaderSrcDiffList)
                {
                    if (IfStop)
                    {
                        break;
                    }

                    var sleepDiff = LastPause.Subtract(DateTime.UtcNow);
                    if (Math.Abs(sleepDiff.TotalMilliseconds) >= GetPauseAfterMilliseconds())
                    {
                        Thread.Sleep(GetPauseMilliseconds());
                        LastPause = DateTime.UtcNow;
                    }
                    
                    // A source item already marked deleted is not copied into the destination.
                    if (item.IsDeleted)
                    {
                        continue;
                    }

                    // Invalid source items are skipped silently, with no log line, unlike the
                    // items that get added.
                    if (!item.IsValid)
                    {
                        continue;
                    }
                    
                    addToDestList.Add(item);
                    log.DebugFormat("Source item is missing in Destination.\r\n{0}", GetHeaderSrcLog(item));
                }
            }

            //
            // Matched items to delete, and Dest items not in Src
            //

            if (SyncConfig.IsSyncDeleteFromSrc)
            {
                // Pairs here are checked on their destination header, because that is the side to
                // be deleted. A destination already marked deleted is not deleted again.
                foreach (THeaderPair pair in syncTable.MatchedDeleteList)
                {
                    if (IfStop)
                    {
                        break;
                    }

                    var sleepDiff = LastPause.Subtract(DateTime.UtcNow);
                    if (Math.Abs(sleepDiff.TotalMilliseconds) >= GetPauseAfterMilliseconds())
                    {
                        Thread.Sleep(GetPauseMilliseconds());
                        LastPause = DateTime.UtcNow;
                    }
                    
                    if (pair.HeaderDest.IsDeleted)
                    {
                        continue;
                    }

                    if (!pair.HeaderDest.IsValid)
                    {
                        continue;
                    }

                    // Final per-item gate, letting a subclass veto any single destination
                    // deletion.
                    if (AllowDeleteDest(pair.HeaderDest))
                    {
                        deleteFromDestList.Add(pair);
                        log.DebugFormat("Destination item to delete found.\r\n{0}", GetHeaderDestLog(pair.HeaderDest));
                    }
                }

                // Unmatched destination items are treated as deletion candidates here.
                // FindSrcLists reads the same list as add candidates, so with both flags on, one
                // item can land in both lists until ResolveConflicts picks one.
                foreach (THeaderDest item in syncTable.HeaderDestDiffList)
                {
                    if (IfStop)
                    {
                        break;
                    }

                    var sleepDiff = LastPause.Subtract(DateTime.UtcNow);
                    if (Math.Abs(sleepDiff.TotalMilliseconds) >= GetPauseAfterMilliseconds())
                    {
                        Thread.Sleep(GetPauseMilliseconds());
                        LastPause = DateTime.UtcNow;
                    }
                    
                    if (item.IsDeleted)
                    {
                        continue;
                    }

                    if (!item.IsValid)
                    {
                        continue;
                    }

                    if (AllowDeleteDest(item))
                    {
                        // Wrapped in a pair with no source header, so HeaderSrc of such a pair is
                        // null, since THeaderSrc is a class. The commit path for deletes reads
                        // only HeaderDest.
                        deleteFromDestList.Add(new THeaderPair { HeaderSrc = default(THeaderSrc), HeaderDest = item });
                        log.DebugFormat("Destination item to delete found.\r\n{0}", GetHeaderDestLog(item));
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of FindDestLists with the roles swapped. It reads the same table lists, checks
        /// destination headers for updates and adds and source headers for deletes, and is gated by
        /// the FromDest flags and AllowDeleteSrc.
        /// </summary>
        public void FindSrcLists(SyncTable<THeaderSrc, THeaderDest, THeaderPair, TIdSrc, TIdDest> syncTable,
                                 out List<THeaderDest> addToSrcList, out List<THeaderPair> updateToSrcList, out List<THeaderPair> deleteFromSrcList)
        {
            addToSrcList = new List<THeaderDest>();
            updateToSrcList = new List<THeaderPair>();
            deleteFromSrcList = new List<THeaderPair>();

            //
            // Matched items, check for updates
            //

            if (SyncConfig.IsSyncUpdateFromDest)
            {                
                // Iterates the same MatchedUpdateList as FindDestLists, so in a two-way run a pair
                // changed on both sides is in both update lists until FindUpdateConflicts settles
                // it.
                foreach (THeaderPair pair in syncTable.MatchedUpdateList)
                {
                    if (IfStop)
                    {
                        break;
                    }

                    var sleepDiff = LastPause.Subtract(DateTime.UtcNow);
                    if (Math.Abs(sleepDiff.TotalMilliseconds) >= GetPauseAfterMilliseconds())
                    {
                        Thread.Sleep(GetPauseMilliseconds());
                        LastPause = DateTime.UtcNow;
                    }
                    
                    // Only the destination header's validity counts, because the destination is
                    // the side copied into the source.
                    if (!pair.HeaderDest.IsValid)
                    {
                        continue;
                    }

                    if (pair.IsDestUpdated())
                    {
                        updateToSrcList.Add(pair);
                        log.DebugFormat("Destination item is updated.\r\n{0}", GetHeaderDestLog(pair.HeaderDest));
                    }
                }
            }

            //
            // Destination items not in Src
            //

            if (SyncConfig.IsSyncAddFromDest)
            {
                // The same unmatched destination items that FindDestLists may schedule for
                // deletion are add candidates here.
                foreach (THeaderDest item in syncTable.HeaderDestDiffList)
                {
                    if (IfStop)
                    {
                        break;
                    }

                    var sleepDiff = LastPause.Subtract(DateTime.UtcNow);
                    if (Math.Abs(sleepDiff.TotalMilliseconds) >= GetPauseAfterMilliseconds())
                    {
                        Thread.Sleep(GetPauseMilliseconds());
                        LastPause = DateTime.UtcNow;
                    }
                    
                    // A destination item already marked deleted is never copied back into the
                    // source.
                    if (item.IsDeleted)
                    {
                        continue;
                    }

                    if (!item.IsValid)
                    {
                        continue;
                    }

                    addToSrcList.Add(item);
                    log.DebugFormat("Destination item is missing in Source.\r\n{0}", GetHeaderDestLog(item));
                }
            }

            //
            // Matched items to delete, and Src items not in Dest
            //

            if (SyncConfig.IsSyncDeleteFromDest)
            {
                // Checked on the source header, the side to be deleted. Already-deleted or invalid
                // source headers are skipped.
                foreach (THeaderPair pair in syncTable.MatchedDeleteList)
                {
                    if (IfStop)
                    {
                        break;
                    }

                    var sleepDiff = LastPause.Subtract(DateTime.UtcNow);
                    if (Math.Abs(sleepDiff.TotalMilliseconds) >= GetPauseAfterMilliseconds())
                    {
                        Thread.Sleep(GetPauseMilliseconds());
                        LastPause = DateTime.UtcNow;
                    }
                    
                    if (pair.HeaderSrc.IsDeleted)
                    {
                        continue;
                    }

                    if (!pair.HeaderSrc.IsValid)
                    {
                        continue;
                    }

                    // Lets a subclass veto deleting a single source item. A vetoed item is simply
                    // left out, with no log line.
                    if (AllowDeleteSrc(pair.HeaderSrc))
                    {
                        deleteFromSrcList.Add(pair);
                        log.DebugFormat("Source item to delete found.\r\n{0}", GetHeaderSrcLog(pair.HeaderSrc));
                    }
                }

                // Unmatched source items are deletion candidates here and add candidates in
                // FindDestLists, so one item can be in both lists at once.
                foreach (THeaderSrc item in syncTable.HeaderSrcDiffList)
                {
                    if (IfStop)
                    {
                        break;
                    }

                    var sleepDiff = LastPause.Subtract(DateTime.UtcNow);
                    if (Math.Abs(sleepDiff.TotalMilliseconds) >= GetPauseAfterMilliseconds())
                    {
                        Thread.Sleep(GetPauseMilliseconds());
                        LastPause = DateTime.UtcNow;
                    }
                    
                    if (item.IsDeleted)
                    {
                        continue;
                    }

                    if (!item.IsValid)
                    {
                        continue;
                    }

                    if (AllowDeleteSrc(item))
                    {
                        // A pair with a null destination header, mirroring the unmatched case in
                        // FindDestLists. The source delete path reads only HeaderSrc.
                        deleteFromSrcList.Add(new THeaderPair { HeaderSrc = item, HeaderDest = default(THeaderDest) });
                        log.DebugFormat("Source item to delete found.\r\n{0}", GetHeaderSrcLog(item));
                    }
                }
            }
        }

        /// <summary>
        /// Trims the six lists in place. The three helpers only collect the losers into local
        /// resolved lists, and the removals happen afterwards, so no list is changed while it is
        /// being enumerated. The counts left for each side are then reported.
        /// </summary>
        public void ResolveConflicts(List<THeaderSrc> addToDestList, List<THeaderPair> updateToDestList, List<THeaderPair> deleteFromDestList,
                                     List<THeaderDest> addToSrcList, List<THeaderPair> updateToSrcList, List<THeaderPair> deleteFromSrcList)
        {
            OnSyncProgress(10, 0, "Resolving conflicts");

            List<THeaderSrc> addToDestResolvedList = new List<THeaderSrc>();
            List<THeaderDest> addToSrcResolvedList = new List<THeaderDest>();
            List<THeaderPair> updateToSrcResolvedList = new List<THeaderPair>();
            List<THeaderPair> updateToDestResolvedList = new List<THeaderPair>();
            List<THeaderPair> deleteFromSrcResolvedList = new List<THeaderPair>();
            List<THeaderPair> deleteFromDestResolvedList = new List<THeaderPair>();

            //
            // Check for conflicting updates where both src and dest has been updated
            //

            FindUpdateConflicts(updateToDestList, updateToSrcResolvedList, updateToDestResolvedList);

            //
            // Check for conflicting deletes where the src is deleted and dest is updated, or vice versa
            //

            FindSrcDeleteConflicts(deleteFromSrcList, addToDestResolvedList, deleteFromSrcResolvedList);
            // When not stopped, each delete pair ends in exactly one of two lists. If the other
            // side is flagged deleted, its header is collected to drop the competing add;
            // otherwise the pair is collected to drop the delete. So a delete survives only when
            // IsSrcDeleted or IsDestDeleted holds for its pair.
            FindDestDeleteConflicts(deleteFromDestList, addToSrcResolvedList, deleteFromDestResolvedList);

            //
            // Remove the add/update/deletes that have been resolved
            //

            foreach (THeaderDest item in addToSrcResolvedList) addToSrcList.Remove(item);
            foreach (THeaderSrc item in addToDestResolvedList) addToDestList.Remove(item);
            // Only pairs from updateToDestList can reach the resolved update lists, because
            // FindUpdateConflicts scans just that list. A pair that is only in updateToSrcList
            // always stays.
            foreach (THeaderPair item in updateToSrcResolvedList) updateToSrcList.Remove(item);
            foreach (THeaderPair item in updateToDestResolvedList) updateToDestList.Remove(item);
            foreach (THeaderPair item in deleteFromSrcResolvedList) deleteFromSrcList.Remove(item);
            foreach (THeaderPair item in deleteFromDestResolvedList) deleteFromDestList.Remove(item);

            // This flag only decides whether "No changes found" is reported.
            bool ifChangeFound = false;
            if (addToDestList.Count > 0 || updateToDestList.Count > 0 || deleteFromDestList.Count > 0)
            {
                // Example: 2 adds, 0 updates and 1 delete for the destination give "Found 2 to
                // add, 0 to update, 1 to delete in" followed by the destination name.
                OnSyncProgress(10, 0, string.Format("Found {0} to add, {1} to update, {2} to delete in {3}", 
                    addToDestList.Count, updateToDestList.Count, deleteFromDestList.Count, GetDestName()));
                ifChangeFound = true;
            }            
            if (addToSrcList.Count > 0 || updateToSrcList.Count > 0 || deleteFromSrcList.Count > 0)
            {
                OnSyncProgress(10, 0, string.Format("Found {0} to add, {1} to update, {2} to delete in {3}", 
                    addToSrcList.Count, updateToSrcList.Count, deleteFromSrcList.Count, GetSrcName()));
                ifChangeFound = true;
            }
            if (!ifChangeFound)
                OnSyncProgress(10, 0, "No changes found");
        }

        /// <summary>
        /// Calls CompareSrcToDest on each pair of the destination update list and collects the pair
        /// for the side that must not be updated. A stop request leaves the rest unresolved, so
        /// those pairs stay in both update lists.
        /// </summary>
        private void FindUpdateConflicts(IEnumerable<THeaderPair> updateToDestList, 
                                         List<THeaderPair> updateToSrcListConflict, List<THeaderPair> updateToDestListConflict)
        {
            foreach (THeaderPair pair in updateToDestList)
            {
                if (IfStop)
                {
                    break;
                }

                var sleepDiff = LastPause.Subtract(DateTime.UtcNow);
                if (Math.Abs(sleepDiff.TotalMilliseconds) >= GetPauseAfterMilliseconds())
                {
                    Thread.Sleep(GetPauseMilliseconds());
                    LastPause = DateTime.UtcNow;
                }
                
                //
                // Compare Src to Dest and record the side that wins the conflict.
                //

                int priority = pair.CompareSrcToDest();
                // CompareSrcToDest returning 1 means Src is newer and wins, so the pair is
                // collected to be dropped from the Src update list; -1 means Dest wins and the pair
                // is dropped from the Dest update list. Any other value leaves the pair in both
                // lists, so both sides are updated.
                if (priority == 1)
                {
                    updateToSrcListConflict.Add(pair);
                    log.DebugFormat("Conflict in update found\r\nSrc wins the conflict.\r\n{0}", GetHeaderDestLog(pair.HeaderDest));
                }
                else if (priority == -1)
                {
                    updateToDestListConflict.Add(pair);
                    log.DebugFormat("Conflict in update found\r\nDest wins the conflict.\r\n{0}", GetHeaderSrcLog(pair.HeaderSrc));
                }
            }
        }

        /// <summary>
        /// Sorts each destination deletion into one of two lists. If the pair reports its source
        /// deleted, the destination header is collected so ResolveConflicts drops it from
        /// addToSrcList and keeps the delete. Otherwise the pair is collected so the delete is
        /// dropped.
        /// </summary>
        private void FindDestDeleteConflicts(IEnumerable<THeaderPair> deleteFromDestList,
                                             List<THeaderDest> addToSrcListConflict, List<THeaderPair> deleteFromDestListConflict)
        {
            foreach (THeaderPair pair in deleteFromDestList)
            {
                if (IfStop)
                {
                    break;
                }

                var sleepDiff = LastPause.Subtract(DateTime.UtcNow);
                if (Math.Abs(sleepDiff.TotalMilliseconds) >= GetPauseAfterMilliseconds())
                {
                    Thread.Sleep(GetPauseMilliseconds());
                    LastPause = DateTime.UtcNow;
                }
                
                //
                // Dest needs to be deleted and Src has been deleted
                //

                if (pair.IsSrcDeleted())
                {
                    // The header is stored, not the pair, because addToSrcList holds destination
                    // headers; ResolveConflicts removes it from there by equality.
                    addToSrcListConflict.Add(pair.HeaderDest);
                    log.DebugFormat("Conflict in delete found\r\nDest item was deleted after sync.\r\n{0}", GetHeaderDestLog(pair.HeaderDest));
                }
                else
                {                   
                    deleteFromDestListConflict.Add(pair);
                    log.DebugFormat("Conflict in delete found\r\nDest item needs to be deleted but was updated after sync.\r\n{0}", GetHeaderDestLog(pair.HeaderDest));
                }
            }
        }

        /// <summary>
        /// Mirror of FindDestDeleteConflicts. A source deletion is kept only when its pair reports
        /// the destination deleted, in which case the source header is removed from addToDestList;
        /// otherwise the deletion itself is dropped.
        /// </summary>
        private void FindSrcDeleteConflicts(IEnumerable<THeaderPair> deleteFromSrcList,
                                            List<THeaderSrc> addToDestListConflict, List<THeaderPair> deleteFromSrcListConflict)
        {
            foreach (THeaderPair pair in deleteFromSrcList)
            {
                if (IfStop)
                {
                    break;
                }

                var sleepDiff = LastPause.Subtract(DateTime.UtcNow);
                if (Math.Abs(sleepDiff.TotalMilliseconds) >= GetPauseAfterMilliseconds())
                {
                    Thread.Sleep(GetPauseMilliseconds());
                    LastPause = DateTime.UtcNow;
                }
                
                //
                // Src needs to be deleted and Dest has been deleted
                //

                if (pair.IsDestDeleted())
                {
                    // Collected as a source header so ResolveConflicts can remove it from
                    // addToDestList, which holds source headers.
                    addToDestListConflict.Add(pair.HeaderSrc);
                    log.DebugFormat("Conflict in delete found\r\nSource item was deleted after sync.\r\n{0}", GetHeaderSrcLog(pair.HeaderSrc));
                }
                else
                {
                    deleteFromSrcListConflict.Add(pair);
                    log.DebugFormat("Conflict in delete found\r\nSource item needs to be deleted but was updated after sync.\r\n{0}", GetHeaderSrcLog(pair.HeaderSrc));
                }
            }
        }

        /// <summary>
        /// Applies adds, then updates, then deletes to the destination, all sharing one progress
        /// counter. Each phase runs only for a non-empty list whose Confirm hook agrees; a declined
        /// or failed phase makes the result false but never stops later phases. Example: 3 adds, 2
        /// updates and 1 delete give total 6, with items reported as 0 to 2, then 3 and 4, then 5.
        /// </summary>
        public bool CommitDestLists(IList<THeaderSrc> addToDestList, IList<THeaderPair> updateToDestList, IList<THeaderPair> deleteFromDestList)
        {
            bool hasError = false;

            int total = addToDestList.Count + updateToDestList.Count + deleteFromDestList.Count;
            int current = 0;

            if (addToDestList.Count > 0)
            {
                if (!ConfirmAddToDest(addToDestList))
                    hasError = true;
                else if (!CommitDestListAdd(addToDestList, total, ref current))
                    hasError = true;
            }

            if (updateToDestList.Count > 0)
            {
                if (!ConfirmUpdateToDest(updateToDestList))
                    hasError = true;
                else if (!CommitDestListUpdate(updateToDestList, total, ref current))
                    hasError = true;
            }

            if (deleteFromDestList.Count > 0)
            {
                if (!ConfirmDeleteFromDest(deleteFromDestList))
                    hasError = true;
                else if (!CommitDestListDelete(deleteFromDestList, total, ref current))
                    hasError = true;
            }
            
            log.Debug("End CommitDestLists");

            // Runs even when a phase failed, was declined or was stopped, and when all three lists
            // are empty.
            OnCommitDestListsCompleted();
            return !hasError;
        }

        /// <summary>
        /// Virtual, so a subclass can replace the whole loop. For each pair it loads the
        /// destination entity only to name it in progress, then calls DeleteEntityFromDest. A
        /// failing item is logged and reported, and the loop moves on to the next one.
        /// </summary>
        public virtual bool CommitDestListDelete(IList<THeaderPair> deleteFromDestList, int total, ref int current)
        {
            if (deleteFromDestList.Count == 0)
                return true;

            log.DebugFormat("Start DeleteFromDest {0} items", deleteFromDestList.Count);

            // The phase banner reports current as 0, not the running count carried over from
            // earlier phases.
            if (SyncProgress != null)
                SyncProgress(this, total, 0, string.Format("Deleting {0} {1} from {2}", deleteFromDestList.Count, GetEntityNamePlural(), GetDestName()));

            bool hasError = false;
            foreach (THeaderPair pair in deleteFromDestList)
            {
                // A stop request returns false here, so the caller records an error.
                if (IfStop)
                    return false;

                var sleepDiff = LastPause.Subtract(DateTime.UtcNow);
                if (Math.Abs(sleepDiff.TotalMilliseconds) >= GetPauseAfterMilliseconds())
                {
                    Thread.Sleep(GetPauseMilliseconds());
                    LastPause = DateTime.UtcNow;
                }
                
                try
                {
                    //
                    // Load the entity and display
                    //
                    log.DebugFormat("Start LoadEntityFromDest, Id: {0}", GetIdLog(pair.HeaderDest.Id));
                    // HeaderDest is non-null for every pair FindDestLists puts in this list,
                    // including pairs built for unmatched destination items.
                    TEntityDest destEntity = LoadEntityFromDest(pair.HeaderDest);
                    log.DebugFormat("End LoadEntityFromDest: {0}", GetDestDisplayTitle(destEntity));
                    
                    if (SyncProgress != null)
                        SyncProgress(this, total, current, string.Format("Deleting {0} {1} from {2}", GetEntityName(), GetDestDisplayTitle(destEntity), GetDestName()));

                    //
                    // Delete row from destination
                    //
                    log.DebugFormat("Start DeleteEntityFromDest, Id: {0}", GetIdLog(pair.HeaderDest.Id));
                    DeleteEntityFromDest(pair);
                    log.DebugFormat("End DeleteEntityFromDest, Id: {0}", GetIdLog(pair.HeaderDest.Id));
                }
                catch (Exception ex)
                {
                    hasError = true;
                    log.Error("OnSyncException", ex);
                    if (SyncException != null)
                        SyncException(this, ex);
                }
                finally
                {
                    // Incremented in finally, so failed items still advance progress. A stop
                    // request returns before this line, so skipped items are never counted.
                    current++;
                }
            }
            return !hasError;
        }

        /// <summary>
        /// For each pair it loads the source entity, not the destination one, and passes it with
        /// the pair to UpdateSrcEntityToDest, which writes it into the destination. It stops with
        /// false on a stop request and otherwise records per-item failures and continues.
        /// </summary>
        public virtual bool CommitDestListUpdate(IList<THeaderPair> updateToDestList, int total, ref int current)
        {
            if (updateToDestList.Count == 0)
                return true;

            log.DebugFormat("Start UpdateToDest {0} items", updateToDestList.Count);

            if (SyncProgress != null)
                SyncProgress(this, total, 0, String.Format("Updating {0} {1} in {2}", updateToDestList.Count, GetEntityNamePlural(), GetDestName()));

            bool hasError = false;
            foreach (THeaderPair pair in updateToDestList)
            {
                // As in the other commit loops, a stop request returns false at once, and
                // CommitDestLists then marks its result false.
                if (IfStop)
                    return false;

                var sleepDiff = LastPause.Subtract(DateTime.UtcNow);
                if (Math.Abs(sleepDiff.TotalMilliseconds) >= GetPauseAfterMilliseconds())
                {
                    Thread.Sleep(GetPauseMilliseconds());
                    LastPause = DateTime.UtcNow;
                }
                
                try
                {
                    //
                    // Load the Src entity
                    //
                    log.DebugFormat("Start LoadEntityFromSrc, Id: {0}", GetIdLog(pair.HeaderSrc.Id));
                    // Needs a non-null HeaderSrc. Pairs in the update lists come from
                    // MatchedUpdateList, not from the one-sided pairs built for deletions.
                    TEntitySrc srcEntity = this.LoadEntityFromSrc(pair.HeaderSrc);
                    log.DebugFormat("End LoadEntityFromSrc: {0}", GetSrcDisplayTitle(srcEntity));
                    
                    if (SyncProgress != null)
                        SyncProgress(this, total, current, String.Format("Updating {0} {1} in {2}", GetEntityName(), GetSrcDisplayTitle(srcEntity), GetDestName()));

                    string srcTitle = GetSrcDisplayTitle(srcEntity);
                    log.DebugFormat("Start UpdateSrcEntityToDest: {0}", srcTitle);
                    UpdateSrcEntityToDest(srcEntity, pair);
                    log.DebugFormat("End UpdateSrcEntityToDest: {0}", srcTitle);
                }
                catch (Exception ex)
                {
                    hasError = true;
                    log.Error("OnSyncException", ex);
                    if (SyncException != null)
                        SyncException(this, ex);
                }
                finally
                {
                    current++;
                }
            }
            return !hasError;
        }

        /// <summary>
        /// Loads each unmatched source item's entity and hands it with its header to
        /// AddSrcEntityToDest. A failure is reported through OnSyncException and the next item is
        /// tried.
        /// </summary>
        public virtual bool CommitDestListAdd(IList<THeaderSrc> addToDestList, int total, ref int current)
        {
            if (addToDestList.Count == 0)
                return true;

            log.DebugFormat("Start AddToDest {0} items", addToDestList.Count);

            if (SyncProgress != null)
                SyncProgress(this, total, 0, String.Format("Adding {0} {1} to {2}", addToDestList.Count, GetEntityNamePlural(), GetDestName()));

            bool hasError = false;
            foreach (THeaderSrc item in addToDestList)
            {
                if (IfStop)
                {
                    return false;
                }

                var sleepDiff = LastPause.Subtract(DateTime.UtcNow);
                if (Math.Abs(sleepDiff.TotalMilliseconds) >= GetPauseAfterMilliseconds())
                {
                    Thread.Sleep(GetPauseMilliseconds());
                    LastPause = DateTime.UtcNow;
                }
                
                try
                {
                    //
                    // Load the Src entity
                    //
                    log.DebugFormat("Start LoadEntityFromSrc, Id: {0}", GetIdLog(item.Id));
                    TEntitySrc srcEntity = LoadEntityFromSrc(item);
                    log.DebugFormat("End LoadEntityFromSrc: {0}", GetSrcDisplayTitle(srcEntity));
                    
                    if (SyncProgress != null)
                        SyncProgress(this, total, current, String.Format("Adding {0} {1} to {2}", GetEntityName(), GetSrcDisplayTitle(srcEntity), GetDestName()));

                    string srcTitle = GetSrcDisplayTitle(srcEntity);
                    log.DebugFormat("Start AddSrcEntityToDest: {0}", srcTitle);
                    AddSrcEntityToDest(srcEntity, item);
                    log.DebugFormat("End AddSrcEntityToDest: {0}", srcTitle);
                }
                catch (Exception ex)
                {
                    hasError = true;
                    log.Error("OnSyncException", ex);
                    // OnSyncException and the direct event calls in the sibling loops behave alike
                    // here: both skip when no handler is attached.
                    OnSyncException(ex);
                }
                finally
                {
                    current++;
                }

            }
            return !hasError;
        }

        /// <summary>
        /// Mirror of CommitDestLists for the source: adds, then updates, then deletes, with one
        /// shared counter. Declines and failures set the result false without stopping later
        /// phases, and OnCommitSrcListsCompleted always runs at the end.
        /// </summary>
        public bool CommitSrcLists(IList<THeaderDest> addToSrcList, IList<THeaderPair> updateToSrcList, IList<THeaderPair> deleteFromSrcList)
        {
            bool hasError = false;

            int total = addToSrcList.Count + updateToSrcList.Count + deleteFromSrcList.Count;
            int current = 0;

            if (addToSrcList.Count > 0)
            {
                if (!ConfirmAddToSrc(addToSrcList))
                    hasError = true;
                else if (!CommitSrcListAdd(addToSrcList, total, ref current))
                    hasError = true;
            }

            if (updateToSrcList.Count > 0)
            {
                if (!ConfirmUpdateToSrc(updateToSrcList))
                    hasError = true;
                else if (!CommitSrcListUpdate(updateToSrcList, total, ref current))
                    hasError = true;
            }

            if (deleteFromSrcList.Count > 0)
            {
                if (!ConfirmDeleteFromSrc(deleteFromSrcList))
                    hasError = true;
                else if (!CommitSrcListDelete(deleteFromSrcList, total, ref current))
                    hasError = true;
            }

            log.Debug("End CommitSrcLists");
            OnCommitSrcListsCompleted();
            return !hasError;
        }

        /// <summary>
        /// Loads each source entity only for its progress title, then calls DeleteEntityFromSrc
        /// with the pair. Per-item errors are caught, logged and reported, and a stop request
        /// returns false.
        /// </summary>
        public virtual bool CommitSrcListDelete(IList<THeaderPair> deleteFromSrcList, int total, ref int current)
        {
            if (deleteFromSrcList.Count == 0)
                return true;

            log.DebugFormat("Start DeleteFromSrc {0} items", deleteFromSrcList.Count);

            if (SyncProgress != null)
                SyncProgress(this, total, 0, string.Format("Deleting {0} {1} from {2}", deleteFromSrcList.Count, GetEntityNamePlural(), GetSrcName()));

            bool hasError = false;
            foreach (THeaderPair pair in deleteFromSrcList)
            {
                if (IfStop)
                    return false;

                var sleepDiff = LastPause.Subtract(DateTime.UtcNow);
                if (Math.Abs(sleepDiff.TotalMilliseconds) >= GetPauseAfterMilliseconds())
                {
                    Thread.Sleep(GetPauseMilliseconds());
                    LastPause = DateTime.UtcNow;
                }
                
                try
                {
                    //
                    // Load the entity and display
                    //
                    log.DebugFormat("Start LoadEntityFromSrc, Id: {0}", GetIdLog(pair.HeaderSrc.Id));
                    // HeaderSrc is non-null here for every pair FindSrcLists builds, including the
                    // one-sided pairs for unmatched source items.
                    TEntitySrc srcEntity = LoadEntityFromSrc(pair.HeaderSrc);
                    log.DebugFormat("End LoadEntityFromSrc: {0}", GetSrcDisplayTitle(srcEntity));
                    
                    if (SyncProgress != null)
                        SyncProgress(this, total, current, string.Format("Deleting {0} {1} from {2}", GetEntityName(), GetSrcDisplayTitle(srcEntity), GetSrcName()));


                    log.DebugFormat("Start DeleteEntityFromSrc, Id: {0}", GetIdLog(pair.HeaderSrc.Id));
                    DeleteEntityFromSrc(pair);
                    log.DebugFormat("End DeleteEntityFromSrc, Id: {0}", GetIdLog(pair.HeaderSrc.Id));
                }
                catch (Exception ex)
                {
                    hasError = true;
                    log.Error("OnSyncException", ex);
                    if (SyncException != null)
                        SyncException(this, ex);
                }
                finally
                {
                    current++;
                }
            }
            return !hasError;
        }

        /// <summary>
        /// Loads each pair's destination entity and passes it to UpdateDestEntityToSrc, which
        /// writes it into the source. Failures are reported through OnSyncException, and the next
        /// pair is tried.
        /// </summary>
        public virtual bool CommitSrcListUpdate(IList<THeaderPair> updateToSrcList, int total, ref int current)
        {
            if (updateToSrcList.Count == 0)
                return true;

            log.DebugFormat("Start UpdateToSrc {0} items", updateToSrcList.Count);

            if (SyncProgress != null)
                SyncProgress(this, total, 0, string.Format("Updating {0} {1} in {2}", updateToSrcList.Count, GetEntityNamePlural(), GetSrcName()));

            bool hasError = false;
            foreach (THeaderPair pair in updateToSrcList)
            {
                if (IfStop)
                    return false;

                var sleepDiff = LastPause.Subtract(DateTime.UtcNow);
                if (Math.Abs(sleepDiff.TotalMilliseconds) >= GetPauseAfterMilliseconds())
                {
                    Thread.Sleep(GetPauseMilliseconds());
                    LastPause = DateTime.UtcNow;
                }
                
                try
                {
                    //
                    // Load the Dest entity
                    //
                    log.DebugFormat("Start LoadEntityFromDest, Id: {0}", GetIdLog(pair.HeaderDest.Id));
                    TEntityDest destEntity = this.LoadEntityFromDest(pair.HeaderDest);
                    log.DebugFormat("End LoadEntityFromDest: {0}", GetDestDisplayTitle(destEntity));
                    
                    if (SyncProgress != null)
                        SyncProgress(this, total, current, string.Format("Updating {0} {1} in {2}", GetEntityName(), GetDestDisplayTitle(destEntity), GetSrcName()));

                    string destTitle = GetDestDisplayTitle(destEntity);
                    log.DebugFormat("Start UpdateDestEntityToSrc: {0}", destTitle);
                    UpdateDestEntityToSrc(destEntity, pair);
                    log.DebugFormat("End UpdateDestEntityToSrc: {0}", destTitle);
                }
                catch (Exception ex)
                {
                    hasError = true;
                    log.Error("OnSyncException", ex);
                    OnSyncException(ex);
                }
                finally
                {
                    current++;
                }
            }
            return !hasError;
        }

        /// <summary>
        /// Copies each unmatched destination item into the source: it loads the entity, reports
        /// progress, then calls AddDestEntityToSrc. Per-item errors are logged and reported, and
        /// the loop continues.
        /// </summary>
        public virtual bool CommitSrcListAdd(IList<THeaderDest> addToSrcList, int total, ref int current)
        {
            if (addToSrcList.Count == 0)
                return true;

            log.DebugFormat("Start AddToSrc {0} items", addToSrcList.Count);

            if (SyncProgress != null)
                SyncProgress(this, total, 0, string.Format("Adding {0} {1} to {2}", addToSrcList.Count, GetEntityNamePlural(), GetSrcName()));

            bool hasError = false;
            foreach (THeaderDest item in addToSrcList)
            {
                // Here a stop returns false, as in CommitDestListAdd, so a stop during an add to
                // Src is reported as a failure.
                if (IfStop)
                    return false;

                var sleepDiff = LastPause.Subtract(DateTime.UtcNow);
                if (Math.Abs(sleepDiff.TotalMilliseconds) >= GetPauseAfterMilliseconds())
                {
                    Thread.Sleep(GetPauseMilliseconds());
                    LastPause = DateTime.UtcNow;
                }
                
                try
                {
                    //
                    // Load the Dest entity
                    //
                    log.DebugFormat("Start LoadEntityFromDest, Id: {0}", GetIdLog(item.Id));
                    // The header in the list is the destination's own header, so
                    // LoadEntityFromDest receives it directly rather than through a pair.
                    TEntityDest destEntity = LoadEntityFromDest(item);
                    log.DebugFormat("End LoadEntityFromDest: {0}", GetDestDisplayTitle(destEntity));
                    
                    if (SyncProgress != null)
                        SyncProgress(this, total, current, string.Format("Adding {0} {1} to {2}", GetEntityName(), GetDestDisplayTitle(destEntity), GetSrcName()));

                    string destTitle = GetDestDisplayTitle(destEntity);
                    log.DebugFormat("Start AddDestEntityToSrc: {0}", destTitle);
                    AddDestEntityToSrc(destEntity, item);
                    log.DebugFormat("End AddDestEntityToSrc: {0}", destTitle);
                }
                catch (Exception ex)
                {
                    hasError = true;
                    log.Error("OnSyncException", ex);
                    if (SyncException != null)
                        SyncException(this, ex);
                }
                finally
                {
                    // Counted in finally like the other loops, so after this phase current equals
                    // the number of adds attempted, and the update phase continues from there.
                    current++;
                }

            }
            return !hasError;
        }
    }
}
