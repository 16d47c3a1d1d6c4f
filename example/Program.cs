// A launcher's part: brings an install folder up to date through UCUpdater.Updater.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UCUpdater;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Receives both updater callbacks on one object; ChangeUpdaterState is the only member
        /// that touches Finished, and CheckBeforePatch only prints what it is given.
        /// </summary>
        private class Callbacks : Updater.IChangeUpdaterStateCode, Updater.IBeforePatch
        {
            /// <summary>
            /// Starts unset and, being a manual-reset event, stays set once set, so the single
            /// WaitOne in Main returns at the first of the three states listed below and never
            /// blocks again.
            /// </summary>
            public readonly ManualResetEvent Finished = new ManualResetEvent(false);

            public void ChangeUpdaterState(UC_STATE_CODE _code)
            {
                Console.WriteLine("state: " + _code);
                // UC_CLIENT_VERSION_CHECK ends the wait just as UC_COMPLETE and UC_ERROR do, but
                // Main returns 0 only when the updater's StateCode is UC_COMPLETE, so that state
                // leads to exit code 1.
                if (_code == UC_STATE_CODE.UC_COMPLETE || _code == UC_STATE_CODE.UC_ERROR || _code == UC_STATE_CODE.UC_CLIENT_VERSION_CHECK)
                    Finished.Set();
            }

            public bool CheckBeforePatch(long patchSize, Queue<UCUpdater.FileInfo> patchFiles)
            {
                Console.WriteLine("to patch: " + patchFiles.Count + " files, " + patchSize + " bytes");
                // Answers true to every call, whatever the size or file count; the queue is read
                // only for its Count.
                return true;
            }
        }

        public static int Main(string[] args)
        {
            // Exit codes: 2 for a wrong argument count, 1 when the updater cannot start or ends in
            // any state but UC_COMPLETE, 0 on UC_COMPLETE.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: Example.exe UpdaterInfo.txt INSTALL_FOLDER");
                return 2;
            }
            // Makes the install folder absolute and gives it exactly one trailing '/', e.g.
            // "inst/" run from /opt becomes "/opt/inst" and then "/opt/inst/".
            UCPath.CommonPath = Path.GetFullPath(args[1]).TrimEnd('/') + "/";
            // Built from CommonPath, so it must come after the line above.
            UCPath.FileInfoPath = UCPath.CommonPath + UCPath.ResPath;
            Directory.CreateDirectory(UCPath.CommonPath);

            var callbacks = new Callbacks();
            // The updater info text is read whole and stripped of surrounding whitespace, such as
            // a final newline, before CreateUpdaterInfo parses it.
            var config = new Updater.Config
            {
                UpdaterInfo = Updater.CreateUpdaterInfo(File.ReadAllText(args[0]).Trim()),
                ChangeUpdaterStateCode = callbacks,
                CheckBeforePatchCallback = callbacks,
                AllowGetCurrentTotalDownloadedBytes = true,
            };
            var updater = new Updater();
            // Start is called only when Init succeeds, and either failure returns 1 without
            // Release.
            if (!updater.Init(config) || !updater.Start())
            {
                Console.Error.WriteLine("could not start the updater");
                return 1;
            }
            // No timeout: this returns only once the callback sees one of the three states.
            callbacks.Finished.WaitOne();
            Console.WriteLine("final state: " + updater.StateCode);
            if (updater.StateCode == UC_STATE_CODE.UC_ERROR)
                Console.WriteLine("error code: " + updater.ErrCode);
            Console.WriteLine("progress: " + updater.Progress);
            Console.WriteLine("downloaded bytes: " + updater.CurrentTotalDownloadedBytes);
            Console.WriteLine("exe argument: " + updater.ExeArgument);
            updater.Release();
            return updater.StateCode == UC_STATE_CODE.UC_COMPLETE ? 0 : 1;
        }
    }
}
