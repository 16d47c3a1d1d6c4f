/*
 * Runs whole updates through a Harness that serves the update files and then checks the install
 * folder, the record of updated files, progress, byte counts and log reports. Each test disposes
 * the harness when its using block ends. The last test runs twice in one harness, so the second
 * run finds the files and the record that the first run left behind.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace UCUpdater.Tests
{
    /// <summary>Job 3: a whole update through Updater against the stand-in update server.</summary>
    public class UpdateTests
    {
        [Fact]
        public void Start_InstallsEveryFileRecordsThemAndReportsToTheUpdateLog()
        {
            using (var h = new Harness().Serve())
            {
                Assert.Equal(UC_STATE_CODE.UC_COMPLETE, h.Run(h.Config()));
                h.AssertInstalled();
                string[] updated = File.ReadAllLines(UpdatedFileInfoMap.Path, Encoding.Unicode);
                // Each record line starts with the relative path before its first colon, and
                // sorting keeps the check independent of the order in which files were written.
                Assert.Equal(new[] { "data/a.bin", "data/sub/b.txt", "readme.txt" }, updated.Select(l => l.Split(':')[0]).OrderBy(l => l).ToArray());
                Assert.Equal("-fullscreen", h.Updater.ExeArgument);
                Assert.Equal(1f, h.Updater.Progress);
                Assert.True(h.Updater.CurrentTotalDownloadedBytes > 0);
                Assert.True(h.LogRecord("process=Start"));
                Assert.True(h.LogRecord("process=End"));
            }
        }

        [Fact]
        public void Start_WithoutByteCountingDownloadsThroughWebClient()
        {
            using (var h = new Harness().Serve())
            {
                var config = h.Config();
                config.AllowGetCurrentTotalDownloadedBytes = false;
                Assert.Equal(UC_STATE_CODE.UC_COMPLETE, h.Run(config));
                h.AssertInstalled();
                // Files still install, but with counting switched off the byte total stays zero.
                Assert.Equal(0, h.Updater.CurrentTotalDownloadedBytes);
            }
        }

        [Fact]
        public void SecondStart_DownloadsOnlyTheEditedFileAndDeletesStrayOnes()
        {
            using (var h = new Harness().Serve())
            {
                Assert.Equal(UC_STATE_CODE.UC_COMPLETE, h.Run(h.Config()));
                // Editing readme.txt makes it differ from its recorded entry, and stray.txt is a
                // file that no listing names.
                File.WriteAllText(h.Install + "readme.txt", "edited");
                File.WriteAllText(h.Install + "data/stray.txt", "not listed");
                // The server may add to Requests while it serves, so the list is locked while the
                // first run's entries are cleared, leaving only the second run's requests.
                lock (h.Server.Requests)
                    h.Server.Requests.Clear();

                Assert.Equal(UC_STATE_CODE.UC_COMPLETE, h.Run());
                h.AssertInstalled();
                Assert.False(File.Exists(h.Install + "data/stray.txt"));
                // A single zip request, and it is for readme.txt, shows that the unchanged files
                // were skipped.
                Assert.StartsWith("GET /game1/3/Patch/Zip/readme.txt.zip", Assert.Single(h.Server.Requests, r => r.Contains("/Zip/")));
            }
        }
    }
}
