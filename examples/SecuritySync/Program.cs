/*
 * Runs a two-way sync between two in-memory account stores and prints both stores afterwards.
 * AccountSync hands every header in both dictionaries to the engine, and pairs accounts by Login,
 * the only key an Account reports. Its overrides write additions, name updates and deletions
 * straight back into the dictionaries. AccountPair supplies the change and delete flags and the
 * Modified comparison. Main seeds the stores and subscribes console handlers before StartSync,
 * then blocks in WaitForDone so Print only sees the finished result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Module;
using PELDEBEX.ServerCluster.Sync;

namespace SecuritySync
{
    /// <summary>
    /// An account in one store, and its header: accounts are matched by login.
    /// </summary>
    public class Account : ISyncHeader<int>
    {
        public int Id { get; set; }
        public string Login { get; set; }
        public string Name { get; set; }
        public DateTime Modified { get; set; }
        public bool IsChanged { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsValid => true;
        public IList<string> GetUniqueKeys() => new[] { Login };
        /// <summary>
        /// The cast through object succeeds only when TKey is string, which is the key type
        /// AccountSync passes; any other TKey throws InvalidCastException.
        /// </summary>
        public IList<TKey> GetUniqueKeys<TKey>() => new[] { (TKey)(object)Login };
        /// <summary>
        /// With no additional keys, an account can be matched only by its Login.
        /// </summary>
        public IList<TKey> GetAdditionalKeys<TKey>() => new TKey[0];
    }

    /// <summary>
    /// A Src account and its Dest account; the later Modified wins a conflict.
    /// </summary>
    public class AccountPair : ISyncHeaderPair<Account, Account>
    {
        public Account HeaderSrc { get; set; }
        public Account HeaderDest { get; set; }
        /// <summary>
        /// A missing side reports false here and in the three checks below, so a one-sided pair
        /// never counts as updated or deleted.
        /// </summary>
        public bool IsSrcUpdated() => HeaderSrc != null && HeaderSrc.IsChanged;
        public bool IsDestUpdated() => HeaderDest != null && HeaderDest.IsChanged;
        public bool IsSrcDeleted() => HeaderSrc != null && HeaderSrc.IsDeleted;
        public bool IsDestDeleted() => HeaderDest != null && HeaderDest.IsDeleted;
        /// <summary>
        /// Needs both sides, and throws NullReferenceException if either is null. For bob, Src
        /// Modified is lastSync plus two days against lastSync in Dest, so the result is positive
        /// and Src is the newer side.
        /// </summary>
        public int CompareSrcToDest() => HeaderSrc.Modified.CompareTo(HeaderDest.Modified);
    }

    /// <summary>
    /// An account kept out of the sync; this example has none.
    /// </summary>
    public class AccountExclusion : ISyncExclusion<int>
    {
        public int EntityId { get; set; }
        public bool ExcludeAdd { get; set; }
        public bool ExcludeUpdate { get; set; }
        public bool ExcludeDelete { get; set; }
    }

    /// <summary>
    /// Synchronizes two in-memory stores of accounts in both directions.
    /// </summary>
    public class AccountSync : SyncEngine<Account, Account, AccountPair, AccountExclusion, AccountExclusion, Account, Account, int, int, string>
    {
        public readonly Dictionary<int, Account> Src = new Dictionary<int, Account>();
        public readonly Dictionary<int, Account> Dest = new Dictionary<int, Account>();

        public AccountSync()
        {
            // Sets only the External/InfoFlo flags and Bidirectional mode; the base
            // IsSyncAdd/Update/Delete From Src/Dest flags stay false.
            SyncConfig = new AccountSyncConfig
            {
                SyncMode = SyncMode.Bidirectional,
                IsSyncAddFromExternal = true,
                IsSyncUpdateFromExternal = true,
                IsSyncDeleteFromExternal = true,
                IsSyncAddFromInfoFlo = true,
                IsSyncUpdateFromInfoFlo = true,
                IsSyncDeleteFromInfoFlo = true
            };
        }

        public static void Put(Dictionary<int, Account> store, string login, string name, DateTime modified, bool isChanged = false)
        {
            // The next id is the largest key plus one, or 1 for an empty store; keys {1, 2} give
            // 3. Removing the highest id lets that id be handed out again. Logins are not checked
            // for duplicates.
            int id = store.Count == 0 ? 1 : store.Keys.Max() + 1;
            store.Add(id, new Account { Id = id, Login = login, Name = name, Modified = modified, IsChanged = isChanged });
        }

        protected override string GetEntityName() => "account";
        protected override string GetEntityNamePlural() => "accounts";
        protected override string GetSrcDisplayTitle(Account entitySrc) => entitySrc.Login;
        protected override string GetDestDisplayTitle(Account entityDest) => entityDest.Login;

        protected override void GetAllHeaders(out IList<Account> headerSrcList, out IList<Account> headerDestList)
        {
            headerSrcList = Src.Values.ToList();
            headerDestList = Dest.Values.ToList();
        }

        /// <summary>
        /// The indexer throws KeyNotFoundException when the id has already been removed.
        /// </summary>
        protected override Account LoadEntityFromSrc(Account headerSrc) => Src[headerSrc.Id];
        protected override Account LoadEntityFromDest(Account headerDest) => Dest[headerDest.Id];
        /// <summary>
        /// The copy gets a fresh id in Dest and IsChanged false; the Src Id is not carried over.
        /// </summary>
        protected override void AddSrcEntityToDest(Account entitySrc, Account headerSrc) => Put(Dest, entitySrc.Login, entitySrc.Name, entitySrc.Modified);
        protected override void AddDestEntityToSrc(Account entityDest, Account headerDest) => Put(Src, entityDest.Login, entityDest.Name, entityDest.Modified);
        /// <summary>
        /// Only Name is copied; Modified and IsChanged stay as they were. GetAllHeaders hands out
        /// the stored Account objects themselves, so a pair holding those objects edits the store
        /// directly.
        /// </summary>
        protected override void UpdateSrcEntityToDest(Account entitySrc, AccountPair pair) => pair.HeaderDest.Name = entitySrc.Name;
        protected override void UpdateDestEntityToSrc(Account entityDest, AccountPair pair) => pair.HeaderSrc.Name = entityDest.Name;
        protected override void DeleteEntityFromSrc(AccountPair pair) => Src.Remove(pair.HeaderSrc.Id);
        protected override void DeleteEntityFromDest(AccountPair pair) => Dest.Remove(pair.HeaderDest.Id);
    }

    public static class Program
    {
        public static void Main()
        {
            var sync = new AccountSync();
            var lastSync = new DateTime(2026, 1, 1);
            // ann exists only in Src and is changed. bob is in both stores and changed only in
            // Src. cay exists only in Dest and is changed.
            AccountSync.Put(sync.Src, "ann", "Ann Lee", lastSync.AddDays(1), true);
            AccountSync.Put(sync.Src, "bob", "Bob Stone (new name)", lastSync.AddDays(2), true);
            AccountSync.Put(sync.Dest, "bob", "Bob Stone", lastSync);
            AccountSync.Put(sync.Dest, "cay", "Cay Moss", lastSync.AddDays(3), true);

            // Handlers are attached before StartSync so that the run's first messages are not
            // missed.
            sync.SyncStart += (sender, message) => Console.WriteLine(message);
            sync.SyncProgress += (sender, total, current, message) => Console.WriteLine($"  [{current}/{total}] {message}");
            sync.SyncException += (sender, ex) => Console.WriteLine("  Error: " + ex.Message);
            sync.SyncDone += (sender, message) => Console.WriteLine(message);

            sync.StartSync();
            // Blocks until the run ends, so that the prints below show its writes.
            sync.WaitForDone();

            Print("Src", sync.Src);
            Print("Dest", sync.Dest);
        }

        private static void Print(string name, Dictionary<int, Account> store)
        {
            Console.WriteLine(name + ":");
            // Ordering by Login keeps the output independent of dictionary order.
            foreach (Account account in store.Values.OrderBy(a => a.Login))
                Console.WriteLine($"  {account.Login}: {account.Name}");
        }
    }
}
