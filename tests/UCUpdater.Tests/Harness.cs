/*
 * Builds a temporary game folder with three files, publishes it through Repository and serves it
 * with StandInServer, and points UCPath at an install folder so an Updater writes there. The
 * harness is its own state callback and before-patch callback: each state change is queued in
 * States. WaitEnd takes states until one other than checking or downloading arrives, then waits
 * for the updater thread's stop flag. Serve must run before InfoText, Config or Run, since they
 * read the server's ports; Dispose releases the updater, stops the server and deletes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UCUpdater;
using UpdateServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UCUpdater.Tests
{
    /// <summary>
    /// A game folder published by the stand-in update server, an install folder, and an Updater
    /// driven as a launcher drives it.
    /// </summary>
    public sealed class Harness : IDisposable, Updater.IChangeUpdaterStateCode, Updater.IBeforePatch
    {
        /// <summary>
        /// Appears in repository paths such as /game1/3/Patch and in the info text given to the
        /// updater.
        /// </summary>
        public const string GameId = "game1";
        /// <summary>
        /// A fresh folder for each harness, so files left by one test never reach another.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "uct-" + Guid.NewGuid().ToString("N"));
        public string Source { get { return Root + "/source/"; } }
        public string Install { get { return Root + "/install/"; } }
        /// <summary>
        /// Shared with the server; tests change fields such as Rate or IgnoreRange between runs.
        /// </summary>
        public readonly ServerSettings Settings;
        public StandInServer Server;
        public Updater Updater = new Updater();
        /// <summary>
        /// Filled by ChangeUpdaterState from the updater's side and drained by WaitEnd on the
        /// test's thread.
        /// </summary>
        public readonly BlockingCollection<UC_STATE_CODE> States = new BlockingCollection<UC_STATE_CODE>();
        /// <summary>
        /// Accepts the patch by default; tests replace it to decline.
        /// </summary>
        public Func<long, Queue<FileInfo>, bool> BeforePatch = (size, files) => true;

        public Harness()
        {
            // A fixed seed gives the same a.bin on every run, and random bytes pack poorly, so its
            // archive stays large for the slow and split tests.
            var random = new Random(5);
            WriteSource("readme.txt", System.Text.Encoding.UTF8.GetBytes("read me"));
            WriteSource("data/a.bin", Enumerable.Range(0, 30000).Select(i => (byte)random.Next(256)).ToArray());
            // 2000 copies of an 11-character phrase make 22000 bytes of repetitive text.
            WriteSource("data/sub/b.txt", System.Text.Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("level data ", 2000))));
            Settings = new ServerSettings { RepositoryRoot = Root + "/repo", ReleaseVersion = 3, FullDownloadVersion = "1.3.0", FullDownloadUrl = "http://127.0.0.1/full", LaunchArgument = "-fullscreen" };
            // UCPath is static and shared by every test; the assembly attribute disables parallel
            // runs, so only one harness sets it at a time.
            UCPath.CommonPath = Install;
            UCPath.FileInfoPath = Install + UCPath.ResPath;
            Directory.CreateDirectory(Install);
        }

        public void WriteSource(string relative, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Source + relative));
            File.WriteAllBytes(Source + relative, data);
        }

        /// <summary>Publishes Source as the release version and starts the stand-in.</summary>
        public Harness Serve(PublishOptions options = null)
        {
            // The hash Publish returns becomes the release hash the server reports.
            Settings.ReleaseHash = Repository.Publish(Source, Settings.RepositoryRoot, GameId, Settings.ReleaseVersion, options ?? new PublishOptions());
            // Attempts 0 to 4 catch a SocketException and retry with newly probed ports; on
            // attempt 5 the filter is false and the exception propagates, so there are at most six
            // tries.
            for (int attempt = 0; ; attempt++)
            {
                Server = new StandInServer(Settings);
                try
                {
                    // Two free ports are probed, one for each listener.
                    Server.Start(StandInServer.FreePort(), StandInServer.FreePort());
                    return this;
                }
                // A probed port can be handed out again, or taken, before the listener binds it.
                catch (System.Net.Sockets.SocketException) when (attempt < 5)
                {
                    // The failed server is disposed before a new one is built.
                    Server.Dispose();
                }
            }
        }

        public string InfoText(string versionCheck = "0;0", string address = "127.0.0.1", string client = "1.3.0")
        {
            return address + ";" + Server.TcpPort + ";7;" + GameId + ";" + client + ";" + versionCheck + ";http://127.0.0.1:" + Server.HttpPort + "/updatelog";
        }

        public Updater.Config Config(string infoText = null)
        {
            // Routes states and the before-patch question to this harness, allows reading the byte
            // count, and limits the update-server connect to 2000 ms.
            return new Updater.Config
            {
                UpdaterInfo = Updater.CreateUpdaterInfo(infoText ?? InfoText()),
                ChangeUpdaterStateCode = this,
                CheckBeforePatchCallback = this,
                AllowGetCurrentTotalDownloadedBytes = true,
                UpdateServerConnectTimeoutMs = 2000,
            };
        }

        /// <summary>Init (when config is given), Start, and the state the run ends in.</summary>
        public UC_STATE_CODE Run(Updater.Config config = null)
        {
            // Without a config Init is not called again, and the updater runs with its earlier
            // setup.
            if (config != null)
                Assert.True(Updater.Init(config));
            Assert.True(Updater.Start());
            return WaitEnd();
        }

        public UC_STATE_CODE WaitEnd(int timeoutMs = 60000, bool settle = true)
        {
            UC_STATE_CODE state;
            // Checking and downloading states are passed over; each take waits up to timeoutMs, so
            // the whole wait can exceed it while states keep arriving.
            do
            {
                Assert.True(States.TryTake(out state, timeoutMs), "the updater did not finish");
            } while (state == UC_STATE_CODE.UC_CHECKING || state == UC_STATE_CODE.UC_DOWNLOADING);
            if (!settle)
                return state;
            // The updater thread leaves its loop right after the final state is set.
            SpinWait.SpinUntil(() => Updater.sStopThread, 5000);
            Thread.Sleep(100);
            return state;
        }

        public void AssertInstalled()
        {
            // Every source file must exist in the install folder under the same relative path with
            // the same bytes.
            foreach (string file in Directory.GetFiles(Source, "*", SearchOption.AllDirectories))
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Install + file.Substring(Source.Length)));
        }

        /// <summary>Waits for an update-log record holding text.</summary>
        public bool LogRecord(string text)
        {
            // The server adds records from its own threads, hence the lock; the wait lasts up to
            // five seconds.
            return SpinWait.SpinUntil(() => { lock (Server.LogRecords) return Server.LogRecords.Any(r => r.Contains(text)); }, 5000);
        }

        public void ChangeUpdaterState(UC_STATE_CODE _code) { States.Add(_code); }

        public bool CheckBeforePatch(long patchSize, Queue<FileInfo> patchFiles) { return BeforePatch(patchSize, patchFiles); }

        public void Dispose()
        {
            Updater.Release();
            if (Server != null)
                Server.Dispose();
            // A folder still held open is left behind rather than failing the test.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
