/*
 * Tests the pieces an update is built from, one at a time and without a server: parsing the
 * launcher's info text, Init's checks, DebugLog, LZMA packing and unpacking, packet framing, and
 * the file lists read from FileInfoPath. Each test gets its own temporary root as
 * UCPath.CommonPath, with the FileInfoPath folder made inside it. Dispose clears the static
 * DebugLog callbacks, so one test's lists do not receive another test's lines, and then deletes
 * the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UCUpdater.Lip;
using Xunit;

namespace UCUpdater.Tests
{
    /// <summary>Launcher settings, Init, logging, and the rules the update rests on.</summary>
    public class RulesTests : IDisposable
    {
        /// <summary>
        /// Unique for each test, since xUnit builds a new instance of the class for every test.
        /// </summary>
        private readonly string mRoot = Path.Combine(Path.GetTempPath(), "uct-" + Guid.NewGuid().ToString("N")) + "/";

        public RulesTests()
        {
            UCPath.CommonPath = mRoot;
            UCPath.FileInfoPath = mRoot + UCPath.ResPath;
            Directory.CreateDirectory(UCPath.FileInfoPath);
        }

        public void Dispose()
        {
            DebugLog.ExternLogFunc = null;
            DebugLog.ExternErrorLogFunc = null;
            Directory.Delete(mRoot, true);
        }

        [Fact]
        public void CreateUpdaterInfo_ReadsShortAndVipFormsAndRejectsBadText()
        {
            // Eight fields: address, port, company, game, client version, version-check enable and
            // sequence, log URL; with no more fields, Vips is null.
            UpdaterInfo info = Updater.CreateUpdaterInfo("10.0.0.1;9000;7;game1;1.2.0;1;2;http://log/x");
            Assert.Equal("10.0.0.1", info.ServerAddress);
            Assert.Equal(9000, info.PortNumber);
            Assert.Equal(7u, info.CompanyID);
            Assert.Equal("game1", info.GameID);
            Assert.Equal("1.2.0", info.ClientVersion);
            Assert.Equal(1, info.VersionCheckEnable);
            Assert.Equal(2, info.VersionCheckSequence);
            Assert.Equal("http://log/x", info.UpdateSrvAddress);
            Assert.Null(info.Vips);

            // A ninth field gives the VIP count, followed by that many addresses.
            UpdaterInfo vip = Updater.CreateUpdaterInfo("a;1;2;g;1.0;0;0;u;2;v1;v2");
            Assert.Equal(2u, vip.VipNum);
            Assert.Equal(new[] { "v1", "v2" }, vip.Vips);
            Assert.Equal("g", vip.GameID);

            // Rejected: empty text, seven fields with no log URL, a count of 3 with only two
            // addresses, and a port that is not a number.
            Assert.Null(Updater.CreateUpdaterInfo(""));
            Assert.Null(Updater.CreateUpdaterInfo("a;1;2;g;1.0;0;0"));
            Assert.Null(Updater.CreateUpdaterInfo("a;1;2;g;1.0;0;0;u;3;v1;v2"));
            Assert.Null(Updater.CreateUpdaterInfo("a;port;2;g;1.0;0;0;u"));
        }

        [Fact]
        public void Init_AcceptsGoodConfigAndRejectsEachBadOne()
        {
            var config = new Updater.Config { UpdaterInfo = Updater.CreateUpdaterInfo("127.0.0.1;1;2;g;1.0;0;0;u") };
            // Success also creates UCUpdateLog/UCLog.txt under the common path.
            Assert.True(new Updater().Init(config));
            Assert.True(File.Exists(mRoot + "UCUpdateLog/UCLog.txt"));

            // Init refuses a null config, a config without UpdaterInfo, and a connect timeout of
            // -2.
            Assert.False(new Updater().Init(null));
            Assert.False(new Updater().Init(new Updater.Config()));
            config.UpdateServerConnectTimeoutMs = -2;
            Assert.False(new Updater().Init(config));
            config.UpdateServerConnectTimeoutMs = -1;
            // With FileInfoPath null, Init fails as well.
            UCPath.FileInfoPath = null;
            Assert.False(new Updater().Init(config));
        }

        [Fact]
        public void DebugLog_WritesErrorsEmptiesPastOneMegabyteAndCallsExternalFunctions()
        {
            var logged = new List<string>();
            var errors = new List<string>();
            var config = new Updater.Config
            {
                UpdaterInfo = Updater.CreateUpdaterInfo("127.0.0.1;1;2;g;1.0;0;0;u"),
                ExternLogFunc = logged.Add,
                ExternErrorLogFunc = errors.Add,
            };
            Assert.True(new Updater().Init(config));
            string log = mRoot + "UCUpdateLog/UCLog.txt";

            // WriteError reaches the file and the error callback; Write reaches the log callback
            // but not the file.
            DebugLog.WriteError("first failure");
            DebugLog.Write("just a note");
            Assert.EndsWith("first failure", File.ReadAllLines(log).Last());
            Assert.DoesNotContain(File.ReadAllLines(log), line => line.Contains("just a note"));
            Assert.Contains("just a note", logged);
            Assert.Contains(errors, e => e.Contains("first failure"));

            // 1048577 bytes is one byte over a megabyte (1048576), so the next WriteError empties
            // the file and leaves only its own line.
            File.AppendAllText(log, new string('x', 1048577));
            DebugLog.WriteError("after the limit");
            Assert.Single(File.ReadAllLines(log));
            Assert.EndsWith("after the limit", File.ReadAllText(log).TrimEnd());
        }

        [Fact]
        public void Lzma_RoundTripsAndRejectsShortOrBadData()
        {
            // 3000 entries of "line k;" with k from 0 to 16 repeat often, so packing must make
            // them smaller.
            byte[] data = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Range(0, 3000).Select(i => "line " + i % 17 + ";")));
            var packed = new MemoryStream();
            CompressHandler.Encoding(new MemoryStream(data), packed);
            byte[] bytes = packed.ToArray();
            Assert.True(bytes.Length < data.Length);

            var output = new MemoryStream();
            Assert.True(ZipDecoder.Decode(new MemoryStream(bytes), output));
            Assert.Equal(data, output.ToArray());

            // Half of the packed bytes, or 64 bytes of 0xFF, make Decode return false.
            Assert.False(ZipDecoder.Decode(new MemoryStream(bytes.Take(bytes.Length / 2).ToArray()), new MemoryStream()));
            Assert.False(ZipDecoder.Decode(new MemoryStream(Enumerable.Repeat((byte)0xFF, 64).ToArray()), new MemoryStream()));
        }

        [Fact]
        public void PacketAssemble_RoundTripsAReplyAndRejectsPartialBytes()
        {
            var assemble = new UCPacketAssemble();
            var ack = new UCPacket.VersionInfo_ReleaseAck { mGlobalVersion = 42, mFileInfoHashValue = "ABC업데이트" };
            byte[] bytes = assemble.Assemble(PacketPack.Factory((ushort)EPROTO_UpdateServertoWelvelioLuacher.US_PL_VERSION_INFO_RELEASE_ACK, ack));
            // The first two bytes hold the packet's whole length, low byte first.
            Assert.Equal(bytes.Length, bytes[0] | (bytes[1] << 8));

            byte[] buffer = new byte[4096];
            bytes.CopyTo(buffer, 0);
            // Read from a larger buffer, only the given length counts.
            PacketPack pack = assemble.DisAssemble(buffer, bytes.Length);
            Assert.Equal((ushort)EPROTO_UpdateServertoWelvelioLuacher.US_PL_VERSION_INFO_RELEASE_ACK, pack.Command);
            var read = (UCPacket.VersionInfo_ReleaseAck)pack.Data;
            Assert.Equal(42u, read.mGlobalVersion);
            // Non-ASCII text in the hash field survives the round trip.
            Assert.Equal("ABC업데이트", read.mFileInfoHashValue);

            // A length one short of the packet, or zero, gives null.
            Assert.Null(assemble.DisAssemble(buffer, bytes.Length - 1));
            Assert.Null(assemble.DisAssemble(buffer, 0));
            // A packet with no data is read from 4 bytes, and its Data stays null.
            PacketPack ping = assemble.DisAssemble(assemble.Assemble(PacketPack.Factory(7, null)), 4);
            Assert.Equal(7, ping.Command);
            Assert.Null(ping.Data);
        }

        [Fact]
        public void FileLists_ParseEntriesAndSkipBadLines()
        {
            // Lines are path:size:hash:flag in UTF-16; "broken:1" has too few fields and is
            // skipped.
            File.WriteAllText(UCPath.FileInfoPath + "FileInfoMap_g_5.dat",
                "data/a.bin:10:AA:11\r\nreadme.txt:3:BB:10\r\nbroken:1\r\n", Encoding.Unicode);
            var map = new FileInfoMap();
            map.LoadFileInfoMap("g", 5);
            Assert.Equal(2, map.FileInfoList.Count);
            // "data/a.bin" is split into the folder "data/" and the name "a.bin".
            Assert.Equal("data/", map.FileInfoList[0].FilePath);
            Assert.Equal("a.bin", map.FileInfoList[0].FileName);
            Assert.Equal(10, map.FileInfoList[0].FileSize);
            // Flag 11 reads as HashFlag true and 10 as false.
            Assert.True(map.FileInfoList[0].HashFlag);
            Assert.False(map.FileInfoList[1].HashFlag);

            // Only four-field entries under Zip/ count: Other/x.bin.zip, nofolder.zip and
            // Zip/short.zip are dropped.
            File.WriteAllText(UCPath.FileInfoPath + "PatchFileInfo_g_5.dat",
                "Zip/data/a.bin.zip:8:H1:1\r\nZip/big.bin.z01:100:H2:1\r\nZip/big.bin.z02:100:H3:1\r\nZip/big.bin.z03:20:H4:1\r\n" +
                "Other/x.bin.zip:5:H5:1\r\nnofolder.zip:5:H6:1\r\nZip/short.zip:5\r\n", Encoding.Unicode);
            var patch = new UCUpdater.FileInfoMap.PatchFileInfoMap();
            patch.LoadPatchFileInfoMap("g", 5);
            // The folder Zip/ and the archive ending are stripped, and big.bin.z01 to z03 join
            // under one key, big.bin.
            Assert.Equal(new[] { "data/a.bin", "big.bin" }, patch.PatchFileInfoDic.Keys.ToArray());
            Assert.Equal(1, patch.PatchFileInfoDic["data/a.bin"].SeparatedCount);
            Assert.Equal(3, patch.PatchFileInfoDic["big.bin"].SeparatedCount);
            // The joined size is 100 + 100 + 20 = 220, while AllPatchFileInfoDic keeps each part:
            // a.bin's archive plus three parts make 4.
            Assert.Equal(220, patch.PatchFileInfoDic["big.bin"].FileSize);
            Assert.Equal(20, patch.AllPatchFileInfoDic["big.bin.z03"].FileSize);
            Assert.Equal(4, patch.AllPatchFileInfoDic.Count);
        }

        [Fact]
        public void UpdatedFileInfoMap_CheckFileListDropsChangedAndRemovedEntries()
        {
            // Lines are path:hash; all three entries load.
            File.WriteAllText(UpdatedFileInfoMap.Path, "data/a.bin:abc\r\nreadme.txt:111\r\ngone.txt:222\r\n", Encoding.Unicode);
            var updated = new UpdatedFileInfoMap();
            updated.Load();
            Assert.Equal(3, updated.Count);

            var same = new FileInfo();
            // Hash ABC matches the stored abc, so case is ignored and this entry stays.
            same.Init("data/", "a.bin", 1, "ABC", true);
            var changed = new FileInfo();
            changed.Init(null, "readme.txt", 1, "999", true);
            // readme.txt now has hash 999 instead of 111, and gone.txt is not in the list, so both
            // are dropped, leaving 1.
            updated.CheckFileList(new List<FileInfo> { same, changed });
            Assert.Equal(1, updated.Count);
            Assert.True(updated.Contains("data/a.bin"));
        }
    }
}
