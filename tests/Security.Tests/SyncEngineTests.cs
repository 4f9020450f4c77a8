/*
 * Exercises the sync engines that a Harness builds for the kinds "E10", "E9" and "E7", each driven
 * by its own SyncMode values. Each test gets a fresh Harness, seeds its Src and Dest stores with
 * keyed records, and optionally sets exclusions, flags, callbacks, a BeforeWrite hook or a pause
 * window. It then runs Sync, StartSync or FindChangeList and checks each store's ToString output
 * of sorted key=value pairs. Some tests also attach handlers to SyncStart, SyncProgress,
 * SyncException and SyncDone to check what the engine reports while it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PELDEBEX.ServerCluster.Common;
using Xunit;

namespace PELDEBEX.ServerCluster.Sync.Tests
{
    public class SyncEngineTests
    {
        /// <summary>
        /// Sorts the values before joining them, so an assertion doesn't depend on the order the
        /// engine filled a list; records holding "t" and "p" give "p,t".
        /// </summary>
        private static string Values(IEnumerable<Record> records) => string.Join(",", records.Select(r => r.Value).OrderBy(v => v));

        /// <summary>
        /// Each row pairs a kind with the mode that gives this outcome for that kind, since the
        /// mode names differ from kind to kind.
        /// </summary>
        [Theory]
        [InlineData("E10", SyncMode.Bidirectional)]
        [InlineData("E9", SyncMode.TwoWay)]
        [InlineData("E7", SyncMode.TwoWayForceSrc)]
        public void TwoWaySyncAddsEachSidesNewRecordAndTheChangedOne(string kind, SyncMode mode)
        {
            // Adds() leaves Src with A=a and Dest with B=b, as the test without a matching case
            // shows.
            var h = new Harness().Adds();
            // Only the Src copy of C is passed as changed, with the larger third argument, so c2
            // is expected to win on both sides.
            h.Src.Put("C", "c2", 2, true);
            h.Dest.Put("C", "c1", 1);

            h.Engine(kind, mode).Sync();

            Assert.Equal("A=a,B=b,C=c2", h.Src.ToString());
            Assert.Equal("A=a,B=b,C=c2", h.Dest.ToString());
        }

        [Theory]
        [InlineData("E10", SyncMode.FromSrcToDest)]
        [InlineData("E9", SyncMode.SrcToDest)]
        [InlineData("E7", SyncMode.SrcToDest)]
        public void SrcToDestMakesDestLikeSrcAndLeavesSrc(string kind, SyncMode mode)
        {
            // Src keeps all four records. Dest gains A, takes Src's C and E, and loses B and D. F
            // is not copied, because FindChangeList puts it on the delete-from-Src list.
            var h = new Harness().Adds().Conflicts();

            h.Engine(kind, mode).Sync();

            Assert.Equal("A=a,C=c-src,E=e-src,F=f", h.Src.ToString());
            Assert.Equal("A=a,C=c-src,E=e-src", h.Dest.ToString());
        }

        [Theory]
        [InlineData("E10", SyncMode.FromDestToSrc)]
        [InlineData("E9", SyncMode.DestToSrc)]
        [InlineData("E7", SyncMode.DestToSrc)]
        public void DestToSrcMakesSrcLikeDestAndLeavesDest(string kind, SyncMode mode)
        {
            // The mirror of the Src-to-Dest case: D is not copied, because it is on the
            // delete-from-Dest list.
            var h = new Harness().Adds().Conflicts();

            h.Engine(kind, mode).Sync();

            Assert.Equal("B=b,C=c-dest,E=e-dest", h.Src.ToString());
            Assert.Equal("B=b,C=c-dest,D=d,E=e-dest", h.Dest.ToString());
        }

        /// <summary>
        /// Each row is a pairing the other rows never use for that kind, such as E10 with
        /// SrcToDest. The engine still raises SyncDone exactly once and leaves both stores as they
        /// were.
        /// </summary>
        [Theory]
        [InlineData("E10", SyncMode.SrcToDest)]
        [InlineData("E9", SyncMode.TwoWayForceSrc)]
        [InlineData("E7", SyncMode.Bidirectional)]
        public void ModeWithNoCaseWritesNothingAndStillRaisesSyncDone(string kind, SyncMode mode)
        {
            var h = new Harness().Adds();
            var e = h.Engine(kind, mode);
            var done = 0;
            e.SyncDone += (sender, message) => done++;

            e.Sync();

            Assert.Equal(1, done);
            Assert.Equal("A=a", h.Src.ToString());
            Assert.Equal("B=b", h.Dest.ToString());
        }

        [Theory]
        [InlineData("E10", SyncMode.Bidirectional)]
        [InlineData("E9", SyncMode.TwoWay)]
        [InlineData("E7", SyncMode.TwoWayForceSrc)]
        public void FlagThatIsOffKeepsItsKindOfChangeUnwritten(string kind, SyncMode mode)
        {
            var h = new Harness().Adds().Conflicts();
            // The asserts show that this pattern copies B into Src and deletes F from it. Dest
            // takes only C: A is not added, D is not deleted, and E keeps a different value on
            // each side.
            h.SetFlags(false, true, false, true, false, true);
            h.Engine(kind, mode).Sync();
            Assert.Equal("A=a,B=b,C=c-src,E=e-src", h.Src.ToString());
            Assert.Equal("B=b,C=c-src,D=d,E=e-dest", h.Dest.ToString());

            // The mirror: with no update to Dest, no conflict is resolved, so Src takes both updates.
            h = new Harness().Adds().Conflicts();
            h.SetFlags(true, false, true, false, true, false);
            h.Engine(kind, mode).Sync();
            Assert.Equal("A=a,C=c-dest,E=e-dest,F=f", h.Src.ToString());
            Assert.Equal("A=a,B=b,C=c-dest,E=e-dest", h.Dest.ToString());
        }

        [Theory]
        [InlineData("E10", SyncMode.Bidirectional)]
        [InlineData("E9", SyncMode.TwoWay)]
        [InlineData("E7", SyncMode.TwoWayForceSrc)]
        public void TwoWayConflictsGoToTheNewerSideAndUnchangedRecordsFollowADelete(string kind, SyncMode mode)
        {
            // Without Adds() the only pending work is the conflicts. C ends up with Src's value
            // and E with Dest's. D and F, which sit on the delete lists, are removed from
            // whichever side still held them.
            var h = new Harness().Conflicts();

            h.Engine(kind, mode).Sync();

            Assert.Equal("C=c-src,E=e-dest", h.Src.ToString());
            Assert.Equal("C=c-src,E=e-dest", h.Dest.ToString());
        }

        [Theory]
        [InlineData("E10", SyncMode.Bidirectional)]
        [InlineData("E9", SyncMode.TwoWay)]
        public void ExclusionsKeepRecordsOutOfTwoWayAddUpdateAndDelete(string kind, SyncMode mode)
        {
            // E7 has no row here, so exclusions are checked only for E10 and E9.
            var h = new Harness().Adds().Conflicts();
            // Each list holds ids from its own side. The six entries block every pending change
            // (adding A and B, updating E and C, deleting F and D), so the first Sync writes
            // nothing.
            h.ExcludeSrc.Add(new Exclusion { EntityId = h.Src.Find("A").Id, ExcludeAdd = true });
            h.ExcludeSrc.Add(new Exclusion { EntityId = h.Src.Find("E").Id, ExcludeUpdate = true });
            h.ExcludeSrc.Add(new Exclusion { EntityId = h.Src.Find("F").Id, ExcludeDelete = true });
            h.ExcludeDest.Add(new Exclusion { EntityId = h.Dest.Find("B").Id, ExcludeAdd = true });
            h.ExcludeDest.Add(new Exclusion { EntityId = h.Dest.Find("C").Id, ExcludeUpdate = true });
            h.ExcludeDest.Add(new Exclusion { EntityId = h.Dest.Find("D").Id, ExcludeDelete = true });
            var e = h.Engine(kind, mode);

            e.Sync();
            Assert.Equal("A=a,C=c-src,E=e-src,F=f", h.Src.ToString());
            Assert.Equal("B=b,C=c-dest,D=d,E=e-dest", h.Dest.ToString());

            // Clearing both lists on the same engine and syncing again applies every change. This
            // shows the exclusions are read at each Sync, and a null list counts as having no
            // exclusions.
            h.ExcludeSrc = h.ExcludeDest = null;
            e.Sync();
            Assert.Equal("A=a,B=b,C=c-src,E=e-dest", h.Src.ToString());
            Assert.Equal("A=a,B=b,C=c-src,E=e-dest", h.Dest.ToString());
        }

        [Theory]
        [InlineData("E10")]
        [InlineData("E9")]
        [InlineData("E7")]
        public void FindChangeListReturnsTheResolvedListsAndWritesNothing(string kind)
        {
            // Harness plus Conflicts gives one record on each of the six lists. The stores are
            // compared afterwards to show that finding changes writes nothing.
            var h = new Harness().Adds().Conflicts();

            // No mode is passed, because FindChangeList only builds the lists and does not apply
            // them.
            var changes = h.Engine(kind).FindChangeList();

            Assert.Equal("a", Values(changes.AddToDestList));
            Assert.Equal("b", Values(changes.AddToSrcList));
            Assert.Equal("c-src", Values(changes.UpdateToDestList.Select(p => p.HeaderSrc)));
            Assert.Equal("e-dest", Values(changes.UpdateToSrcList.Select(p => p.HeaderDest)));
            Assert.Equal("d", Values(changes.DeleteFromDestList.Select(p => p.HeaderDest)));
            Assert.Equal("f", Values(changes.DeleteFromSrcList.Select(p => p.HeaderSrc)));
            Assert.Equal("A=a,C=c-src,E=e-src,F=f", h.Src.ToString());
            Assert.Equal("B=b,C=c-dest,D=d,E=e-dest", h.Dest.ToString());
        }

        [Theory]
        [InlineData("E10", SyncMode.FromSrcToDest)]
        [InlineData("E9", SyncMode.SrcToDest)]
        [InlineData("E7", SyncMode.SrcToDest)]
        public void StartSyncRunsOnAThreadThatStopSyncEndsAndKillSyncAborts(string kind, SyncMode mode)
        {
            // Three records give the later runs more than one write, so a run can be stopped
            // between writes.
            var h = new Harness();
            h.Src.Put("A", "a");
            h.Src.Put("B", "b");
            h.Src.Put("C", "c");
            var e = h.Engine(kind, mode);
            var stopped = new ManualResetEvent(false);
            // The SyncStart handler holds the worker thread for up to five seconds, so StopSync
            // lands before the first write. Once released, the run ends with Dest still empty.
            e.SyncStart += (sender, message) => stopped.WaitOne(5000);
            e.StartSync();
            e.StopSync();
            stopped.Set();
            e.WaitForDone();
            Assert.Empty(h.Dest.Records);

            var inWrite = new ManualResetEvent(false);
            var release = new ManualResetEvent(false);
            // The hook blocks inside the first write until release is set, which pins the worker
            // mid-run.
            h.BeforeWrite = key =>
            {
                inWrite.Set();
                release.WaitOne();
            };
            e.StartSync();
            Assert.True(inWrite.WaitOne(5000));
            // While the write is blocked, a short wait for the worker returns false.
            Assert.False(e.WaitForDone(TimeSpan.FromMilliseconds(100)));
            // A stop during a write lets that write finish but prevents the next one, so Dest ends
            // with exactly one record.
            e.StopSync();
            release.Set();
            e.WaitForDone();
            Assert.Single(h.Dest.Records);

            // Resetting both events makes the third run block in its first write again.
            inWrite.Reset();
            release.Reset();
            e.StartSync();
            Assert.True(inWrite.WaitOne(5000));
            // release is never set here, so only KillSync can end the blocked worker. Dest keeps
            // just the record from the previous run.
            e.KillSync();
            Assert.True(e.WaitForDone(TimeSpan.FromSeconds(5)));
            Assert.Single(h.Dest.Records);
        }

        [Theory]
        [InlineData("E10", SyncMode.FromSrcToDest)]
        [InlineData("E9", SyncMode.SrcToDest)]
        [InlineData("E7", SyncMode.SrcToDest)]
        public void EventsReportTheRunAndAWriteThatThrowsIsSkipped(string kind, SyncMode mode)
        {
            var h = new Harness();
            h.Src.Put("A", "a");
            h.Src.Put("B", "b");
            // Only the write for A throws. Its SyncException is raised once and B is still
            // written.
            h.BeforeWrite = key =>
            {
                if (key == "A")
                    throw new InvalidOperationException("A failed");
            };
            var e = h.Engine(kind, mode);
            var events = new List<string>();
            e.SyncStart += (sender, message) => events.Add("start");
            // The handler's arguments are total then current, so "progress 2/1" means the first of
            // two records.
            e.SyncProgress += (sender, total, current, message) => events.Add("progress " + total + "/" + current);
            e.SyncException += (sender, ex) => events.Add("exception " + ex.Message);
            e.SyncDone += (sender, message) => events.Add("done");

            e.Sync();

            Assert.Equal("B=b", h.Dest.ToString());
            Assert.Equal("start", events.First());
            Assert.Equal("done", events.Last());
            Assert.Single(events, "exception A failed");
            Assert.Contains("progress 2/1", events);
        }

        [Fact]
        public void E10ReportsAConfigThatIsNotAnAccountSyncConfig()
        {
            var h = new Harness().Adds();
            // A plain SyncConfig replaces the harness default for E10.
            h.Config = new SyncConfig();
            var e = h.Engine("E10", SyncMode.Bidirectional);
            var events = new List<object>();
            e.SyncException += (sender, ex) => events.Add(ex);
            e.SyncDone += (sender, message) => events.Add(message);

            e.Sync();

            // The cast failure is the first event and is followed by exactly one SyncDone carrying
            // a string. Dest is unchanged.
            Assert.IsType<InvalidCastException>(events[0]);
            Assert.IsType<string>(Assert.Single(events.Skip(1)));
            Assert.Equal("B=b", h.Dest.ToString());
        }

        [Theory]
        [InlineData("E10", SyncMode.Bidirectional)]
        [InlineData("E9", SyncMode.TwoWay)]
        [InlineData("E7", SyncMode.TwoWayForceSrc)]
        public void AllowDeleteFalseKeepsTheRecord(string kind, SyncMode mode)
        {
            var h = new Harness().Conflicts();
            // A callback that refuses every delete keeps D and F, while the conflicts on C and E
            // are still resolved.
            h.AllowDelete = record => false;

            h.Engine(kind, mode).Sync();

            Assert.Equal("C=c-src,E=e-dest,F=f", h.Src.ToString());
            Assert.Equal("C=c-src,D=d,E=e-dest", h.Dest.ToString());
        }

        [Fact]
        public void E9ConfirmFalseSkipsThatListAndCommitReturnsFalse()
        {
            var h = new Harness().Adds().Conflicts();
            // Confirm receives each list's name and approves only those starting with "Update", so
            // adds and deletes are skipped and only C and E move.
            h.Confirm = list => list.StartsWith("Update");
            // The cast to Engine9 exposes CommitSrcLists.
            var e = (Engine9)h.Engine("E9", SyncMode.TwoWay);

            e.Sync();
            Assert.Equal("A=a,C=c-src,E=e-dest,F=f", h.Src.ToString());
            Assert.Equal("B=b,C=c-src,D=d,E=e-dest", h.Dest.ToString());

            // Committing B as an add to Src asks Confirm again, which refuses. The call returns
            // false and Src stays the same.
            Assert.False(e.CommitSrcLists(new List<Record> { h.Dest.Find("B") }, new List<Pair>(), new List<Pair>()));
            Assert.Equal("A=a,C=c-src,E=e-dest,F=f", h.Src.ToString());
        }

        [Fact]
        public void E10SkipsAnAddWhoseEntityLoadsAsDefault()
        {
            var h = new Harness();
            var gone = h.Src.Put("A", "a");
            h.Src.Put("B", "b");
            var e = h.Engine("E10", SyncMode.FromSrcToDest);
            var errors = 0;
            e.SyncException += (sender, ex) => errors++;
            // Once a progress message starting "Adding 2" arrives, A's record is removed from Src.
            // A's later load then finds nothing, and the add is skipped without raising
            // SyncException.
            e.SyncProgress += (sender, total, current, message) =>
            {
                if (message.StartsWith("Adding 2"))
                    h.Src.Records.Remove(gone.Id);
            };

            e.Sync();

            Assert.Equal(0, errors);
            Assert.Equal("B=b", h.Dest.ToString());
        }

        [Theory]
        [InlineData("E10", SyncMode.FromSrcToDest)]
        [InlineData("E9", SyncMode.SrcToDest)]
        [InlineData("E7", SyncMode.SrcToDest)]
        public void LoopsPauseOnceTheWorkWindowHasPassed(string kind, SyncMode mode)
        {
            // With PauseAfter set to zero the work window has already passed, so each loop step
            // pauses before it writes.
            var h = new Harness { PauseAfter = 0 };
            h.Src.Put("A", "a");
            h.Src.Put("B", "b");
            var pausesAtWrite = new List<int>();
            // Records the harness pause count at each write. The second count must exceed the
            // first, which shows a pause happened between the two writes.
            h.BeforeWrite = key => pausesAtWrite.Add(h.Pauses);

            h.Engine(kind, mode).Sync();

            Assert.Equal(2, pausesAtWrite.Count);
            Assert.True(pausesAtWrite[0] > 0 && pausesAtWrite[1] > pausesAtWrite[0]);
        }

        [Fact]
        public void E10TablePairsByUniqueThenAdditionalKeysAndDeletedIntoTheDeleteList()
        {
            var h = new Harness();
            // P and Q have different unique keys but share the additional key "x", so they pair
            // and P's change becomes an update of q.
            h.Src.Put("P", "p", 1, true, altKey: "x");
            // R is deleted in Src, so Dest's r goes to the delete list rather than being paired as
            // an update.
            h.Src.Put("R", "r", changed: true, deleted: true);
            h.Src.Put("S", "s");
            h.Src.Put("T", "t", 1, true);
            h.Dest.Put("Q", "q", altKey: "x");
            h.Dest.Put("R", "r");
            h.Dest.Put("T", "t-dest");
            // A null key never pairs, so z is added to Dest.
            h.Src.Put(null, "z");
            // U pairs with Dest's U by unique key before its additional key "V" is tried. So u is
            // deleted from Dest, and V, left unpaired, is added to Src as v.
            h.Src.Put("U", "u", deleted: true, altKey: "V");
            h.Dest.Put("U", "u");
            h.Dest.Put("V", "v");

            var changes = h.Engine("E10").FindChangeList();

            Assert.Equal("p,t", Values(changes.UpdateToDestList.Select(p => p.HeaderSrc)));
            Assert.Equal("q,t-dest", Values(changes.UpdateToDestList.Select(p => p.HeaderDest)));
            Assert.Equal("r,u", Values(changes.DeleteFromDestList.Select(p => p.HeaderDest)));
            Assert.Equal("s,z", Values(changes.AddToDestList));
            Assert.Equal("v", Values(changes.AddToSrcList));
        }

        [Fact]
        public void E9TablePairsByStringKeyNeverByAnEmptyOneAndDeletedIntoTheDeleteList()
        {
            var h = new Harness();
            // The changed T pairs with Dest's T by string key and lands on the update-to-Dest
            // list.
            h.Src.Put("T", "t", changed: true);
            h.Src.Put("R", "r", changed: true, deleted: true);
            // Empty keys on both sides never pair, so n-src and n-dest each go to the other side
            // as adds. The null keys behave the same way.
            h.Src.Put("", "n-src");
            h.Dest.Put("T", "t-dest");
            h.Dest.Put("R", "r");
            h.Dest.Put("", "n-dest");
            h.Dest.Put("W", "w");
            h.Src.Put(null, "z-src");
            h.Dest.Put(null, "z-dest");

            var changes = h.Engine("E9").FindChangeList();

            Assert.Equal("t-dest", Values(changes.UpdateToDestList.Select(p => p.HeaderDest)));
            Assert.Equal("r", Values(changes.DeleteFromDestList.Select(p => p.HeaderDest)));
            Assert.Equal("n-src,z-src", Values(changes.AddToDestList));
            Assert.Equal("n-dest,w,z-dest", Values(changes.AddToSrcList));
        }

        [Fact]
        public void E10RestoresToSrcARecordDeletedThereButChangedInDest()
        {
            var h = new Harness();
            h.Src.Put("C", "c", deleted: true);
            // Src has C deleted while Dest has it changed, so E10 restores Dest's c-dest into Src
            // instead of deleting it.
            h.Dest.Put("C", "c-dest", 1, true);

            h.Engine("E10", SyncMode.Bidirectional).Sync();

            Assert.Equal("C=c-dest", h.Src.ToString());
            Assert.Equal("C=c-dest", h.Dest.ToString());
        }

        [Fact]
        public void E9ReportsTheCountsItFoundOnEachSide()
        {
            var h = new Harness();
            foreach (var key in new[] { "A", "B", "C", "D", "E" })
                h.Src.Put(key, key);
            foreach (var key in new[] { "A", "B", "C" })
                h.Dest.Put(key, key);
            var e = h.Engine("E9");
            var messages = new List<string>();
            e.SyncProgress += (sender, total, current, message) => messages.Add(message);

            e.FindChangeList();

            // The message reports the five Src records and the three Dest records that
            // FindChangeList loaded.
            Assert.Contains("Found 5 security clearances in Ares and 3 security clearances in CMM", messages);
        }
    }
}
