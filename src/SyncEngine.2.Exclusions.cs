/*
 * Narrows the six two-way change lists in place by the exclusions that GetExclusionLists returns.
 * Each exclusion only removes items, so checking Dest exclusions before Src exclusions gives the
 * same result as the reverse order.
 */
using System.Collections.Generic;

namespace PELDEBEX.ServerCluster.Sync
{
    public partial class SyncEngine<THeaderSrc, THeaderDest, THeaderPair, TExclusionSrc, TExclusionDest,
                            TEntitySrc, TEntityDest, TIdSrc, TIdDest>
    {
        /// <summary>
        /// Removes excluded items from the two-way lists, in place. A Dest exclusion matches the
        /// Dest header's Id, a Src exclusion the Src header's Id. A null exclusion list is skipped.
        /// </summary>
        public void FilterExclusions(List<THeaderSrc> addToDestList, List<THeaderPair> updateToDestList, List<THeaderPair> deleteFromDestList,
                                     List<THeaderDest> addToSrcList, List<THeaderPair> updateToSrcList, List<THeaderPair> deleteFromSrcList)
        {
            OnSyncProgress(10, 0, "Filtering exclusions");

            IList<TExclusionSrc> exclusionSrcList;
            IList<TExclusionDest> exclusionDestList;
            GetExclusionLists(out exclusionSrcList, out exclusionDestList);

            if (exclusionDestList != null)
            {
                foreach (TExclusionDest exclusion in exclusionDestList)
                {
                    // An exclusion on a Dest record does three things: it keeps that record from
                    // being added to Src, and it drops the pairs whose Dest side would be
                    // overwritten or removed. For example, EntityId 102 with only ExcludeDelete
                    // set removes the pair whose HeaderDest.Id is 102 from deleteFromDestList and
                    // leaves the other lists alone.
                    if (exclusion.ExcludeAdd)
                        addToSrcList.RemoveAll(item => item.Id.Equals(exclusion.EntityId));
                    if (exclusion.ExcludeUpdate)
                        updateToDestList.RemoveAll(pair => pair.HeaderDest.Id.Equals(exclusion.EntityId));
                    if (exclusion.ExcludeDelete)
                        deleteFromDestList.RemoveAll(pair => pair.HeaderDest.Id.Equals(exclusion.EntityId));
                }
            }

            if (exclusionSrcList != null)
            {
                // The mirror of the loop above: ids are matched against the Src header, and the
                // add exclusion keeps the Src record from being copied to Dest.
                foreach (TExclusionSrc exclusion in exclusionSrcList)
                {
                    if (exclusion.ExcludeAdd)
                        addToDestList.RemoveAll(item => item.Id.Equals(exclusion.EntityId));
                    if (exclusion.ExcludeUpdate)
                        updateToSrcList.RemoveAll(pair => pair.HeaderSrc.Id.Equals(exclusion.EntityId));
                    if (exclusion.ExcludeDelete)
                        deleteFromSrcList.RemoveAll(pair => pair.HeaderSrc.Id.Equals(exclusion.EntityId));
                }
            }
        }
    }
}
