/*
 * Pairs source headers with destination headers that share a non-default key, and sorts the pairs
 * into an update list and a delete list. The constructor does all the work. It builds key lists
 * for both sides and indexes only the side that is not larger. It then walks the other side, first
 * against the unique-key index and then, if there is one, against the additional-key index. Each
 * matched header is removed from its diff set and from the index, so every header joins at most
 * one pair. The headers left in the two diff sets have no partner. The work can be stopped or
 * throttled through the shared engine.
 */
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.Utils.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PELDEBEX.ServerCluster.Sync
{
    /// <summary>
    /// The key type must support IsDefault, since default keys are never indexed or looked up. The
    /// pair type needs a parameterless constructor because each match is built with an object
    /// initializer.
    /// </summary>
    public class SyncTable<THeaderSrc, THeaderDest, THeaderPair, TIdSrc, TIdDest, TKey>
        where THeaderSrc : ISyncHeader<TIdSrc>
        where THeaderDest : ISyncHeader<TIdDest>
        where THeaderPair : ISyncHeaderPair<THeaderSrc, THeaderDest>, new()
    {
        /// <summary>
        /// Receives only pairs where neither header was marked deleted when it was chosen.
        /// </summary>
        private readonly IList<THeaderPair> matchedUpdateList;
        /// <summary>
        /// Receives pairs found after the update pass has taken its pairs; candidates here are
        /// taken without checking IsDeleted.
        /// </summary>
        private readonly IList<THeaderPair> matchedDeleteList;
        /// <summary>
        /// These hold the references passed to the constructor, so matching removes entries from
        /// the caller's own sets, and whatever remains afterwards is unmatched.
        /// </summary>
        private readonly ISet<THeaderSrc> headerSrcDiffList;
        private readonly ISet<THeaderDest> headerDestDiffList;
        /// <summary>
        /// Used only to size the additional-key index, so it must be at least 1 or that Dictionary
        /// constructor throws on the indexed side.
        /// </summary>
        private readonly int KEY_LIST_AVERAGE;

        /// <summary>
        /// Supplies the stop flag and the pause timing that every pass checks. LastPause lives on
        /// the engine, so throttling carries over between passes.
        /// </summary>
        private readonly ISyncEngine syncMain;

        public IList<THeaderPair> MatchedUpdateList { get { return matchedUpdateList; } }
        public IList<THeaderPair> MatchedDeleteList { get { return matchedDeleteList; } }

        public ISet<THeaderSrc> HeaderSrcDiffList { get { return headerSrcDiffList; } }
        public ISet<THeaderDest> HeaderDestDiffList { get { return headerDestDiffList; } }

        /// <summary>
        /// All matching runs synchronously in here, including any Thread.Sleep pauses, so
        /// construction can block for a long time.
        /// </summary>
        public SyncTable(ISyncEngine syncMain, ISet<THeaderSrc> headerSrcList, ISet<THeaderDest> headerDestList, int averageNumKeys)
        {
            this.syncMain = syncMain;
            this.headerSrcDiffList = headerSrcList;
            this.headerDestDiffList = headerDestList;
            this.KEY_LIST_AVERAGE = averageNumKeys;

            matchedUpdateList = new List<THeaderPair>();
            matchedDeleteList = new List<THeaderPair>();

            // For example, with 3 source headers and 2 destination headers, the source side is
            // walked and the destination side is indexed; with equal counts, the else branch
            // indexes the source side.
            if (HeaderSrcDiffList.Count > HeaderDestDiffList.Count)
            {
                GenerateDictionaries<THeaderSrc, TIdSrc>(headerSrcList, out IDictionary<TKey, ISet<THeaderSrc>> srcKeys, out IDictionary<TKey, ISet<THeaderSrc>> srcAdditionalKeys, out IDictionary<THeaderSrc, IList<TKey>> srcHeaderKeys, true);
                GenerateDictionaries<THeaderDest, TIdDest>(headerDestList, out IDictionary<TKey, ISet<THeaderDest>> destKeys, out IDictionary<TKey, ISet<THeaderDest>> destAdditionalKeys, out IDictionary<THeaderDest, IList<TKey>> destHeaderKeys, false);

                // Update must run before delete, so that pairs of non-deleted headers are taken
                // before the delete pass takes whatever remains.
                GenerateUpdateList(srcHeaderKeys, destHeaderKeys, destKeys, destAdditionalKeys);
                GenerateDeleteList(srcHeaderKeys, destHeaderKeys, destKeys, destAdditionalKeys);
                // The second round uses the additional-key index as the lookup and the unique-key
                // index only for cleanup. This lets a walked header match through a partner's
                // additional key once no unique key has matched it.
                if (destAdditionalKeys.Count > 0)
                {
                    GenerateUpdateList(srcHeaderKeys, destHeaderKeys, destAdditionalKeys, destKeys);
                    GenerateDeleteList(srcHeaderKeys, destHeaderKeys, destAdditionalKeys, destKeys);
                }
            }
            else
            {
                // Mirror of the branch above, with the source side indexed, and the destination
                // side walked through the other overloads.
                GenerateDictionaries<THeaderSrc, TIdSrc>(headerSrcList, out IDictionary<TKey, ISet<THeaderSrc>> srcKeys, out IDictionary<TKey, ISet<THeaderSrc>> srcAdditionalKeys, out IDictionary<THeaderSrc, IList<TKey>> srcHeaderKeys, false);
                GenerateDictionaries<THeaderDest, TIdDest>(headerDestList, out IDictionary<TKey, ISet<THeaderDest>> destKeys, out IDictionary<TKey, ISet<THeaderDest>> destAdditionalKeys, out IDictionary<THeaderDest, IList<TKey>> destHeaderKeys, true);

                GenerateUpdateList(srcHeaderKeys, destHeaderKeys, srcKeys, srcAdditionalKeys);
                GenerateDeleteList(srcHeaderKeys, destHeaderKeys, srcKeys, srcAdditionalKeys);
                if (srcAdditionalKeys.Count > 0)
                {
                    GenerateUpdateList(srcHeaderKeys, destHeaderKeys, srcAdditionalKeys, srcKeys);
                    GenerateDeleteList(srcHeaderKeys, destHeaderKeys, srcAdditionalKeys, srcKeys);
                }
            }
        }


        /// <summary>
        /// The header-to-keys dictionary is filled for both sides: the walked side uses it to look
        /// up its keys, and the indexed side uses it to find every index entry to clear after a
        /// match.
        /// </summary>
        private void GenerateDictionaries<THeader, TId>(ISet<THeader> headerList, out IDictionary<TKey, ISet<THeader>> keys, out IDictionary<TKey, ISet<THeader>> additionalKeys, out IDictionary<THeader, IList<TKey>> headerKeys, bool isWalkedSide)
            where THeader : ISyncHeader<TId>
        {
            // Only the side passed with isWalkedSide false gets key indexes, and the constructor
            // passes false for the smaller set, so lookups go into the smaller side while the
            // larger one is just walked. The walked side's index dictionaries stay empty and are
            // never read.
            keys = isWalkedSide ? new Dictionary<TKey, ISet<THeader>>() : new Dictionary<TKey, ISet<THeader>>(headerList.Count);
            // For example, 100 headers with an average of 3 keys give a capacity of 100 * (3 - 1)
            // = 200, which assumes one unique key per header.
            additionalKeys = isWalkedSide ? new Dictionary<TKey, ISet<THeader>>() : new Dictionary<TKey, ISet<THeader>>(headerList.Count * (KEY_LIST_AVERAGE - 1));
            headerKeys = new Dictionary<THeader, IList<TKey>>(headerList.Count);

            foreach (THeader header in headerList)
            {
                IList<TKey> uniqueKeys = header.GetUniqueKeys<TKey>();
                IList<TKey> additionalHeaderKeys = header.GetAdditionalKeys<TKey>();
                // Unique keys come before additional keys in this list, so the matching loops try
                // every unique key before any additional key. Default keys are left out, since
                // the matching loops look each key up.
                headerKeys.Add(header, uniqueKeys.Concat(additionalHeaderKeys).Where(key => !key.IsDefault()).ToList());

                // A header with several keys lands in several index sets, and this is why a match
                // must later be cleared from all of them.
                if (!isWalkedSide)
                {
                    foreach (TKey key in uniqueKeys)
                    {
                        if (!key.IsDefault())
                        {
                            // One key can map to many headers, so each key holds a set of headers,
                            // created the first time the key is seen.
                            if (!keys.TryGetValue(key, out ISet<THeader> headerKeySource))
                            {
                                headerKeySource = new HashSet<THeader>();
                                keys.Add(key, headerKeySource);
                            }
                            headerKeySource.Add(header);
                        }
                    }

                    foreach (TKey key in additionalHeaderKeys)
                    {
                        if (!key.IsDefault())
                        {
                            if (!additionalKeys.TryGetValue(key, out ISet<THeader> headerKeySource))
                            {
                                headerKeySource = new HashSet<THeader>();
                                additionalKeys.Add(key, headerKeySource);
                            }
                            headerKeySource.Add(header);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks the source diff set against the destination index. For each source header, its
        /// keys are tried in order until one leads to a non-deleted destination. That destination
        /// is then paired with it, and removed from the destination diff set and from every index
        /// entry.
        /// </summary>
        private void GenerateUpdateList(IDictionary<THeaderSrc, IList<TKey>> srcHeaderKeys, IDictionary<THeaderDest, IList<TKey>> destHeaderKeys, IDictionary<TKey, ISet<THeaderDest>> destKeys, IDictionary<TKey, ISet<THeaderDest>> destAdditionalKeys)
        {
            List<THeaderPair> destUpdatedList = new List<THeaderPair>();

            foreach (THeaderSrc headerSrc in HeaderSrcDiffList)
            {
                // On stop, the pairs found so far are still committed by the loop at the end.
                if (syncMain.IfStop)
                    break;
                // Once the engine's pause interval has passed since LastPause, the thread sleeps,
                // and LastPause is then reset so the next pause is timed from here.
                if (DateTime.UtcNow.Subtract(syncMain.LastPause).TotalMilliseconds >= syncMain.GetPauseAfterMilliseconds())
                {
                    Thread.Sleep(syncMain.GetPauseMilliseconds());
                    syncMain.LastPause = DateTime.UtcNow;
                }

                if (!headerSrc.IsDeleted)
                {
                    if (srcHeaderKeys.TryGetValue(headerSrc, out IList<TKey> headerKeys))
                    {
                        // Reset for each source header, so a key whose set holds only deleted
                        // destinations leaves it at default and the next key is tried.
                        THeaderDest headerDestTemp = default;

                        foreach (TKey headerKey in headerKeys)
                        {
                            if (destKeys.TryGetValue(headerKey, out ISet<THeaderDest> headerDestKeysSource))
                            {
                                foreach (THeaderDest headerDest in headerDestKeysSource)
                                {
                                    if (!headerDest.IsDeleted)
                                    {
                                        headerDestTemp = headerDest;
                                        destUpdatedList.Add(new THeaderPair() { HeaderSrc = headerSrc, HeaderDest = headerDestTemp });
                                        // Removing from the destination set is allowed here
                                        // because the loop enumerates the source set.
                                        HeaderDestDiffList.Remove(headerDestTemp);
                                        break;
                                    }
                                }

                                // Cleanup starts only after the inner loop has broken out, so the
                                // index set is not changed while it is being enumerated.
                                if (headerDestTemp != null)
                                {
                                    // A destination missing from the key lists is still paired,
                                    // but it stays in the index sets.
                                    if (!destHeaderKeys.TryGetValue(headerDestTemp, out IList<TKey> headerDestKeys))
                                        break;

                                    // Clearing the destination from both dictionaries stops a
                                    // later source, or the second round, from pairing it again.
                                    foreach (TKey headerKeyTemp in headerDestKeys)
                                    {
                                        if (destKeys.TryGetValue(headerKeyTemp, out ISet<THeaderDest> headerDestKeysSourceTemp))
                                            headerDestKeysSourceTemp.Remove(headerDestTemp);

                                        if (destAdditionalKeys.TryGetValue(headerKeyTemp, out headerDestKeysSourceTemp))
                                            headerDestKeysSourceTemp.Remove(headerDestTemp);
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // Sources are removed only here, since removing them from the set being walked above
            // would invalidate its enumerator.
            foreach (THeaderPair headerPair in destUpdatedList)
            {
                MatchedUpdateList.Add(headerPair);
                HeaderSrcDiffList.Remove(headerPair.HeaderSrc);
            }
        }
        /// <summary>
        /// Same matching with the roles swapped: destinations are walked and sources are looked up
        /// in the source index. Matched sources are removed at once, and destinations are removed
        /// after the loop.
        /// </summary>
        private void GenerateUpdateList(IDictionary<THeaderSrc, IList<TKey>> srcHeaderKeys, IDictionary<THeaderDest, IList<TKey>> destHeaderKeys, IDictionary<TKey, ISet<THeaderSrc>> srcKeys, IDictionary<TKey, ISet<THeaderSrc>> srcAdditionalKeys)
        {
            List<THeaderPair> srcUpdatedList = new List<THeaderPair>();

            foreach (THeaderDest headerDest in HeaderDestDiffList)
            {
                if (syncMain.IfStop)
                    break;
                if (DateTime.UtcNow.Subtract(syncMain.LastPause).TotalMilliseconds >= syncMain.GetPauseAfterMilliseconds())
                {
                    Thread.Sleep(syncMain.GetPauseMilliseconds());
                    syncMain.LastPause = DateTime.UtcNow;
                }

                if (!headerDest.IsDeleted)
                {
                    if (destHeaderKeys.TryGetValue(headerDest, out IList<TKey> headerKeys))
                    {
                        THeaderSrc headerSrcTemp = default(THeaderSrc);

                        foreach (TKey headerKey in headerKeys)
                        {
                            if (srcKeys.TryGetValue(headerKey, out ISet<THeaderSrc> headerSrcKeysSource))
                            {
                                foreach (THeaderSrc headerSrcSource in headerSrcKeysSource)
                                {
                                    if (!headerSrcSource.IsDeleted)
                                    {
                                        headerSrcTemp = headerSrcSource;
                                        srcUpdatedList.Add(new THeaderPair() { HeaderSrc = headerSrcTemp, HeaderDest = headerDest });
                                        HeaderSrcDiffList.Remove(headerSrcTemp);
                                        break;
                                    }
                                }

                                // As in the mirror overload, a key whose set holds only deleted
                                // sources leaves this at default, and the next key is tried.
                                if (headerSrcTemp != null)
                                {
                                    if (!srcHeaderKeys.TryGetValue(headerSrcTemp, out IList<TKey> headerSrcKeyList))
                                        break;

                                    // Clearing every index entry of the matched source keeps it
                                    // out of later lookups in this pass, the delete pass and the
                                    // second round.
                                    foreach (TKey headerKeyTemp in headerSrcKeyList)
                                    {
                                        if (srcKeys.TryGetValue(headerKeyTemp, out ISet<THeaderSrc> headerSrcKeysSourceTemp))
                                            headerSrcKeysSourceTemp.Remove(headerSrcTemp);

                                        if (srcAdditionalKeys.TryGetValue(headerKeyTemp, out headerSrcKeysSourceTemp))
                                            headerSrcKeysSourceTemp.Remove(headerSrcTemp);
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            foreach (THeaderPair headerPair in srcUpdatedList)
            {
                MatchedUpdateList.Add(headerPair);
                HeaderDestDiffList.Remove(headerPair.HeaderDest);
            }
        }


        /// <summary>
        /// Runs on what the update pass left in both diff sets. Any indexed destination still
        /// reachable through one of the source's keys is paired, whether or not either side is
        /// marked deleted.
        /// </summary>
        private void GenerateDeleteList(IDictionary<THeaderSrc, IList<TKey>> srcHeaderKeys, IDictionary<THeaderDest, IList<TKey>> destHeaderKeys, IDictionary<TKey, ISet<THeaderDest>> destKeys, IDictionary<TKey, ISet<THeaderDest>> destAdditionalKeys)
        {
            List<THeaderPair> destDeletedList = new List<THeaderPair>();

            foreach (THeaderSrc headerSrc in HeaderSrcDiffList)
            {
                if (syncMain.IfStop)
                    break;
                if (DateTime.UtcNow.Subtract(syncMain.LastPause).TotalMilliseconds >= syncMain.GetPauseAfterMilliseconds())
                {
                    Thread.Sleep(syncMain.GetPauseMilliseconds());
                    syncMain.LastPause = DateTime.UtcNow;
                }

                if (srcHeaderKeys.TryGetValue(headerSrc, out IList<TKey> headerKeys))
                {
                    foreach (TKey headerKey in headerKeys)
                    {
                        // Cleanup can leave a key's set empty while the key stays in the
                        // dictionary, so an empty set counts as no match.
                        if (destKeys.TryGetValue(headerKey, out ISet<THeaderDest> headerKeysSource) && headerKeysSource.Count != 0)
                        {
                            // Any remaining candidate will do here; no IsDeleted check is made.
                            THeaderDest headerDestTemp = headerKeysSource.First();
                            destDeletedList.Add(new THeaderPair() { HeaderSrc = headerSrc, HeaderDest = headerDestTemp });
                            HeaderDestDiffList.Remove(headerDestTemp);

                            // The matched destination is cleared from the index, so it is used
                            // only once, and the break below gives each source one pair, as in the
                            // mirror overload.
                            if (destHeaderKeys.TryGetValue(headerDestTemp, out IList<TKey> headerDestKeys))
                            {
                                foreach (TKey headerKeyTemp in headerDestKeys)
                                {
                                    if (destKeys.TryGetValue(headerKeyTemp, out ISet<THeaderDest> headerDestKeysSourceTemp))
                                        headerDestKeysSourceTemp.Remove(headerDestTemp);

                                    if (destAdditionalKeys.TryGetValue(headerKeyTemp, out headerDestKeysSourceTemp))
                                        headerDestKeysSourceTemp.Remove(headerDestTemp);
                                }
                            }
                            break;
                        }
                    }
                }
            }

            // Pairs are committed after enumeration.
            foreach (THeaderPair headerPair in destDeletedList)
            {
                MatchedDeleteList.Add(headerPair);
                HeaderSrcDiffList.Remove(headerPair.HeaderSrc);
            }
        }
        /// <summary>
        /// Mirror of the delete pass for an indexed source side. Like its counterpart, it stops
        /// after the first pair for each destination.
        /// </summary>
        private void GenerateDeleteList(IDictionary<THeaderSrc, IList<TKey>> srcHeaderKeys, IDictionary<THeaderDest, IList<TKey>> destHeaderKeys, IDictionary<TKey, ISet<THeaderSrc>> srcKeys, IDictionary<TKey, ISet<THeaderSrc>> srcAdditionalKeys)
        {
            List<THeaderPair> srcDeletedList = new List<THeaderPair>();

            // Walking the destination set is why the matched sources, not the walked destinations,
            // are removed inside the loop.
            foreach (THeaderDest headerDest in HeaderDestDiffList)
            {
                if (syncMain.IfStop)
                    break;
                if (DateTime.UtcNow.Subtract(syncMain.LastPause).TotalMilliseconds >= syncMain.GetPauseAfterMilliseconds())
                {
                    Thread.Sleep(syncMain.GetPauseMilliseconds());
                    syncMain.LastPause = DateTime.UtcNow;
                }

                if (destHeaderKeys.TryGetValue(headerDest, out IList<TKey> headerKeys))
                {
                    foreach (TKey headerKey in headerKeys)
                    {
                        // The Count check skips key sets emptied by earlier cleanups.
                        if (srcKeys.TryGetValue(headerKey, out ISet<THeaderSrc> headerSrcKeysSource) && headerSrcKeysSource.Count != 0)
                        {
                            THeaderSrc headerSrcTemp = headerSrcKeysSource.First();
                            srcDeletedList.Add(new THeaderPair() { HeaderSrc = headerSrcTemp, HeaderDest = headerDest });
                            HeaderSrcDiffList.Remove(headerSrcTemp);

                            // Here too, a source with no key list stays in the index sets but is
                            // already paired and leaves the source diff set.
                            if (!srcHeaderKeys.TryGetValue(headerSrcTemp, out IList<TKey> headerSrcKeys))
                                break;

                            foreach (TKey headerKeyTemp in headerSrcKeys)
                            {
                                if (srcKeys.TryGetValue(headerKeyTemp, out ISet<THeaderSrc> headerSrcKeysSourceTemp))
                                    headerSrcKeysSourceTemp.Remove(headerSrcTemp);

                                if (srcAdditionalKeys.TryGetValue(headerKeyTemp, out headerSrcKeysSourceTemp))
                                    headerSrcKeysSourceTemp.Remove(headerSrcTemp);
                            }
                            break;
                        }
                    }
                }
            }

            // Destinations are removed only after the walk over the destination set has finished,
            // for the same enumerator reason as in the other passes.
            foreach (THeaderPair headerPair in srcDeletedList)
            {
                MatchedDeleteList.Add(headerPair);
                HeaderDestDiffList.Remove(headerPair.HeaderDest);
            }
        }
    }
}
