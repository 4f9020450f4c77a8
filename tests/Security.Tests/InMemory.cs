/*
 * Builds in-memory fixtures on which one scenario can be run through three SyncEngine variants
 * that take ten, nine or seven type parameters. Record and Pair play the header and pair roles,
 * and Store keeps records by id, leaving deleted ones in place as tombstones. Harness owns both
 * stores and the config, plus the delegates that answer each engine hook. Every engine override
 * forwards to Harness, so a test changes behaviour by editing Harness fields, then picks an engine
 * through Engine(kind).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Module;

namespace PELDEBEX.ServerCluster.Sync.Tests
{
    /// <summary>
    /// A record of an in-memory store, and its own header: a caller's header class.
    /// </summary>
    public class Record : ISyncHeader<int>
    {
        public int Id { get; set; }
        /// <summary>
        /// AltKey, when set, is offered as an additional matching key after Key.
        /// </summary>
        public string Key, AltKey, Value;
        /// <summary>
        /// Stamp is what CompareSrcToDest compares; Changed is what IsSrcUpdated and IsDestUpdated
        /// report.
        /// </summary>
        public int Stamp;
        public bool Changed;
        public bool IsDeleted { get; set; }
        public bool IsValid => true;
        public IList<string> GetUniqueKeys() => new[] { Key };
        public IList<TKey> GetUniqueKeys<TKey>() => new[] { (TKey)(object)Key };
        /// <summary>
        /// A null AltKey yields no additional keys. As with Key, the cast only succeeds when TKey
        /// is string.
        /// </summary>
        public IList<TKey> GetAdditionalKeys<TKey>() => AltKey == null ? new TKey[0] : new[] { (TKey)(object)AltKey };
    }

    /// <summary>
    /// A caller's pair: a missing side is neither updated nor deleted; the higher stamp is newer.
    /// </summary>
    public class Pair : ISyncHeaderPair<Record, Record>
    {
        public Record HeaderSrc { get; set; }
        public Record HeaderDest { get; set; }
        public bool IsSrcUpdated() => HeaderSrc != null && HeaderSrc.Changed;
        public bool IsDestUpdated() => HeaderDest != null && HeaderDest.Changed;
        public bool IsSrcDeleted() => HeaderSrc != null && HeaderSrc.IsDeleted;
        public bool IsDestDeleted() => HeaderDest != null && HeaderDest.IsDeleted;
        /// <summary>
        /// Math.Sign gives -1, 0 or 1. For C, Src 3 against Dest 2 gives 1; for E, 2 minus 3 gives
        /// -1. A null side throws NullReferenceException.
        /// </summary>
        public int CompareSrcToDest() => Math.Sign(HeaderSrc.Stamp - HeaderDest.Stamp);
    }

    public class Exclusion : ISyncExclusion<int>
    {
        public int EntityId { get; set; }
        public bool ExcludeAdd { get; set; }
        public bool ExcludeUpdate { get; set; }
        public bool ExcludeDelete { get; set; }
    }

    /// <summary>
    /// Records by Id; a deleted record stays as a tombstone until a sync removes it.
    /// </summary>
    public class Store
    {
        public readonly Dictionary<int, Record> Records = new Dictionary<int, Record>();
        /// <summary>
        /// The last id handed out; Put pre-increments it.
        /// </summary>
        private int lastId;

        public Store(int firstId)
        {
            // Starting one below firstId makes the first Put return firstId, so Src counts 1, 2, …
            // and Dest counts 101, 102, ….
            lastId = firstId - 1;
        }

        public Record Put(string key, string value, int stamp = 0, bool changed = false, bool deleted = false, string altKey = null)
        {
            // A deleted record is stored like any other, with IsDeleted set, and ToString hides
            // it.
            var record = new Record { Id = ++lastId, Key = key, AltKey = altKey, Value = value, Stamp = stamp, Changed = changed, IsDeleted = deleted };
            Records.Add(record.Id, record);
            return record;
        }

        /// <summary>
        /// First throws InvalidOperationException when no record has the key. When keys repeat, it
        /// returns whichever comes first in dictionary order.
        /// </summary>
        public Record Find(string key) => Records.Values.First(r => r.Key == key);

        /// <summary>
        /// Returns null once the id has been removed, for example after Harness.Delete.
        /// </summary>
        public Record Load(Record header) => Records.TryGetValue(header.Id, out var record) ? record : null;

        /// <summary>
        /// The live records, as "Key=Value" in key order.
        /// </summary>
        public override string ToString() =>
            string.Join(",", Records.Values.Where(r => !r.IsDeleted).OrderBy(r => r.Key).Select(r => r.Key + "=" + r.Value));
    }

    /// <summary>
    /// The public surface the three engines share, as a caller sees it.
    /// </summary>
    public interface ITestEngine
    {
        event SyncStartEventHandler SyncStart;
        event SyncProgressEventHandler SyncProgress;
        event SyncExceptionEventHandler SyncException;
        event SyncDoneEventHandler SyncDone;
        void Sync();
        void StartSync(bool ifStartThread = true);
        void StopSync();
        void WaitForDone();
        bool WaitForDone(TimeSpan timeout);
        void KillSync();
        ChangeList<Record, Record, Pair> FindChangeList();
    }

    /// <summary>
    /// Two stores and what the caller's hooks answer; each engine subclass reads and writes through it.
    /// </summary>
    public class Harness
    {
        /// <summary>
        /// The id ranges stay apart as long as Src holds fewer than 100 records, so an id shows
        /// which store it came from.
        /// </summary>
        public readonly Store Src = new Store(1);
        public readonly Store Dest = new Store(101);
        /// <summary>
        /// Declared as SyncConfig, but SetFlags casts it to AccountSyncConfig, so assigning a plain
        /// SyncConfig makes SetFlags throw InvalidCastException.
        /// </summary>
        public SyncConfig Config = new AccountSyncConfig();
        public IList<Exclusion> ExcludeSrc = new List<Exclusion>();
        public IList<Exclusion> ExcludeDest = new List<Exclusion>();
        /// <summary>
        /// By default every delete is allowed and every list is confirmed. Confirm receives a list
        /// label such as "DeleteFromDest", not the list itself.
        /// </summary>
        public Func<Record, bool> AllowDelete = record => true;
        public Func<string, bool> Confirm = list => true;
        /// <summary>
        /// Called with the record's key before each write or delete. A hook that throws therefore
        /// leaves the store unchanged for that record.
        /// </summary>
        public Action<string> BeforeWrite = key => { };
        /// <summary>
        /// Returned as GetPauseAfterMilliseconds. Pauses counts the calls to GetPauseMilliseconds.
        /// </summary>
        public int PauseAfter = 10000;
        public int Pauses;

        public Harness()
        {
            SetFlags(true, true, true, true, true, true);
        }

        /// <summary>
        /// A record only in Src and one only in Dest.
        /// </summary>
        public Harness Adds()
        {
            Src.Put("A", "a");
            Dest.Put("B", "b");
            return this;
        }

        /// <summary>
        /// C and E changed on both sides (Src newer for C, Dest for E), D deleted in Src and F in
        /// Dest, each unchanged on the other side.
        /// </summary>
        public Harness Conflicts()
        {
            // Without a prior Adds call, Src ids come out as C=1, E=2, D=3, F=4 and Dest ids as
            // C=101, E=102, D=103, F=104; calling Adds first shifts each by one.
            Src.Put("C", "c-src", 3, true);
            Dest.Put("C", "c-dest", 2, true);
            Src.Put("E", "e-src", 2, true);
            Dest.Put("E", "e-dest", 3, true);
            Src.Put("D", "d", deleted: true);
            Dest.Put("D", "d");
            Src.Put("F", "f");
            Dest.Put("F", "f", deleted: true);
            return this;
        }

        /// <summary>
        /// Sets each flag under both engines' names.
        /// </summary>
        public void SetFlags(bool addToDest, bool updateToDest, bool deleteFromDest, bool addToSrc, bool updateToSrc, bool deleteFromSrc)
        {
            var config = (AccountSyncConfig)Config;
            // Each chained assignment sets the base flag and its External/InfoFlo counterpart to
            // the same value.
            config.IsSyncAddFromSrc = config.IsSyncAddFromExternal = addToDest;
            config.IsSyncUpdateFromSrc = config.IsSyncUpdateFromExternal = updateToDest;
            config.IsSyncDeleteFromSrc = config.IsSyncDeleteFromExternal = deleteFromDest;
            config.IsSyncAddFromDest = config.IsSyncAddFromInfoFlo = addToSrc;
            config.IsSyncUpdateFromDest = config.IsSyncUpdateFromInfoFlo = updateToSrc;
            config.IsSyncDeleteFromDest = config.IsSyncDeleteFromInfoFlo = deleteFromSrc;
        }

        public ITestEngine Engine(string kind, SyncMode mode = SyncMode.TwoWay)
        {
            // The mode is set on the config before the engine is built.
            Config.SyncMode = mode;
            // "E10" and "E9" pick those engines; any other kind, including null, gives Engine7.
            if (kind == "E10")
                return new Engine10(this);
            return kind == "E9" ? (ITestEngine)new Engine9(this) : new Engine7(this);
        }

        /// <summary>
        /// Hands out the stored Record objects, so a header from here and the entity Load returns
        /// for it are the same instance.
        /// </summary>
        public IList<Record> Headers(Store store) => store.Records.Values.ToList();

        /// <summary>
        /// Adds entity to store when target is null, else copies it over target.
        /// </summary>
        public void Write(Store store, Record target, Record entity)
        {
            BeforeWrite(entity.Key);
            // With no target, the entity is added under a fresh id in the target store's range,
            // with Changed and IsDeleted false. Otherwise only Value and Stamp are copied, and
            // Key, AltKey and Changed stay as they were.
            if (target == null)
                store.Put(entity.Key, entity.Value, entity.Stamp, altKey: entity.AltKey);
            else
            {
                target.Value = entity.Value;
                target.Stamp = entity.Stamp;
            }
        }

        public void Delete(Store store, Record target)
        {
            BeforeWrite(target.Key);
            // Removes the record outright instead of leaving a tombstone.
            store.Records.Remove(target.Id);
        }

        public int Pause()
        {
            Pauses++;
            // Returning 0 makes each pause zero milliseconds long, so the throttling only shows in
            // the Pauses count.
            return 0;
        }
    }

    /// <summary>
    /// The ten-parameter engine overrides exclusions but has no Confirm hooks.
    /// </summary>
    public class Engine10 : SyncEngine<Record, Record, Pair, Exclusion, Exclusion, Record, Record, int, int, string>, ITestEngine
    {
        private readonly Harness h;

        public Engine10(Harness h)
        {
            this.h = h;
            // Overrides read h on each call, so changes made to the harness after construction
            // still apply.
            SyncConfig = h.Config;
        }

        protected override void GetAllHeaders(out IList<Record> headerSrcList, out IList<Record> headerDestList)
        {
            headerSrcList = h.Headers(h.Src);
            headerDestList = h.Headers(h.Dest);
        }

        protected override void GetExclusionLists(out IList<Exclusion> exclusionSrcList, out IList<Exclusion> exclusionDestList)
        {
            // These are the harness's live lists, so entries a test adds before the run are
            // filtered on.
            exclusionSrcList = h.ExcludeSrc;
            exclusionDestList = h.ExcludeDest;
        }

        protected override Record LoadEntityFromSrc(Record headerSrc) => h.Src.Load(headerSrc);
        protected override Record LoadEntityFromDest(Record headerDest) => h.Dest.Load(headerDest);
        protected override void AddSrcEntityToDest(Record entitySrc, Record headerSrc) => h.Write(h.Dest, null, entitySrc);
        protected override void AddDestEntityToSrc(Record entityDest, Record headerDest) => h.Write(h.Src, null, entityDest);
        protected override void UpdateSrcEntityToDest(Record entitySrc, Pair pair) => h.Write(h.Dest, pair.HeaderDest, entitySrc);
        protected override void UpdateDestEntityToSrc(Record entityDest, Pair pair) => h.Write(h.Src, pair.HeaderSrc, entityDest);
        protected override void DeleteEntityFromSrc(Pair pair) => h.Delete(h.Src, pair.HeaderSrc);
        protected override void DeleteEntityFromDest(Pair pair) => h.Delete(h.Dest, pair.HeaderDest);
        /// <summary>
        /// The same AllowDelete predicate answers for both sides.
        /// </summary>
        protected override bool AllowDeleteSrc(Record entitySrc) => h.AllowDelete(entitySrc);
        protected override bool AllowDeleteDest(Record entityDest) => h.AllowDelete(entityDest);
        public override int GetPauseMilliseconds() => h.Pause();
        public override int GetPauseAfterMilliseconds() => h.PauseAfter;
    }

    /// <summary>
    /// The nine-parameter engine is the only one that overrides the six Confirm hooks.
    /// </summary>
    public class Engine9 : SyncEngine<Record, Record, Pair, Exclusion, Exclusion, Record, Record, int, int>, ITestEngine
    {
        private readonly Harness h;

        public Engine9(Harness h)
        {
            this.h = h;
            SyncConfig = h.Config;
        }

        protected override void GetAllHeaders(out IList<Record> headerSrcList, out IList<Record> headerDestList)
        {
            headerSrcList = h.Headers(h.Src);
            headerDestList = h.Headers(h.Dest);
        }

        protected override void GetExclusionLists(out IList<Exclusion> exclusionSrcList, out IList<Exclusion> exclusionDestList)
        {
            exclusionSrcList = h.ExcludeSrc;
            exclusionDestList = h.ExcludeDest;
        }

        protected override Record LoadEntityFromSrc(Record headerSrc) => h.Src.Load(headerSrc);
        protected override Record LoadEntityFromDest(Record headerDest) => h.Dest.Load(headerDest);
        protected override void AddSrcEntityToDest(Record entitySrc, Record headerSrc) => h.Write(h.Dest, null, entitySrc);
        protected override void AddDestEntityToSrc(Record entityDest, Record headerDest) => h.Write(h.Src, null, entityDest);
        protected override void UpdateSrcEntityToDest(Record entitySrc, Pair pair) => h.Write(h.Dest, pair.HeaderDest, entitySrc);
        protected override void UpdateDestEntityToSrc(Record entityDest, Pair pair) => h.Write(h.Src, pair.HeaderSrc, entityDest);
        protected override void DeleteEntityFromSrc(Pair pair) => h.Delete(h.Src, pair.HeaderSrc);
        protected override void DeleteEntityFromDest(Pair pair) => h.Delete(h.Dest, pair.HeaderDest);
        protected override bool AllowDeleteSrc(Record entitySrc) => h.AllowDelete(entitySrc);
        protected override bool AllowDeleteDest(Record entityDest) => h.AllowDelete(entityDest);
        /// <summary>
        /// Passing a label lets a test refuse one kind of change, for example list =&gt; list !=
        /// "DeleteFromSrc".
        /// </summary>
        protected override bool ConfirmAddToSrc(IList<Record> addToSrcList) => h.Confirm("AddToSrc");
        protected override bool ConfirmUpdateToSrc(IList<Pair> updateToSrcList) => h.Confirm("UpdateToSrc");
        protected override bool ConfirmDeleteFromSrc(IList<Pair> deleteFromSrcList) => h.Confirm("DeleteFromSrc");
        protected override bool ConfirmAddToDest(IList<Record> addToDestList) => h.Confirm("AddToDest");
        protected override bool ConfirmUpdateToDest(IList<Pair> updateToDestList) => h.Confirm("UpdateToDest");
        protected override bool ConfirmDeleteFromDest(IList<Pair> deleteFromDestList) => h.Confirm("DeleteFromDest");
        public override int GetPauseMilliseconds() => h.Pause();
        public override int GetPauseAfterMilliseconds() => h.PauseAfter;
    }

    /// <summary>
    /// The seven-parameter engine has no exclusion types, so it overrides neither GetExclusionLists
    /// nor the Confirm hooks.
    /// </summary>
    public class Engine7 : SyncEngine<Record, Record, Pair, Record, Record, int, int>, ITestEngine
    {
        private readonly Harness h;

        public Engine7(Harness h)
        {
            this.h = h;
            SyncConfig = h.Config;
        }

        protected override void GetAllHeaders(out IList<Record> headerSrcList, out IList<Record> headerDestList)
        {
            headerSrcList = h.Headers(h.Src);
            headerDestList = h.Headers(h.Dest);
        }

        protected override Record LoadEntityFromSrc(Record headerSrc) => h.Src.Load(headerSrc);
        protected override Record LoadEntityFromDest(Record headerDest) => h.Dest.Load(headerDest);
        protected override void AddSrcEntityToDest(Record entitySrc, Record headerSrc) => h.Write(h.Dest, null, entitySrc);
        protected override void AddDestEntityToSrc(Record entityDest, Record headerDest) => h.Write(h.Src, null, entityDest);
        protected override void UpdateSrcEntityToDest(Record entitySrc, Pair pair) => h.Write(h.Dest, pair.HeaderDest, entitySrc);
        protected override void UpdateDestEntityToSrc(Record entityDest, Pair pair) => h.Write(h.Src, pair.HeaderSrc, entityDest);
        protected override void DeleteEntityFromSrc(Pair pair) => h.Delete(h.Src, pair.HeaderSrc);
        protected override void DeleteEntityFromDest(Pair pair) => h.Delete(h.Dest, pair.HeaderDest);
        protected override bool AllowDeleteSrc(Record entitySrc) => h.AllowDelete(entitySrc);
        protected override bool AllowDeleteDest(Record entityDest) => h.AllowDelete(entityDest);
        public override int GetPauseMilliseconds() => h.Pause();
        public override int GetPauseAfterMilliseconds() => h.PauseAfter;
    }
}
