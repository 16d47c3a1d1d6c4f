/*
 * Runs a game update as a series of message-driven steps. Start checks the cached file-info map
 * and patch map against the requested version and hash, downloading them when needed, and
 * StartChecking then loads both and posts a CheckingMsg. Each CheckFile call takes one entry off
 * the queue, decides whether it needs patching, adds up its download size and reposts the queue;
 * it ends with a CheckedMsg. DownloadUpdate also handles one file per call: it fetches a whole or
 * split zip, decompresses or renames it, verifies it, records it, and finally prunes files not in
 * the map. All steps share the maps, queues and server flags kept in fields, so Init must run
 * before anything else.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.IO;
using UCUpdater.Lip;

namespace UCUpdater
{
    /// <summary>
    /// Keeps per-update state between the messages that Updater sends back into CheckFile,
    /// DownloadUpdate and StartDownloadFiles.
    /// </summary>
    internal class FileInfoHandler
    {
        //------------------------------------------------------------------------------
        //!< Functions
        //------------------------------------------------------------------------------
        public FileInfoHandler() { }

        /// <summary>
        /// Resets every collection and server flag. Nothing here touches disk; the maps are filled
        /// later by StartChecking.
        /// </summary>
        public void Init(Updater _updater)
        {
            mUpdater = _updater;
            mPatchFileQueue = new Queue<FileInfo>();
            mUnpatchedFiles = new Dictionary<string, FileInfo>();
            mUpdatedFileInfoMap = new UpdatedFileInfoMap();

            mVersionDownFlag = false;

            // Mode 0 means downloaded file names are used without the version prefix that
            // ModifyNameForCDNCache adds for mode 1.
            mCdnCacheMode = 0;
            mNoDiffNoCompressFlag = false;
        }

        /// <summary>
        /// A null argument is reported as an error message and nothing else happens. Otherwise the
        /// cached maps are reused only if version.dat holds the same version and the full map's
        /// hash matches; any other outcome falls through to a full re-download.
        /// </summary>
        public void Start(DownloadInfo _downloadInfo)
        {
            if(_downloadInfo == null)
            {
                mUpdater.ReceiveMsg(new ErrorMsg(UC_ERROR_CODE.UC_ERR_NULL_PARAMETER, "downloadInfo is null"));
                return;
            }
            mDownloadInfo = _downloadInfo;

            // This stays true for every branch that cannot reuse the cache. The finally block acts
            // on it, so the map is downloaded even if an exception escapes from the checks above.
            bool bNeedDownload = false;
            //!< use to download filInfoMap
            try
            {
                if(LoadVersionInfo(mDownloadInfo.Version))
                {
                    if(mVersionDownFlag == false)
                    {
                        string path = UCPath.FileInfoPath + string.Format(UCPath.FileInfoMapName, mDownloadInfo.GameID, mDownloadInfo.Version);
                        string patchPath = UCPath.FileInfoPath + string.Format(UCPath.PatchFileInfoMapName, mDownloadInfo.GameID, mDownloadInfo.Version);

                        // Both the full map and the patch map must already exist. If only one of
                        // them is present, both are fetched again.
                        if(File.Exists(path) && File.Exists(patchPath))
                        {
                            bool hashMatched;
                            using(FileStream openStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                                hashMatched = Lip.Crypto.CompareHash(mDownloadInfo.FileInfoMapHash, openStream); //!< closed before StartChecking opens it again
                            {
                                if(hashMatched)
                                {
                                    // The patch map is always fetched again, even when the cached
                                    // full map is reused. Checking only starts if that fetch
                                    // succeeds.
                                    if(!DownLoadPatchFileInfoMap(mDownloadInfo)) return; //!< error already sent

                                    //!< starts verification.
                                    StartChecking(mDownloadInfo.GameID, mDownloadInfo.Version);

                                    bNeedDownload = false;
                                }
                                else
                                {
                                    bNeedDownload = true;
                                }
                            }
                        }
                        else
                        {
                            bNeedDownload = true;
                        }
                    }
                    else
                    {
                        bNeedDownload = true;
                    }
                }
                else
                {
                    bNeedDownload = true;
                }
            }
            finally
            {
                // This runs inside finally, so an exception thrown while loading version.dat still
                // leads to a download attempt before the exception propagates.
                if(bNeedDownload)
                {
                    DownLoadFileInfoMap(mDownloadInfo);
                }
            }
        }

        //!< load file info map
        FileInfoMap LoadMap(string _gameID, int _version)
        {
            // Any failure inside LoadFileInfoMap is left to that method to handle; the new map
            // object is returned either way.
            FileInfoMap map = new FileInfoMap();
            map.LoadFileInfoMap(_gameID, _version);
            return map;
        }

        //!< load patch file info map
        UCUpdater.FileInfoMap.PatchFileInfoMap LoadPatchFileMap(string _gameID, int _version)
        {
            UCUpdater.FileInfoMap.PatchFileInfoMap map = new UCUpdater.FileInfoMap.PatchFileInfoMap();
            map.LoadPatchFileInfoMap(_gameID, _version);
            return map;
        }

        //!< download patch file info map; false when it failed and an error was sent
        bool DownLoadPatchFileInfoMap(DownloadInfo _downloadInfo)
        {
            //!< file info map URL.
            string fileInfoMapURL = "http://" + _downloadInfo.RepositoryAddr + "/"
                + _downloadInfo.GameID + "/" + _downloadInfo.Version + "/" + "Patch" + "/"
                + string.Format(UCPath.FileInfoMapZipName, _downloadInfo.GameID, _downloadInfo.Version);

            //!< file info map path
            string fileInfoMapPath = UCPath.FileInfoPath + string.Format(UCPath.PatchFileInfoMapName, _downloadInfo.GameID, _downloadInfo.Version);
            // The map is unpacked under a .tmp name and only renamed on success, so a failed
            // decode never leaves a half-written map under the real name.
            string tempFileInfoMapPath = fileInfoMapPath + ".tmp";

            //!< zip file path
            string fileInfoMapZipPath = UCPath.FileInfoPath + string.Format(UCPath.PatchFileInfoMapZipName, _downloadInfo.GameID, _downloadInfo.Version);
            // This URL uses PatchFileInfoMapZipName, which is what is actually requested. The
            // fileInfoMapURL above is used only in the error log text.
            string fileInfoMapZipURL = "http://" + _downloadInfo.RepositoryAddr + "/"
                + _downloadInfo.GameID + "/" + _downloadInfo.Version + "/" + "Patch" + "/"
                + string.Format(UCPath.PatchFileInfoMapZipName, _downloadInfo.GameID, _downloadInfo.Version);

            // The download target folder has to exist before RequestFile writes the zip into it.
            if(!Directory.Exists(UCPath.FileInfoPath))
            {
                Directory.CreateDirectory(UCPath.FileInfoPath);
            }

            // On success the caller relies on the true result to go on to StartChecking; on every
            // false path an ErrorMsg has already been posted.
            try
            {
                //!< download file info map file.
                if(!HttpDownloader.RequestFile(fileInfoMapZipURL, fileInfoMapZipPath))
                {
                    string log = "Downloading PathFileInfoMap was failed NAME : " + fileInfoMapURL;
                    mUpdater.ReceiveMsg(new ErrorMsg(UC_ERROR_CODE.UC_ERR_REPOSIT_CONNECT, log));
                    return false;
                }

                //!< extract zip file
                using(FileStream OutStream = new FileStream(tempFileInfoMapPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    using(FileStream InStream = new FileStream(fileInfoMapZipPath, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        // ZipDecoder turns an ApplicationException from decoding into false, so
                        // only that case is reported here. Other exceptions still propagate, after
                        // the finally block has run.
                        if(false == ZipDecoder.Decode(InStream, OutStream))
                        {
                            string errorLog = "Failed to decompress file : " + fileInfoMapURL;
                            mUpdater.ReceiveMsg(new ErrorMsg(UC_ERROR_CODE.UC_ERR_FILE_DECOMPRESS, errorLog));
                            return false;
                        }
                    }
                }

                FileHandler.Rename(tempFileInfoMapPath, fileInfoMapPath);
                return true;
            }
            finally
            {
                // The zip is always deleted. The .tmp file is deleted too; after a successful
                // rename it no longer exists under that name.
                FileHandler.DeleteBinaryData(fileInfoMapZipPath);
                FileHandler.DeleteBinaryData(tempFileInfoMapPath);
            }
        }

        /// <summary>
        /// Reads optional server switches from GameLanguageArg. Example: the argument &lt;cdn_cache
        /// mode="1"/&gt;&lt;no_diff_no_compress use="on"/&gt; sets mCdnCacheMode to 1 and
        /// mNoDiffNoCompressFlag to true.
        /// </summary>
        public void GameLangArgParser()
        {
            string arg = mDownloadInfo.GameLanguageArg;
            if(!IsXmlFormat(arg)) { return; }

            //!< add root tag <root></root>
            string header = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
            // Any XML declaration is removed and one is added back in front of a synthetic root.
            // This way several top-level elements, or an argument that already had its own
            // declaration, still parse as one document.
            arg = arg.Replace(header, "");
            arg = header + "<root>" + arg + "</root>";

            //!< parse xml
            try
            {
                using(XmlReader xmlReader = XmlReader.Create(new StringReader(arg)))
                {
                    while(xmlReader.Read())
                    {
                        if(xmlReader.IsStartElement())
                        {
                            switch(xmlReader.Name)
                            {
                                // If the mode attribute is missing or not an integer, TryParse
                                // sets mCdnCacheMode to 0, which switches the version prefix off.
                                case "cdn_cache":
                                    //!< bool form to int form using attribute.
                                    Int32.TryParse(xmlReader.GetAttribute("mode"), out mCdnCacheMode);
                                    break;
                                case "no_diff_no_compress":
                                    // The match ignores case, so "ON" also enables it. Nothing
                                    // here sets the flag back to false.
                                    if(String.Equals(xmlReader.GetAttribute("use"), "on", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        mNoDiffNoCompressFlag = true;
                                    }
                                    break;
                                default:
                                    break;
                            } // end switch
                        } // end if
                    } // end while
                }
            }
            catch(XmlException exception)
            {
                // Bad XML is only logged. Switches read before the error stay in effect.
                DebugLog.Write("NO CDN cache rename : " + exception.Message);
            }
        }

        /// <summary>
        /// This is a substring test only: any argument containing "xml" anywhere is passed on to
        /// the parser.
        /// </summary>
        bool IsXmlFormat(string arg)
        {
            if(arg.Contains("xml"))
            {
                return true;
            }
            return false;
        }

        //!< download file info map
        void DownLoadFileInfoMap(DownloadInfo _downloadInfo)
        {
            //!< file info map path
            string path = UCPath.FileInfoPath + string.Format(UCPath.FileInfoMapName, _downloadInfo.GameID, _downloadInfo.Version);
            // This path follows the same pattern as DownLoadPatchFileInfoMap: download the zip,
            // decode it to .tmp, then rename it. The zip and the .tmp file are deleted in finally.
            string tempPath = path + ".tmp";

            //!< zip path
            string zipPath = UCPath.FileInfoPath + string.Format(UCPath.FileInfoMapZipName, _downloadInfo.GameID, _downloadInfo.Version);

            //!< file info map URL.
            string URL = "http://" + _downloadInfo.RepositoryAddr + "/" + _downloadInfo.GameID + "/" 
                + _downloadInfo.Version + "/" + "Patch" + "/"
                + string.Format(UCPath.FileInfoMapZipName, _downloadInfo.GameID, _downloadInfo.Version);

            if(!Directory.Exists(UCPath.FileInfoPath))
            {
                Directory.CreateDirectory(UCPath.FileInfoPath);
            }

            // Failures inside the try return without reaching the patch-map download or
            // StartChecking below. The finally block still cleans up the temporary files.
            try
            {
                //!< download file info map file.
                if (!HttpDownloader.RequestFile(URL, zipPath))
                {
                    string log = "Downloading FileInfoMap was failed NAME : " + URL;
                    mUpdater.ReceiveMsg(new ErrorMsg(UC_ERROR_CODE.UC_ERR_REPOSIT_CONNECT, log));
                    return;
                }

                //!< extract zip file
                using (FileStream OutStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    using (FileStream InStream = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        if (false == ZipDecoder.Decode(InStream, OutStream))
                        {
                            string errorLog = "Failed to decompress file : " + URL;
                            mUpdater.ReceiveMsg(new ErrorMsg(UC_ERROR_CODE.UC_ERR_FILE_DECOMPRESS, errorLog));
                            return;
                        }
                    }
                }

                FileHandler.Rename(tempPath, path);
            }
            finally
            {
                // These deletions run before the code below, so only the renamed map stays on
                // disk.
                FileHandler.DeleteBinaryData(zipPath);
                FileHandler.DeleteBinaryData(tempPath);
            }

            //!< only change version
            if(!DownLoadPatchFileInfoMap(_downloadInfo)) return;

            // Only a freshly downloaded full map is checked against FileInfoMapHash. A mismatch
            // posts an error and checking never starts.
            if(mVersionDownFlag == false)
            {
                using(FileStream openStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    if(false == Lip.Crypto.CompareHash(_downloadInfo.FileInfoMapHash, openStream))
                    {
                        string errorLog = "Failed to compare hash : " + URL;
                        mUpdater.ReceiveMsg(new ErrorMsg(UC_ERROR_CODE.UC_ERR_HASH_COMPARE, errorLog));
                        return;
                    }
                }
            }

            //!< starts validation.
            StartChecking(_downloadInfo.GameID, _downloadInfo.Version);
        }

        /// <summary>
        /// Writes version.dat first, so a later Start call with the same version can reuse these
        /// maps. It then resets the per-check totals and queues and asks the updater to begin the
        /// CheckFile loop over the map's FileInfoQueue.
        /// </summary>
        void StartChecking(string _gameID, int version)
        {
            //!< create version.dat and save version info.
            SaveVersionInfo(version);

            //!< load file info map
            mInfoMap = LoadMap(_gameID, version);
            // Both maps are read from disk. This only works because Start or DownLoadFileInfoMap
            // has placed them there before calling this method.
            mPatchInfoMap = LoadPatchFileMap(_gameID, version);

            //!< initialize data.
            mTotalPatchFileSize = 0;
            //!< add file to queue for download
            mPatchFileQueue.Clear();

            //!< initialize dictionary.
            mUnpatchedFiles.Clear();

            //!< load updated file info map, when finding error, must initialize.
            mUpdatedFileInfoMap.Load();
            // Reconciles the record of already updated files with the current map's file list
            // before any file is checked.
            mUpdatedFileInfoMap.CheckFileList(mInfoMap.FileInfoList);


            // Updater is expected to call CheckFile back with this queue, one entry per round
            // trip.
            mUpdater.ReceiveMsg(new CheckingMsg(mInfoMap.FileInfoQueue));
        }

        //!< file size check
        public void CheckFile(Queue<FileInfo> _queue)
        {
            // A null queue posts an error and stops the loop, because no further CheckingMsg is
            // sent.
            if(_queue == null)
            {
                mUpdater.ReceiveMsg(new ErrorMsg(UC_ERROR_CODE.UC_ERR_NULL_PARAMETER, "queue is null"));
                return;
            }

            // An empty queue ends the check: the updated-file record is saved, and the accumulated
            // patch queue and total size are handed to the updater.
            if(_queue.Count <= 0)
            {
                mUpdatedFileInfoMap.Save();
                mUpdater.ReceiveMsg(new CheckedMsg(mPatchFileQueue, mTotalPatchFileSize));
                return;
            }

            //!< get file information
            FileInfo tempInfo = _queue.Dequeue();
            //!< compressed
            string filePath = "http://" + mDownloadInfo.RepositoryAddr + "/" + mDownloadInfo.GameID + "/"
                + mDownloadInfo.Version + "/" + "Patch" + "/" + "Zip" + "/" + tempInfo.FilePath;

            // Only the path and name of this zip descriptor are used in CheckFile, in an error
            // message.
            FileInfo informationZip = new FileInfo();
            informationZip.Init(filePath, tempInfo.FileName + ".zip", 0, null, false);

            //!< uncompressed
            FileInfo information = new FileInfo();
            // The local target is CommonPath plus the relative path from the map. The size, hash
            // and hash flag are carried over for FileChecker.
            information.Init(UCPath.CommonPath + tempInfo.FilePath, tempInfo.FileName, tempInfo.FileSize, tempInfo.HashCode, tempInfo.HashFlag);

            // Catches map entries whose relative path resolves outside CommonPath, for example one
            // containing "..\..\". Such an entry stops the check with an error.
            if(false == IsInsideCommonPath(information.FilePath + information.FileName))
            {
                string errorLog = "File path is outside the install folder. FILE : " + tempInfo.FilePath + tempInfo.FileName;
                mUpdater.ReceiveMsg(new ErrorMsg(UC_ERROR_CODE.UC_ERR_FILE_WRITE, errorLog));
                return;
            }

            //!< check file
            bool isPatch = false;
            // The target folder is created for every entry, whether or not the file ends up
            // needing a patch.
            if(false == System.IO.Directory.Exists(information.FilePath))
            {
                System.IO.Directory.CreateDirectory(information.FilePath);
            }

            // A file needs patching if it is not in the updated-file record. It also needs
            // patching if UpdatedFileExistCheck is on and the file on disk fails the size or hash
            // check. When that switch is off, a recorded file is trusted without reading it.
            if(false == mUpdatedFileInfoMap.Contains(tempInfo.FilePath + tempInfo.FileName) ||
                (mUpdater.UpdatedFileExistCheck && false == FileChecker.Check(information.FilePath + information.FileName,
                information.FileSize,
                information.HashFlag,
                information.HashCode)))
            {
                isPatch = true;
            }

            //!< need update
            if(isPatch)
            {
                // The file is dropped from the record until DownloadUpdate has verified a new copy
                // and added it back.
                mUpdatedFileInfoMap.Remove(tempInfo.FilePath + tempInfo.FileName);

                long patchFileSize = 0;
                try
                {
                    UCUpdater.FileInfoMap.PatchFileInfo updatedFileInfo;
                    // The key is the relative path plus file name, with no CommonPath. The patch
                    // map supplies the download size and the number of parts the zip is split
                    // into.
                    if(mPatchInfoMap.PatchFileInfoDic.TryGetValue(tempInfo.FilePath + information.FileName, out updatedFileInfo))
                    {
                        patchFileSize = updatedFileInfo.FileSize;
                        tempInfo.SeparatedCount = updatedFileInfo.SeparatedCount;
                    }
                    else
                    {
                        string errorLog = "PatchFileInfoDic not existed file : " + informationZip.FilePath + informationZip.FileName;
                        mUpdater.ReceiveMsg(new ErrorMsg(UC_ERROR_CODE.UC_ERR_NOT_EXISTS_UNPATCHED_FILES, errorLog));
                        // A file missing from the patch map is an error and ends the loop here,
                        // because the CheckingMsg at the bottom is never reached.
                        return;
                    }
                }
                catch(Exception exception)
                {
                    string errorLog = "check patch File size exception : " + exception.Message;
                    mUpdater.ReceiveMsg(new ErrorMsg(UC_ERROR_CODE.UC_ERR_NOT_EXISTS_UNPATCHED_FILES, errorLog));
                    return;
                }

                // Example: two files needing patches, with patch sizes 1000 and 2500, give
                // mTotalPatchFileSize 3500 when the queue empties.
                mTotalPatchFileSize = mTotalPatchFileSize + patchFileSize;
                tempInfo.DownloadSize = patchFileSize;
                mPatchFileQueue.Enqueue(tempInfo);
            }

            // Reposting the shrunken queue continues the loop. Each file is handled in a separate
            // call.
            mUpdater.ReceiveMsg(new CheckingMsg(_queue));
        }

        //!< download file using http
        public void DownloadUpdate(Queue<FileInfo> _queue, HttpDownloader.DownloadProgress downloadCb, Updater.IDownloadState downloadStateCB)
        {
            //!< finished
            if (_queue.Count <= 0)
            {
                //!< make common file queue
                mFileQueue = FileHandler.TraverseDirectory(UCPath.CommonPath, new Queue<string>());

                //!< remove file
                RemoveFilesNotInFileInfoMap();

                // Runs after the pruning of extra files, so the record saved here matches what is
                // left on disk.
                mUpdatedFileInfoMap.Save();
                // HttpProcMsg tells the updater that every queued file has been handled.
                mUpdater.ReceiveMsg(new HttpProcMsg());
                return;
            }

            //!< get file information
            FileInfo tempInfo = _queue.Dequeue();

            // Entries not marked WannaPatch are skipped. They are kept in mUnpatchedFiles so
            // StartDownloadFiles can queue them later by their relative key.
            if(tempInfo.WannaPatch == false)
            {
                if(false == mUnpatchedFiles.ContainsKey(tempInfo.FilePath + tempInfo.FileName))
                {
                    mUnpatchedFiles.Add(tempInfo.FilePath + tempInfo.FileName, tempInfo);
                }

                mUpdater.ReceiveMsg(new HttpDownloadingMsg(_queue));
                return;
            }

            //!< compressed file information
            string URL = "http://" + mDownloadInfo.RepositoryAddr + "/" + mDownloadInfo.GameID + "/"
                + mDownloadInfo.Version + "/" + "Patch" + "/" + "Zip" + "/" + tempInfo.FilePath;

            // The zip descriptor's FilePath holds the remote URL folder. Its FileName, which is
            // the original name plus ".zip", is also used as the local download name next to the
            // target file.
            FileInfo informationZip = new FileInfo();
            informationZip.Init(URL, tempInfo.FileName + ".zip", 0, null, false);

            //!< uncompressed file information
            FileInfo information = new FileInfo();
            information.Init(UCPath.CommonPath + tempInfo.FilePath, tempInfo.FileName, tempInfo.FileSize, tempInfo.HashCode, tempInfo.HashFlag);

            // Both the final file and the zip saved beside it must resolve inside CommonPath
            // before anything is written.
            if(false == IsInsideCommonPath(information.FilePath + information.FileName)
                || false == IsInsideCommonPath(information.FilePath + informationZip.FileName))
            {
                string log = "File path is outside the install folder. FILE : " + tempInfo.FilePath + tempInfo.FileName;
                mUpdater.ReceiveMsg(new ErrorMsg(UC_ERROR_CODE.UC_ERR_FILE_WRITE, log));
                return;
            }

            ChangeDownloadState(UC_DOWNLAOD_STATE_CODE.UC_START_DOWNLOAD, downloadStateCB, tempInfo);

            //!< 1. download
            if(1 == tempInfo.SeparatedCount)
            {
                // A single-part zip already on disk is reused if it is at least DownloadSize bytes
                // long. A shorter or missing file is fetched again.
                System.IO.FileInfo downloadFileInfo = new System.IO.FileInfo(information.FilePath + informationZip.FileName);
                
                if(false == downloadFileInfo.Exists || downloadFileInfo.Length < tempInfo.DownloadSize)
                {
                    // With cdn cache mode 1 the remote name gets the version prefix; the local
                    // name never does.
                    string cachingName = ModifyNameForCDNCache(informationZip.FileName);

                    if(false == HttpDownloader.RequestFile(informationZip.FilePath + cachingName,
                        information.FilePath + informationZip.FileName, downloadCb))
                    {
                        // If the thread was asked to stop, the file is requeued and the error path
                        // is skipped.
                        if(IsStopThread(_queue, tempInfo)) return;

                        // The record is saved before reporting an error, so files finished earlier
                        // in this run are not checked again.
                        mUpdatedFileInfoMap.Save();

                        string log = "Downloading Process was failed. FILE : " + UCPath.CommonPath + tempInfo.FilePath + tempInfo.FileName;
                        mUpdater.ReceiveMsg(new ErrorMsg(UC_ERROR_CODE.UC_ERR_REPOSIT_CONNECT, log));
                        FileHandler.DeleteBinaryData(information.FilePath + informationZip.FileName);
                        return;
                    }
                }
            }
            else
            {
                // A split file whose joined zip already has exactly DownloadSize bytes skips all
                // part downloads. Otherwise every part is checked again.
                System.IO.FileInfo downloadFileInfo = new System.IO.FileInfo(information.FilePath + informationZip.FileName);

                if(false == downloadFileInfo.Exists || downloadFileInfo.Length != tempInfo.DownloadSize)
                {
                    try
                    {
                        bool bSuccess = true;
                        // Parts are named FileName.z01, .z02 and so on. Example: SeparatedCount 3
                        // and FileName a.dat give a.dat.z01 to a.dat.z03, and with cdn cache mode
                        // 1 and version 7 the first becomes 7_a.dat.z01.
                        string[] newArray = new string[tempInfo.SeparatedCount];
                        for(int i = 0; i < tempInfo.SeparatedCount; ++i)
                        {
                            // Stopping between parts requeues the file. The finally block below
                            // then keeps the parts that were already downloaded.
                            if(IsStopThread(_queue, tempInfo)) return;

                            //!< modified file name
                            string downloadFileName = tempInfo.FileName + string.Format(".z{0:D2}", i + 1);
                            string cachingName = ModifyNameForCDNCache(downloadFileName);

                            // newArray holds the local part paths in order, and ConcatenateFiles
                            // joins them in that order.
                            newArray[i] = information.FilePath + cachingName;

                            if(false == IsInsideCommonPath(newArray[i]))
                            {
                                string log = "File path is outside the install folder. FILE : " + tempInfo.FilePath + cachingName;
                                mUpdater.ReceiveMsg(new ErrorMsg(UC_ERROR_CODE.UC_ERR_FILE_WRITE, log));
                                return;
                            }

                            downloadFileInfo = new System.IO.FileInfo(information.FilePath + cachingName);

                            // The expected part size is looked up under the name without the
                            // prefix, in AllPatchFileInfoDic rather than PatchFileInfoDic.
                            long splitZSize = 0;
                            UCUpdater.FileInfoMap.PatchFileInfo patchReadInfo;
                            if(mPatchInfoMap.AllPatchFileInfoDic.TryGetValue(tempInfo.FilePath + downloadFileName, out patchReadInfo))
                            {
                                splitZSize = patchReadInfo.FileSize;
                            }
                            else
                            {
                                string log = "PatchFileInfoDic not existed file : " + tempInfo.FilePath + cachingName;
                                mUpdater.ReceiveMsg(new ErrorMsg(UC_ERROR_CODE.UC_ERR_NOT_EXISTS_UNPATCHED_FILES, log));
                                return;
                            }

                            // A part on disk that is at least as long as expected is not
                            // downloaded again, so an interrupted split download can resume part
                            // by part.
                            if(false == downloadFileInfo.Exists || downloadFileInfo.Length < splitZSize)
                            {
                                if(false == HttpDownloader.RequestFile(informationZip.FilePath + cachingName,
                                    newArray[i], downloadCb))
                                {
                                    if(IsStopThread(_queue, tempInfo)) return;

                                    bSuccess = false;
                                    break;
                                }
                            }
                        }

                        // After a failed part, the later parts are never attempted and an error is
                        // posted.
                        if(!bSuccess)
                        {
                            mUpdatedFileInfoMap.Save();

                            string log = "Downloading Process was failed. FILE : " + UCPath.CommonPath + tempInfo.FilePath + tempInfo.FileName;
                            mUpdater.ReceiveMsg(new ErrorMsg(UC_ERROR_CODE.UC_ERR_REPOSIT_CONNECT, log));
                            return;
                        }

                        // The parts are joined into the single zip that the decompress step reads.
                        // If joining fails, the partial zip is deleted so the next attempt does
                        // not reuse it.
                        if(false == FileHandler.ConcatenateFiles(information.FilePath + informationZip.FileName, newArray))
                        {
                            FileHandler.DeleteBinaryData(information.FilePath + informationZip.FileName);
                            mUpdatedFileInfoMap.Save();
                            string log = "Downloading Process was completed. But Concatenating files was failed. FILE : " +
                                UCPath.CommonPath + tempInfo.FilePath + tempInfo.FileName;
                            mUpdater.ReceiveMsg(new ErrorMsg(UC_ERROR_CODE.UC_ERR_FILE_WRITE, log));
                            return;
                        }
                    }
                    catch(Exception exception)
                    {
                        DebugLog.WriteError("Downloading Separate exception : " + exception.Message);
                        mUpdatedFileInfoMap.Save();
                        string log = "Downloading Process was failed. FILE : " + UCPath.CommonPath + tempInfo.FilePath + tempInfo.FileName + " : " + exception.Message;
                        mUpdater.ReceiveMsg(new ErrorMsg(UC_ERROR_CODE.UC_ERR_DOWNLOAD_PATCH, log));
                        return;
                    }
                    finally
                    {
                        // Parts are deleted after every finish, success or failure, unless a stop
                        // was requested. In that case they are kept so the resumed download can
                        // skip them.
                        if (false == Updater.sStopThread)
                        {
                            for (int i = 0; i < tempInfo.SeparatedCount; ++i)
                            {
                                FileHandler.DeleteBinaryData(information.FilePath + ModifyNameForCDNCache(tempInfo.FileName + string.Format(".z{0:D2}", i + 1)));
                            }
                        }
                    }
                }
            }

            //!< 2. decompress
            ChangeDownloadState(UC_DOWNLAOD_STATE_CODE.UC_START_DECOMPRESS, downloadStateCB);
            try
            {
                // When the server says files are neither diffed nor compressed, the downloaded
                // "zip" is already the final file and is only renamed.
                if(mNoDiffNoCompressFlag)
                {
                    if(IsStopThread(_queue, tempInfo)) return;

                    FileHandler.Rename(information.FilePath + informationZip.FileName, information.FilePath + information.FileName);
                }
                else
                {
                    // Decoding goes to a .tmp file that is renamed only after success, so an
                    // existing target is not overwritten by partial output.
                    using(FileStream OutStream = new FileStream(information.FilePath + information.FileName + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        using(FileStream InStream = new FileStream(information.FilePath + informationZip.FileName, FileMode.Open, FileAccess.Read, FileShare.None))
                        {
                            if(false == ZipDecoder.Decode(InStream, OutStream))
                            {
                                mUpdatedFileInfoMap.Save();

                                string log = "Decompressing Process was failed. FILE : " + UCPath.CommonPath + tempInfo.FilePath + tempInfo.FileName;
                                mUpdater.ReceiveMsg(new ErrorMsg(UC_ERROR_CODE.UC_ERR_FILE_DECOMPRESS, log));
                                return;
                            }
                        }
                    }

                    // A stop right after decoding leaves the old target in place; the file is
                    // requeued.
                    if(IsStopThread(_queue, tempInfo)) return;

                    FileHandler.Rename(information.FilePath + information.FileName + ".tmp", information.FilePath + information.FileName);
                }

                // The result is always hashed here, whatever HashFlag the map gave. A download
                // counts only once its size and hash both match.
                if(false == FileChecker.Check(information.FilePath + information.FileName, information.FileSize, true, information.HashCode))
                {
                    mUpdatedFileInfoMap.Save();

                    string log = "Checking File Process was failed. FILE : " + UCPath.CommonPath + tempInfo.FilePath + tempInfo.FileName;
                    mUpdater.ReceiveMsg(new ErrorMsg(UC_ERROR_CODE.UC_ERR_HASH_COMPARE, log));
                    return;
                }
            }
            finally
            {
                // The .tmp file is always removed. The zip is kept only when stopping, so a
                // resumed run can reuse it.
                FileHandler.DeleteBinaryData(information.FilePath + information.FileName + ".tmp");

                if(false == Updater.sStopThread)
                {
                    FileHandler.DeleteBinaryData(information.FilePath + informationZip.FileName);
                }
            }

            ChangeDownloadState(UC_DOWNLAOD_STATE_CODE.UC_END_DOWNLOAD_PROGRESS, downloadStateCB);

            // A file that was patched is no longer offered as unpatched.
            mUnpatchedFiles.Remove(tempInfo.FilePath + tempInfo.FileName);

            //!< file validation information was stored
            mUpdatedFileInfoMap.Remove(tempInfo.FilePath + tempInfo.FileName);
            // Remove followed by Add replaces any old entry. Save with a key and hash then
            // persists just this entry, and only when Add reports success.
            if(mUpdatedFileInfoMap.Add(tempInfo.FilePath + tempInfo.FileName, tempInfo.HashCode))
            {
                mUpdatedFileInfoMap.Save(tempInfo.FilePath + tempInfo.FileName, tempInfo.HashCode);
            }

            //!< recallfunc
            mUpdater.ReceiveMsg(new HttpDownloadingMsg(_queue));
        }

        /// <summary>
        /// Both paths are made absolute with GetFullPath so ".." segments are resolved before the
        /// prefix test. The base gets a trailing separator so that C:\game does not accept
        /// C:\gamedata\x. An empty argument means the current directory. The comparison ignores
        /// case, and any exception, such as invalid characters, counts as outside.
        /// </summary>
        private static bool IsInsideCommonPath(string path)
        {
            try
            {
                string basePath = Path.GetFullPath(string.IsNullOrEmpty(UCPath.CommonPath) ? "." : UCPath.CommonPath);
                if(!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    basePath += Path.DirectorySeparatorChar;
                }
                string fullPath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch(Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Example: mode 1 and version 12 turn "a.zip" into "12_a.zip". Any other mode returns the
        /// name unchanged.
        /// </summary>
        private string ModifyNameForCDNCache(string original)
        {
            string result = original;
            if(1 == mCdnCacheMode)
            {
                result = mDownloadInfo.Version + "_" + result;
            }
            return result;
        }

        /// <summary>
        /// When the shared stop flag is set, the current file goes back onto the end of the queue
        /// and the queue is reposted, so the file is not lost. Callers must return whenever this
        /// method returns true.
        /// </summary>
        public bool IsStopThread(Queue<FileInfo> _queue, FileInfo info)
        {
            if(Updater.sStopThread)
            {
                _queue.Enqueue(info);
                mUpdater.ReceiveMsg(new HttpDownloadingMsg(_queue));
            }

            return Updater.sStopThread;
        }

        /// <summary>
        /// Queues files the user chose from those skipped earlier. It posts an error if none were
        /// skipped. Empty names and keys not in mUnpatchedFiles are ignored silently, so the posted
        /// queue can be empty.
        /// </summary>
        public void StartDownloadFiles(List<string> files)
        {
            if(mUnpatchedFiles.Count == 0)
            {
                mUpdater.ReceiveMsg(new ErrorMsg(UC_ERROR_CODE.UC_ERR_NOT_EXISTS_UNPATCHED_FILES, "mUnpatchedFiles is emtpy"));
                return;
            }

            // The queue left over from CheckFile is replaced by the chosen files only.
            mPatchFileQueue.Clear();

            foreach(var temp in files)
            {
                if(false == string.IsNullOrEmpty(temp))
                {
                    FileInfo tempInfo = null;
                    if(mUnpatchedFiles.TryGetValue(temp, out tempInfo))
                    {
                        // Marking the entry lets DownloadUpdate download it this time instead of
                        // setting it aside again.
                        tempInfo.WannaPatch = true;
                        mPatchFileQueue.Enqueue(tempInfo);
                    }
                }
            }

            mUpdater.ReceiveMsg(new HttpStartMsg(mPatchFileQueue));
        }

        //!< remove file no in fileinfomap
        void RemoveFilesNotInFileInfoMap()
        {
            // Map entries are keyed by full path (CommonPath plus relative path and name). A
            // duplicate entry in FileInfoList makes Dictionary.Add throw ArgumentException.
            Dictionary<string, bool> tempFiles = new Dictionary<string, bool>(mInfoMap.FileInfoList.Count);

            foreach(var temp in mInfoMap.FileInfoList)
            {
                tempFiles.Add(UCPath.CommonPath + temp.FilePath + temp.FileName, true);
            }

            // Without a traversal result there is nothing to compare, so nothing is deleted.
            if(mFileQueue == null)
            {
                return;
            }

            // Each file found under CommonPath that the map does not list is deleted. Matching
            // uses exact, case-sensitive string equality.
            foreach(var temp in mFileQueue)
            {
                if(tempFiles.ContainsKey(temp))
                {
                    DebugLog.Write("FILE PATH : " + temp);
                }
                else
                {
                    // The full map, version.dat, the patch map and the log file are never listed
                    // in the map, so they are spared by name.
                    if(!temp.Equals(mInfoMap.FileInfoMapInfo.FilePath + mInfoMap.FileInfoMapInfo.FileName)
                    && !temp.Equals(UCPath.FileInfoPath + UCPath.GlobalVersionName) //!< version file
                    && !temp.Equals(mPatchInfoMap.PatchFileInfoMapInfo.FilePath + mPatchInfoMap.PatchFileInfoMapInfo.FileName) //!< patch file info map file
                    && !temp.Equals(UCPath.LogPath))//!< log file
                    {
                        FileHandler.DeleteBinaryData(temp);
                        DebugLog.Write("Deleted FILE PATH : " + temp);
                    }
                }
            }
        }


        //!< save version number to version data.
        void SaveVersionInfo(int _version)
        {
            // FileMode.Create truncates any earlier content, so the file holds only the latest
            // version number as text.
            using(FileStream openStream = new FileStream(UCPath.FileInfoPath + UCPath.GlobalVersionName, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                using(StreamWriter streamWriter = new StreamWriter(openStream, System.Text.Encoding.UTF8))
                {
                    streamWriter.Write(_version);
                }
            }
        }

        /// <summary>
        /// Returns true only if version.dat exists, parses as an integer, and equals the requested
        /// version. Start uses this to decide whether the cached maps can be reused.
        /// </summary>
        bool LoadVersionInfo(int _version)
        {
            string path = UCPath.FileInfoPath + UCPath.GlobalVersionName;
            if(!File.Exists(path))
            {
                return false;
            }

            // At most the first 128 characters are read; the version is written as one short
            // integer by SaveVersionInfo.
            char[] readFormat = new char[128];
            using(FileStream openStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                using(StreamReader streamReader = new StreamReader(openStream, System.Text.Encoding.UTF8))
                {
                    streamReader.Read(readFormat, 0, readFormat.Length);
                }
            }

            int version = 0;
            if(!Int32.TryParse(new string(readFormat), out version))
            {
                return false;
            }

            if(version != _version)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Records the new phase for DownloadStateCode and notifies the callback if one was given.
        /// A null callback only changes the stored code.
        /// </summary>
        void ChangeDownloadState(UC_DOWNLAOD_STATE_CODE _code, Updater.IDownloadState downloadStateCB)
        {
            switch(_code)
            {
                case UC_DOWNLAOD_STATE_CODE.UC_START_DOWNLOAD:
                    mDownloadStateCode = UC_DOWNLAOD_STATE_CODE.UC_START_DOWNLOAD;
                    if(downloadStateCB != null)
                    {
                        downloadStateCB.StartDownload();
                    }
                    break;
                case UC_DOWNLAOD_STATE_CODE.UC_START_DECOMPRESS:
                    mDownloadStateCode = UC_DOWNLAOD_STATE_CODE.UC_START_DECOMPRESS;
                    if(downloadStateCB != null)
                    {
                        downloadStateCB.StartDeCompress();
                    }
                    break;
                case UC_DOWNLAOD_STATE_CODE.UC_END_DOWNLOAD_PROGRESS:
                    mDownloadStateCode = UC_DOWNLAOD_STATE_CODE.UC_END_DOWNLOAD_PROGRESS;
                    if(downloadStateCB != null)
                    {
                        downloadStateCB.EndDownloadProcess();
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Same as the overload above. At download start it also reports the file's relative path
        /// and size when the callback implements IVerboseDownloadState.
        /// </summary>
        void ChangeDownloadState(UC_DOWNLAOD_STATE_CODE _code, Updater.IDownloadState downloadStateCB, FileInfo info)
        {
            switch(_code)
            {
                case UC_DOWNLAOD_STATE_CODE.UC_START_DOWNLOAD:
                    mDownloadStateCode = UC_DOWNLAOD_STATE_CODE.UC_START_DOWNLOAD;
                    if(downloadStateCB != null)
                    {
                        downloadStateCB.StartDownload();
                        Updater.IVerboseDownloadState verboseState = downloadStateCB as Updater.IVerboseDownloadState;
                        if(verboseState != null)
                        {
                            verboseState.CurrentDownloadFile(info.FilePath + info.FileName, info.FileSize);
                        }
                    }
                    break;
                case UC_DOWNLAOD_STATE_CODE.UC_START_DECOMPRESS:
                    mDownloadStateCode = UC_DOWNLAOD_STATE_CODE.UC_START_DECOMPRESS;
                    if(downloadStateCB != null)
                    {
                        downloadStateCB.StartDeCompress();
                    }
                    break;
                case UC_DOWNLAOD_STATE_CODE.UC_END_DOWNLOAD_PROGRESS:
                    mDownloadStateCode = UC_DOWNLAOD_STATE_CODE.UC_END_DOWNLOAD_PROGRESS;
                    if(downloadStateCB != null)
                    {
                        downloadStateCB.EndDownloadProcess();
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Adds an entry only if it is not marked for patching and its relative key is new. The
        /// return value tells the caller whether anything was added.
        /// </summary>
        public bool AddUnPatchedFiles(FileInfo info)
        {
            if(false == info.WannaPatch && false == mUnpatchedFiles.ContainsKey(info.FilePath + info.FileName))
            {
                mUnpatchedFiles.Add(info.FilePath + info.FileName, info);
                return true;
            }

            return false;
        }

        //!< read only.
        public float Progress { get { return mInfoMap.Progress; } }
        /// <summary>
        /// The total is reset by StartChecking and grows in CheckFile. It is only complete once
        /// CheckedMsg has been posted.
        /// </summary>
        public long TotalPatchFileSize { get { return mTotalPatchFileSize; } }
        public UC_DOWNLAOD_STATE_CODE DownloadStateCode { get { return mDownloadStateCode; } }

        private Updater mUpdater;

        /// <summary>
        /// Holds every file found under CommonPath when the download finishes;
        /// RemoveFilesNotInFileInfoMap uses it.
        /// </summary>
        private Queue<string> mFileQueue; //!< exists path fileinfo.
        private DownloadInfo mDownloadInfo;
        private FileInfoMap mInfoMap;

        private UCUpdater.FileInfoMap.PatchFileInfoMap mPatchInfoMap;
        private Queue<FileInfo> mPatchFileQueue;
        private long mTotalPatchFileSize;

        /// <summary>
        /// Keyed by the relative path plus file name, without CommonPath. This is the same key that
        /// StartDownloadFiles receives.
        /// </summary>
        private Dictionary<string, FileInfo> mUnpatchedFiles;
        /// <summary>
        /// Keeps the record of files already verified. Its Save calls on error paths preserve
        /// progress across restarts.
        /// </summary>
        private UpdatedFileInfoMap mUpdatedFileInfoMap;

        private UC_DOWNLAOD_STATE_CODE mDownloadStateCode;
        /// <summary>
        /// While false, a freshly downloaded full map must match FileInfoMapHash, and the cached
        /// map can be reused.
        /// </summary>
        private bool mVersionDownFlag;

        //!< server flag
        private int mCdnCacheMode;
        /// <summary>
        /// Set from GameLanguageArg. When true, DownloadUpdate renames the downloaded file instead
        /// of decoding it.
        /// </summary>
        private bool mNoDiffNoCompressFlag;
    }
} //!< namespace UCUpdater
