/*
 * Describes one file from a patch map: its folder, name, size and expected hash. It also holds
 * per-run state: the number of parts the file was split into, the bytes downloaded and whether it
 * is to be patched. Init fills the fixed details once. A new instance starts with one part,
 * nothing downloaded and patching on.
 */
using System;
using System.IO;
using UCUpdater.Lip;



namespace UCUpdater
{
    public class FileInfo
    {
        internal FileInfo()
        {
            SeparatedCount = 1;
            DownloadSize = 0;
            WannaPatch = true;
        }

        /// <summary>
        /// Also derives FullPathHashCode from UCPath.CommonPath + path + name with
        /// string.GetHashCode, which may differ between processes and runtimes, so the value serves
        /// comparisons within one run only.
        /// </summary>
        internal void Init(string _filePath, string _fileName, long _fileSize, string _hashCode, bool _hashFlag)
        {
            mFilePath = _filePath;
            mFileName = _fileName;
            mFileSize = _fileSize;
            mHashCode = _hashCode;
            mHashFlag = _hashFlag;

            // 공통 패스 + 각 파일 패스의 해쉬값
            mFullPathHashCode = (UCPath.CommonPath + mFilePath + mFileName).GetHashCode();
        }

        public string FilePath { get { return mFilePath; } }
        public string FileName { get { return mFileName; } }

        internal long FileSize { get { return mFileSize; } }
        internal string HashCode { get { return mHashCode; } }
        internal bool HashFlag { get { return mHashFlag; } }
        internal int FullPathHashCode { get { return mFullPathHashCode; } }

        // 분할된 수량
        internal int SeparatedCount { get; set; }

        // 다운로드 용량
        public long DownloadSize { get; internal set; }

        // 패치대상파일 여부
        public bool WannaPatch { get; set; }

        private string mFilePath;
        private string mFileName;
        private long mFileSize;
        private string mHashCode;
        private bool mHashFlag;
        private int mFullPathHashCode;
    }
}
