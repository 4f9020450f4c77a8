namespace PELDEBEX.ServerCluster.Sync
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    using PELDEBEX.ServerCluster.Common;

    /// <summary>
    ///     Class for comparing two tables
    /// </summary>
    /// <typeparam name="THeaderSrc">
    ///     The generic source sync table type.
    /// </typeparam>
    /// <typeparam name="THeaderDest">
    ///     The generic destination sync table type
    /// </typeparam>
    /// <typeparam name="THeaderPair">
    ///     The generic sync pair type matching the two table types
    /// </typeparam>
    /// <typeparam name="TIdSrc">The generic source id type.</typeparam>
    /// <typeparam name="TIdDest">The generic destination id type</typeparam>
    public class SyncTable<THeaderSrc, THeaderDest, THeaderPair, TIdSrc, TIdDest> 
        where THeaderSrc: ISyncHeader<TIdSrc> 
        where THeaderDest: ISyncHeader<TIdDest> 
        where THeaderPair: ISyncHeaderPair<THeaderSrc,THeaderDest>, new()
    {
        /// <summary>
        ///     Holds source items that do not already have their destination counterpart
        /// </summary>
        private readonly Dictionary<TIdSrc, THeaderSrc> m_headerSrcDiffList;

        /// <summary>
        ///     Holds destination items that do not already have their source counterpart
        /// </summary>
        private readonly Dictionary<TIdDest, THeaderDest> m_headerDestDiffList;

        /// <summary>
        ///     The average number keys used to allocated proper size of dictionaries
        /// </summary>
        private readonly int m_averageNumKeys;

        /// <summary>
        ///     Local pointer to the sync engine
        /// </summary>
        private readonly ISyncEngine m_syncMain;

        /// <summary>
        ///     Source table with keys pointing to groups of source headers
        /// </summary>
        private readonly IDictionary<string, IList<THeaderSrc>> m_tableSrcKeyToHeaders;

        /// <summary>
        ///     Source table with headers pointing to their many keys
        /// </summary>
        private readonly IDictionary<THeaderSrc, IList<string>> m_tableSrcHeaderToKeys;

        /// <summary>
        ///     Destination table with keys pointing to groups of destination headers
        /// </summary>
        private readonly IDictionary<string, IList<THeaderDest>> m_tableDestKeyToHeaders;

        /// <summary>
        ///     Destination table with headers pointing to their many keys
        /// </summary>
        private readonly IDictionary<THeaderDest, IList<string>> m_tableDestHeaderToKeys;

        /// <summary>
        ///     Gets a list of sync pairs to update at the destination.
        /// </summary>
        public IList<THeaderPair> MatchedUpdateList { get; private set; }

        /// <summary>
        ///     Gets a list of sync pairs to delete at the destination.
        /// </summary>
        public IList<THeaderPair> MatchedDeleteList { get; private set; }

        /// <summary>
        ///     Gets a list of source headers to insert at the destination 
        /// </summary>
        public IList<THeaderSrc> HeaderSrcDiffList
        {
            get
            {
                // A new list is built on every call, so changes to the returned list do not reach
                // this table.
                return m_headerSrcDiffList.Values.ToList();
            }
        }

        /// <summary>
        ///     Gets a list of destination items to delete/archive from the destination
        /// </summary>
        public IList<THeaderDest> HeaderDestDiffList
        {
            // A new list is built on every call, so changes to the returned list do not reach this
            // table.
            get
            {
                // Holds only destination headers left unpaired by both passes, which are the ones
                // to delete or archive.
                return m_headerDestDiffList.Values.ToList();
            }
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="SyncTable{TS,TD,TSP,TSI,TDI}" /> class.
        /// </summary>
        /// <param name="syncMain">
        ///     The synchronization main.
        /// </param>
        /// <param name="headerSrcList">
        ///     The source headers.
        /// </param>
        /// <param name="headerDestList">
        ///     The destination headers.
        /// </param>
        /// <param name="averageNumKeys">
        ///     The average number of keys to expect from each source or destination header.
        /// </param>
        public SyncTable(
            ISyncEngine syncMain, 
            IList<THeaderSrc> headerSrcList, 
            IList<THeaderDest> headerDestList, 
            int averageNumKeys)
        {
            this.m_syncMain = syncMain;

            // Only the first header with a given Id is kept here. Later headers with the same Id
            // still enter the key tables, because GetTable below receives the full list.
            this.m_headerSrcDiffList = new Dictionary<TIdSrc, THeaderSrc>();
            foreach (var headerSrc in headerSrcList)
            {
                if (!this.m_headerSrcDiffList.ContainsKey(headerSrc.Id))
                {
                    this.m_headerSrcDiffList.Add(headerSrc.Id, headerSrc);
                }
            }

            this.m_headerDestDiffList = new Dictionary<TIdDest, THeaderDest>();
            foreach (var headerDest in headerDestList)
            {
                if (!this.m_headerDestDiffList.ContainsKey(headerDest.Id))
                {
                    this.m_headerDestDiffList.Add(headerDest.Id, headerDest);
                }
            }

            // Must be set before GetTable runs, since GetTable uses it to size the key dictionary.
            this.m_averageNumKeys = averageNumKeys;

            // Both key tables must exist before any matching pass, because each pass looks up keys
            // on the other side.
            this.GetTable<THeaderSrc, TIdSrc>(headerSrcList, out this.m_tableSrcKeyToHeaders, out this.m_tableSrcHeaderToKeys);
            this.GetTable<THeaderDest, TIdDest>(headerDestList, out this.m_tableDestKeyToHeaders, out this.m_tableDestHeaderToKeys);

            // Iterates the smaller unmatched side and looks its keys up in the other side's table.
            // With 10 source and 5000 destination headers, the loop runs 10 times instead of 5000.
            if (this.m_headerSrcDiffList.Count < this.m_headerDestDiffList.Count)
            {
                this.FindSrcMatchUpdateList();
            }
            else
            {
                this.FindDestMatchUpdateList();
            }

            // The counts are compared again because the update pass has already removed its
            // matched headers from both diff lists. The delete pass then sees only what is left,
            // with key tables already pruned of matched destinations or sources.
            if (this.m_headerSrcDiffList.Count < this.m_headerDestDiffList.Count)
            {
                this.FindSrcMatchDeleteList();
            }
            else
            {
                this.FindDestMatchDeleteList();
            }

        }

        /// <summary>
        /// Generates a pair of dictionaries for links between sync headers and their many keys
        /// </summary>
        /// <param name="headers">
        /// The sync headers.
        /// </param>
        /// <param name="keyToHeaders">
        /// gets on output a dictionary of keys pointing to sync headers
        /// </param>
        /// <param name="headerToKeys">
        /// gets on output a dictionary of sync headers pointing to keys
        /// </param>
        /// <typeparam name="THeader">
        /// The generic type of sync headers
        /// </typeparam>
        /// <typeparam name="TId">
        /// The generic identifier type 
        /// </typeparam>
        private void GetTable<THeader, TId>(IList<THeader> headers, out IDictionary<string, IList<THeader>> keyToHeaders, out IDictionary<THeader, IList<string>> headerToKeys) where THeader : ISyncHeader<TId>
        {
            // Initial capacity is the expected number of distinct keys. For example, 1000 headers
            // with 3 keys each gives 3000, which avoids rehashing while filling.
            keyToHeaders = new Dictionary<string, IList<THeader>>(headers.Count * this.m_averageNumKeys);
            headerToKeys = new Dictionary<THeader, IList<string>>(headers.Count);
            foreach (var syncHeader in headers)
            {
                // Null or empty keys are left out of both tables, so such keys never pair two
                // headers and the matching passes never look them up.
                var uniqueKeys = syncHeader.GetUniqueKeys().Where(key => !string.IsNullOrEmpty(key)).ToList();
                // Each header must appear only once in the list. Dictionary.Add throws
                // ArgumentException if an equal header is added a second time.
                headerToKeys.Add(syncHeader, uniqueKeys);
                foreach (var headerKey in uniqueKeys)
                {
                    IList<THeader> lookup;
                    if (keyToHeaders.TryGetValue(headerKey, out lookup))
                    {
                        // Keeps a header from being listed twice under a key it returns more than
                        // once.
                        if (!lookup.Contains(syncHeader))
                        {
                            lookup.Add(syncHeader);
                        }
                    }
                    else
                    {
                        lookup = new List<THeader> { syncHeader };
                        keyToHeaders.Add(headerKey, lookup);
                    }
                }
            }
        }

        /// <summary>
        /// Updates ("MatchedUpdate") lists using source items that are missing/different/changed at the destination
        /// </summary>
        private void FindSrcMatchUpdateList()
        {
            // The pause and stop checks run at the top of each iteration. A stop request leaves
            // MatchedUpdateList partial, but the source diff list is still cleaned for the pairs
            // already found.
            this.MatchedUpdateList = new List<THeaderPair>();
            foreach (var headerSrc in this.m_headerSrcDiffList.Values)
            {
                if (m_syncMain.IfStop)
                {
                    break;
                }

                // LastPause lives on the shared engine, so the timing carries across passes and
                // tables. The loop sleeps once the configured interval since the last pause has
                // passed.
                if (DateTime.UtcNow.Subtract(this.m_syncMain.LastPause).TotalMilliseconds >= m_syncMain.GetPauseAfterMilliseconds())
                {
                    Thread.Sleep(m_syncMain.GetPauseMilliseconds());
                    this.m_syncMain.LastPause = DateTime.UtcNow;
                }

                // Deleted source headers are never paired for update here. They remain available
                // to the delete pass.
                if (headerSrc.IsDeleted)
                {
                    continue;
                }

                IList<string> srcKeysList;
                if (!this.m_tableSrcHeaderToKeys.TryGetValue(headerSrc, out srcKeysList))
                {
                    continue;
                }

                THeaderDest headerDest = default(THeaderDest);
                foreach (var headerSrcKey in srcKeysList)
                {
                    IList<THeaderDest> headerDestCandidates;
                    if (!this.m_tableDestKeyToHeaders.TryGetValue(headerSrcKey, out headerDestCandidates))
                    {
                        continue;
                    }

                    foreach (var headerDestCandidate in headerDestCandidates)
                    {
                        // Only the first destination candidate not marked deleted is paired. Each
                        // source gets at most one update pair.
                        if (!headerDestCandidate.IsDeleted)
                        {
                            headerDest = headerDestCandidate;
                            this.MatchedUpdateList.Add(
                                new THeaderPair
                                    {
                                        HeaderSrc = headerSrc, 
                                        HeaderDest = headerDest
                                    });
                            // Removing from the destination diff list inside the loop is allowed
                            // because the loop enumerates the source dictionary.
                            this.m_headerDestDiffList.Remove(headerDest.Id);
                            break;
                        }
                    }

                    // When no live candidate is found under this key, the next source key is
                    // tried.
                    if (Equals(headerDest, default(THeaderDest)))
                    {
                        continue;
                    }

                    IList<string> destKeys;
                    // The matched destination is removed from every key it owns. This stops it
                    // from being paired again with another source in this pass or in the delete
                    // pass.
                    if (this.m_tableDestHeaderToKeys.TryGetValue(headerDest, out destKeys))
                    {
                        foreach (var destKey in destKeys)
                        {
                            IList<THeaderDest> syncHeaders;
                            if (!this.m_tableDestKeyToHeaders.TryGetValue(destKey, out syncHeaders))
                            {
                                continue;
                            }

                            syncHeaders.Remove(headerDest);
                        }
                    }

                    // The search stops at the first successful match, so later keys of this source
                    // are not examined.
                    break;
                }
            }

            // Source entries are removed only after the loop ends. Removing them while enumerating
            // m_headerSrcDiffList.Values would throw InvalidOperationException.
            foreach (var matchedUpdate in this.MatchedUpdateList)
            {
                this.m_headerSrcDiffList.Remove(matchedUpdate.HeaderSrc.Id);
            }
        }

        /// <summary>
        /// Updates ("MatchedUpdate") lists using destination items that are missing/different/changed at the source
        /// </summary>
        private void FindDestMatchUpdateList()
        {
            // This mirrors FindSrcMatchUpdateList with the roles swapped: it iterates destinations
            // and pairs each one with its first live source candidate.
            this.MatchedUpdateList = new List<THeaderPair>();
            foreach (var headerDest in this.m_headerDestDiffList.Values)
            {
                if (m_syncMain.IfStop)
                {
                    break;
                }

                if (DateTime.UtcNow.Subtract(this.m_syncMain.LastPause).TotalMilliseconds >= m_syncMain.GetPauseAfterMilliseconds())
                {
                    Thread.Sleep(m_syncMain.GetPauseMilliseconds());
                    this.m_syncMain.LastPause = DateTime.UtcNow;
                }

                // Deleted destination headers are never paired for update here.
                if (headerDest.IsDeleted)
                {
                    continue;
                }

                IList<string> destKeysList;
                if (!this.m_tableDestHeaderToKeys.TryGetValue(headerDest, out destKeysList))
                {
                    continue;
                }

                THeaderSrc headerSrc = default(THeaderSrc);
                foreach (var headerDestKey in destKeysList)
                {
                    IList<THeaderSrc> headerSrcCandidates;
                    if (!this.m_tableSrcKeyToHeaders.TryGetValue(headerDestKey, out headerSrcCandidates))
                    {
                        continue;
                    }

                    foreach (var headerSrcCandidate in headerSrcCandidates)
                    {
                        // Only the first source candidate not marked deleted is paired, giving at
                        // most one pair per destination.
                        if (!headerSrcCandidate.IsDeleted)
                        {
                            headerSrc = headerSrcCandidate;
                            this.MatchedUpdateList.Add(
                                new THeaderPair {
                                        HeaderSrc = headerSrc, 
                                        HeaderDest = headerDest
                                    });
                            this.m_headerSrcDiffList.Remove(headerSrc.Id);
                            break;
                        }
                    }

                    if (Equals(headerSrc, default(THeaderSrc)))
                    {
                        continue;
                    }

                    IList<string> srcKeys;
                    // The matched source is taken out of all its key lists so it cannot pair
                    // again.
                    if (this.m_tableSrcHeaderToKeys.TryGetValue(headerSrc, out srcKeys))
                    {
                        foreach (var srcKey in srcKeys)
                        {
                            IList<THeaderSrc> syncHeaders;
                            if (!this.m_tableSrcKeyToHeaders.TryGetValue(srcKey, out syncHeaders))
                            {
                                continue;
                            }

                            syncHeaders.Remove(headerSrc);
                        }
                    }

                    break;
                }
            }

            // Destination entries are removed only after enumeration, for the same reason as the
            // source removal in the other update pass.
            foreach (var matchedUpdate in this.MatchedUpdateList)
            {
                this.m_headerDestDiffList.Remove(matchedUpdate.HeaderDest.Id);
            }
        }

        /// <summary>
        /// Updates ("MatchedDelete") lists using source items that are missing/different/changed at the destination
        /// </summary>
        private void FindSrcMatchDeleteList()
        {
            // Pairs every remaining source with candidates regardless of IsDeleted. Because the
            // update pass took the live matches, what is left here is mainly pairs involving
            // deleted headers.
            this.MatchedDeleteList = new List<THeaderPair>();
            foreach (var pSrc in this.m_headerSrcDiffList.Values)
            {
                if (m_syncMain.IfStop)
                {
                    break;
                }

                if (DateTime.UtcNow.Subtract(this.m_syncMain.LastPause).TotalMilliseconds >= m_syncMain.GetPauseAfterMilliseconds())
                {
                    Thread.Sleep(m_syncMain.GetPauseMilliseconds());
                    this.m_syncMain.LastPause = DateTime.UtcNow;
                }

                IList<string> srcKeysList;
                if (!this.m_tableSrcHeaderToKeys.TryGetValue(pSrc, out srcKeysList))
                {
                    continue;
                }

                foreach (var pSrcKey in srcKeysList)
                {
                    IList<THeaderDest> pDestCandidates;
                    if (!this.m_tableDestKeyToHeaders.TryGetValue(pSrcKey, out pDestCandidates))
                    {
                        continue;
                    }

                    // A key list can be empty after earlier matches removed its headers, so this
                    // check is required before indexing.
                    if (pDestCandidates.Count == 0)
                    {
                        continue;
                    }

                    // Unlike the update pass, this loop does not stop after a match. One source
                    // may gain a pair under each of its keys that still has a candidate.
                    var pDest = pDestCandidates[0];
                    this.MatchedDeleteList.Add(
                        new THeaderPair { 
                            HeaderSrc = pSrc, 
                            HeaderDest = pDest
                        });
                    // The matched destination is dropped from the insert-or-remove leftovers and
                    // then pruned from all its key lists below.
                    this.m_headerDestDiffList.Remove(pDest.Id);

                    IList<string> destKeysList;
                    if (!this.m_tableDestHeaderToKeys.TryGetValue(pDest, out destKeysList))
                    {
                        continue;
                    }

                    foreach (var pDestKey in destKeysList)
                    {
                        IList<THeaderDest> syncHeaders;
                        if (!this.m_tableDestKeyToHeaders.TryGetValue(pDestKey, out syncHeaders))
                        {
                            continue;
                        }

                        syncHeaders.Remove(pDest);
                    }
                }
            }

            // Removal is deferred until after the loop, as in the update passes. A source that was
            // listed in several pairs is removed once, and later removals of the same Id do
            // nothing.
            foreach (var pMatchedDelete in this.MatchedDeleteList)
            {
                this.m_headerSrcDiffList.Remove(pMatchedDelete.HeaderSrc.Id);
            }
        }

        /// <summary>
        /// Updates ("MatchedDelete") lists using destination items that are missing/different/changed at the source
        /// </summary>
        private void FindDestMatchDeleteList()
        {
            // This mirrors FindSrcMatchDeleteList with the roles swapped: it iterates the
            // remaining destinations and takes the first source candidate under each key.
            this.MatchedDeleteList = new List<THeaderPair>();
            foreach (var pDest in this.m_headerDestDiffList.Values)
            {
                if (m_syncMain.IfStop)
                {
                    break;
                }

                if (DateTime.UtcNow.Subtract(this.m_syncMain.LastPause).TotalMilliseconds >= m_syncMain.GetPauseAfterMilliseconds())
                {
                    Thread.Sleep(m_syncMain.GetPauseMilliseconds());
                    this.m_syncMain.LastPause = DateTime.UtcNow;
                }

                IList<string> destKeysList;
                if (!this.m_tableDestHeaderToKeys.TryGetValue(pDest, out destKeysList))
                {
                    continue;
                }

                foreach (var pDestKey in destKeysList)
                {
                    IList<THeaderSrc> pSrcCandidates;
                    if (!this.m_tableSrcKeyToHeaders.TryGetValue(pDestKey, out pSrcCandidates))
                    {
                        continue;
                    }

                    // A key list can be empty after earlier matches pruned it, so this check
                    // prevents an out-of-range index.
                    if (pSrcCandidates.Count == 0)
                    {
                        continue;
                    }

                    var pSrc = pSrcCandidates[0];
                    this.MatchedDeleteList.Add(
                        new THeaderPair { 
                            HeaderSrc = pSrc,
                            HeaderDest = pDest
                        });
                    this.m_headerSrcDiffList.Remove(pSrc.Id);

                    IList<string> srcKeysList;
                    if (!this.m_tableSrcHeaderToKeys.TryGetValue(pSrc, out srcKeysList))
                    {
                        continue;
                    }

                    // The matched source is pruned from every key it owns so later destinations
                    // cannot pick it again.
                    foreach (var pSrcKey in srcKeysList)
                    {
                        IList<THeaderSrc> syncHeaders;
                        if (!this.m_tableSrcKeyToHeaders.TryGetValue(pSrcKey, out syncHeaders))
                        {
                            continue;
                        }

                        syncHeaders.Remove(pSrc);
                    }
                }
            }

            foreach (var pMatchedDelete in this.MatchedDeleteList)
            {
                this.m_headerDestDiffList.Remove(pMatchedDelete.HeaderDest.Id);
            }
        }
    }
}
