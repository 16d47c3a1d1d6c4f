/*
 * Drives an Updater through the controls a launcher uses once an update is under way: declining
 * the patch and choosing files later, pausing and resuming, cancelling and restarting, clearing
 * the record of updated files, and Release. Each test builds a Harness that publishes three files
 * and serves them. It then checks the installed bytes and the request lines the server logged,
 * which show whether a resumed download asked for a Range starting at the part file's length.
 * StartSlow throttles the server and waits for a part file, so the controls act in the middle of a
 * transfer. AssertReleaseEndsThreads reads the updater's private thread fields to see that Release
 * stops them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace UCUpdater.Tests
{
    /// <summary>Jobs 8, 9, 10, 12 and 15: what a launcher does around and during an update.</summary>
    public class ControlsTests
    {
        /// <summary>Starts a slow update and waits until part of data/a.bin has arrived.</summary>
        private static string StartSlow(Harness h, long pastLength = 6000)
        {
            // A Rate of 10000 is set on the server before Init, so data/a.bin, 30000 random bytes,
            // is still arriving when the caller pauses, cancels or releases.
            h.Settings.Rate = 10000;
            Assert.True(h.Updater.Init(h.Config()));
            Assert.True(h.Updater.Start());
            string part = h.Install + "data/a.bin.zip";
            // The archive is written as data/a.bin.zip in the install folder while it downloads;
            // the wait ends once it holds more than pastLength bytes, and fails after 20 seconds.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(part) && new System.IO.FileInfo(part).Length > pastLength, 20000));
            return part;
        }

        [Fact]
        public void DeclinedPatch_DownloadsNothingThenStartPatchFilesTakesTheChosenOnes()
        {
            using (var h = new Harness().Serve())
            {
                // Called before Init and before any run, StartPatchFiles returns false.
                Assert.False(h.Updater.StartPatchFiles(new List<string> { "readme.txt" }));
                long patchSize = 0;
                int patchCount = 0;
                // Returning false from the before-patch callback declines the patch; the callback
                // also records the size and file count it was offered.
                h.BeforePatch = (size, files) => { patchSize = size; patchCount = files.Count; return false; };
                Assert.Equal(UC_STATE_CODE.UC_COMPLETE, h.Run(h.Config()));
                // Three files were published, so all three are offered.
                Assert.Equal(3, patchCount);
                Assert.True(patchSize > 0);
                // Only the updater's own UCUpdater and UCUpdateLog folders may exist, so declining
                // downloaded no game file.
                Assert.DoesNotContain(Directory.GetFiles(h.Install, "*", SearchOption.AllDirectories), f => !f.Contains("/UCUpdater/") && !f.Contains("/UCUpdateLog/"));

                // An empty selection is refused, while a non-empty one starts the transfer of just
                // those files.
                Assert.False(h.Updater.StartPatchFiles(new List<string>()));
                Assert.True(h.Updater.StartPatchFiles(new List<string> { "readme.txt", "data/a.bin" }));
                Assert.Equal(UC_STATE_CODE.UC_COMPLETE, h.WaitEnd());
                Assert.Equal(File.ReadAllBytes(h.Source + "readme.txt"), File.ReadAllBytes(h.Install + "readme.txt"));
                Assert.Equal(File.ReadAllBytes(h.Source + "data/a.bin"), File.ReadAllBytes(h.Install + "data/a.bin"));
                // b.txt was not chosen, so it stays absent.
                Assert.False(File.Exists(h.Install + "data/sub/b.txt"));
            }
        }

        [Fact]
        public void PauseAndResume_StopsTheTransferAndGoesOnFromThePartFile()
        {
            using (var h = new Harness().Serve())
            {
                string part = StartSlow(h);
                // After pausing, half a second lets any read in flight land; then neither the byte
                // count nor the part file may grow over the next second.
                h.Updater.OnPause();
                Thread.Sleep(500);
                long bytes = h.Updater.CurrentTotalDownloadedBytes;
                long partLength = new System.IO.FileInfo(part).Length;
                Thread.Sleep(1000);
                Assert.Equal(bytes, h.Updater.CurrentTotalDownloadedBytes);
                Assert.Equal(partLength, new System.IO.FileInfo(part).Length);

                h.Updater.OnResume();
                Assert.Equal(UC_STATE_CODE.UC_COMPLETE, h.WaitEnd());
                h.AssertInstalled();
                // The resumed request must ask for bytes from the part file's length onward, e.g.
                // "Range: bytes=6500-" if 6500 bytes had arrived before the pause.
                Assert.Contains("GET /game1/3/Patch/Zip/data/a.bin.zip Range: bytes=" + partLength + "-", h.Server.Requests);

                // A server that ignores Range sends the whole file, which replaces the part file.
                File.Delete(h.Install + "data/a.bin");
                // Removing the installed a.bin makes the next run fetch it again, and cutting the
                // part file to the first 1000 bytes of the published archive makes that request
                // ask for bytes=1000-.
                File.WriteAllBytes(part, File.ReadAllBytes(h.Settings.RepositoryRoot + "/game1/3/Patch/Zip/data/a.bin.zip").Take(1000).ToArray());
                h.Settings.Rate = 0;
                // With Rate 0 and IgnoreRange set, the server answers the Range request with the
                // whole archive, and the install must still match the source.
                h.Settings.IgnoreRange = true;
                Assert.Equal(UC_STATE_CODE.UC_COMPLETE, h.Run());
                h.AssertInstalled();
                Assert.Contains("GET /game1/3/Patch/Zip/data/a.bin.zip Range: bytes=1000-", h.Server.Requests);
            }
        }

        [Fact]
        public void Cancel_ReturnsToWaitAndStartGoesOnFromThePartFile()
        {
            using (var h = new Harness().Serve())
            {
                string part = StartSlow(h);
                h.Updater.Cancel();
                // settle is false so the test acts the moment UC_WAIT arrives, without waiting for
                // the updater thread to stop.
                Assert.Equal(UC_STATE_CODE.UC_WAIT, h.WaitEnd(settle: false));
                // The cancelled transfer leaves its part file in place for the next Start.
                long partLength = new System.IO.FileInfo(part).Length;
                Assert.True(partLength > 0);

                // Started as soon as UC_WAIT is reported, so a late read of the cancelled
                // transfer must not end the new one.
                Assert.True(SpinWait.SpinUntil(() => h.Updater.Start(), 5000));
                Assert.Equal(UC_STATE_CODE.UC_COMPLETE, h.WaitEnd());
                h.AssertInstalled();
                // There must be exactly two requests for a.bin: the first from byte 0, the second
                // from where the cancelled one stopped.
                Assert.Equal(new[] { "GET /game1/3/Patch/Zip/data/a.bin.zip Range: bytes=0-", "GET /game1/3/Patch/Zip/data/a.bin.zip Range: bytes=" + partLength + "-" },
                    h.Server.Requests.Where(r => r.Contains("a.bin")).ToArray());
            }
        }

        [Fact]
        public void InitUpdatedList_MakesTheNextStartDownloadEveryFileAgain()
        {
            using (var h = new Harness().Serve())
            {
                Assert.Equal(UC_STATE_CODE.UC_COMPLETE, h.Run(h.Config()));
                // InitUpdatedList deletes the file that records which files are already up to
                // date.
                Assert.True(h.Updater.InitUpdatedList());
                Assert.False(File.Exists(UpdatedFileInfoMap.Path));
                // The server's threads add to Requests, so it is cleared under its lock.
                lock (h.Server.Requests)
                    h.Server.Requests.Clear();

                Assert.Equal(UC_STATE_CODE.UC_COMPLETE, h.Run());
                // With the record gone, all three archives are requested again.
                Assert.Equal(3, h.Server.Requests.Count(r => r.Contains("/Zip/")));
            }
        }

        [Fact]
        public void Release_EndsTheThreadsAfterACompletedPausedOrCancelledRunAndDuringOne()
        {
            using (var h = new Harness().Serve())
            {
                // Four cases in turn: after a completed run, while paused, after a cancel, and
                // during a running transfer.
                Assert.Equal(UC_STATE_CODE.UC_COMPLETE, h.Run(h.Config()));
                AssertReleaseEndsThreads(h.Updater);

                // Deleting the install folder makes the next run download every file again, giving
                // StartSlow a transfer to wait on.
                Directory.Delete(h.Install, true);
                StartSlow(h);
                h.Updater.OnPause();
                AssertReleaseEndsThreads(h.Updater);

                // The paused run left its part file behind, so the wait asks for 2000 bytes beyond
                // its current length to see the new transfer progress.
                StartSlow(h, new System.IO.FileInfo(h.Install + "data/a.bin.zip").Length + 2000);
                h.Updater.Cancel();
                Assert.Equal(UC_STATE_CODE.UC_WAIT, h.WaitEnd());
                AssertReleaseEndsThreads(h.Updater);

                Directory.Delete(h.Install, true);
                StartSlow(h);
                AssertReleaseEndsThreads(h.Updater);
            }
        }

        private static void AssertReleaseEndsThreads(Updater updater)
        {
            // The private thread fields are read before Release is called; a null field means that
            // thread was never started, and it is skipped.
            Thread[] threads = new[] { "mUpdaterThread", "mDownloadCheckThread" }
                .Select(name => (Thread)typeof(Updater).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(updater))
                .Where(thread => thread != null).ToArray();
            updater.Release();
            // Every captured thread must end within eight seconds.
            Assert.True(SpinWait.SpinUntil(() => threads.All(thread => !thread.IsAlive), 8000));
        }
    }
}
