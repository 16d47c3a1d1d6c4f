/*
 * Loads the patch file map for a game ID and version, and indexes the listed archive files in
 * three ways. LoadPatchFileInfoMap opens the map file under UCPath.FileInfoPath, records the map
 * file's own size and SHA-1 hash, then parses it line by line. Every accepted line goes into a
 * dictionary keyed by folder plus file name. A .zip or .z01 line also starts a new entry in a list
 * and in a second dictionary keyed by folder plus name without extension. Any other extension is
 * folded into the latest such entry as one more part.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

using UCUpdater.Lip;
using UCUpdater.UCSerializer;

namespace UCUpdater.UCUpdater.FileInfoMap
{
    /// <summary>
    /// 差分ファイル情報マップ
    /// </summary>
    internal class PatchFileInfoMap
    {
        /// <summary>
        /// ゲームID
        /// </summary>
        private string mGameID;
        /// <summary>
        /// ゲームバージョン
        /// </summary>
        private int mVersion;
        /// <summary>
        /// 差分ファイル情報マップファイルの情報
        /// </summary>
        private PatchFileInfo mPatchFileInfoMapInfo = new PatchFileInfo();
        /// <summary>
        /// 取得した差分ファイル情報リスト
        /// </summary>
        private List<PatchFileInfo> mPatchFileInfoList = new List<PatchFileInfo>();
        /// <summary>
        /// 差分情報ファイルのDictionary
        /// </summary>
        private Dictionary<string, PatchFileInfo> mPatchFileInfoDic = new Dictionary<string, PatchFileInfo>();
        /// <summary>
        /// 全差分情報ファイルのDictionary
        /// </summary>
        private Dictionary<string, PatchFileInfo> mAllPatchFileInfoDic = new Dictionary<string, PatchFileInfo>();
        /// <summary>
        /// 総ファイル数
        /// </summary>
        private int mTotalFileCount = 1;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public PatchFileInfoMap() { }

        /// <summary>
        /// 差分情報ファイルの取得
        /// </summary>
        /// <param name="_gameID"></param> 
        /// <param name="_version"></param> 
        public void LoadPatchFileInfoMap(string _gameID, int _version)
        {
            mGameID = _gameID;
            mVersion = _version;
            // FileShare.None holds the map file exclusively while it is read; a missing file
            // throws out of this method.
            using (FileStream _stream = new FileStream(UCPath.FileInfoPath + string.Format(UCPath.PatchFileInfoMapName, _gameID, _version), FileMode.Open, FileAccess.Read, FileShare.None)) 
            {
                mPatchFileInfoMapInfo.Init(UCPath.FileInfoPath, string.Format(UCPath.PatchFileInfoMapName, _gameID, _version), _stream.Length, Crypto.ComputeHash(_stream),false);
                // ComputeHash read the stream to its end, so it is rewound before the lines are
                // parsed.
                _stream.Position = 0;
                LoadFileInfoList(_stream);
            }
        }

        /// <summary>
        /// 取得した全差分ファイル情報リスト内部
        /// </summary>
        /// <param name="stream"></param> 
        private void LoadFileInfoList(System.IO.FileStream stream)
        {
            // Text is decoded as UTF-16 little-endian unless a byte-order mark says otherwise;
            // disposing the reader also closes the file stream.
            using (System.IO.StreamReader _reader = new System.IO.StreamReader(stream, System.Text.Encoding.Unicode))
            {
                while (false == _reader.EndOfStream)
                {
                    // Each line is colon separated into path, size, hash and a numeric fourth
                    // field, for example "Zip\\abc\\data.zip:100:AB01:0"; lines with fewer than
                    // four fields are logged and skipped, and extra fields are ignored.
                    string[] _line = _reader.ReadLine().Split(':');
                    PatchFileInfo _patchFileInfo = new PatchFileInfo();
                    if (_line.Length < 4)
                    {
                        DebugLog.WriteError("length  :" + _line.Length);
                        continue;
                    }
                    string _path = null;
                    string _name = null;
                    string _ext = null;
                    string _folder = null;
                    string _key = null;
                    // Lines whose path has no folder part are skipped, since SplitPathName then
                    // leaves _path null.
                    if (false == FileHandler.SplitPathName(out _path, out _name, FileHandler.ReverseSlash(_line[0])) || _path == null)
                    {
                        continue;
                    }
                    //-------------
                    // バイナリデータは/Zipフォルダ直下に配置されている
                    //-------------
                    int _index = _path.IndexOf("Zip");
                    // The folder must start with "Zip": "Zip/abc/" is kept, while "data/Zip/"
                    // gives index 5 and is skipped.
                    if (_index != 0)
                        continue;
                    if (_name != null)
                    {
                        if (false == FileHandler.SplitExtFileName(out _ext, _name))
                        {
                            DebugLog.WriteError("SplitExtFileName fail  :" + _line.Length);
                            continue;
                        }
                        //連結してないファイルも含む完全なファイル
                        PatchFileInfo _allPatchFileInfo = new PatchFileInfo();
                        // A non-numeric size or fourth field makes long.Parse throw, which is not
                        // caught here and ends the whole load.
                        _allPatchFileInfo.Init(_path, _name, long.Parse(_line[1]), _line[2], long.Parse(_line[3])%10!=0);

                        // _folder is the folder after its first '/'. Example: "Zip/abc/" gives
                        // "abc/", so the key for "data.zip" is "abc/data.zip".
                        int _last = _path.IndexOf('/');
                        int _length = _path.Length - (_last+1);
                        _folder = _path.Substring(_last+1, _length);

                        try
                        {
                            // A repeated folder-plus-name key throws, is logged, and leaves the
                            // first entry in place.
                            mAllPatchFileInfoDic.Add(_folder + _name, _allPatchFileInfo);
                        }
                        catch (Exception e)
                        {
                            if (e != null && String.IsNullOrEmpty(e.Message) == false)
                            {
                                DebugLog.WriteError("name error  :" + e.Message);
                            }
                        }
                        // CompareTo returning 0 is a case-sensitive match, so "ZIP" counts as a
                        // continuation part; "data.zip" in "Zip/abc/" gets the key "abc/data".
                        if (_ext.CompareTo("zip") == 0 || _ext.CompareTo("z01") == 0)
                        {
                            _last = _name.LastIndexOf('.');
                            _key = _name.Substring(0, _last);
                        }
                        else
                        {
                            // Any other extension counts as one more part of the most recent .zip
                            // or .z01 entry, so parts must follow their first part in the file;
                            // for example data.zip of 100 bytes then data.z02 of 50 bytes gives
                            // one entry with FileSize 150 and SeparatedCount 2.
                            PatchFileInfo _tmpInfo = new PatchFileInfo();
                            try
                            {
                                _tmpInfo = mPatchFileInfoList[mPatchFileInfoList.Count - 1];
                            }
                            catch (System.ArgumentOutOfRangeException e)
                            {
                                // With no entry yet, the exception is logged and the updates go to
                                // a fresh PatchFileInfo that is never stored, so that part is
                                // dropped.
                                if (e != null && String.IsNullOrEmpty(e.Message) == false)
                                {
                                    DebugLog.WriteError("ArgumentOutOfRangeException  :" + e.Message);
                                }
                            }
                            _tmpInfo.SeparatedCount++;
                            _tmpInfo.FileSize += long.Parse(_line[1]);
                            continue;
                        }
                        
                        _patchFileInfo.Init(_path, _name, long.Parse(_line[1]), _line[2], long.Parse(_line[3]) % 10 != 0);
                        try
                        {
                            mPatchFileInfoList.Add(_patchFileInfo);
                            // The list is added to before the dictionary, so a duplicate key is
                            // logged but the entry still stays in the list.
                            mPatchFileInfoDic.Add(_folder + _key, _patchFileInfo);
                        }
                        catch (Exception e)
                        {
                            if (e != null && String.IsNullOrEmpty(e.Message) == false)
                            {
                                DebugLog.WriteError("name error  :" + e.Message);
                            }
                        }
                    }
                }
            }
            mTotalFileCount = mPatchFileInfoList.Count;
        }

        /// <summary>
        /// 差分ファイル情報取得プロパティ
        /// </summary>
        public PatchFileInfo PatchFileInfoMapInfo
        {
            get { return mPatchFileInfoMapInfo; }
        }
        /// <summary>
        /// 差分ファイル情報リスト取得プロパティ
        /// </summary>
        public List<PatchFileInfo> PatchFileInfoList
        {
            // These properties return the stored collections themselves, not copies, so changes
            // made by callers affect this map.
            get { return mPatchFileInfoList; }
        }
        /// <summary>
        /// ゲームIDを取得
        /// </summary>
        public string GameID
        {
            get { return mGameID; }
        }
        /// <summary>
        /// ゲームバージョンを取得
        /// </summary>
        public int Version
        {
            get { return mVersion; }
        }
        /// <summary>
        /// 差分ファイル情報Dictionary取得プロパティ
        /// </summary>
        public Dictionary<string,PatchFileInfo> PatchFileInfoDic
        {
            get { return mPatchFileInfoDic; }
        }
        /// <summary>
        /// 全差分ファイル情報Dictionary取得プロパティ
        /// </summary>
        public Dictionary<string, PatchFileInfo> AllPatchFileInfoDic
        {
            get { return mAllPatchFileInfoDic; }
        }
    }

    /// <summary>
    /// 差分ファイル情報
    /// </summary>
    public class PatchFileInfo
    {
        /// <summary>
        /// Each entry starts as one part; the loader raises SeparatedCount and FileSize as
        /// continuation parts are read.
        /// </summary>
        internal PatchFileInfo()
        {
            SeparatedCount = 1;
        }

        /// <summary>
        /// 初期化
        /// </summary>
        /// <param name="_filePath"></param> 
        /// <param name="_fileName"></param> 
        /// <param name="_fileSize"></param> 
        /// <param name="_hashCode"></param> 
        internal void Init(string _filePath, string _fileName, long _fileSize, string _hashCode,bool _hashFlag)
        {
            // Stores path, name, size and hash; the path keeps the trailing '/' that SplitPathName
            // produced.
            mPatchFilePath = _filePath;
            mPatchFileName = _fileName;
            mPatchFileSize = _fileSize;
            mPatchHashCode = _hashCode;
        }

        /// <summary>
        /// ファイルパス取得プロパティ
        /// </summary>
        public string FilePath
        {
            get { return mPatchFilePath; }
        }
        /// <summary>
        /// ファイル名取得プロパティ
        /// </summary>
        public string FileName
        {
            get { return mPatchFileName; }
        }
        /// <summary>
        /// ファイルサイズ取得プロパティ
        /// </summary>
        internal long FileSize
        {
            get { return mPatchFileSize; }
            // The setter lets the loader add each continuation part's size to its first part.
            set { mPatchFileSize = value; }
        }
        /// <summary>
        /// ハッシュコード取得プロパティ
        /// </summary>
        internal string HashCode
        {
            get { return mPatchHashCode; }
        }
        /// <summary>
        /// 連結したファイル数
        /// </summary>
        internal int SeparatedCount
        {
            get;
            set;
        }
        /// <summary>
        /// 差分ファイル情報マップファイルパス
        /// </summary>
        private string mPatchFilePath;
        /// <summary>
        /// 差分ファイル情報マップファイル名
        /// </summary>
        private string mPatchFileName;
        /// <summary>
        /// 差分ファイル情報マップファイルサイズ
        /// </summary>
        private long mPatchFileSize;
        /// <summary>
        /// 差分ファイル情報マップハッシュコード
        /// </summary>
        private string mPatchHashCode;
    }
} // UCUpdater.UCUpdater.FileInfoMap
