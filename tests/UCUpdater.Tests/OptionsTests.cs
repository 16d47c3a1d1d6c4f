/*
 * Runs whole updates against servers set up in different ways and checks how Updater.Start ends.
 * Each test changes Settings, PublishOptions or the info text before or between runs. It then
 * asserts the final state and ErrCode, the installed files and, in several tests, the request
 * lines or an update-log record containing "process=Error". Failures are caused by removing or
 * spoiling published files, reporting a wrong hash, pointing at an unused port or stopping the
 * repository.
 */
using System.IO;
using System.Linq;
using System.Text;
using UpdateServer;
using Xunit;

namespace UCUpdater.Tests
{
    /// <summary>Jobs 4 to 7, 11 and 13: server settings and error outcomes of Updater.Start.</summary>
    public class OptionsTests
    {
        [Fact]
        public void VersionGate_EqualModeStopsAnOlderClientAndLetsAnEqualOneGoOn()
        {
            using (var h = new Harness().Serve())
            {
                // Version-check mode 1 with client 1.2.0 stops at UC_CLIENT_VERSION_CHECK and
                // exposes the server's full-download version and URL.
                Assert.Equal(UC_STATE_CODE.UC_CLIENT_VERSION_CHECK, h.Run(h.Config(h.InfoText("1;2", client: "1.2.0"))));
                Assert.Equal("1.3.0", h.Updater.ClientReleaseVersion);
                Assert.Equal("http://127.0.0.1/full", h.Updater.ClientDownloadURL);
                Assert.True(h.LogRecord("process=Error"));
                // Client 1.3.9 is accepted against 1.3.0 in this mode, so the run completes.
                Assert.Equal(UC_STATE_CODE.UC_COMPLETE, h.Run(h.Config(h.InfoText("1;2", client: "1.3.9"))));
            }
        }

        [Fact]
        public void VersionGate_NotOlderModeComparesNumbers()
        {
            using (var h = new Harness().Serve())
            {
                // Mode 2: client 1.4 is newer than 1.3.0 and goes on; 1.2 is older and is stopped.
                Assert.Equal(UC_STATE_CODE.UC_COMPLETE, h.Run(h.Config(h.InfoText("2;2", client: "1.4"))));
                Assert.Equal(UC_STATE_CODE.UC_CLIENT_VERSION_CHECK, h.Run(h.Config(h.InfoText("2;2", client: "1.2"))));
            }
        }

        [Fact]
        public void Forward_InstallsTheForwardVersion()
        {
            using (var h = new Harness())
            {
                string forward = h.Root + "/forward/";
                // Version 4 holds only data/new.txt and is published with its hash before Serve,
                // so the server reports it from the start.
                Directory.CreateDirectory(forward + "data");
                File.WriteAllText(forward + "data/new.txt", "forward only");
                h.Settings.ForwardVersion = 4;
                h.Settings.ForwardHash = Repository.Publish(forward, h.Settings.RepositoryRoot, Harness.GameId, 4, new PublishOptions());
                h.Serve();
                Assert.True(h.Updater.Init(h.Config()));
                // Forward is set after Init, and Run without a config calls no second Init.
                h.Updater.Forward = true;
                Assert.Equal(UC_STATE_CODE.UC_COMPLETE, h.Run());
                // The installed version is 4, and a.bin from version 3 is absent.
                Assert.Equal(4, h.Updater.Version);
                Assert.Equal("forward only", File.ReadAllText(h.Install + "data/new.txt"));
                Assert.False(File.Exists(h.Install + "data/a.bin"));
            }
        }

        [Fact]
        public void SplitArchive_IsDownloadedInPartsAndJoined()
        {
            using (var h = new Harness().Serve(new PublishOptions { PartSize = 7000 }))
            {
                // The existence of z05 shows a.bin's archive was cut into at least five 7000-byte
                // parts, so it is more than 28000 bytes.
                Assert.True(File.Exists(h.Settings.RepositoryRoot + "/game1/3/Patch/Zip/data/a.bin.z05"));
                Assert.Equal(UC_STATE_CODE.UC_COMPLETE, h.Run(h.Config()));
                h.AssertInstalled();
                // After joining, no part files are left beside the installed a.bin.
                Assert.Empty(Directory.GetFiles(h.Install + "data", "a.bin.z*"));
            }
        }

        [Fact]
        public void CdnCache_RequestsVersionPrefixedNamesForWholeAndSplitFiles()
        {
            using (var h = new Harness())
            {
                // The cdn_cache element in LanguageArgument makes the updater request names
                // prefixed with the version, here "3_".
                h.Settings.LanguageArgument = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><cdn_cache mode=\"1\"/>";
                h.Serve(new PublishOptions { PartSize = 7000, CdnCache = true });
                Assert.Equal(UC_STATE_CODE.UC_COMPLETE, h.Run(h.Config()));
                h.AssertInstalled();
                Assert.Contains(h.Server.Requests, r => r.StartsWith("GET /game1/3/Patch/Zip/3_readme.txt.zip"));
                // The prefix goes before the file name, not the folder: data/3_a.bin.z01, for
                // split parts as for whole archives.
                Assert.Contains(h.Server.Requests, r => r.StartsWith("GET /game1/3/Patch/Zip/data/3_a.bin.z01"));
            }
        }

        [Fact]
        public void NoDiffNoCompress_TakesUnpackedFilesAndVerifiesThem()
        {
            using (var h = new Harness())
            {
                // The no_diff_no_compress element, with files published unpacked, has the updater
                // take the files as they are; AssertInstalled confirms their bytes.
                h.Settings.LanguageArgument = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><no_diff_no_compress use=\"on\"/>";
                h.Serve(new PublishOptions { NoCompress = true });
                Assert.Equal(UC_STATE_CODE.UC_COMPLETE, h.Run(h.Config()));
                h.AssertInstalled();
            }
        }

        [Fact]
        public void VipFailover_PingsTheVipsAndUpdatesFromTheOneThatAnswers()
        {
            using (var h = new Harness().Serve())
            {
                string text = h.InfoText(address: "127.0.0.2") + ";2;127.0.0.3;127.0.0.1";
                Assert.Equal(UC_STATE_CODE.UC_COMPLETE, h.Run(h.Config(text)));
                h.AssertInstalled();

                // Replies split over two TCP segments, the ping's and the exchange's, are read whole.
                h.Settings.SplitReplies = true;
                // Clearing the install folder makes the second run download everything again while
                // replies are split.
                Directory.Delete(h.Install, true);
                Assert.Equal(UC_STATE_CODE.UC_COMPLETE, h.Run(h.Config(text)));
                h.AssertInstalled();
            }
        }

        [Fact]
        public void UpdateServerDown_EndsInUpdateConnectError()
        {
            using (var h = new Harness().Serve())
            {
                // Swaps the TCP port in the info text for a newly probed free one, so the connect
                // has nothing to reach.
                string text = h.InfoText().Replace(";" + h.Server.TcpPort + ";", ";" + StandInServer.FreePort() + ";");
                Assert.Equal(UC_STATE_CODE.UC_ERROR, h.Run(h.Config(text)));
                Assert.Equal(UC_ERROR_CODE.UC_ERR_UPDATE_CONNECT, h.Updater.ErrCode);
                // The socket failure leaves a nonzero network exception code.
                Assert.NotEqual(0, h.Updater.NetworkExceptionCode);
                Assert.True(h.LogRecord("process=Error"));
            }
        }

        [Fact]
        public void RepositoryDownOrFileMissing_EndsInRepositConnectError()
        {
            using (var h = new Harness().Serve())
            {
                string patchList = h.Settings.RepositoryRoot + "/game1/3/Patch/PatchFileInfo_game1_3.dat.zip";
                // Without the packed patch list the run fails before any file under /Zip/ is
                // requested.
                File.Move(patchList, patchList + ".away");
                Assert.Equal(UC_STATE_CODE.UC_ERROR, h.Run(h.Config()));
                Assert.Equal(UC_ERROR_CODE.UC_ERR_REPOSIT_CONNECT, h.Updater.ErrCode);
                Assert.DoesNotContain(h.Server.Requests, r => r.Contains("/Zip/"));
                File.Move(patchList + ".away", patchList);

                // With the list restored, one missing archive still ends in the same error.
                File.Delete(h.Settings.RepositoryRoot + "/game1/3/Patch/Zip/data/a.bin.zip");
                Assert.Equal(UC_STATE_CODE.UC_ERROR, h.Run(h.Config()));
                Assert.Equal(UC_ERROR_CODE.UC_ERR_REPOSIT_CONNECT, h.Updater.ErrCode);
                Assert.True(h.LogRecord("process=Error"));

                // Stopping the repository and emptying the install folder shows the error also
                // comes when nothing answers.
                h.Server.StopRepository();
                Directory.Delete(h.Install, true);
                Directory.CreateDirectory(h.Install);
                Assert.Equal(UC_STATE_CODE.UC_ERROR, h.Run(h.Config()));
                Assert.Equal(UC_ERROR_CODE.UC_ERR_REPOSIT_CONNECT, h.Updater.ErrCode);
            }
        }

        [Fact]
        public void GarbagePackedFile_EndsInDecompressError()
        {
            using (var h = new Harness().Serve())
            {
                string packed = h.Settings.RepositoryRoot + "/game1/3/Patch/Zip/readme.txt.zip";
                // The file keeps its length with every byte set to 0xFF, so only its content is
                // spoiled.
                File.WriteAllBytes(packed, Enumerable.Repeat((byte)0xFF, (int)new System.IO.FileInfo(packed).Length).ToArray());
                Assert.Equal(UC_STATE_CODE.UC_ERROR, h.Run(h.Config()));
                Assert.Equal(UC_ERROR_CODE.UC_ERR_FILE_DECOMPRESS, h.Updater.ErrCode);
                Assert.True(h.LogRecord("process=Error"));
            }
        }

        [Fact]
        public void HashMismatch_OfTheFileListOrAnUnpackedFileEndsInHashCompareError()
        {
            using (var h = new Harness().Serve())
            {
                string hash = h.Settings.ReleaseHash;
                // The server now reports a hash that the downloaded file list does not match.
                h.Settings.ReleaseHash = new string('0', 40);
                Assert.Equal(UC_STATE_CODE.UC_ERROR, h.Run(h.Config()));
                Assert.Equal(UC_ERROR_CODE.UC_ERR_HASH_COMPARE, h.Updater.ErrCode);
                Assert.True(h.LogRecord("process=Error"));

                h.Settings.ReleaseHash = hash;
                // An archive packed from "read ME" differs from the published "read me", so its
                // unpacked hash fails against the list.
                File.WriteAllBytes(h.Settings.RepositoryRoot + "/game1/3/Patch/Zip/readme.txt.zip", Repository.Pack(Encoding.UTF8.GetBytes("read ME")));
                Assert.Equal(UC_STATE_CODE.UC_ERROR, h.Run(h.Config()));
                Assert.Equal(UC_ERROR_CODE.UC_ERR_HASH_COMPARE, h.Updater.ErrCode);
            }
        }

        [Fact]
        public void DownloadRetryCountOne_StillDownloads()
        {
            using (var h = new Harness().Serve())
            {
                var config = h.Config();
                // One retry and no byte counting still let the run complete.
                config.DownloadRetryCount = 1;
                config.AllowGetCurrentTotalDownloadedBytes = false;
                Assert.Equal(UC_STATE_CODE.UC_COMPLETE, h.Run(config));
                h.AssertInstalled();
            }
        }
    }
}
