/*
 * Reads the patch map file for one game and version, records that file's own size and hash, and
 * parses each line into a FileInfo. Each FileInfo is kept both in a list and in a work queue.
 * Progress is the share of entries already taken off the queue, so callers dequeuing FileInfoQueue
 * move it forward while FileInfoList stays whole. LoadFileInfoMap fills everything, and a second
 * call adds to the existing entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using UCUpdater.Lip;



namespace UCUpdater
{
    class FileInfoMap
    {
        public FileInfoMap()
        { }

        public void LoadFileInfoMap(string _gameID, int _version)
        {
            mGameID = _gameID;
            mVersion = _version;

            // 패치정보를 담은 파일패스 생성
            string localPath = UCPath.FileInfoPath;
            string fileInfoMapName = string.Format(UCPath.FileInfoMapName, _gameID, _version);
            // FileShare.None makes the open fail with an IOException while the file is open
            // elsewhere.
            using (var stream = new FileStream(localPath + fileInfoMapName, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                long fileSize = stream.Length;
                // The hash is taken over the same stream, which is why the position returns to 0
                // before parsing.
                mFileInfoMapInfo.Init(localPath, fileInfoMapName, fileSize, Crypto.ComputeHash(stream), false);

                // 파일 데이터 분리하여 저장.
                stream.Position = 0;
                LoadFileInfoList(stream);
            }
        }

        private void LoadFileInfoList(FileStream stream)
        {
            using (var reader = new StreamReader(stream, Encoding.Unicode))
            {
                while (reader.EndOfStream == false)
                {
                    // Lines have the form 'path:size:hash:flag'. Lines with fewer than four fields
                    // are logged and skipped, and a path that SplitPathName rejects is skipped
                    // silently. A non-numeric size or flag throws FormatException out of the load.
                    // A flag of 120 gives HashFlag false; 121 gives true.
                    var split = reader.ReadLine().Split(':');
                    var fileInfo = new FileInfo();
                    if (split.Length < 4)
                    {
                        DebugLog.Write("length  :" + split.Length);
                    }
                    else
                    {
                        string path;
                        string name;
                        if (FileHandler.SplitPathName(out path, out name, FileHandler.ReverseSlash(split[0])))
                        {
                            fileInfo.Init(path, name, long.Parse(split[1]), split[2],
                                            long.Parse(split[3]) % 10 != 0L); // 마지막자리가 0이면 갱신
                            mFileInfoList.Add(fileInfo);
                            mFileInfoQueue.Enqueue(fileInfo);
                        }
                    }
                }
            }
            mTotalFileCount = mFileInfoList.Count;
        }

        public FileInfo FileInfoMapInfo { get { return mFileInfoMapInfo; } }

        public List<FileInfo> FileInfoList { get { return mFileInfoList; } }

        public string GameID { get { return mGameID; } }
        public int Version { get { return mVersion; } }

        public Queue<FileInfo> FileInfoQueue { get { return mFileInfoQueue; } }

        public float Progress
        {
            get
            {
                // The count starts at 1 and a list with no entries gives 1, so nothing divides by
                // zero; with 40 files and 10 still queued this gives 0.75.
                float progress = mTotalFileCount != 0 ? (float)(mTotalFileCount - mFileInfoQueue.Count) / mTotalFileCount : 1f;

                if (progress >= 1f)
                    progress = 1f;

                return progress;
            }
        }

        private string mGameID;
        private int mVersion;
        private FileInfo mFileInfoMapInfo = new FileInfo();
        private List<FileInfo> mFileInfoList = new List<FileInfo>();
        private Queue<FileInfo> mFileInfoQueue = new Queue<FileInfo>();

        private int mTotalFileCount = 1;
    }
}
